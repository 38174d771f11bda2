/*
 * Numbers the openings found in the active Revit view by writing sequential text values into the
 * JALNOTIA_OPENING_NUMBER parameter. Execute first makes sure the parameter exists, in a
 * transaction of its own, and stops if that fails. It then gets openings from
 * OpeningDetectionEngine, reduces each one to a single point through GetElementPoint, and projects
 * that point onto the view's right and up directions. The openings are sorted left to right, then
 * top to bottom, and numbered inside a second transaction. A closing dialog reports how many
 * openings were numbered and how many were skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    [Transaction(TransactionMode.Manual)]
    public class AutoNumberCommand : IExternalCommand
    {
        /// <summary>
        /// Holds an opening, its chosen point, and that point's distances along the view's right
        /// and up axes, which are used only as sort keys.
        /// </summary>
        private class NumberItem
        {
            public Element Element { get; set; }
            public XYZ Point { get; set; }
            public double Horizontal { get; set; }
            public double Vertical { get; set; }
        }

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                Document doc = commandData.Application.ActiveUIDocument.Document;
                View view = doc.ActiveView;
                Autodesk.Revit.ApplicationServices.Application app = commandData.Application.Application;

                string parameterStatus;
                // The parameter is committed in a separate transaction before numbering starts, so
                // LookupParameter can find it later; on failure this transaction is rolled back
                // and the status text is shown.
                using (Transaction createParameterTransaction = new Transaction(doc, "JALNOTIA Create Opening Number Parameter"))
                {
                    createParameterTransaction.Start();

                    if (!JalnotiaNumberParameterService.EnsureParameter(doc, app, out parameterStatus))
                    {
                        createParameterTransaction.RollBack();

                        TaskDialog.Show(
                            "JALNOTIA - Auto Number",
                            "Could not prepare JALNOTIA_OPENING_NUMBER.\n\n" + parameterStatus);

                        return Result.Failed;
                    }

                    createParameterTransaction.Commit();
                }

                List<Element> openings = OpeningDetectionEngine.GetOpeningsInActiveView(doc, view);

                // Finding no openings is not treated as an error: the user is told and the command
                // returns Succeeded.
                if (openings == null || openings.Count == 0)
                {
                    TaskDialog.Show(
                        "JALNOTIA - Auto Number",
                        "No openings found in active view.");

                    return Result.Succeeded;
                }

                XYZ right = view.RightDirection;
                XYZ up = view.UpDirection;

                // A missing or near-zero direction (length under 0.001) falls back to world X or
                // Y; normalizing afterwards makes the dot products plain distances along each
                // axis.
                if (right == null || right.GetLength() < 0.001)
                    right = XYZ.BasisX;

                if (up == null || up.GetLength() < 0.001)
                    up = XYZ.BasisY;

                right = right.Normalize();
                up = up.Normalize();

                List<NumberItem> items = new List<NumberItem>();

                foreach (Element element in openings)
                {
                    if (element == null) continue;

                    XYZ point = GetElementPoint(element, view);
                    // Elements with neither a location nor a bounding box are dropped here, so
                    // they get no number and are not counted as missing, yet they are still
                    // included in the Openings found total.
                    if (point == null) continue;

                    NumberItem item = new NumberItem();
                    item.Element = element;
                    item.Point = point;
                    item.Horizontal = point.DotProduct(right);
                    item.Vertical = point.DotProduct(up);

                    items.Add(item);
                }

                // Example: points with (horizontal, vertical) of (2,5), (2,1) and (1,0) sort as
                // (1,0), (2,5), (2,1). Element id breaks exact ties so the order is repeatable;
                // the keys are compared as exact doubles.
                List<NumberItem> sorted = items
                    .OrderBy(x => x.Horizontal)
                    .ThenByDescending(x => x.Vertical)
                    .ThenBy(x => x.Element.Id.Value)
                    .ToList();

                int done = 0;
                int missingParam = 0;
                int readOnlyParam = 0;

                using (Transaction tr = new Transaction(doc, "JALNOTIA Auto Number Openings"))
                {
                    tr.Start();

                    // The number advances only after a successful Set, so skipped elements leave
                    // no gaps in the sequence.
                    int number = 1;

                    foreach (NumberItem item in sorted)
                    {
                        Parameter param = item.Element.LookupParameter("JALNOTIA_OPENING_NUMBER");

                        if (param == null)
                        {
                            missingParam++;
                            continue;
                        }

                        if (param.IsReadOnly)
                        {
                            readOnlyParam++;
                            continue;
                        }

                        string value = number.ToString();
                        bool ok = false;

                        // Parameters that do not store strings are neither set nor counted, so
                        // Numbered plus the two skip counts can be less than Openings found.
                        if (param.StorageType == StorageType.String)
                        {
                            ok = param.Set(value);
                        }

                        if (ok)
                        {
                            done++;
                            number++;
                        }
                    }

                    tr.Commit();
                }

                TaskDialog.Show(
                    "JALNOTIA - Auto Number",
                    "Openings found: " + openings.Count +
                    "\nNumbered: " + done +
                    "\n\nMissing JALNOTIA_OPENING_NUMBER: " + missingParam +
                    "\nRead-only: " + readOnlyParam
                );

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception is shown with its full text and the command reports Failed.
                TaskDialog.Show("JALNOTIA - Auto Number Error", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns the element's location point if it has one; otherwise the midpoint of its
        /// location curve at normalized parameter 0.5; otherwise the centre of its bounding box in
        /// this view, or of its model bounding box; otherwise null.
        /// </summary>
        private static XYZ GetElementPoint(Element element, View view)
        {
            if (element == null) return null;

            LocationPoint locationPoint = element.Location as LocationPoint;
            if (locationPoint != null)
                return locationPoint.Point;

            LocationCurve locationCurve = element.Location as LocationCurve;
            if (locationCurve != null && locationCurve.Curve != null)
            {
                try
                {
                    // If evaluating the curve throws, the error is swallowed so that the
                    // bounding-box fallback below can still supply a point.
                    return locationCurve.Curve.Evaluate(0.5, true);
                }
                catch
                {
                }
            }

            BoundingBoxXYZ box = element.get_BoundingBox(view);

            if (box == null)
            {
                box = element.get_BoundingBox(null);
            }

            if (box == null)
                return null;

            return new XYZ(
                (box.Min.X + box.Max.X) / 2.0,
                (box.Min.Y + box.Max.Y) / 2.0,
                (box.Min.Z + box.Max.Z) / 2.0
            );
        }
    }
}
