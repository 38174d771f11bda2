/*
 * Drives the Project Setup command end to end on an in-memory test model. Each test queues the
 * user's dialog answers, runs the command through Setup, and checks the text of the dialogs it
 * showed along with the parameter bindings and tag families left in the document. The first dialog
 * is the status report with the repair offer. Answering CommandLink1 runs the repair, and a second
 * dialog then reports the outcome and the new state. The tests cover a fresh project, one already
 * set up, a read-only document and a tag family file missing on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;

namespace JALNOTIA.Tests
{
    public class ProjectSetupTests
    {
        /// <summary>
        /// GUID expected on the shared parameter JALNOTIA_OPENING_NUMBER after setup; it is
        /// compared with the binding's ExternalDefinition and used to read the parameter back off
        /// elements.
        /// </summary>
        private static readonly Guid NumberGuid = new Guid("6E1D3D67-736D-4C5B-A08D-6A9A4F2A9101");

        /// <summary>Runs Project Setup with the user's answers queued; returns the dialogs it showed.</summary>
        private static IList<TaskDialog> Setup(TestModel model, Result expected, params TaskDialogResult[] answers)
        {
            // Answers must be queued before Execute because the command reads them while it runs;
            // they are used in the order the dialogs appear.
            foreach (var answer in answers) TaskDialog.QueueAnswer(answer);
            string message = "";
            // Asserting the Result here means every test also checks success or cancellation; the
            // ElementSet is empty and the message is not inspected.
            Assert.Equal(expected, new ProjectSetupCommand().Execute(model.Data, ref message, new ElementSet()));
            // The dialogs recorded during this run come back in order, so callers index them as
            // shown[0], shown[1].
            return TaskDialog.TakeShown();
        }

        private static string[] TagFamilies(TestModel model)
        {
            // Keeps only families with the JALNOTIA_ prefix and _TAG suffix, formats each as
            // name:category and sorts them, so comparisons against a literal array do not depend
            // on load order.
            return model.Elements<Family>().Where(f => f.Name.StartsWith("JALNOTIA_") && f.Name.EndsWith("_TAG"))
                .Select(f => f.Name + ":" + f.FamilyCategory.BuiltInCategory).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void ProjectSetup_ReportsWhatIsMissing_RepairsOnRequest_AndShowsTheStateAfter()
        {
            var model = new TestModel();
            var pipe = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var duct = model.Duct(P(1000, 0, 1000), P(1000, 1000, 1000));
            var opening = model.GenericOpening(P(2000, 0, 1000));

            // CommandLink1 accepts the repair in the report dialog; Close dismisses the result
            // dialog.
            var shown = Setup(model, Result.Succeeded, TaskDialogResult.CommandLink1, TaskDialogResult.Close);

            Assert.Equal(2, shown.Count);
            Assert.Equal(TaskDialogResult.CommandLink1, shown[0].Result);
            Assert.Contains("requires attention", shown[0].Text);
            Assert.Contains("[READY]  Revit Version", shown[0].Text);
            Assert.Contains("[MISSING]  JALNOTIA_OPENING_NUMBER", shown[0].Text);
            Assert.Contains("[MISSING]  Pipe Opening Tag", shown[0].Text);
            Assert.Contains("[WARNING]  Clean Review Template", shown[0].Text);
            // Before repair there are 7 items: 1 ready, 2 warnings for the two review templates
            // (resolved only when they are created by hand in the next test) and 4 missing, namely
            // the number parameter and three tag families.
            Assert.Contains("Ready: 1\nWarnings: 2\nMissing: 4", shown[0].Text.Replace("\r", ""));
            Assert.Contains("completed successfully", shown[1].Text);
            Assert.Contains("Installed: 4\nAlready Ready: 0\nFailed: 0", shown[1].Text.Replace("\r", ""));
            // After repair the four missing items become ready (1 + 4 = 5), while the two template
            // warnings remain because setup does not create the templates.
            Assert.Contains("Ready: 5\nWarnings: 2\nMissing: 0", shown[1].Text.Replace("\r", ""));

            // The iterator must yield exactly one binding, so setup added no other parameter.
            var bindings = model.Doc.ParameterBindings.ForwardIterator();
            Assert.True(bindings.MoveNext());
            Assert.Equal("JALNOTIA_OPENING_NUMBER", bindings.Key.Name);
            Assert.Equal(NumberGuid, ((ExternalDefinition)bindings.Key).GUID);
            Assert.False(bindings.MoveNext());
            // The single binding must reach pipes, ducts and generic openings alike; a null
            // parameter gives a null name and fails the assert.
            foreach (var element in new Element[] { pipe, duct, opening })
                Assert.Equal("JALNOTIA_OPENING_NUMBER", element.get_Parameter(NumberGuid)?.Definition.Name);
            // Each tag family is loaded under the tag category of the element it labels.
            Assert.Equal(new[]
            {
                "JALNOTIA_DUCT_TAG:OST_DuctTags",
                "JALNOTIA_OPENING_TAG:OST_GenericModelTags",
                "JALNOTIA_PIPE_TAG:OST_PipeTags"
            }, TagFamilies(model));
        }

        [Fact]
        public void ProjectSetup_OnAProjectAlreadySetUp_ReportsReadyWithoutOfferingARepair()
        {
            var model = new TestModel();
            // The first run repairs the project; the two templates are then added by hand to clear
            // the remaining warnings.
            Setup(model, Result.Succeeded, TaskDialogResult.CommandLink1, TaskDialogResult.Close);
            model.Edit(() =>
            {
                model.View.CreateViewTemplate().Name = "JALNOTIA - Openings Clean Review";
                model.View.CreateViewTemplate().Name = "JALNOTIA - Openings Context Review (Plans)";
            });

            // No answers are queued: with nothing to repair, only one report dialog is expected.
            var shown = Setup(model, Result.Succeeded);

            Assert.Single(shown);
            Assert.Equal(TaskDialogResult.Close, shown[0].Result);
            Assert.Contains("The project is ready for JALNOTIA.", shown[0].Text);
            Assert.Contains("Context Review View Template exists: JALNOTIA - Openings Context Review (Plans)", shown[0].Text);
            Assert.Contains("Ready: 7\nWarnings: 0\nMissing: 0\n\nOverall Status: READY", shown[0].Text.Replace("\r", ""));
            // The second run did not add another binding.
            Assert.Equal(1, model.Doc.ParameterBindings.Size);
        }

        [Fact]
        public void ProjectSetup_OnAReadOnlyDocument_RefusesToRepair()
        {
            var model = new TestModel();
            model.Doc.IsReadOnly = true;

            // Only one answer is queued: after the repair is accepted, the read-only refusal ends
            // the run with Cancelled.
            var shown = Setup(model, Result.Cancelled, TaskDialogResult.CommandLink1);

            Assert.Equal(2, shown.Count);
            Assert.Contains("Missing: 4", shown[0].Text);
            Assert.Contains("read-only", shown[1].Text);
            // The document is left untouched: no binding and no tag family.
            Assert.Equal(0, model.Doc.ParameterBindings.Size);
            Assert.Empty(TagFamilies(model));
        }

        [Fact]
        public void ProjectSetup_WithATagFamilyFileMissing_InstallsTheRestAndReportsTheFailure()
        {
            var model = new TestModel();
            // Points at the duct tag family in the Families folder beside the command assembly;
            // moving it aside hides it from setup.
            var file = Path.Combine(Path.GetDirectoryName(typeof(ProjectSetupCommand).Assembly.Location), "Families", "JALNOTIA_DUCT_TAG.rfa");
            File.Move(file, file + ".away");
            IList<TaskDialog> shown;
            try
            {
                shown = Setup(model, Result.Succeeded, TaskDialogResult.CommandLink1, TaskDialogResult.Close);
            }
            finally
            {
                // Restored in finally, so a failed run cannot leave the file renamed for later
                // tests.
                File.Move(file + ".away", file);
            }

            Assert.Contains("completed with warnings", shown[1].Text);
            Assert.Contains("[FAILED]  Duct Opening Tag\n     RFA file was not found.", shown[1].Text.Replace("\r", ""));
            // Three of four installs succeed; the failure is counted rather than fatal, so the
            // command still returns Succeeded and the duct tag stays missing.
            Assert.Contains("Installed: 3\nAlready Ready: 0\nFailed: 1", shown[1].Text.Replace("\r", ""));
            Assert.Contains("[MISSING]  Duct Opening Tag", shown[1].Text);
            Assert.Equal(new[] { "JALNOTIA_OPENING_TAG:OST_GenericModelTags", "JALNOTIA_PIPE_TAG:OST_PipeTags" }, TagFamilies(model));
        }
    }
}
