/*
 * Works out where an opening's physical centre is, which native references can dimension that
 * centre, which walls or floors host the opening, and what user-picked grid or face it is measured
 * from. Callers first get a Center from TryReadCenter and then pass it to CenterCandidates and
 * TryReadOpeningContext. Host resolution tries several sources in turn: a recorded host list, the
 * family's native host, or a resolver supplied by the caller. Every source is checked by
 * ValidateHosts, which chooses floor mode or wall mode. TryReadDatum resolves the other end of the
 * dimension. Geometry walks share the CheckCount and CheckDepth limits, and failures come back as
 * a reason string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
namespace JALNOTIA
{
    internal static class JalnotiaDimensionReferences
    {
        /// <summary>
        /// Distance tolerance in model units: the largest perpendicular offset allowed between a
        /// connector end, or a centre-line, and the opening axis (used in TryReadCenter and
        /// GatherCentreCurves).
        /// </summary>
        internal const double CentreTolerance = 0.00032808398950131233;
        /// <summary>
        /// Used both as the dot-product limit for perpendicularity and as the cross-product length
        /// limit in Parallel; for unit vectors both are roughly the sine or cosine of the angle.
        /// </summary>
        private const double AngularTolerance = 1e-6;
        /// <summary>
        /// For an MEP curve, Point is the midpoint of the two End connectors, Axis is the unit
        /// vector between them, IsLinearMep is true and FamilyTransform is null. For a family,
        /// Point is the model-space centre of its solid bounds, Axis is null, and FamilyTransform
        /// is the instance transform that CenterCandidates reuses.
        /// </summary>
        internal sealed class Center
        {
            public XYZ Point;
            public XYZ Axis;
            public bool IsLinearMep;
            public Transform FamilyTransform;
        }
        /// <summary>
        /// ToHost maps host-document coordinates into the active model; Link is null for hosts in
        /// the active document. Key has the form "source:uniqueId", where source is "ACTIVE" or the
        /// link instance's UniqueId, and ValidateHosts removes duplicates by Key.
        /// </summary>
        internal sealed class Host
        {
            public Element Element;
            public RevitLinkInstance Link;
            public Transform ToHost;
            public string Key;
        }
        /// <summary>
        /// FloorMode means two perpendicular plan dimensions are needed; otherwise AlongWall holds
        /// the single unit wall direction shared by every host.
        /// </summary>
        internal sealed class OpeningContext
        {
            public bool FloorMode;
            public XYZ AlongWall;
            public IList<Host> Hosts;
        }
        /// <summary>
        /// TryReadDatum fills every field except PhysicalSourceKey and Proximity, which it leaves
        /// at their defaults.
        /// </summary>
        internal sealed class Datum
        {
            public Reference Reference;
            public XYZ Origin;
            public XYZ Normal;
            public string StableKey;
            public string Label;
            public bool IsLinked;
            public string PhysicalSourceKey;
            public double Proximity;
        }
        public static bool TryReadCenter(Element element, out Center center, out string reason)
        {
            // The generic reason is preset so that element types reaching neither branch, such as
            // a non-family element at the type test below, return it unchanged.
            center = null; reason = "Unsupported opening element.";
            if (element == null || !element.IsValidObject) return false;
            try
            {
                if (element is MEPCurve mep)
                {
                    var location = mep.Location as LocationCurve;
                    var axis = location == null ? null : location.Curve as Line;
                    if (axis == null || !axis.IsBound) { reason = "Only straight pipe or duct opening axes are supported."; return false; }
                    var a = axis.GetEndPoint(0); var b = axis.GetEndPoint(1);
                    // Unit returns null for a zero-length or non-finite vector, so a degenerate
                    // location line fails here.
                    var u = Unit(b - a); if (u == null || !Finite(a) || !Finite(b)) { reason = "The opening axis is invalid."; return false; }
                    var ends = new List<XYZ>(); var manager = mep.ConnectorManager;
                    // Only End-type connectors with finite origins are counted; a curve with more
                    // or fewer than two such connectors is rejected below.
                    if (manager != null) foreach (Connector c in manager.Connectors) if (c.ConnectorType == ConnectorType.End && Finite(c.Origin)) ends.Add(c.Origin);
                    if (ends.Count != 2) { reason = "Two physical end centres could not be established for this opening."; return false; }
                    // Each end centre must lie within CentreTolerance of the location line,
                    // measured as |(p - a) x u|. For example, an end 0.001 off the line is
                    // rejected.
                    if (DistanceToAxis(ends[0], a, u) > CentreTolerance || DistanceToAxis(ends[1], a, u) > CentreTolerance) { reason = "The opening's physical centre is offset from its reference axis."; return false; }
                    // The stored axis comes from the connector positions, not the location line,
                    // but it must be parallel to that line; its sign follows the connector order.
                    var endAxis = Unit(ends[1] - ends[0]); if (endAxis == null || !Parallel(endAxis, u)) { reason = "The physical opening centres do not define a straight axis."; return false; }
                    // For example, ends at (0,0,0) and (2,0,0) give Point (1,0,0) and Axis
                    // (1,0,0).
                    center = new Center { Point = (ends[0] + ends[1]) * 0.5, Axis = endAxis, IsLinearMep = true }; reason = ""; return true;
                }
                if (!(element is FamilyInstance family)) return false;
                // Solids are bounded in family coordinates (via the inverse transform), so a
                // rotated family still gets a box aligned with its own axes rather than a looser
                // model-axis box.
                var transform = family.GetTransform(); var modelToFamily = transform.Inverse;
                var bounds = new BoundsAccumulator(); int count = 0;
                using (var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false, ComputeReferences = false })
                    GatherPhysicalBounds(family.get_Geometry(options), Transform.Identity, modelToFamily, bounds, ref count, 0);
                if (!bounds.HasValue) { reason = "The family has no readable physical solid; its true centre cannot be verified."; return false; }
                // The box centre is taken in family space and mapped back to the model; a box from
                // (0,0,0) to (4,2,1) gives the family-space centre (2,1,0.5).
                var familyCenter = (bounds.Min + bounds.Max) * 0.5; var modelCenter = transform.OfPoint(familyCenter);
                if (!Finite(modelCenter)) { reason = "The family's physical centre is invalid."; return false; }
                center = new Center { Point = modelCenter, FamilyTransform = transform, Axis = null, IsLinearMep = false }; reason = ""; return true;
            }
            catch (Exception ex) when (Recoverable(ex)) { reason = "Could not read the opening's physical centre: " + ex.Message; return false; }
        }
        /// <summary>
        /// Returns references that may pass through the centre, with duplicates removed by stable
        /// representation, in the order they were found. The list is empty when an input is null,
        /// when the direction has zero length, or when the direction leaves the view plane.
        /// </summary>
        public static IList<Reference> CenterCandidates(Element element, Center center,
            XYZ dimensionDirection, View view)
        {
            var result = new List<Reference>(); var direction = Unit(dimensionDirection);
            if (element == null || center == null || direction == null || view == null) return result;
            // The dimension direction must lie in the view plane: its dot product with the view
            // direction must be within AngularTolerance.
            if (Math.Abs(direction.DotProduct(view.ViewDirection.Normalize())) > AngularTolerance) return result;
            // One key set is shared by every gathering step, so a reference reached twice is added
            // only the first time.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            if (element is FamilyInstance family)
            {
                // Falls back to the instance's current transform when the Center was built without
                // one.
                var transform = center.FamilyTransform ?? family.GetTransform();
                // Prefer the dimension axis: for a panel whose thickness is
                // perpendicular to the plan, BasisZ is in-plane and remains a
                // legitimate center reference for the other axis.
                foreach (var type in new[] {
                        new { Type = FamilyInstanceReferenceType.CenterLeftRight, Axis = transform.BasisX },
                        new { Type = FamilyInstanceReferenceType.CenterFrontBack, Axis = transform.BasisY },
                        new { Type = FamilyInstanceReferenceType.CenterElevation, Axis = transform.BasisZ } }
                     .OrderByDescending(x => Math.Abs(x.Axis.Normalize().DotProduct(direction))))
                {
                    // Reference types are tried in order of how closely their family axis matches
                    // the dimension direction; for a direction equal to BasisX, CenterLeftRight
                    // comes first. A failing type is skipped so the other types can still
                    // contribute.
                    try { var refs = family.GetReferences(type.Type); if (refs != null) foreach (var item in refs) AddCandidate(element.Document, item, keys, result); }
                    catch (Exception ex) when (Recoverable(ex)) { }
                }
                // Family instances return here and never reach the MEP branch.
                return result;
            }
            var mep = element as MEPCurve;
            // A pipe centre-line can only locate the centre across the pipe, so the dimension must
            // be perpendicular to the axis; a dimension running along the pipe gets an empty list.
            if (mep != null && center.IsLinearMep && center.Axis != null && Math.Abs(center.Axis.DotProduct(direction)) <= AngularTolerance)
            {
                try
                {
                    int count = 0;
                    // The first pass reads geometry as the view shows it, with non-visible objects
                    // included, so that the references found belong to that view.
                    using (var options = new Options { View = view, ComputeReferences = true, IncludeNonVisibleObjects = true })
                        GatherCentreCurves(mep.get_Geometry(options), Transform.Identity, center, element.Document, keys, result, ref count, 0);
                }
                catch (Exception ex) when (Recoverable(ex)) { }
                // A second, view-independent Fine pass runs only when the first pass found
                // nothing; the shared key set prevents repeats.
                if (result.Count == 0)
                    try
                    {
                        int count = 0;
                        using (var options = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = true, IncludeNonVisibleObjects = true })
                            GatherCentreCurves(mep.get_Geometry(options), Transform.Identity, center, element.Document, keys, result, ref count, 0);
                    }
                    catch (Exception ex) when (Recoverable(ex)) { }
            }
            return result;
        }
        public static bool TryWallDirection(Element opening, Center center, View view, out XYZ along, out string reason)
        { along = null; OpeningContext context; if (!TryReadOpeningContext(opening, center, view, out context, out reason)) return false; if (context.FloorMode) { reason = "The recorded host is a floor; two perpendicular floor-opening dimensions are required."; return false; } along = context.AlongWall; return true; }
        public static bool TryReadOpeningContext(Element opening, Center center, View view, out OpeningContext context, out string reason)
        { return TryReadOpeningContext(opening, center, view, null, out context, out reason); }
        /// <summary>
        /// Caller-supplied geometric host discovery, used only when there is no record and no
        /// usable native host.
        /// </summary>
        internal delegate bool PhysicalHostResolver(Element opening, Center center, out IList<Host> hosts, out string reason);
        /// <summary>
        /// Sources are tried in this order: recorded keys (extensible storage or a legacy comment),
        /// then the family's native host, then recoverHosts. A record that exists but cannot be
        /// read ends the search instead of falling through.
        /// </summary>
        public static bool TryReadOpeningContext(Element opening, Center center, View view, PhysicalHostResolver recoverHosts, out OpeningContext context, out string reason)
        {
            context = null; reason = "No reliable wall or floor host is available for this opening.";
            if (opening == null || center == null || view == null) return false;
            try
            {
                IList<Host> hosts = new List<Host>();
                IList<string> records; bool hasRecord;
                bool canResolveRecord = TryReadHostKeys(opening, out records, out hasRecord, out reason);
                if (hasRecord)
                {
                    if (!canResolveRecord) return false;
                    // Every recorded key must resolve; a single missing host fails the opening
                    // rather than leaving a partial host set.
                    foreach (var key in records) { Host h; if (!TryResolveRecordedHost(opening.Document, key, out h, out reason)) return false; hosts.Add(h); }
                }
                else
                {
                    var family = opening as FamilyInstance; Host nativeHost = null; bool hasNativeHost = false;
                    if (family != null && TryReadNativeHost(family, out nativeHost, out hasNativeHost, out reason))
                        hosts.Add(nativeHost);
                    else
                    {
                        // A native host that exists but cannot be used (for example in an unloaded
                        // link, or not a wall or floor) blocks geometric recovery. Placement-only
                        // hosts clear hasNativeHost and so still reach the resolver.
                        if (hasNativeHost) return false;
                        // This message survives only when no resolver is given; recoverHosts
                        // overwrites reason otherwise.
                        if (family == null) reason = "This pipe/duct opening has no recorded host. Its orientation alone does not establish a wall or floor opening.";
                        if (recoverHosts == null) return false;
                        if (!recoverHosts(opening, center, out hosts, out reason)) return false;
                    }
                }
                // All three host sources pass through the same validation.
                return ValidateHosts(center, view, hosts, out context, out reason);
            }
            catch (Exception ex) when (Recoverable(ex)) { reason = "Could not establish the opening's native host context: " + ex.Message; return false; }
        }
        /// <summary>
        /// Checks the host set and chooses floor mode, when every host is a floor, or wall mode,
        /// when every host is a straight wall parallel to the others.
        /// </summary>
        internal static bool ValidateHosts(Center center, View view, IList<Host> hosts,
            out OpeningContext context, out string reason)
        {
            context = null; reason = "No complete physical host set is available for this opening.";
            if (center == null || view == null || hosts == null || hosts.Count == 0) return false;
            try
            {
                // Same bound as the recorded-list limit in TryReadHostKeys.
                if (hosts.Count > 128) { reason = "The host set exceeds the supported bounded search."; return false; }
                // One null, deleted, keyless or stale-link entry invalidates the whole set.
                if (hosts.Any(h => h == null || h.Element == null || !h.Element.IsValidObject
                    || h.ToHost == null || string.IsNullOrEmpty(h.Key)
                    || (h.Link != null && !h.Link.IsValidObject)))
                {
                    reason = "The opening's physical host set is invalid or no longer available.";
                    return false;
                }
                // Duplicate keys collapse to their first occurrence, and this reduced list is what
                // the context stores.
                hosts = hosts.GroupBy(h => h.Key, StringComparer.Ordinal).Select(g => g.First()).ToList();
                var normal = Unit(view.ViewDirection); if (normal == null) { reason = "The active view has no valid normal direction."; return false; }
                bool hasFloor = hosts.Count > 0 && hosts.All(h => h.Element is Floor);
                bool hasWall = hosts.Count > 0 && hosts.All(h => h.Element is Wall);
                // A set mixing walls and floors, or containing any other category, is rejected.
                if (!hasFloor && !hasWall) { reason = "The opening crosses mixed wall/floor hosts or an unsupported host; automatic dimension mode is ambiguous."; return false; }
                if (hasFloor)
                {
                    // Floor mode needs a ViewPlan whose normal is parallel to Z in either sign,
                    // because Parallel compares through the cross product.
                    if (!(view is ViewPlan) || !Parallel(normal, XYZ.BasisZ)) { reason = "Floor-opening centres require a plan or reflected ceiling plan for two perpendicular dimensions."; return false; }
                    // A floor can be any horizontal polygon; a wall's direction
                    // is not an eligibility proxy. A straight MEP axis,
                    // however, must still be perpendicular to the plan to
                    // describe two native X/Y coordinates.
                    if (center.IsLinearMep && (center.Axis == null || !Parallel(center.Axis, normal))) { reason = "The floor opening axis is not perpendicular to the plan; two native centre coordinates cannot be verified."; return false; }
                    // AlongWall stays null in floor mode; callers rely on FloorMode instead.
                    context = new OpeningContext { FloorMode = true, AlongWall = null, Hosts = hosts };
                    reason = ""; return true;
                }
                // Each wall's direction must be parallel, in either sign, to the previous one; the
                // value kept afterwards is the last wall's direction.
                XYZ resolvedDirection = null;
                foreach (var host in hosts)
                {
                    XYZ candidateDirection;
                    if (!TryReadWallLine((Wall)host.Element, host.ToHost, normal, out candidateDirection, out reason)) return false;
                    // Treat wall direction as an unsigned axis; Wall.Flipped
                    // is orientation, not a change in the host line.
                    if (resolvedDirection != null && !Parallel(resolvedDirection, candidateDirection)) { reason = "The opening crosses walls with different directions; no single along-wall location is reliable."; return false; }
                    resolvedDirection = candidateDirection;
                }
                // The MEP axis must cross the wall squarely. An axis of (1,0,0) through a wall
                // running along (0,1,0) gives a dot product of 0 and passes, while a pipe at 45
                // degrees fails.
                if (center.IsLinearMep && (center.Axis == null || Math.Abs(resolvedDirection.DotProduct(center.Axis)) > AngularTolerance)) { reason = "The opening crosses its wall obliquely; no native axis reference can verify the centre along that wall."; return false; }
                context = new OpeningContext { FloorMode = false, AlongWall = resolvedDirection, Hosts = hosts }; reason = ""; return true;
            }
            catch (Exception ex) when (Recoverable(ex)) { reason = "Could not validate the opening's physical host context: " + ex.Message; return false; }
        }
        /// <summary>
        /// Takes the wall's straight location line into active-model coordinates through toHost and
        /// requires it to lie in the view plane.
        /// </summary>
        private static bool TryReadWallLine(Wall wall, Transform toHost, XYZ viewNormal, out XYZ direction, out string reason)
        {
            direction = null; reason = "";
            var location = wall.Location as LocationCurve; var line = location == null ? null : location.Curve as Line;
            if (line == null) { reason = "Curved host walls are not supported for linear opening position dimensions."; return false; }
            var axis = Unit(toHost.OfVector(line.Direction));
            if (axis == null || Math.Abs(axis.DotProduct(viewNormal)) > AngularTolerance) { reason = "The host wall direction is outside this view plane."; return false; }
            direction = axis; return true;
        }
        /// <summary>
        /// Return value: whether usable keys were read. hasRecord: whether any record exists. The
        /// pair (false, false) means there is no record, while (false, true) means a broken record
        /// the caller must not bypass.
        /// </summary>
        private static bool TryReadHostKeys(Element opening, out IList<string> keys, out bool hasRecord, out string reason)
        {
            keys = null; hasRecord = false; reason = "No recorded host exists for this opening.";

            // Looks up the storage schema by a fixed GUID; when Lookup finds no registered schema,
            // only the legacy comment path below is checked.
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(
                new Guid("FC64C17B-F258-49E2-98C4-F801C2EE7B0E"));
            if (schema != null)
            {
                var entity = opening.GetEntity(schema);
                // An invalid entity means nothing is stored on this element under the schema.
                if (entity.IsValid())
                {
                    hasRecord = true;
                    var field = schema.GetField("HostReferences");
                    if (field == null) { reason = "The saved complete host list has no HostReferences field."; return false; }
                    keys = entity.Get<IList<string>>(field);
                    if (keys == null || keys.Count == 0)
                    { reason = "The saved complete host list is empty."; return false; }
                    if (keys.Count > 128) { reason = "The saved host list exceeds the supported bounded search."; return false; }
                    // Duplicates are removed with ordinal comparison before the keys are returned.
                    keys = keys.Distinct(StringComparer.Ordinal).ToList(); return true;
                }
            }
            // Legacy record in the instance Comments parameter: a fixed prefix followed by exactly
            // two pipe-separated keys.
            var p = opening.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            var comments = p != null && p.StorageType == StorageType.String ? p.AsString() ?? "" : "";
            if (!comments.StartsWith("JALNOTIA_AUTO_OPENING|", StringComparison.Ordinal)) return false;
            hasRecord = true;
            var values = comments.Substring("JALNOTIA_AUTO_OPENING|".Length).Split('|');
            string source, idText;
            // Both segments must parse as keys, with the out values overwritten each time, but
            // only the first segment is returned. For example,
            // "JALNOTIA_AUTO_OPENING|ACTIVE:abc|ACTIVE:def" gives the keys ["ACTIVE:abc"].
            if (values.Length != 2 || !TrySplitRecordedKey(values[0], out source, out idText)
                || !TrySplitRecordedKey(values[1], out source, out idText))
            { reason = "The legacy JALNOTIA crossing record is malformed."; return false; }
            keys = new List<string> { values[0] }; return true; // old one-host records remain readable
        }
        /// <summary>
        /// A source of "ACTIVE" means the current document; any other source is looked up as a link
        /// instance's UniqueId, and that link's total transform becomes ToHost.
        /// </summary>
        private static bool TryResolveRecordedHost(Document document, string key, out Host resolved, out string reason)
        {
            resolved = null; Transform transform = Transform.Identity; RevitLinkInstance link = null; reason = "";
            string source, idText; if (!TrySplitRecordedKey(key, out source, out idText))
            { reason = "A recorded opening host is malformed."; return false; }
            Document hostDocument = document;
            if (!string.Equals(source, "ACTIVE", StringComparison.Ordinal))
            {
                link = document.GetElement(source) as RevitLinkInstance;
                if (link == null) { reason = "The opening's recorded host link no longer exists."; return false; }
                hostDocument = link.GetLinkDocument();
                if (hostDocument == null) { reason = "The opening's recorded host link is unloaded."; return false; }
                transform = link.GetTotalTransform();
            }
            // The id part is resolved by UniqueId inside the active or linked host document.
            Element host = hostDocument.GetElement(idText);
            if (host == null) { reason = "The recorded opening host no longer exists."; return false; }
            if (!(host is Wall) && !(host is Floor)) { reason = "A recorded opening host is neither a wall nor a floor."; return false; }
            resolved = new Host { Element = host, Link = link, ToHost = transform, Key = key }; return true;
        }
        /// <summary>
        /// Checks Host first, then HostFace, possibly through a link. hasNativeHost tells the
        /// caller whether a failure here should block geometric recovery.
        /// </summary>
        private static bool TryReadNativeHost(FamilyInstance family, out Host resolved, out bool hasNativeHost, out string reason)
        {
            resolved = null; hasNativeHost = false;
            reason = "The family has no reliable native wall/floor host; its insertion orientation is not a host classification.";
            var host = family.Host;
            // A Level, ReferencePlane or SketchPlane host does not count as a native host.
            bool placementOnlyHost = IsPlacementOnlyHost(host);
            // Retain native wall/floor hosts only. A level/plane may be
            // metadata, but it is neither wall nor floor for dimensioning.
            hasNativeHost = host != null && !placementOnlyHost;
            if (host is Wall || host is Floor)
            { resolved = new Host { Element = host, Link = null, ToHost = Transform.Identity, Key = "ACTIVE:" + host.UniqueId }; reason = ""; return true; }
            // When Host is not a wall or floor, the attached face may still name the real host,
            // including one inside a link.
            var attachedFace = family.HostFace;
            if (attachedFace == null) return false;
            // Set to true once a face exists, and cleared again only in the placement-only case
            // below.
            hasNativeHost = true;
            var doc = family.Document; var hostElement = doc.GetElement(attachedFace.ElementId);
            var hostLink = hostElement as RevitLinkInstance; Transform transform = Transform.Identity; Element actualHost = hostElement;
            if (hostLink != null)
            {
                // A face on a link instance must carry a linked element id to identify the element
                // inside that link.
                if (attachedFace.LinkedElementId == ElementId.InvalidElementId)
                { reason = "The family's linked host face does not identify a host element."; return false; }
                var linkDoc = hostLink.GetLinkDocument(); if (linkDoc == null) { reason = "The family's native host link is unloaded."; return false; }
                actualHost = linkDoc.GetElement(attachedFace.LinkedElementId); transform = hostLink.GetTotalTransform();
            }
            if (actualHost == null) { reason = "The family's host element no longer exists."; return false; }
            // A placement-only face in the active document, with Host absent or itself
            // placement-only, reports no native host so the caller can try geometric recovery.
            if (hostLink == null && IsPlacementOnlyHost(actualHost) && (host == null || placementOnlyHost)) { hasNativeHost = false; reason = "The family has only a placement plane; its physical wall/floor host must be established geometrically."; return false; }
            if (!(actualHost is Wall) && !(actualHost is Floor)) { reason = "The family's native host is neither a wall nor a floor."; return false; }
            // The key uses the same "source:uniqueId" form as recorded keys, so the same host from
            // different sources collapses in ValidateHosts.
            resolved = new Host { Element = actualHost, Link = hostLink, ToHost = transform, Key = (hostLink == null ? "ACTIVE" : hostLink.UniqueId) + ":" + actualHost.UniqueId }; reason = ""; return true;
        }
        private static bool IsPlacementOnlyHost(Element element)
        { return element is Level || element is ReferencePlane || element is SketchPlane; }
        /// <summary>
        /// Splits a key at its only colon. "ACTIVE:abc" gives ("ACTIVE", "abc"); ":abc", "ACTIVE:",
        /// "a:b:c", " a:b" and any key containing '|' are all rejected.
        /// </summary>
        private static bool TrySplitRecordedKey(string key, out string source, out string id)
        {
            source = id = "";
            // Search/source text is outside this trusted serialisation. Strict
            // segments cannot forge additional hosts with delimiters or alter a
            // source with surrounding white-space.
            if (string.IsNullOrWhiteSpace(key) || key.IndexOf('|') >= 0) return false;
            int first = key.IndexOf(':');
            // A result of -1 (no colon) or 0 (empty source) fails the first test; a colon in the
            // last position leaves an empty id.
            if (first <= 0 || first == key.Length - 1 || key.IndexOf(':', first + 1) >= 0) return false;
            source = key.Substring(0, first); id = key.Substring(first + 1);
            return !string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(id)
                && source == source.Trim() && id == id.Trim();
        }
        /// <summary>
        /// Resolves a picked grid or planar face, including one inside a link, into a plane with
        /// its origin and normal in active-model coordinates. The plane must be seen edge-on in the
        /// view.
        /// </summary>
        public static bool TryReadDatum(Document document, View view, Reference picked,
            out Datum datum, out string reason)
        {
            datum = null; reason = "Select a straight grid or a planar model face.";
            if (document == null || view == null || picked == null) return false;
            try
            {
                var pickedElement = document.GetElement(picked.ElementId);
                // When the pick is a link instance, the element is looked up in the link document
                // and the reference is converted to link-local form.
                var link = pickedElement as RevitLinkInstance; var hostDoc = document;
                Transform transform = Transform.Identity; Reference reference = picked;
                if (link != null)
                {
                    hostDoc = link.GetLinkDocument();
                    if (hostDoc == null) { reason = "The selected Revit link is unloaded."; return false; }
                    if (picked.LinkedElementId == ElementId.InvalidElementId)
                    { reason = "Select a grid or a face inside the link, not the whole link."; return false; }
                    pickedElement = hostDoc.GetElement(picked.LinkedElementId);
                    // The link-local reference lets TryFindNativeFace compare it against face
                    // references from the link element's own geometry.
                    reference = picked.CreateReferenceInLink();
                    transform = link.GetTotalTransform();
                }
                if (pickedElement == null) return false;
                XYZ origin; XYZ normal; Reference dimensionRef; string label;
                if (pickedElement is Grid grid)
                {
                    var line = grid.Curve as Line;
                    if (line == null) { reason = "Curved grids are not supported for linear centre dimensions."; return false; }
                    // Grid curve direction is its plan axis, not its interior
                    // plane. Interior references are vertical (BasisZ); the
                    // centred dimension must therefore run perpendicular to
                    // the grid axis, along cross(axis, BasisZ) in plan.
                    var inPlane = Unit(line.Direction.CrossProduct(XYZ.BasisZ));
                    if (inPlane == null) { reason = "The selected grid plane is invalid."; return false; }
                    origin = transform.OfPoint(line.Origin);
                    normal = Unit(transform.OfVector(inPlane));
                    // The grid's dimension reference is built from the grid element itself, not
                    // from the picked reference.
                    dimensionRef = new Reference(grid); label = "Grid " + grid.Name;
                }
                else
                {
                    PlanarFace face; Transform resolvedTransform;
                    if (!TryFindNativeFace(pickedElement, reference, out face, out resolvedTransform))
                    { reason = "The selected reference is not a readable native planar face."; return false; }
                    // Combines the link transform with the nested-instance transform found during
                    // the geometry walk.
                    var faceTransform = transform.Multiply(resolvedTransform);
                    origin = faceTransform.OfPoint(face.Origin); normal = Unit(faceTransform.OfVector(face.FaceNormal));
                    dimensionRef = face.Reference; label = (pickedElement.Category == null ? "Face" : pickedElement.Category.Name) + " - " + pickedElement.Name;
                }
                // The plane's normal must lie in the view plane, that is, within AngularTolerance
                // of perpendicular to the view direction.
                if (normal == null || !Finite(origin) || Math.Abs(normal.DotProduct(view.ViewDirection.Normalize())) > AngularTolerance)
                { reason = "The reference plane must be perpendicular to this view plane; choose another face or grid."; return false; }
                // Link datums are converted back into a reference usable from the active document.
                var transformedReference = link == null ? dimensionRef : dimensionRef.CreateLinkReference(link);
                // The stable representation is the datum's identity; a null or empty result
                // rejects the pick.
                string key = Stable(document, transformedReference);
                if (string.IsNullOrEmpty(key)) { reason = "Revit did not provide a stable native reference for this datum."; return false; }
                datum = new Datum { Reference = transformedReference, Origin = origin, Normal = normal,
                                        StableKey = key, Label = label, IsLinked = link != null
                                    };
                reason = ""; return true;
            }
            catch (Exception ex) when (Recoverable(ex)) { reason = "Could not read the selected datum: " + ex.Message; return false; }
        }
        /// <summary>
        /// Succeeds only when exactly one planar face matches; no match or an ambiguous match fails
        /// and resets the outputs.
        /// </summary>
        private static bool TryFindNativeFace(Element element, Reference reference, out PlanarFace face, out Transform transform)
        {
            face = null; transform = Transform.Identity;
            if (reference == null) return false; int count = 0, matches = 0;
            using (var opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, DetailLevel = ViewDetailLevel.Fine })
                FindFace(element.get_Geometry(opt), Transform.Identity, element.Document, reference, ref count, 0, ref matches, ref face, ref transform);
            if (matches == 1) return true;
            face = null; transform = Transform.Identity; return false;
        }
        private static void FindFace(GeometryElement geometry, Transform transform, Document document,
            Reference requested, ref int count, int depth, ref int matches, ref PlanarFace found, ref Transform foundTransform)
        {
            // Stops early once a second match has been counted.
            if (geometry == null || matches > 1) return; CheckDepth(depth);
            foreach (GeometryObject item in geometry)
            {
                CheckCount(ref count);
                if (item is Solid solid) foreach (Face faceObject in solid.Faces)
                    { CheckCount(ref count);
                        // Records the face together with the transform accumulated to that depth,
                        // so its origin and normal can later be taken into model space.
                        if (faceObject is PlanarFace pf && JalnotiaDimensionReferenceIdentity.Equal(document, pf.Reference, requested)) { matches++; if (matches > 1) return; found = pf; foundTransform = transform; } }
                // Nested instance geometry is searched with the composed transform, one level
                // deeper.
                if (item is GeometryInstance instance) FindFace(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), document, requested, ref count, depth + 1, ref matches, ref found, ref foundTransform);
                if (matches > 1) return;
            }
        }
        /// <summary>
        /// Keeps lines parallel to the centre axis whose origin lies within CentreTolerance of that
        /// axis, adding the line reference and, for bound lines, both end references.
        /// </summary>
        private static void GatherCentreCurves(GeometryElement geometry, Transform transform, Center center, Document document,
            HashSet<string> keys, List<Reference> references, ref int count, int depth)
        {
            if (geometry == null) return; CheckDepth(depth);
            foreach (GeometryObject item in geometry)
            {
                CheckCount(ref count);
                if (item is Line line)
                {
                    // Line geometry is mapped through the accumulated instance transforms before
                    // it is compared with the model-space centre.
                    var start = transform.OfPoint(line.Origin); var axis = Unit(transform.OfVector(line.Direction));
                    if (axis != null && Parallel(axis, center.Axis) && DistanceToAxis(start, center.Point, center.Axis) <= CentreTolerance)
                    {
                        AddCandidate(document, line.Reference, keys, references);
                        if (line.IsBound) { AddCandidate(document, line.GetEndPointReference(0), keys, references); AddCandidate(document, line.GetEndPointReference(1), keys, references); }
                    }
                }
                if (item is GeometryInstance instance) GatherCentreCurves(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), center, document, keys, references, ref count, depth + 1);
            }
        }
        /// <summary>
        /// Each solid with faces and a non-negligible volume adds all eight corners of its bounding
        /// box, in family coordinates, to the accumulator.
        /// </summary>
        private static void GatherPhysicalBounds(GeometryElement geometry, Transform toModel,
            Transform modelToFamily, BoundsAccumulator bounds, ref int count, int depth)
        {
            if (geometry == null) return; CheckDepth(depth);
            foreach (GeometryObject item in geometry)
            {
                CheckCount(ref count);
                if (item is Solid solid && solid.Faces.Size > 0 && Math.Abs(solid.Volume) > 1e-10)
                {
                    // The nested instance transform leads to model space, and modelToFamily then
                    // leads on to family space.
                    var transform = modelToFamily.Multiply(toModel); Solid transformed = null;
                    try
                    {
                        var solidForBounds = solid;
                        // A transformed copy is made only when needed and is disposed in finally,
                        // whether or not a box is produced.
                        if (!transform.IsIdentity)
                            solidForBounds = transformed = SolidUtils.CreateTransformed(solid, transform);
                        var box = solidForBounds.GetBoundingBox();
                        if (box == null) continue;
                        // All eight corners pass through the box's own transform, so a rotated box
                        // is still fully covered by the accumulated extremes.
                        for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
                            bounds.Add(box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X, y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z)));
                    }
                    finally { if (transformed != null) transformed.Dispose(); }
                }
                // toModel accumulates nested instance transforms, while modelToFamily stays fixed
                // for the whole walk.
                if (item is GeometryInstance instance) GatherPhysicalBounds(instance.GetSymbolGeometry(), toModel.Multiply(instance.Transform), modelToFamily, bounds, ref count, depth + 1);
            }
        }
        private static void AddCandidate(Document document, Reference reference, HashSet<string> keys, List<Reference> result)
        { string key = Stable(document, reference); if (!string.IsNullOrEmpty(key) && keys.Add(key)) result.Add(reference); }
        private static string Stable(Document document, Reference reference)
        { if (reference == null) return null; try { return reference.ConvertToStableRepresentation(document); } catch (Exception ex) when (Recoverable(ex)) { return null; } }
        /// <summary>
        /// Regeneration failures and cancellations always propagate, and only argument or
        /// invalid-operation exceptions (.NET or Revit) are caught. CheckCount and CheckDepth throw
        /// System.InvalidOperationException, so hitting either limit becomes a false result with a
        /// reason.
        /// </summary>
        private static bool Recoverable(Exception exception)
        {
            if (exception is Autodesk.Revit.Exceptions.RegenerationFailedException || exception is Autodesk.Revit.Exceptions.OperationCanceledException || exception is System.OperationCanceledException) return false;
            return exception is System.ArgumentException || exception is System.InvalidOperationException || exception is Autodesk.Revit.Exceptions.ArgumentException || exception is Autodesk.Revit.Exceptions.InvalidOperationException;
        }
        private static XYZ Unit(XYZ vector)
        {
            // Vectors shorter than 1e-9 or with a non-finite component give null instead of a
            // normalised result.
            return Finite(vector) && vector.GetLength() >= 1e-9 ? vector.Normalize() : null;
        }
        /// <summary>
        /// Opposite directions count as parallel. The inputs are expected to be unit vectors so
        /// that the cross length matches the angular tolerance.
        /// </summary>
        private static bool Parallel(XYZ a, XYZ b) { return a.CrossProduct(b).GetLength() <= AngularTolerance; }
        private static double DistanceToAxis(XYZ point, XYZ origin, XYZ unitAxis)
        { return (point - origin).CrossProduct(unitAxis).GetLength(); }
        private static bool Finite(XYZ point)
        { return point != null && Finite(point.X) && Finite(point.Y) && Finite(point.Z); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// One counter is passed by ref through each recursive walk, so items and faces at every
        /// depth count toward the 20000 limit.
        /// </summary>
        private static void CheckCount(ref int count) { if (++count > 20000) throw new System.InvalidOperationException("Geometry is too complex for safe centre verification."); }
        /// <summary>
        /// A nesting depth beyond 16 levels aborts the walk.
        /// </summary>
        private static void CheckDepth(int depth) { if (depth > 16) throw new System.InvalidOperationException("Family nesting is too deep for safe centre verification."); }

        /// <summary>
        /// Axis-aligned minimum and maximum in whatever frame the points are given; the first point
        /// sets both corners.
        /// </summary>
        private sealed class BoundsAccumulator
        {
            public bool HasValue;
            public XYZ Min;
            public XYZ Max;
            public void Add(XYZ point)
            {
                // A non-finite corner throws InvalidOperationException, which TryReadCenter
                // catches as recoverable and reports as a reason.
                if (!Finite(point)) throw new System.InvalidOperationException("Invalid solid bounds.");
                if (!HasValue) { Min = Max = point; HasValue = true; return; }
                Min = new XYZ(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
                Max = new XYZ(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
            }
        }
    }
}
