/*
 * Drives the model-discipline workflow on linked test models. Mappings from linked source models
 * to disciplines are saved from the window's dictionary, and the fill command writes the mapped
 * discipline into each automatic opening marker's Related Discipline parameter. Crossings helpers
 * build a host with a wall and links, map links to disciplines and find the marker made for a
 * source element. The tests first map the links to empty values, create markers, then remap before
 * filling. They cover replacing stored mappings, trimming values, preserving user-set values, and
 * reporting unmapped sources and read-only parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;

namespace JALNOTIA.Tests
{
    public class ModelDisciplineTests
    {
        [Fact]
        public void ModelDisciplines_SavesTheWindowsMappingsInPlaceOfTheStoredOnesUnderTheKeyOpeningsResolveTo()
        {
            var mep = new TestModel();
            var pipe = mep.Pipe(P(0, -1000, 1500), P(0, 500, 1500));
            var host = Crossings.Host(mep);
            var link = Crossings.Link(host, mep);
            // Seeds a mapping under a key that no link resolves to, so Save must replace the
            // stored mappings rather than merge into them.
            host.Edit(() => ModelDisciplineService.SaveMappings(host.Doc, new Dictionary<string, string> { { "removed-model", "Civil" } }));
            var choice = ModelDisciplineService.GetModelChoices(host.Doc).Single();
            // The padded value checks that Save trims it; the key is the one GetModelChoices
            // reports for the single link.
            var fromWindow = new Dictionary<string, string> { { choice.ModelKey, " Mechanical " } };

            Assert.Equal(Result.Succeeded, ConfigureModelDisciplinesCommand.Save(host.Doc, fromWindow));

            Assert.Equal(new Dictionary<string, string> { { choice.ModelKey, "Mechanical" } }, ModelDisciplineService.LoadMappings(host.Doc));
            Assert.Contains("Model mapping saved.", TaskDialog.TakeShown().Single().Text);
            Assert.True(choice.IsLoaded);
            // An opening reference is the link's unique id and the source element's unique id
            // joined by a colon, and it must resolve to the key the window saved under.
            Assert.Equal(new[] { choice.ModelKey },
                ModelDisciplineWorkflow.RequiredModelKeys(host.Doc, new[] { link.UniqueId + ":" + pipe.UniqueId }));
        }

        [Fact]
        public void FillDiscipline_BehindItsLicenceCheckFillsEmptyValuesFromTheSourceModelAndReportsUnmappedOnes()
        {
            var plumbing = new TestModel();
            var empty = plumbing.Pipe(P(0, -1000, 1500), P(0, 500, 1500));
            var userSet = plumbing.Pipe(P(1000, -1000, 1500), P(1000, 500, 1500));
            var hvac = new TestModel(plumbing.App);
            var duct = hvac.Duct(P(3000, -1000, 1500), P(3000, 500, 1500));
            var host = Crossings.Host(plumbing);
            Crossings.Wall(host, 0);
            var plumbingLink = Crossings.Link(host, plumbing);
            var hvacLink = Crossings.Link(host, hvac);
            // Both links map to empty values, so marker creation assigns no discipline and reports
            // all three markers as unmapped.
            Crossings.Map(host, (plumbingLink, ""), (hvacLink, ""));
            string text;
            Crossings.Create(host, out text);
            Assert.Contains("Unmapped: 3", text);
            // Only the plumbing link gets a discipline, so the duct from the HVAC link stays
            // unmapped.
            Crossings.Map(host, (plumbingLink, "Plumbing"), (hvacLink, ""));
            Func<Element, Parameter> discipline = source => Crossings.Marker(host, source).LookupParameter("Related Discipline");
            // A value the user set before filling must be preserved, not overwritten.
            host.Edit(() => discipline(userSet).Set("Fire"));

            // Running the full command returns Cancelled and writes nothing; Fill is then called
            // directly past that gate.
            Assert.Equal(Result.Cancelled, host.Run(new FillOpeningDisciplinesCommand(), out text));
            Assert.Null(discipline(empty).AsString());

            // Queues Yes for the confirmation Fill shows first; shown[0] is that prompt and
            // shown[1] the report.
            TaskDialog.QueueAnswer(TaskDialogResult.Yes);
            Assert.Equal(Result.Succeeded, FillOpeningDisciplinesCommand.Fill(host.Data));

            var shown = TaskDialog.TakeShown();
            // All three automatic openings are counted, including the user-set one and the
            // unmapped one.
            Assert.Contains("Fill empty Related Discipline on 3 automatic openings?", shown[0].Text);
            Assert.Equal("Related Discipline:\nAssigned: 1\nPreserved: 1\nUnmapped: 1\nElement " + Crossings.Marker(host, duct).Id.Value
                + ": The source model has no Related Discipline mapping.", shown[1].Text);
            // The unmapped duct's marker still has no value, read as null and shown here as empty.
            Assert.Equal(new[] { "Plumbing", "Fire", "" }, new Element[] { empty, userSet, duct }.Select(e => discipline(e).AsString() ?? ""));
        }

        [Fact]
        public void FillDiscipline_ReportsAReadOnlyRelatedDisciplineAndLeavesItEmpty()
        {
            var mep = new TestModel();
            var pipe = mep.Pipe(P(0, -1000, 1500), P(0, 500, 1500));
            var host = Crossings.Host(mep);
            Crossings.Wall(host, 0);
            var link = Crossings.Link(host, mep);
            Crossings.Map(host, (link, ""));
            string text;
            Crossings.Create(host, out text);
            Crossings.Map(host, (link, "Plumbing"));
            var marker = Crossings.Marker(host, pipe);
            // Making the parameter read-only means Fill must skip and report it instead of
            // failing.
            marker.LookupParameter("Related Discipline").IsReadOnly = true;

            TaskDialog.QueueAnswer(TaskDialogResult.Yes);
            Assert.Equal(Result.Succeeded, FillOpeningDisciplinesCommand.Fill(host.Data));

            Assert.Equal("Related Discipline:\nReadOnly: 1\nElement " + marker.Id.Value + ": Related Discipline is read-only.",
                TaskDialog.TakeShown().Last().Text);
            // The read-only value is left unset even though its link is mapped to Plumbing.
            Assert.Null(marker.LookupParameter("Related Discipline").AsString());
        }
    }
}
