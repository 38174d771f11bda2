/*
 * Tests opening services on test models: status colouring of the view, automatic numbering, which
 * elements count as openings, reading lifecycle records through a link, and the change monitor
 * that demotes an approved opening a user moves. SetStatus registers an opening's geometry and
 * then applies a review status in one edit, giving the colouring and monitor tests managed
 * openings. The monitor test shows internal-update calls nest: edits stay internal until every
 * Begin has a matching End.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;

namespace JALNOTIA.Tests
{
    public class OpeningServicesTests
    {
        private static void SetStatus(TestModel model, Element opening, string status)
        {
            model.Edit(() =>
            {
                // Registration comes first so there is a lifecycle record for ApplyCloudState to
                // update; a fresh record starts at revision 1, as the linked-read test asserts.
                OpeningLifecycleService.RegisterGeometry(opening, "Automatic opening created");
                string error;
                // The error out-value becomes the assertion message, so a refused status change
                // shows its cause.
                Assert.True(OpeningLifecycleService.ApplyCloudState(opening, status, 1, "", "", "", out error), error);
            });
        }

        [Fact]
        public void ColorStatus_ColoursEachOpeningByItsReviewStatusAndReportsTheCounts()
        {
            var model = new TestModel();
            var approved = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var submitted = model.Pipe(P(500, 0, 1000), P(500, 1000, 1000));
            var rejected = model.Duct(P(1000, 0, 1000), P(1000, 1000, 1000));
            // This opening never gets a lifecycle record, so it counts as not reviewed.
            var unmanaged = model.GenericOpening(P(2000, 0, 1000));
            SetStatus(model, approved, OpeningLifecycleStatus.Approved);
            SetStatus(model, submitted, OpeningLifecycleStatus.Submitted);
            SetStatus(model, rejected, OpeningLifecycleStatus.Rejected);

            string text;
            Assert.Equal(Result.Succeeded, model.Run(new ColorOpeningsCommand(), out text));

            // The Submitted opening is reported under PENDING.
            Assert.Contains("Total: 4\n\nAPPROVED: 1\nPENDING: 1\nREJECTED: 1\nNOT REVIEWED: 1", text);
            Func<Element, Color> colour = e => model.View.GetElementOverrides(e.Id).ProjectionLineColor;
            Assert.Equal(new Color(0, 190, 0), colour(approved));
            Assert.Equal(new Color(255, 210, 0), colour(submitted));
            Assert.Equal(new Color(220, 0, 0), colour(rejected));
            Assert.Equal(new Color(180, 180, 180), colour(unmanaged));
            // The document's fill pattern element is the pattern the approved opening's surface
            // foreground must use.
            var solid = model.Of<FillPatternElement>().Id;
            Assert.Equal(solid, model.View.GetElementOverrides(approved.Id).SurfaceForegroundPatternId);
        }

        [Fact]
        public void ColorStatus_ReportsAnEmptyView()
        {
            var model = new TestModel();
            string text;
            Assert.Equal(Result.Succeeded, model.Run(new ColorOpeningsCommand(), out text));
            Assert.Contains("No openings found in active view.", text);
        }

        [Fact]
        public void AutoNumber_BindsTheNumberParameterAndNumbersOpeningsLeftToRightThenTopDown()
        {
            var model = new TestModel();
            var right = model.Pipe(P(3000, 0, 1000), P(3000, 1000, 1000));
            var lowerLeft = model.GenericOpening(P(0, 0, 1000));
            var upperLeft = model.GenericOpening(P(0, 2000, 1000));
            var middle = model.Duct(P(1500, 0, 1000), P(1500, 1000, 1000));

            string text;
            Assert.Equal(Result.Succeeded, model.Run(new AutoNumberCommand(), out text));

            Func<Element, string> number = e => e.LookupParameter("JALNOTIA_OPENING_NUMBER").AsString();
            // Order is by x first, and at equal x the larger y comes first: upperLeft (0, 2000),
            // lowerLeft (0, 0), then x 1500 and x 3000.
            Assert.Equal("1", number(upperLeft));
            Assert.Equal("2", number(lowerLeft));
            Assert.Equal("3", number(middle));
            Assert.Equal("4", number(right));
            Assert.Contains("Openings found: 4\nNumbered: 4", text);
            // The command also binds the number parameter into the document; it is the first
            // binding in the document's map.
            var binding = model.Doc.ParameterBindings.ForwardIterator();
            Assert.True(binding.MoveNext());
            Assert.Equal("JALNOTIA_OPENING_NUMBER", binding.Key.Name);
        }

        [Fact]
        public void OpeningsAreThePipeDuctAndGenericModelInstancesTheViewShows()
        {
            var model = new TestModel();
            var pipe = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var duct = model.Duct(P(1000, 0, 1000), P(1000, 1000, 1000));
            var generic = model.GenericOpening(P(2000, 0, 1000));
            var hidden = model.Pipe(P(3000, 0, 1000), P(3000, 1000, 1000));
            // At height 5000 this pipe lies above the plan's view range and, like the hidden one,
            // must not be found.
            var aboveTheViewRange = model.Pipe(P(4000, 0, 5000), P(4000, 1000, 5000));
            model.Edit(() => model.View.HideElements(new[] { hidden.Id }));

            Assert.True(OpeningDetectionEngine.IsOpeningElement(generic));
            // Neither the pipe's type element nor a level counts as an opening.
            Assert.False(OpeningDetectionEngine.IsOpeningElement(pipe.Document.GetElement(pipe.GetTypeId())));
            Assert.False(OpeningDetectionEngine.IsOpeningElement(model.Of<Level>()));
            var found = OpeningDetectionEngine.GetOpeningsInActiveView(model.Doc, model.View).Select(e => e.Id).ToList();
            // Found openings come back in creation order.
            Assert.Equal(new[] { pipe.Id, duct.Id, generic.Id }, found);
        }

        [Fact]
        public void LifecycleRecordIsReadFromALinkedModelOutsideATransaction()
        {
            var linkedModel = new TestModel();
            var opening = linkedModel.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var unmanaged = linkedModel.Pipe(P(500, 0, 1000), P(500, 1000, 1000));
            linkedModel.Edit(() => OpeningLifecycleService.RegisterGeometry(opening, "Automatic opening created"));
            var host = new TestModel(linkedModel.App);
            // The record is then read through the link document; the host is not modifiable
            // afterwards, so the read needs no transaction.
            var link = host.Edit(() => RevitLinkInstance.Create(host.Doc, RevitLinkType.Create(host.Doc, linkedModel.Doc).Id));

            var linkedOpening = link.GetLinkDocument().GetElement(opening.Id);
            var record = OpeningLifecycleService.Read(linkedOpening);

            Assert.False(host.Doc.IsModifiable);
            // The opening id is the same whether read in its own document or through the link.
            Assert.Equal(OpeningLifecycleService.Read(opening).OpeningId, record.OpeningId);
            Assert.Equal(1, record.Revision);
            Assert.Equal(OpeningLifecycleStatus.Draft, record.Status);
            // An element never registered has no record, and Read returns null for it.
            Assert.Null(OpeningLifecycleService.Read(link.GetLinkDocument().GetElement(unmanaged.Id)));
        }

        [Fact]
        public void ChangeMonitor_RecordsAUsersEditOfAnApprovedOpeningButNotTheAddInsOwnEdits()
        {
            var model = new TestModel();
            // The monitor is started and stopped against a controlled application built on the
            // model's application.
            var controlled = new UIControlledApplication(model.App, Guid.NewGuid());
            var userEdited = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var internallyEdited = model.Pipe(P(500, 0, 1000), P(500, 1000, 1000));
            SetStatus(model, userEdited, OpeningLifecycleStatus.Approved);
            SetStatus(model, internallyEdited, OpeningLifecycleStatus.Approved);
            Action<Element> move = e => model.Edit(() => ElementTransformUtils.MoveElement(model.Doc, e.Id, P(100, 0, 0)));
            OpeningChangeMonitor.Start(controlled);
            try
            {
                // Begin twice then End once leaves one open Begin, so the first move is still an
                // internal edit.
                OpeningChangeMonitor.BeginInternalUpdate();
                OpeningChangeMonitor.BeginInternalUpdate();
                OpeningChangeMonitor.EndInternalUpdate();
                move(internallyEdited);
                OpeningChangeMonitor.EndInternalUpdate();
                // After the matching End nothing is open, so this move counts as a user edit.
                move(userEdited);
            }
            finally
            {
                // Stop runs in finally so a failing step does not leave the monitor running into
                // later tests.
                OpeningChangeMonitor.Stop(controlled);
            }

            var edited = OpeningLifecycleService.Read(userEdited);
            Assert.Equal(OpeningLifecycleStatus.ChangedAfterApproval, edited.Status);
            // The user edit raises the revision from 1 to 2 and records its change text.
            Assert.Equal(2, edited.Revision);
            Assert.Equal("Geometry changed by user", edited.LastChange);
            var untouched = OpeningLifecycleService.Read(internallyEdited);
            Assert.Equal(OpeningLifecycleStatus.Approved, untouched.Status);
            Assert.Equal(1, untouched.Revision);
        }
    }
}
