/*
 * Places leader tags on pipes, ducts and generic-model openings in the active Revit view. It picks
 * each tag head position with an in-memory layout grid, so new heads avoid existing tag heads and
 * new leaders avoid crossing existing ones. Execute checks the view and looks up the three tag
 * families by name. It gets openings from OpeningDetectionEngine, seeds a TagLayout with every tag
 * already in the view, and then, inside one transaction, finds a spot for each untagged opening,
 * creates the tag, bends its leader and reserves the space it uses. StraightenSelectedLeaders
 * snaps the heads of selected tags onto a straight leader, and AlignExistingTags hands off to
 * JalnotiaArrangeTagsService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// Manual mode means the Revit API does not wrap the command in a transaction, so every model
    /// change below runs inside the Transaction objects the command opens itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PlaceTagsCommand : IExternalCommand
    {
        /// <summary>
        /// Layout distances are written as millimetres on paper and multiplied by view.Scale to get
        /// model feet, Revit's internal unit. For example, at scale 100 the 28 mm fallback offset
        /// becomes 28 × 100 / 304.8 ≈ 9.19 ft.
        /// </summary>
        private const double MM_TO_FT = 1.0 / 304.8;
        /// <summary>
        /// These family names are compared case-insensitively with Family.Name, both by
        /// FindJalnotiaTagType and by IsJalnotiaTag.
        /// </summary>
        private const string PIPE_TAG_FAMILY = "JALNOTIA_PIPE_TAG";
        private const string DUCT_TAG_FAMILY = "JALNOTIA_DUCT_TAG";
        private const string OPENING_TAG_FAMILY = "JALNOTIA_OPENING_TAG";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                JalnotiaLogService.CommandStart("Place Tags");
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                if (uiDoc == null) { TaskDialog.Show("JALNOTIA - Place Tags", "No active Revit document."); return Result.Cancelled; }
                Document doc = uiDoc.Document; View view = doc.ActiveView;
                if (view == null || view.IsTemplate) { TaskDialog.Show("JALNOTIA - Place Tags", "The active view cannot be used."); return Result.Cancelled; }
                FamilySymbol pipeType = FindJalnotiaTagType(doc, PIPE_TAG_FAMILY);
                FamilySymbol ductType = FindJalnotiaTagType(doc, DUCT_TAG_FAMILY);
                FamilySymbol openingType = FindJalnotiaTagType(doc, OPENING_TAG_FAMILY);
                List<string> missing = new List<string>();
                // All three families must be present even when the view holds only one category,
                // and every missing one is listed in the dialog.
                if (pipeType == null) missing.Add(PIPE_TAG_FAMILY); if (ductType == null) missing.Add(DUCT_TAG_FAMILY); if (openingType == null) missing.Add(OPENING_TAG_FAMILY);
                if (missing.Count > 0) { TaskDialog.Show("JALNOTIA - Place Tags", "Required JALNOTIA tag families are missing:\n\n" + string.Join("\n", missing) + "\n\nRun:\nProject Setup → Repair / Install Missing Components"); return Result.Cancelled; }
                List<Element> openings = OpeningDetectionEngine.GetOpeningsInActiveView(doc, view);
                // An empty view ends as a success without opening a transaction.
                if (openings == null || openings.Count == 0) { TaskDialog.Show("JALNOTIA - Place Tags", "No openings were found in the active view."); JalnotiaLogService.CommandSuccess("Place Tags"); return Result.Succeeded; }
                // Holds elements tagged by any tag in the view, not only JALNOTIA tags. It grows
                // inside the loop, so an opening listed twice is tagged only once.
                HashSet<long> taggedIds = GetAlreadyTaggedIds(doc, view);
                TagLayout layout = new TagLayout(view);
                // Existing tags are reserved before any placement so that new heads and leaders
                // route around them; null means no tag is left out.
                ReserveExistingTags(doc, view, layout, null);
                int created = 0, alreadyTagged = 0, failed = 0, fallback = 0;
                List<long> fallbackIds = new List<long>(); List<string> failures = new List<string>();
                using (Transaction t = new Transaction(doc, "JALNOTIA Place Tags"))
                {
                    // Activation and regeneration change the document, so they must run after
                    // t.Start. An inactive type would otherwise stop IndependentTag.Create.
                    t.Start(); ActivateTagType(doc, pipeType); ActivateTagType(doc, ductType); ActivateTagType(doc, openingType);
                    // The order matters because each placed tag reserves space that later openings
                    // must avoid, so earlier openings get the better spots.
                    foreach (Element opening in OrderOpeningsForLayout(openings, view))
                    {
                        if (opening == null) continue;
                        long elementId = opening.Id.Value;
                        if (taggedIds.Contains(elementId)) { alreadyTagged++; continue; }
                        // Declared outside the try so the per-element catch can delete a tag that
                        // was created but failed later. That catch also records the failure and
                        // goes on with the next opening inside the same transaction.
                        IndependentTag tag = null;
                        try
                        {
                            FamilySymbol tagType = GetTagTypeForOpening(opening, pipeType, ductType, openingType);
                            if (tagType == null) { failed++; failures.Add("Element " + elementId + " - unsupported category."); continue; }
                            XYZ point = GetOpeningPoint(opening, view);
                            if (point == null) { failed++; failures.Add("Element " + elementId + " - location unavailable."); continue; }
                            XYZ location, elbow = null;
                            bool fallbackTag = false;
                            // Axis and group let TryFind favour the side across the host or run
                            // and the side already used by neighbouring tags in the same group.
                            XYZ axis = GetLayoutAxis(opening, view);
                            string group = GetLayoutGroup(opening, point, view);
                            // When no free spot exists, the head is put 28 paper mm along the axis
                            // from the anchor with a straight leader. The tag is counted as
                            // needing manual layout.
                            if (!layout.TryFind(point, 48d, axis, group, out location, out elbow)) { location = point + axis * (28d * view.Scale * MM_TO_FT); elbow = null; fallbackTag = true; }
                            // The tag is created without a leader, and the leader is turned on and
                            // configured afterwards.
                            tag = IndependentTag.Create(doc, tagType.Id, view.Id, new Reference(opening), false, TagOrientation.Horizontal, location);
                            if (tag == null) { failed++; failures.Add("Element " + elementId + " - tag creation failed."); continue; }
                            tag.HasLeader = true;
                            // An attached end keeps the leader fixed to the tagged element, which
                            // TrySetOrthogonalLeader and StraightenSelectedLeaders both depend on.
                            if (tag.CanLeaderEndConditionBeAssigned(LeaderEndCondition.Attached)) tag.LeaderEndCondition = LeaderEndCondition.Attached;
                            // The head position is set again after the leader settings so the tag
                            // ends at the location chosen by the layout.
                            tag.TagHeadPosition = location;
                            // An elbow is only set when TryFind planned one. If setting it fails,
                            // the elbow is dropped so the layout reserves a straight leader, and
                            // the tag is reported for manual layout.
                            bool strictFailed = elbow != null && !TrySetOrthogonalLeader(tag, view, point, location, elbow); if (strictFailed) elbow = null;
                            // Reserving right after creation makes this tag an obstacle for every
                            // opening that follows.
                            layout.Reserve(location, point, TagLayout.EstimateWidth(tag), axis, group, elbow);
                            created++;
                            if (fallbackTag || strictFailed) { fallback++; fallbackIds.Add(elementId); }
                            taggedIds.Add(elementId);
                        }
                        catch (Exception ex) { if (tag != null) { try { doc.Delete(tag.Id); } catch { } } failed++; failures.Add("Element " + elementId + " - " + ex.Message); }
                    }
                    // If the commit fails, none of the tags exist, so no summary is shown.
                    if (t.Commit() != TransactionStatus.Committed) { message = "JALNOTIA could not commit the new tags."; return Result.Failed; }
                }
                string summary = "JALNOTIA tag placement completed.\n\nCreated: " + created + "\nAlready tagged: " + alreadyTagged + "\nFailed: " + failed + "\nCreated for manual layout: " + fallback;
                // The tagged set is rebuilt from the document after the commit, so the count of
                // untagged openings reflects the saved state and includes skipped and failed
                // elements.
                HashSet<long> finalTagged = GetAlreadyTaggedIds(doc, view);
                List<long> untaggedIds = openings.Where(o => o != null && !finalTagged.Contains(o.Id.Value)).Select(o => o.Id.Value).ToList();
                summary += "\nStill without a tag: " + untaggedIds.Count;
                // At most 30 IDs are listed, followed by a count of the rest.
                if (untaggedIds.Count > 0) { summary += "\nMissing Element IDs: " + string.Join(", ", untaggedIds.Take(30)); if (untaggedIds.Count > 30) summary += "\n...and " + (untaggedIds.Count - 30) + " more."; }
                if (fallbackIds.Count > 0) { summary += "\n\nThese openings received tags but need manual layout (Element IDs):\n" + string.Join(", ", fallbackIds.Take(30)); if (fallbackIds.Count > 30) summary += "\n...and " + (fallbackIds.Count - 30) + " more."; }
                // Only the first eight failure details are shown, while the Failed count covers
                // all of them.
                if (failures.Count > 0) { summary += "\n\nFailures:"; foreach (string detail in failures.Take(8)) summary += "\n• " + detail; }
                TaskDialog.Show("JALNOTIA - Place Tags", summary);
                JalnotiaLogService.CommandSuccess("Place Tags");
                return Result.Succeeded;
            }
            catch (Exception ex) { JalnotiaErrorService.Handle("Place Tags", "JALNOTIA-PT-001", ex); return Result.Failed; }
        }

        /// <summary>
        /// Returns the first type, in collector order, of any family whose name matches. An
        /// exception gives null, which Execute reports as a missing family.
        /// </summary>
        private static FamilySymbol FindJalnotiaTagType(Document doc, string familyName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(familyName)) return null;
            try
            {
                return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault(symbol =>
                    symbol != null && symbol.Family != null && string.Equals(symbol.Family.Name, familyName, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        private static void ActivateTagType(Document doc, FamilySymbol symbol)
        {
            if (doc == null || symbol == null) return;
            // Regenerate is only called when a type actually had to be activated.
            if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
        }

        /// <summary>
        /// Maps the element's category to a tag type: pipe curves get the pipe tag, duct curves the
        /// duct tag and generic models the opening tag. Any other category, or an element with no
        /// category, gives null, which Execute reports as unsupported.
        /// </summary>
        private static FamilySymbol GetTagTypeForOpening(Element opening, FamilySymbol pipeTag, FamilySymbol ductTag, FamilySymbol openingTag)
        {
            if (opening == null || opening.Category == null) return null;
            long catId = opening.Category.Id.Value;
            if (catId == (long)BuiltInCategory.OST_PipeCurves) return pipeTag;
            if (catId == (long)BuiltInCategory.OST_DuctCurves) return ductTag;
            if (catId == (long)BuiltInCategory.OST_GenericModel) return openingTag;
            return null;
        }

        /// <summary>
        /// Collects IDs of elements tagged in this view by any IndependentTag, through
        /// GetTaggedLocalElementIds. A tag that throws is skipped and does not stop the scan.
        /// </summary>
        private static HashSet<long> GetAlreadyTaggedIds(Document doc, View view)
        {
            HashSet<long> ids = new HashSet<long>();
            if (doc == null || view == null) return ids;
            foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                if (tag == null) continue;
                try
                {
                    ICollection<ElementId> taggedIds = tag.GetTaggedLocalElementIds();
                    if (taggedIds == null) continue;
                    foreach (ElementId taggedId in taggedIds)
                        if (taggedId != null && taggedId != ElementId.InvalidElementId)
                            ids.Add(taggedId.Value);
                }
                catch { }
            }
            return ids;
        }

        /// <summary>
        /// Finds the anchor point for the tag leader. A curve-based element uses the midpoint of
        /// its curve (normalized parameter 0.5). Otherwise the model bounding-box centre is used,
        /// unless the box diagonal is over 20 ft and the element has a LocationPoint, which is then
        /// preferred.
        /// </summary>
        private static XYZ GetOpeningPoint(Element opening, View view)
        {
            if (opening == null) return null;
            LocationCurve locationCurve = opening.Location as LocationCurve;
            if (locationCurve != null && locationCurve.Curve != null) return locationCurve.Curve.Evaluate(0.5, true);
            BoundingBoxXYZ modelBox = null;
            try { modelBox = opening.get_BoundingBox(null); } catch { }
            if (modelBox != null)
            {
                // The threshold is in feet. For example, a box from (0,0,0) to (18,12,3) has a
                // diagonal of about 21.8 ft, so a point-based element uses its insertion point
                // instead of the box centre.
                if ((modelBox.Max - modelBox.Min).GetLength() > 20.0)
                {
                    LocationPoint locationPoint = opening.Location as LocationPoint;
                    if (locationPoint != null) return locationPoint.Point;
                }
                return new XYZ((modelBox.Min.X + modelBox.Max.X) / 2.0, (modelBox.Min.Y + modelBox.Max.Y) / 2.0, (modelBox.Min.Z + modelBox.Max.Z) / 2.0);
            }
            // Reached only when the model bounding box is unavailable.
            LocationPoint pointLocation = opening.Location as LocationPoint;
            if (pointLocation != null) return pointLocation.Point;
            LocationCurve curveLocation = opening.Location as LocationCurve;
            if (curveLocation != null && curveLocation.Curve != null) return curveLocation.Curve.Evaluate(0.5, true);
            // This second call is not guarded, so an exception here goes to the caller.
            // SafeOpeningPoint turns it into null, and Execute's per-element catch records it as a
            // failure.
            BoundingBoxXYZ bb = opening.get_BoundingBox(null);
            if (bb != null) return new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, (bb.Min.Z + bb.Max.Z) / 2.0);
            return null;
        }

        /// <summary>
        /// Groups openings by layout group and orders the groups by their lowest point along the
        /// view's up direction, then by their leftmost point. Within a group, numbered openings
        /// come first in ascending number, then by right coordinate, top to bottom, then by element
        /// id. Openings with no point are added at the end, where Execute reports them as location
        /// unavailable.
        /// </summary>
        private static IEnumerable<Element> OrderOpeningsForLayout(IEnumerable<Element> openings, View view)
        {
            return openings.Where(e => e != null).Select(e => new { Element = e, Point = SafeOpeningPoint(e, view) })
                .Where(e => e.Point != null).Select(e => new { e.Element, e.Point, Group = GetLayoutGroup(e.Element, e.Point, view), Number = GetOpeningNumber(e.Element) }).ToList()
                .GroupBy(e => e.Group).OrderBy(g => g.Min(e => e.Point.DotProduct(view.UpDirection))).ThenBy(g => g.Min(e => e.Point.DotProduct(view.RightDirection)))
                .SelectMany(g => g.OrderBy(e => e.Number.HasValue ? 0 : 1).ThenBy(e => e.Number.GetValueOrDefault(long.MaxValue)).ThenBy(e => e.Point.DotProduct(view.RightDirection)).ThenByDescending(e => e.Point.DotProduct(view.UpDirection)).ThenBy(e => e.Element.Id.Value)).Select(e => e.Element)
                .Concat(openings.Where(e => e != null && SafeOpeningPoint(e, view) == null));
        }

        /// <summary>
        /// Reads the string parameter JALNOTIA_OPENING_NUMBER, trims it and strips leading '#'
        /// characters, so " #12 " gives 12. A missing, empty or non-numeric value gives null, which
        /// sorts after numbered openings.
        /// </summary>
        private static long? GetOpeningNumber(Element opening)
        {
            try
            {
                Parameter parameter = opening.LookupParameter("JALNOTIA_OPENING_NUMBER");
                string raw = parameter == null ? null : parameter.AsString();
                long number;
                if (raw != null && long.TryParse(raw.Trim().TrimStart('#'), out number)) return number;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses the planned elbow only to pick the bend direction, then rebuilds the elbow from the
        /// leader end Revit actually uses. A bend planned above or below the anchor gives an elbow
        /// straight above or below the end at the head's height. A bend planned beside the anchor
        /// gives an elbow level with the end, under the head. Returns true when there is nothing to
        /// set.
        /// </summary>
        private static bool TrySetOrthogonalLeader(IndependentTag tag, View view, XYZ anchor, XYZ head, XYZ plannedElbow)
        {
            if (plannedElbow == null) return true;
            try
            {
                Reference reference = tag.GetTaggedReferences().FirstOrDefault();
                if (reference == null) return false;
                XYZ end = anchor;
                // When the real leader end cannot be read, the computed anchor is used instead.
                try { XYZ actual = tag.GetLeaderEnd(reference); if (actual != null) end = actual; } catch { }
                bool horizontalFirst = Math.Abs((plannedElbow - anchor).DotProduct(view.RightDirection)) < Math.Abs((plannedElbow - anchor).DotProduct(view.UpDirection));
                XYZ orthogonalElbow = horizontalFirst ? end + view.UpDirection * (head - end).DotProduct(view.UpDirection) : end + view.RightDirection * (head - end).DotProduct(view.RightDirection);
                tag.SetLeaderElbow(reference, orthogonalElbow);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Moves an existing elbow to the midpoint between leader end and head, which makes the
        /// leader a single straight line. A leader without an elbow already counts as straight.
        /// </summary>
        private static bool TryMakeLeaderStraight(IndependentTag tag, XYZ head)
        {
            try
            {
                Reference reference = tag.GetTaggedReferences().FirstOrDefault();
                if (reference == null) return false;
                if (!tag.HasLeaderElbow(reference)) return true;
                XYZ end = tag.GetLeaderEnd(reference);
                if (end == null) return false;
                tag.SetLeaderElbow(reference, end + (head - end) * 0.5);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Wraps GetOpeningPoint so ordering and reservation never throw; any exception becomes
        /// null.
        /// </summary>
        private static XYZ SafeOpeningPoint(Element element, View view)
        {
            try { return GetOpeningPoint(element, view); } catch { return null; }
        }

        /// <summary>
        /// Returns the unit direction in the view plane across the opening's host or run. For a
        /// wall-hosted instance this is the wall's Orientation. For a curve element it is
        /// ViewDirection × curve direction, so in a plan view a duct running along RightDirection
        /// gives UpDirection. The result falls back to RightDirection when nothing is found or when
        /// the direction is perpendicular to the view plane.
        /// </summary>
        private static XYZ GetLayoutAxis(Element opening, View view)
        {
            XYZ hostNormal = null;
            FamilyInstance familyInstance = opening as FamilyInstance;
            Wall host = familyInstance == null ? null : familyInstance.Host as Wall;
            if (host != null) hostNormal = host.Orientation;
            if (hostNormal == null)
            {
                LocationCurve curve = opening.Location as LocationCurve;
                if (curve != null && curve.Curve != null)
                {
                    XYZ direction = curve.Curve.GetEndPoint(1) - curve.Curve.GetEndPoint(0);
                    hostNormal = view.ViewDirection.CrossProduct(direction);
                }
            }
            if (hostNormal == null) return view.RightDirection;
            XYZ projected = view.RightDirection * hostNormal.DotProduct(view.RightDirection) + view.UpDirection * hostNormal.DotProduct(view.UpDirection);
            return projected.GetLength() < 1e-8 ? view.RightDirection : projected.Normalize();
        }

        /// <summary>
        /// Wall-hosted instances share a group per wall. Other elements are grouped by an 80
        /// paper-mm grid. For example, at scale 100 a cell is about 26.25 ft, so an anchor at right
        /// 30 ft and up 10 ft falls in "zone:1:0".
        /// </summary>
        private static string GetLayoutGroup(Element opening, XYZ anchor, View view)
        {
            FamilyInstance familyInstance = opening as FamilyInstance;
            if (familyInstance != null && familyInstance.Host is Wall) return "wall:" + familyInstance.Host.Id.Value;
            double cell = 80d * view.Scale * MM_TO_FT;
            return "zone:" + Math.Floor(anchor.DotProduct(view.RightDirection) / cell) + ":" + Math.Floor(anchor.DotProduct(view.UpDirection) / cell);
        }

        /// <summary>
        /// Every tag in the view is reserved, not only JALNOTIA tags, except those whose IDs are in
        /// movingTagIds. A tag on exactly one element also reserves a straight leader from that
        /// element's computed point and may set its group's preferred side. Elbows of existing tags
        /// are not reserved.
        /// </summary>
        private static void ReserveExistingTags(Document doc, View view, TagLayout layout, HashSet<long> movingTagIds)
        {
            foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                if (movingTagIds != null && movingTagIds.Contains(tag.Id.Value)) continue;
                try
                {
                    XYZ anchor = null, axis = null;
                    string group = null;
                    ICollection<ElementId> taggedIds = null;
                    try { taggedIds = tag.GetTaggedLocalElementIds(); } catch { }
                    if (taggedIds != null && taggedIds.Count == 1)
                    {
                        Element taggedElement = doc.GetElement(taggedIds.First());
                        anchor = SafeOpeningPoint(taggedElement, view);
                        if (anchor != null && taggedElement != null)
                        {
                            axis = GetLayoutAxis(taggedElement, view);
                            group = GetLayoutGroup(taggedElement, anchor, view);
                        }
                    }
                    layout.Reserve(tag.TagHeadPosition, anchor, TagLayout.EstimateWidth(tag), axis, group);
                }
                catch { }
            }
        }

        /// <summary>
        /// True only when the tag's type belongs to one of the three JALNOTIA tag families.
        /// </summary>
        private static bool IsJalnotiaTag(Document doc, IndependentTag tag)
        {
            FamilySymbol type = doc.GetElement(tag.GetTypeId()) as FamilySymbol;
            if (type == null || type.Family == null) return false;
            string familyName = type.Family.Name;
            return string.Equals(familyName, PIPE_TAG_FAMILY, StringComparison.OrdinalIgnoreCase) || string.Equals(familyName, DUCT_TAG_FAMILY, StringComparison.OrdinalIgnoreCase) || string.Equals(familyName, OPENING_TAG_FAMILY, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Delegates entirely to JalnotiaArrangeTagsService.
        /// </summary>
        internal static Result AlignExistingTags(ExternalCommandData commandData, ref string message, bool allInView = false) => JalnotiaArrangeTagsService.Run(commandData, ref message, allInView);

        /// <summary>
        /// Targets JALNOTIA tags in the active view that are either selected themselves or tag a
        /// selected element. Each tag is changed in its own SubTransaction, so a failing tag is
        /// rolled back alone, and the single outer Transaction makes all changes one Undo step.
        /// </summary>
        internal static Result StraightenSelectedLeaders(ExternalCommandData commandData, ref string message)
        {
            JalnotiaLogService.CommandStart("StraightenLeaders");
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc == null) return Result.Cancelled;
            Document doc = uiDoc.Document;
            View view = uiDoc.ActiveView;
            if (view == null || view.IsTemplate) return Result.Cancelled;
            HashSet<long> selected = new HashSet<long>(uiDoc.Selection.GetElementIds().Select(id => id.Value));
            if (selected.Count == 0)
            {
                TaskDialog.Show("JALNOTIA - Straighten Leaders", "Select JALNOTIA tags or their openings in the current view first.");
                return Result.Cancelled;
            }
            JalnotiaLogService.Info("StraightenLeaders", "Collecting selected tags in view.");
            List<IndependentTag> targets = new List<IndependentTag>();
            foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                // Only tags from the JALNOTIA tag families are changed, even when other tags in the
                // view match the selection.
                if (!IsJalnotiaTag(doc, tag)) continue;
                if (selected.Contains(tag.Id.Value)) { targets.Add(tag); continue; }
                try
                {
                    ICollection<ElementId> ids = tag.GetTaggedLocalElementIds();
                    if (ids != null && ids.Any(id => selected.Contains(id.Value))) targets.Add(tag);
                }
                catch { }
            }
            if (targets.Count == 0)
            {
                TaskDialog.Show("JALNOTIA - Straighten Leaders", "No JALNOTIA tags were found for the selected elements in this view.");
                return Result.Cancelled;
            }
            JalnotiaLogService.Info("StraightenLeaders", "Targets: " + targets.Count);
            int changed = 0;
            List<long> skipped = new List<long>();
            try
            {
                using (Transaction t = new Transaction(doc, "JALNOTIA Straighten Selected Leaders"))
                {
                    t.Start();
                    foreach (IndependentTag tag in targets)
                        using (SubTransaction sub = new SubTransaction(doc))
                        {
                            sub.Start();
                            try
                            {
                                // Only tags with an attached leader and exactly one tagged
                                // reference can be straightened. Any other tag throws, which rolls
                                // back its SubTransaction and adds it to the skipped list.
                                if (!tag.HasLeader || tag.LeaderEndCondition != LeaderEndCondition.Attached) throw new InvalidOperationException("An attached leader is required.");
                                IList<Reference> references = tag.GetTaggedReferences();
                                if (references == null || references.Count != 1) throw new InvalidOperationException("Exactly one tagged reference is required.");
                                Reference reference = references[0];
                                XYZ end = tag.GetLeaderEnd(reference);
                                XYZ head = tag.TagHeadPosition;
                                if (end == null || head == null) throw new InvalidOperationException("Leader coordinates are unavailable.");
                                double horizontalProjection = (head - end).DotProduct(view.RightDirection);
                                double verticalProjection = (head - end).DotProduct(view.UpDirection);
                                // Moves the head onto whichever view axis already dominates,
                                // measured from the leader end. For example, with the end at (0,0)
                                // and the head at (5,2) in view coordinates, 5 ≥ 2, so the head
                                // moves to (5,0) and the leader becomes horizontal.
                                XYZ straightHead = Math.Abs(horizontalProjection) >= Math.Abs(verticalProjection) ? head - view.UpDirection * verticalProjection : head - view.RightDirection * horizontalProjection;
                                tag.TagHeadPosition = straightHead;
                                // The head is moved first because TryMakeLeaderStraight puts the
                                // elbow halfway to the new head.
                                if (!TryMakeLeaderStraight(tag, straightHead)) throw new InvalidOperationException("The leader could not be straightened.");
                                sub.Commit();
                                changed++;
                            }
                            catch { sub.RollBack(); skipped.Add(tag.Id.Value); }
                        }
                    JalnotiaLogService.Info("StraightenLeaders", "Commit begin. Changed: " + changed);
                    if (t.Commit() != TransactionStatus.Committed) { message = "JALNOTIA could not commit the leader changes."; return Result.Failed; }
                }
            }
            catch (Exception ex)
            {
                JalnotiaLogService.Error("StraightenLeaders", ex);
                // The full exception text is returned to Revit as the failure message.
                message = ex.ToString();
                return Result.Failed;
            }
            string summary = "Straightened leaders: " + changed + "\nSkipped: " + skipped.Count;
            if (skipped.Count > 0) summary += "\nTag IDs to check: " + string.Join(", ", skipped.Take(30));
            summary += "\nOther tags were not moved. One Undo restores the changes.";
            JalnotiaLogService.Info("StraightenLeaders", summary);
            TaskDialog.Show("JALNOTIA - Straighten Leaders", summary);
            return Result.Succeeded;
        }
        /// <summary>
        /// Holds the space already taken in the view as a spatial hash over view-plane coordinates,
        /// the dot products with RightDirection and UpDirection. It stores tag footprints, leader
        /// segments and a preferred side per layout group. Sizes are in paper mm: unit is one paper
        /// mm in model feet and a cell is 10 units. One instance lives for one placement run, and
        /// each Reserve changes the outcome of later TryFind calls.
        /// </summary>
        private sealed class TagLayout
        {
            /// <summary>
            /// A struct, so the HashSet in CrossesTagSegment treats rectangles with equal fields as
            /// one and tests a rectangle stored in several cells only once.
            /// </summary>
            private struct TagRect { internal double Left, Right, Bottom, Top; }
            /// <summary>
            /// A class, so a segment stored in several cells is one shared object and the HashSet
            /// in CrossesLeaderSegment tests it once.
            /// </summary>
            private sealed class TagSegment { internal double X1, Y1, X2, Y2; }
            private readonly View view;
            private readonly double unit, cell;
            /// <summary>
            /// Set only when the view's crop box is active. The inverse transform maps model points
            /// into crop-box coordinates so Free can reject heads that fall outside the crop.
            /// </summary>
            private readonly BoundingBoxXYZ crop;
            private readonly Transform cropInverse;
            private readonly Dictionary<long, List<TagRect>> cells = new Dictionary<long, List<TagRect>>();
            private readonly Dictionary<long, List<TagSegment>> leaderCells = new Dictionary<long, List<TagSegment>>();
            /// <summary>
            /// Maps a layout group to +1 or -1, the side along the layout axis taken by that
            /// group's first clearly offset tag.
            /// </summary>
            private readonly Dictionary<string, int> groupSide = new Dictionary<string, int>();
            internal TagLayout(View currentView)
            {
                view = currentView; unit = MM_TO_FT * currentView.Scale; cell = 10.0 * unit;
                try { if (currentView.CropBoxActive) { crop = currentView.CropBox; if (crop != null) cropInverse = crop.Transform.Inverse; } } catch { }
            }
            /// <summary>
            /// Packs the cell x into the high 32 bits and y, as unsigned, into the low 32 bits, so
            /// each pair, negative ones included, gets its own key. For example, x = 1, y = -1
            /// gives 0x1FFFFFFFF.
            /// </summary>
            private long Key(int x, int y) { return ((long)x << 32) ^ (uint)y; }
            /// <summary>
            /// Estimates tag width in paper mm from the longest text line as 12 + 2.2 × characters,
            /// clamped to 40..85. For example, 10 characters give 40, 20 give 56 and 40 give 85.
            /// Missing or empty text gives 48.
            /// </summary>
            internal static double EstimateWidth(IndependentTag tag)
            {
                string text = null; try { text = tag.TagText; } catch { }
                if (string.IsNullOrEmpty(text)) return 48.0;
                int length = text.Split('\n').Select(line => line.TrimEnd('\r').Length).DefaultIfEmpty(0).Max();
                return Math.Max(40.0, Math.Min(85.0, 12.0 + length * 2.2));
            }
            private TagRect Footprint(XYZ point, double width)
            {
                double x = point.DotProduct(view.RightDirection), y = point.DotProduct(view.UpDirection);
                // The footprint is at least 40 mm wide and always 12 mm tall, centred on the head
                // point.
                double halfWidth = Math.Max(40d, width) * unit / 2.0;
                return new TagRect { Left = x - halfWidth, Right = x + halfWidth, Bottom = y - 6.0 * unit, Top = y + 6.0 * unit };
            }
            /// <summary>
            /// Calls the action for every grid cell the rectangle touches, both ends included.
            /// </summary>
            private void Cells(TagRect box, Action<long> action)
            {
                int a = (int)Math.Floor(box.Left / cell), b = (int)Math.Floor(box.Right / cell);
                int c = (int)Math.Floor(box.Bottom / cell), d = (int)Math.Floor(box.Top / cell);
                for (int x = a; x <= b; x++)
                    for (int y = c; y <= d; y++) action(Key(x, y));
            }
            /// <summary>
            /// A head is free when all four corners lie inside the crop box, where one is active,
            /// and its footprint overlaps no reserved footprint. The strict comparisons let
            /// rectangles that only touch count as free.
            /// </summary>
            private bool Free(XYZ point, double width)
            {
                TagRect box = Footprint(point, width);
                if (crop != null && cropInverse != null)
                {
                    foreach (double side in new double[] { -1.0, 1.0 })
                        foreach (double vertical in new double[] { -1.0, 1.0 })
                        {
                            XYZ edge = cropInverse.OfPoint(
                                point + view.RightDirection * (side * width * unit / 2.0) +
                                view.UpDirection * (vertical * 6.0 * unit));
                            if (edge.X < crop.Min.X || edge.X > crop.Max.X || edge.Y < crop.Min.Y || edge.Y > crop.Max.Y) return false;
                        }
                }
                bool free = true;
                Cells(box, delegate(long key)
                {
                    if (!free) return;
                    List<TagRect> boxes;
                    if (!cells.TryGetValue(key, out boxes)) return;
                    foreach (TagRect other in boxes)
                        if (box.Left < other.Right && box.Right > other.Left && box.Bottom < other.Top && box.Top > other.Bottom)
                        { free = false; return; }
                });
                return free;
            }
            private static double Turn(double ax, double ay, double bx, double by, double cx, double cy)
            { return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax); }
            private bool CrossesLeaders(XYZ anchor, XYZ point, XYZ elbow = null)
            {
                if (elbow != null)
                    return CrossesLeaderSegment(anchor, elbow) || CrossesLeaderSegment(elbow, point);
                return CrossesLeaderSegment(anchor, point);
            }
            /// <summary>
            /// Reports only proper crossings with reserved leaders, where each segment's endpoints
            /// lie strictly on opposite sides of the other. Touching or collinear segments do not
            /// count. Leaders starting within one unit of this segment's start are ignored, so a
            /// segment that begins where a reserved one begins is never counted as crossing it.
            /// </summary>
            private bool CrossesLeaderSegment(XYZ anchor, XYZ point)
            {
                double x1 = anchor.DotProduct(view.RightDirection);
                double y1 = anchor.DotProduct(view.UpDirection);
                double x2 = point.DotProduct(view.RightDirection);
                double y2 = point.DotProduct(view.UpDirection);
                TagRect box = new TagRect { Left = Math.Min(x1, x2), Right = Math.Max(x1, x2), Bottom = Math.Min(y1, y2), Top = Math.Max(y1, y2) };
                HashSet<TagSegment> checkedSegments = new HashSet<TagSegment>();
                bool crosses = false;
                Cells(box, delegate(long key)
                {
                    if (crosses) return;
                    List<TagSegment> segments;
                    if (!leaderCells.TryGetValue(key, out segments)) return;
                    foreach (TagSegment existing in segments)
                    {
                        if (!checkedSegments.Add(existing)) continue;
                        if (Math.Abs(x1 - existing.X1) < unit && Math.Abs(y1 - existing.Y1) < unit) continue;
                        double a = Turn(x1, y1, x2, y2, existing.X1, existing.Y1), b = Turn(x1, y1, x2, y2, existing.X2, existing.Y2);
                        double c = Turn(existing.X1, existing.Y1, existing.X2, existing.Y2, x1, y1), d = Turn(existing.X1, existing.Y1, existing.X2, existing.Y2, x2, y2);
                        if (a * b < -0.000000000001 && c * d < -0.000000000001) { crosses = true; return; }
                    }
                });
                return crosses;
            }
            /// <summary>
            /// One Liang–Barsky clipping step that narrows the segment's parameter range [from, to]
            /// against one rectangle edge. A zero p means the segment runs parallel to that edge
            /// and stays in only if q is non-negative.
            /// </summary>
            private static bool Clip(double p, double q, ref double from, ref double to)
            {
                if (Math.Abs(p) < 0.000000000001) return q >= 0.0;
                double ratio = q / p;
                if (p < 0.0) from = Math.Max(from, ratio); else to = Math.Min(to, ratio);
                return from <= to;
            }
            /// <summary>
            /// True when part of the segment from (x1,y1) to (x2,y2) lies inside or on the
            /// rectangle, including when an endpoint sits inside it.
            /// </summary>
            private static bool IntersectsRect(double x1, double y1, double x2, double y2, TagRect box)
            {
                double from = 0.0, to = 1.0, dx = x2 - x1, dy = y2 - y1;
                return Clip(-dx, x1 - box.Left, ref from, ref to) &&
                       Clip(dx, box.Right - x1, ref from, ref to) &&
                       Clip(-dy, y1 - box.Bottom, ref from, ref to) &&
                       Clip(dy, box.Top - y1, ref from, ref to);
            }
            /// <summary>
            /// Checks that the leader, or both legs when there is an elbow, stays clear of every
            /// reserved tag footprint.
            /// </summary>
            private bool CrossesTagHeads(XYZ anchor, XYZ head, XYZ elbow)
            {
                if (elbow != null)
                    return CrossesTagSegment(anchor, elbow) || CrossesTagSegment(elbow, head);
                return CrossesTagSegment(anchor, head);
            }
            private bool CrossesTagSegment(XYZ start, XYZ end)
            {
                double x1 = start.DotProduct(view.RightDirection), y1 = start.DotProduct(view.UpDirection);
                double x2 = end.DotProduct(view.RightDirection), y2 = end.DotProduct(view.UpDirection);
                TagRect box = new TagRect { Left = Math.Min(x1, x2), Right = Math.Max(x1, x2), Bottom = Math.Min(y1, y2), Top = Math.Max(y1, y2) };
                HashSet<TagRect> visited = new HashSet<TagRect>();
                bool blocked = false;
                Cells(box, delegate(long key)
                {
                    if (blocked) return;
                    List<TagRect> others;
                    if (!cells.TryGetValue(key, out others)) return;
                    foreach (TagRect other in others)
                        if (!visited.Add(other)) continue;
                        else if (IntersectsRect(x1, y1, x2, y2, other)) { blocked = true; return; }
                });
                return blocked;
            }
            /// <summary>
            /// Adds the head footprint to the grid. When an anchor is known, it also adds the
            /// leader as anchor→elbow→head, or anchor→head. The first reservation in a group whose
            /// head lies more than 4 units from the anchor along the axis fixes that group's side;
            /// later reservations never change it.
            /// </summary>
            internal void Reserve(XYZ point, XYZ anchor, double width, XYZ axis, string group, XYZ elbow = null)
            {
                if (point == null) return;
                TagRect box = Footprint(point, width);
                Cells(box, delegate(long key) { List<TagRect> boxes; if (!cells.TryGetValue(key, out boxes)) { boxes = new List<TagRect>(); cells.Add(key, boxes); } boxes.Add(box); });
                if (anchor == null) return;
                ReserveLeaderSegment(anchor, elbow == null ? point : elbow);
                if (elbow != null) ReserveLeaderSegment(elbow, point);
                if (axis != null && group != null)
                {
                    double projection = (point - anchor).DotProduct(axis);
                    if (Math.Abs(projection) > 4.0 * unit && !groupSide.ContainsKey(group)) groupSide.Add(group, projection > 0.0 ? 1 : -1);
                }
            }
            private void ReserveLeaderSegment(XYZ start, XYZ end)
            {
                TagSegment segment = new TagSegment { X1 = start.DotProduct(view.RightDirection), Y1 = start.DotProduct(view.UpDirection), X2 = end.DotProduct(view.RightDirection), Y2 = end.DotProduct(view.UpDirection) };
                TagRect box = new TagRect { Left = Math.Min(segment.X1, segment.X2), Right = Math.Max(segment.X1, segment.X2), Bottom = Math.Min(segment.Y1, segment.Y2), Top = Math.Max(segment.Y1, segment.Y2) };
                Cells(box, delegate(long key)
                {
                    List<TagSegment> segments;
                    if (!leaderCells.TryGetValue(key, out segments)) { segments = new List<TagSegment>(); leaderCells.Add(key, segments); }
                    segments.Add(segment);
                });
            }
            /// <summary>
            /// First tries straight leaders in four directions. Left and right start half the width
            /// plus 10 mm out, up and down start 18 mm out, and each adds 0, 14, 30 or 48 mm. Cost
            /// is that distance, plus 18 when the direction is off the main axis, plus 12 when it
            /// goes against the group's side. For example, a 48-wide tag placed to the right along
            /// the axis costs 34. The lowest cost wins, and an earlier candidate wins a tie.
            /// </summary>
            internal bool TryFind(XYZ anchor, double width, XYZ axis, string group, out XYZ position, out XYZ elbow)
            {
                position = null; elbow = null;
                if (anchor == null) return false;
                int preferredSide = 0;
                bool hasPreference = group != null && groupSide.TryGetValue(group, out preferredSide);
                XYZ mainAxis = axis == null ? view.RightDirection : axis;
                double best = double.MaxValue;
                foreach (XYZ direction in new XYZ[] { view.RightDirection, view.RightDirection * -1.0, view.UpDirection, view.UpDirection * -1.0 })
                {
                    double baseOffset = Math.Abs(direction.DotProduct(view.RightDirection)) > 0.5 ? width / 2.0 + 10.0 : 18.0;
                    foreach (double extra in new double[] { 0, 14, 30, 48 })
                    {
                        XYZ head = anchor + direction * ((baseOffset + extra) * unit);
                        if (!Free(head, width) || CrossesLeaders(anchor, head) || CrossesTagHeads(anchor, head, null)) continue;
                        double cost = baseOffset + extra + (direction.DotProduct(mainAxis) > 0.7 ? 0 : 18) + (hasPreference && direction.DotProduct(mainAxis) * preferredSide < -0.7 ? 12 : 0);
                        if (cost >= best) continue;
                        best = cost; position = head;
                    }
                }
                // Elbowed candidates are tried only when no straight leader fits.
                if (position != null) return true;
                // Heads beside the anchor with the bend straight above or below it. Cost is the
                // outward distance + 1.15 × the vertical offset + 8, so outward 36 with an offset
                // of 14 costs about 60.1.
                foreach (int horizontalSign in new int[] { 1, -1 })
                    foreach (double outward in new double[] { width / 2.0 + 12.0, width / 2.0 + 26.0, width / 2.0 + 44.0, width / 2.0 + 64.0 })
                        foreach (double vertical in new double[] { 14, -14, 28, -28, 42, -42, 56, -56, 70, -70, 84, -84 })
                        {
                            XYZ head = anchor + view.RightDirection * (horizontalSign * outward * unit) + view.UpDirection * (vertical * unit);
                            XYZ bend = anchor + view.UpDirection * (vertical * unit);
                            Consider(anchor, head, bend, width, mainAxis, hasPreference, preferredSide, outward + Math.Abs(vertical) * 1.15 + 8.0, ref best, ref position, ref elbow);
                        }
                // Heads above or below the anchor, with the bend level with it and shifted
                // sideways by the horizontal offset, scored the same way.
                foreach (int verticalSign in new int[] { 1, -1 })
                    foreach (double outward in new double[] { 20, 34, 50, 68, 86 })
                        foreach (double horizontal in new double[] { 22, -22, 38, -38, 54, -54, 72, -72 })
                        {
                            XYZ head = anchor + view.UpDirection * (verticalSign * outward * unit) + view.RightDirection * (horizontal * unit);
                            XYZ bend = anchor + view.RightDirection * (horizontal * unit);
                            Consider(anchor, head, bend, width, mainAxis, hasPreference, preferredSide, outward + Math.Abs(horizontal) * 1.15 + 8.0, ref best, ref position, ref elbow);
                        }
                return position != null;
            }
            /// <summary>
            /// Adds the side penalty only when the head lies more than 4 units on the wrong side.
            /// The cheap cost check runs before the grid tests, so candidates that cannot win are
            /// dropped early.
            /// </summary>
            private void Consider(XYZ anchor, XYZ head, XYZ bend, double width, XYZ mainAxis, bool hasPreference, int preferredSide, double cost, ref double best, ref XYZ position, ref XYZ elbow)
            {
                double side = (head - anchor).DotProduct(mainAxis);
                if (hasPreference && side * preferredSide < -4.0 * unit) cost += 12.0;
                if (cost >= best || !Free(head, width) || CrossesLeaders(anchor, head, bend) || CrossesTagHeads(anchor, head, bend)) return;
                best = cost; position = head; elbow = bend;
            }
        }
    }
}
