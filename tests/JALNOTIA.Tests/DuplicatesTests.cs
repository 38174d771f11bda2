/*
 * Exercises duplicate-opening detection and its review step on a test model. Scan runs the same
 * detection and grouping the command uses and flattens the groups into numbered rows. Delete marks
 * rows by element and applies the review. The tests check four things: near-coincident pipes and
 * ducts are grouped while one 5 mm away is not, a group can never be emptied, a deletion Revit
 * would extend to an unchecked duplicate is rolled back, and reviewing one group without deleting
 * selects its elements.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;

namespace JALNOTIA.Tests
{
    public class DuplicatesTests
    {
        /// <summary>The scan and grouping Execute does before its review window, as rows.</summary>
        private static List<DuplicateRow> Scan(TestModel model)
        {
            // Snapshots that come back null are dropped before grouping, so an element that cannot
            // be snapshotted never appears as a row.
            var items = OpeningDetectionEngine.GetOpeningsInActiveView(model.Doc, model.View)
                .Select(OpeningSnapshot.Create).Where(s => s != null).ToList();
            // Groups are numbered from 1 in the order DuplicateDetector returns them, and every
            // snapshot in a group gets that number; two pairs therefore give 1,1,2,2.
            return DuplicateDetector.Find(items)
                .SelectMany((group, index) => group.Select(s => new DuplicateRow { Group = index + 1, ElementId = s.Id.Value }))
                .ToList();
        }

        private static Result Delete(TestModel model, List<DuplicateRow> rows, params Element[] checkedElements)
        {
            // Every row's flag is reassigned, not just the checked ones, so a row list reused
            // across calls (as in the second test) carries no Delete flag from an earlier attempt.
            foreach (var row in rows) row.Delete = checkedElements.Any(e => e.Id.Value == row.ElementId);
            string message = "";
            // A null group with true asks for deletion; the third test passes group 1 with false
            // to select that group instead.
            return DuplicateOpeningsCommand.ApplyReview(model.UiApp.ActiveUIDocument, rows, null, true, ref message);
        }

        [Fact]
        public void FindDuplicates_GroupsCopiesWithin2mmAndDeletesOnlyTheCheckedOnes()
        {
            var model = new TestModel();
            var pipe = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var copy1mm = model.Pipe(P(1, 0, 1000), P(1, 1000, 1000));
            // Five units off the first pipe, outside the 2 mm grouping distance, so it must stay
            // ungrouped and survive.
            var apart5mm = model.Pipe(P(5, 0, 1000), P(5, 1000, 1000));
            var duct = model.Duct(P(1000, 0, 1000), P(1000, 1000, 1000));
            // Same endpoints as the duct but reversed, so grouping must not depend on the
            // direction a segment runs.
            var ductCopy = model.Duct(P(1000, 1000, 1000), P(1000, 0, 1000));

            var rows = Scan(model);
            // apart5mm is absent, and each group lists its members in creation order.
            Assert.Equal(new[] { pipe.Id.Value, copy1mm.Id.Value, duct.Id.Value, ductCopy.Id.Value }, rows.Select(r => r.ElementId));
            Assert.Equal(new[] { 1, 1, 2, 2 }, rows.Select(r => r.Group));

            Assert.Equal(Result.Succeeded, Delete(model, rows, copy1mm, ductCopy));

            Assert.False(copy1mm.IsValidObject || ductCopy.IsValidObject);
            Assert.True(pipe.IsValidObject && apart5mm.IsValidObject && duct.IsValidObject);
            Assert.Contains("Deleted checked duplicates: 2\nAdditional dependent elements removed by Revit: 0", TaskDialog.TakeShown().Last().Text);
        }

        [Fact]
        public void FindDuplicates_RefusesToEmptyAGroupAndRollsBackADeletionThatWouldTakeAnUncheckedElement()
        {
            var model = new TestModel();
            var host = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            // Two identical pipes plus two identical openings hosted on the first pipe give two
            // groups; deleting that pipe lets Revit take its hosted openings too.
            var hostCopy = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var hosted = model.GenericOpening(P(0, 500, 1000), host);
            var hostedCopy = model.GenericOpening(P(0, 500, 1000), host);
            var rows = Scan(model);
            Assert.Equal(2, rows.Select(r => r.Group).Distinct().Count());

            // Checking both pipes would leave their group with nothing kept, so the review is
            // refused before anything is deleted.
            Assert.Equal(Result.Cancelled, Delete(model, rows, host, hostCopy));
            Assert.Contains("Keep at least one opening in every group.", TaskDialog.TakeShown().Last().Text);

            // Each group keeps one unchecked member here, but deleting host also removes
            // hostedCopy, an unchecked duplicate, so the whole deletion is undone.
            Assert.Equal(Result.Cancelled, Delete(model, rows, host, hosted));
            Assert.Contains("Revit would also delete an unchecked duplicate", TaskDialog.TakeShown().Last().Text);
            Assert.True(new Element[] { host, hostCopy, hosted, hostedCopy }.All(e => e.IsValidObject));
        }

        [Fact]
        public void FindDuplicates_ShowGroupSelectsItsElements()
        {
            var model = new TestModel();
            var pipe = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            var copy = model.Pipe(P(0, 0, 1000), P(0, 1000, 1000));
            string message = "";

            DuplicateOpeningsCommand.ApplyReview(model.UiApp.ActiveUIDocument, Scan(model), 1, false, ref message);

            // Selection holds the group's elements in row order and nothing is deleted.
            Assert.Equal(new[] { pipe.Id, copy.Id }, model.UiApp.ActiveUIDocument.Selection.GetElementIds());
            Assert.True(copy.IsValidObject);
        }
    }
}
