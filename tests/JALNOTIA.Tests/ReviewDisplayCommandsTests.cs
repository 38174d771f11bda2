/*
 * Exercises the review and display commands that act on the openings of the active view or of the
 * current selection: scanning, submitting, initializing existing markers, showing lifecycle
 * records, statistics, colouring, link focus and status filtering. Each test builds a TestModel
 * with pipes, ducts and generic openings and may give some of them a lifecycle record through
 * Manage. It then runs a command through RunOn and asserts on both the reported text and the model
 * state the command left behind. Several tests run a command a second time to check that it
 * reports nothing left to do.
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
    public class ReviewDisplayCommandsTests
    {
        /// <summary>
        /// Gives the opening a lifecycle record inside one edit and, when a status is given,
        /// applies it through ApplyCloudState; a false return fails the test with the returned
        /// error.
        /// </summary>
        private static void Manage(TestModel model, Element opening, string status = null)
        {
            model.Edit(() =>
            {
                OpeningLifecycleService.RegisterGeometry(opening, "Automatic opening created");
                string error;
                if (status != null) Assert.True(OpeningLifecycleService.ApplyCloudState(opening, status, 1, "", "", "", out error), error);
            });
        }

        private static void Select(TestModel model, params Element[] elements)
        {
            // Replaces the UI selection, which the selection-based commands read.
            model.UiApp.ActiveUIDocument.Selection.SetElementIds(elements.Select(x => x.Id).ToList());
        }

        [Fact]
        public void Scan_ReportsAndSelectsTheOpeningsOfTheView()
        {
            var model = new TestModel();
            var pipe = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var duct = model.Duct(P(1000, 0, 1000), P(1000, 1000, 1000));
            var generic = model.GenericOpening(P(2000, 0, 1000));
            Manage(model, pipe);

            string text;
            // Scan needs no selection; it works on every opening in the active view.
            model.Run(new ScanOpeningsCommand(), out text);

            // Counts are grouped by category; only the pipe has a lifecycle record, and none is
            // numbered yet.
            Assert.Contains("Openings in view: 3\n\nDucts: 1\nGeneric Models: 1\nPipes: 1\n\nNumbered: 0\nManaged (lifecycle record): 1", text);
            // The scan also selects every opening it found.
            Assert.Equal(new[] { pipe.Id, duct.Id, generic.Id }, model.UiApp.ActiveUIDocument.Selection.GetElementIds());
            // A fresh, empty model checks the message for a view without openings.
            Assert.Contains("No openings found in active view.", RunOn(new TestModel(), new ScanOpeningsCommand()));
        }

        private static string RunOn(TestModel model, IExternalCommand command)
        {
            string text;
            model.Run(command, out text);
            return text;
        }

        [Fact]
        public void SubmitReview_MakesSelectedOpeningsPendingAndSkipsThoseWithoutARecord()
        {
            var model = new TestModel();
            var managed = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var unmanaged = model.Pipe(P(500, 0, 1000), P(500, 1000, 1000));
            Manage(model, managed);
            // Running before Select checks that an empty selection only produces a prompt.
            Assert.Contains("Select one or more openings first.", RunOn(model, new PendingOpeningsCommand()));
            Select(model, managed, unmanaged);

            var text = RunOn(model, new PendingOpeningsCommand());

            var record = OpeningLifecycleService.Read(managed);
            // Submitting moves the record to Submitted and raises its revision to 2.
            Assert.Equal(OpeningLifecycleStatus.Submitted, record.Status);
            Assert.Equal(2, record.Revision);
            Assert.NotEqual("", record.SubmittedAtUtc);
            // The display status follows the record: Submitted shows as PENDING, drawn with the
            // yellow line colour (255, 210, 0).
            Assert.Equal("PENDING", StatusService.GetStatus(managed));
            Assert.Equal(new Color(255, 210, 0), model.View.GetElementOverrides(managed.Id).ProjectionLineColor);
            Assert.Contains("Submitted (PENDING): 1\nSkipped: 1", text);
            // The pipe without a record is skipped with a per-element reason instead of failing
            // the whole run.
            Assert.Contains("Element " + unmanaged.Id.Value + ": The opening has no lifecycle record; run Initialize first.", text);
            // A second run on the same selection reports the pipe as already submitted.
            Assert.Contains("The opening is already submitted.", RunOn(model, new PendingOpeningsCommand()));
        }

        [Fact]
        public void Initialize_GivesExistingMarkersARecordWithoutMovingThemKeepingTheirSourceKeyAndOnlyOnce()
        {
            var model = new TestModel();
            // The extra 150 is expected to come back as the opening size Ø150 mm.
            var pipe = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000), 150);
            var duct = model.Duct(P(1000, 0, 1000), P(1000, 1000, 1000));
            var generic = model.GenericOpening(P(2000, 0, 1000));
            var before = ((LocationCurve)pipe.Location).Curve.GetEndPoint(1);
            // Gives the duct metadata that holds only a source key, which initialization must
            // keep.
            model.Edit(() => OpeningMetadataService.Write(duct, "", "", "", "abc-link:def-element"));

            // Two markers are found, the pipe and the duct; the generic model is not counted and
            // gets no record.
            Assert.Contains("Markers found: 2\nInitialized: 2\nAlready initialized: 0", RunOn(model, new InitializeExistingOpeningsCommand()));

            Assert.Equal(OpeningLifecycleStatus.Draft, OpeningLifecycleService.Read(pipe).Status);
            Assert.Null(OpeningLifecycleService.Read(generic));
            // Initialization must not move geometry, so the pipe's end point is compared before
            // and after.
            Assert.True(before.IsAlmostEqualTo(((LocationCurve)pipe.Location).Curve.GetEndPoint(1)));
            Assert.Equal("ROUND", OpeningMetadataService.Read(pipe).Shape);
            Assert.Equal("Ø150 mm", OpeningMetadataService.Read(pipe).OpeningSize);
            Assert.Equal("RECTANGULAR", OpeningMetadataService.Read(duct).Shape);
            Assert.Equal("abc-link:def-element", OpeningMetadataService.Read(duct).SourceKey);
            var id = OpeningLifecycleService.Read(pipe).OpeningId;
            // A second run finds both markers already initialized and keeps the pipe's OpeningId
            // unchanged.
            Assert.Contains("Initialized: 0\nAlready initialized: 2", RunOn(model, new InitializeExistingOpeningsCommand()));
            Assert.Equal(id, OpeningLifecycleService.Read(pipe).OpeningId);
        }

        [Fact]
        public void LifecycleInfo_ShowsTheRecordsOfTheSelectedOpenings()
        {
            var model = new TestModel();
            var managed = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var unmanaged = model.Duct(P(1000, 0, 1000), P(1000, 1000, 1000));
            // The pipe gets status CHANGES_REQUIRED through Manage; the duct stays without a
            // record.
            Manage(model, managed, OpeningLifecycleStatus.ChangesRequired);
            Select(model, managed, unmanaged);

            var text = RunOn(model, new OpeningLifecycleInfoCommand());

            // Each opening's block starts with its JALNOTIA ID, followed by its revision and
            // status.
            Assert.Contains("JALNOTIA ID: " + OpeningLifecycleService.Read(managed).OpeningId + "\n  Revision: 1\n  Status: CHANGES_REQUIRED", text);
            // The last change is the one ApplyCloudState recorded, not the text passed to
            // RegisterGeometry.
            Assert.Contains("Last change: Cloud state applied", text);
            Assert.Contains("Element " + unmanaged.Id.Value + "\n  No lifecycle record.", text);
        }

        [Fact]
        public void Statistics_CountsTheViewsOpeningsByStatus()
        {
            var model = new TestModel();
            Manage(model, model.Pipe(P(0, 0, 1000), P(0, 1000, 1000)), OpeningLifecycleStatus.Approved);
            Manage(model, model.Pipe(P(500, 0, 1000), P(500, 1000, 1000)), OpeningLifecycleStatus.Approved);
            Manage(model, model.Duct(P(1000, 0, 1000), P(1000, 1000, 1000)), OpeningLifecycleStatus.ChangedAfterApproval);
            model.GenericOpening(P(2000, 0, 1000));

            // Statuses fall into four buckets: the two Approved pipes count as APPROVED, while the
            // ChangedAfterApproval duct and the generic model without a record both count as NOT
            // REVIEWED, giving 2 + 2 = 4.
            Assert.Contains("Total: 4\n\nAPPROVED: 2\nPENDING: 0\nREJECTED: 0\nNOT REVIEWED: 2\n\nDucts: 1\nGeneric Models: 1\nPipes: 2\n\nNumbered: 0\nManaged (lifecycle record): 3",
                RunOn(model, new StatisticsCommand()));
        }

        [Fact]
        public void ClearColors_RemovesTheColoursColorStatusSet()
        {
            var model = new TestModel();
            var pipe = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            // Colouring gives even the unmanaged pipe a valid projection line colour, which the
            // clear command must then remove.
            RunOn(model, new ColorOpeningsCommand());
            Assert.True(model.View.GetElementOverrides(pipe.Id).ProjectionLineColor.IsValid);

            Assert.Contains("Colors removed from 1 openings.", RunOn(model, new ClearOpeningColorsCommand()));

            Assert.False(model.View.GetElementOverrides(pipe.Id).ProjectionLineColor.IsValid);
            // Clearing also resets the surface pattern to InvalidElementId, not only the line
            // colour.
            Assert.Equal(ElementId.InvalidElementId, model.View.GetElementOverrides(pipe.Id).SurfaceForegroundPatternId);
        }

        [Fact]
        public void Focus_HidesOnlyServiceLinksAndResetRestoresOnlyThose()
        {
            var model = new TestModel();
            var links = new Dictionary<string, RevitLinkInstance>();
            // Five linked models, one per discipline; the empty key stands for a link left without
            // any mapping.
            foreach (var discipline in new[] { "Structure", "Architecture", "Plumbing", "Electrical", "" })
            {
                var linked = new TestModel(model.App);
                linked.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
                links[discipline] = model.Edit(() => RevitLinkInstance.Create(model.Doc, RevitLinkType.Create(model.Doc, linked.Doc).Id));
            }
            model.Edit(() =>
            {
                // Mappings are keyed by the UniqueId of the link type, not of the instance.
                ModelDisciplineService.SaveMappings(model.Doc, links.ToDictionary(x => model.Doc.GetElement(x.Value.GetTypeId()).UniqueId, x => x.Key));
                // Electrical is hidden by hand first, so the later reset must leave it hidden.
                model.View.HideElements(new[] { links["Electrical"].Id });
            });
            Func<string, bool> hidden = d => links[d].IsHidden(model.View);

            var text = RunOn(model, new OpeningsFocusCommand());

            // Only Plumbing is newly hidden; Electrical was already hidden, and the unmapped link
            // is named as staying visible.
            Assert.Contains("Service links hidden: 1", text);
            Assert.Contains("Links without a Related Discipline mapping stay visible: " + links[""].Name, text);
            Assert.True(hidden("Plumbing"));
            Assert.False(hidden("Structure") || hidden("Architecture") || hidden(""));
            // Reset restores only what focus hid, so Electrical stays hidden, and a second reset
            // finds nothing to restore.
            Assert.Contains("Links restored: 1", RunOn(model, new ResetOpeningsFocusCommand()));
            Assert.False(hidden("Plumbing"));
            Assert.True(hidden("Electrical"));
            Assert.Contains("No links were hidden by JALNOTIA Openings Focus in this view.", RunOn(model, new ResetOpeningsFocusCommand()));
        }

        [Fact]
        public void Filter_IsolatesOneStatusAndResetFilterEndsIt()
        {
            var model = new TestModel();
            var approved = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var draft = model.Pipe(P(500, 0, 1000), P(500, 1000, 1000));
            Manage(model, approved, OpeningLifecycleStatus.Approved);
            Manage(model, draft);
            // Lists the ids of openings still visible in the active view, so isolation can be
            // checked directly.
            Func<IEnumerable<ElementId>> visible = () => OpeningDetectionEngine.GetOpeningsInActiveView(model.Doc, model.View).Select(x => x.Id);

            // CommandLink4 picks NOT REVIEWED in the filter dialog, which matches only the draft
            // pipe.
            TaskDialog.QueueAnswer(TaskDialogResult.CommandLink4);
            Assert.Contains("NOT REVIEWED: 1 of 2 openings isolated.", RunOn(model, new FilterOpeningsCommand()));
            Assert.Equal(new[] { draft.Id }, visible());

            // The reset brings back both pipes, and a second reset reports that no filter is
            // active.
            Assert.Contains("Temporary filter reset.", RunOn(model, new ResetFilterCommand()));
            Assert.Equal(new[] { approved.Id, draft.Id }, visible());
            Assert.Contains("No temporary filter is active in this view.", RunOn(model, new ResetFilterCommand()));
            // CommandLink3 picks REJECTED, a status no opening here has.
            TaskDialog.QueueAnswer(TaskDialogResult.CommandLink3);
            Assert.Contains("No REJECTED openings in active view.", RunOn(model, new FilterOpeningsCommand()));
        }
    }
}
