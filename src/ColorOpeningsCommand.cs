/*
 * Colors each opening found in the active view by its review status and reports how many fell
 * under each status. Execute passes the active document and view to RefreshColors, then shows
 * either that method's error text or the tallies. RefreshColors builds four overrides that share
 * the document's first solid fill pattern and applies them in a single transaction, with the
 * status from StatusService choosing both the override and the counter.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// Error stays empty on success; Execute treats any non-blank text as a failure and shows it
    /// instead of the counts.
    /// </summary>
    internal sealed class JalnotiaOpeningColorResult
    {
        internal string Error = "";
        /// <summary>
        /// Counts every entry the detection returned, including null entries skipped in the loop,
        /// so the four status counts can add up to less than this.
        /// </summary>
        internal int Total;
        internal int Approved;
        internal int Pending;
        internal int Rejected;
        internal int NotReviewed;
    }

    [Transaction(TransactionMode.Manual)]
    public class ColorOpeningsCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            View view = doc.ActiveView;
            JalnotiaOpeningColorResult result = RefreshColors(doc, view);
            // Both branches return Succeeded, so a failed refresh shows up only in the dialog, not
            // as a command failure.
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                TaskDialog.Show("JALNOTIA - Color Openings", result.Error);
                return Result.Succeeded;
            }

            TaskDialog.Show(
                "JALNOTIA - Color Openings",
                "Total: " + result.Total +
                "\n\nAPPROVED: " + result.Approved +
                "\nPENDING: " + result.Pending +
                "\nREJECTED: " + result.Rejected +
                "\nNOT REVIEWED: " + result.NotReviewed);

            return Result.Succeeded;
        }

        internal static JalnotiaOpeningColorResult RefreshColors(Document doc, View view)
        {
            JalnotiaOpeningColorResult result = new JalnotiaOpeningColorResult();
            // A template view is handled like a missing view and ends the refresh with an error
            // before any transaction opens.
            if (doc == null || view == null || view.IsTemplate)
            {
                result.Error = "Open a model view before coloring openings.";
                return result;
            }

            var openings = OpeningDetectionEngine.GetOpeningsInActiveView(doc, view);
            if (openings == null || openings.Count == 0)
            {
                result.Error = "No openings found in active view.";
                return result;
            }

            result.Total = openings.Count;
            ElementId solidFillId = GetSolidFillPatternId(doc);

            // The four overrides are built once and reused for every element: green for approved,
            // yellow for pending, red for rejected, grey for anything else.
            var approvedOverride = CreateOverride(solidFillId, new Color(0, 190, 0));
            var pendingOverride = CreateOverride(solidFillId, new Color(255, 210, 0));
            var rejectedOverride = CreateOverride(solidFillId, new Color(220, 0, 0));
            var neutralOverride = CreateOverride(solidFillId, new Color(180, 180, 180));

            // Revit requires a transaction for view override changes; all elements are changed in
            // one transaction, so the refresh commits as a single step.
            using (Transaction tx = new Transaction(doc, "JALNOTIA Refresh Opening Colors"))
            {
                tx.Start();

                foreach (var element in openings)
                {
                    if (element == null) continue;

                    var status = StatusService.GetStatus(element);

                    // Matching is exact and case-sensitive; a null status, lower-case text or any
                    // other value falls to default, gets grey and is counted as not reviewed.
                    switch (status)
                    {
                        case "APPROVED":
                            view.SetElementOverrides(element.Id, approvedOverride);
                            result.Approved++;
                            break;
                        case "PENDING":
                            view.SetElementOverrides(element.Id, pendingOverride);
                            result.Pending++;
                            break;
                        case "REJECTED":
                            view.SetElementOverrides(element.Id, rejectedOverride);
                            result.Rejected++;
                            break;
                        default:
                            view.SetElementOverrides(element.Id, neutralOverride);
                            result.NotReviewed++;
                            break;
                    }
                }

                tx.Commit();
            }

            return result;
        }

        private static OverrideGraphicSettings CreateOverride(ElementId solidFillId, Color color)
        {
            var o = new OverrideGraphicSettings();
            o.SetProjectionLineColor(color);
            o.SetCutLineColor(color);

            // Without a solid fill pattern only the line colors are set, and surface and cut fills
            // are left without an override.
            if (solidFillId != null && solidFillId != ElementId.InvalidElementId)
            {
                o.SetSurfaceForegroundPatternId(solidFillId);
                o.SetSurfaceForegroundPatternColor(color);
                o.SetCutForegroundPatternId(solidFillId);
                o.SetCutForegroundPatternColor(color);
            }
            return o;
        }

        private static ElementId GetSolidFillPatternId(Document doc)
        {
            // Takes the first solid fill pattern the collector yields and returns InvalidElementId
            // when there is none, which CreateOverride checks for.
            var fill = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(x => x.GetFillPattern() != null &&
                                     x.GetFillPattern().IsSolidFill);

            return fill == null ? ElementId.InvalidElementId : fill.Id;
        }
    }
}
