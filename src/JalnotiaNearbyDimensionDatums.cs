/*
 * Finds planar faces of nearby wall and column elements, in the active document and in loaded,
 * unhidden links, that can serve as dimension datums for an opening's centre. The constructor
 * records the view normal, the ids of same-document elements visible in the view, and one Source
 * per document with its transform into host coordinates. Find then collects elements by bounds
 * around the centre, reads their exact planar faces through Faces and Gather, keeps faces that are
 * edge-on in the view and that ReachesFace can reach from the centre, and ranks them by proximity.
 * Parsed faces, failure notes and the face budget persist on the instance across Find calls, while
 * the 15-second clock restarts for each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    // Conservative, native-only discovery of faces that could reasonably define
    // the sill height mark (floor mode) or opening width (wall mode). It never
    // invents an alignment point and never returns viewer or approximated
    // geometry.
    internal sealed partial class JalnotiaNearbyDimensionDatums
    {
        /// <summary>
        /// Radius is used three ways: as the half-width of the square search box, as the largest
        /// allowed plane distance from the centre, and as the largest allowed hit distance in
        /// KeepHit.
        /// </summary>
        private const double Radius = 8.0 / 0.3048; // 8 m in internal units.
        /// <summary>
        /// HeightPadding widens a host floor's bounds in HeightBand, and MaxFloorHeightReach caps
        /// that widening on each side of the centre's Z.
        /// </summary>
        private const double HeightPadding = 0.1 / 0.3048;
        private const double MaxFloorHeightReach = 1.9685039370078738;
        private const double MaxLateralReach = 6.561679790026247;
        /// <summary>
        /// Tolerance is the default half-height of the search band, the smallest plane distance a
        /// datum may have, and the allowed gap when checking projected hits.
        /// </summary>
        private const double Tolerance = 0.00032808398950131233;
        private const double AngularTolerance = 1e-6;
        /// <summary>
        /// Limits: Find aborts with no result once more than 1200 candidates are kept, inspects at
        /// most 100 of them, and returns at most 80 datums. The 12000-face budget covers the whole
        /// instance, not a single opening.
        /// </summary>
        private const int MaxNearbyElements = 1200;
        private const int MaxElementsPerOpening = 100;
        private const int MaxParsedFaces = 12000;
        private const int MaxCandidates = 80;
        private readonly Document document;
        private readonly View view;
        /// <summary>
        /// checkpoint is called at almost every loop step and before each geometry object, so a
        /// caller-supplied action can run often during a long search.
        /// </summary>
        private readonly Action checkpoint;
        private readonly Action<string> log;
        private readonly XYZ viewNormal;
        private readonly HashSet<long> visibleNative;
        /// <summary>
        /// The first entry is always the active document with the identity transform, and each
        /// later entry is a loaded link.
        /// </summary>
        private readonly List<Source> sources = new List<Source>();
        /// <summary>
        /// Parsed faces are cached by Key (link UniqueId plus element UniqueId), so an element seen
        /// by several openings is read only once.
        /// </summary>
        private readonly Dictionary<string, List<NativeFace>> geometry = new Dictionary<string, List<NativeFace>>(StringComparer.Ordinal);
        /// <summary>
        /// Stores a permanent failure message per element key, so an unreadable element is not
        /// parsed again. Timeouts are never stored here.
        /// </summary>
        private readonly Dictionary<string, string> geometryFailures = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// A running count of solid faces read by Gather across all Find calls, checked against
        /// MaxParsedFaces.
        /// </summary>
        private int parsedFaces;
        /// <summary>
        /// Restarted at the start of every Find. CheckGeometryBudget ignores it while it is null,
        /// before the first search.
        /// </summary>
        private Stopwatch searchClock;

        /// <summary>
        /// Throws on a null document or view. A null check or logger becomes a no-op, so later
        /// calls never need null checks.
        /// </summary>
        internal JalnotiaNearbyDimensionDatums(Document doc, View activeView, Action check, Action<string> logger)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (activeView == null) throw new ArgumentNullException("activeView");
            document = doc;
            view = activeView;
            checkpoint = check ?? delegate { };
            log = logger ?? delegate { };
            viewNormal = view.ViewDirection.Normalize();
            checkpoint();
            // The visibility set covers only the host document; linked elements are never filtered
            // per element, only by whether their link instance is hidden.
            using (FilteredElementCollector visible = new FilteredElementCollector(document, view.Id))
                visibleNative = new HashSet<long>(visible.WherePasses(Categories()).WhereElementIsNotElementType()
                    .Where(e => !e.IsHidden(view)).Select(e => e.Id.Value));
            sources.Add(new Source { Document = document, ToHost = Transform.Identity });
            // Unloaded links are skipped because GetLinkDocument gives null. A loaded link keeps
            // its total transform so linked coordinates can be mapped into host space.
            using (FilteredElementCollector links = new FilteredElementCollector(document, view.Id))
            foreach (RevitLinkInstance link in links.OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                checkpoint();
                if (link.IsHidden(view)) continue;
                Document linked = link.GetLinkDocument();
                if (linked != null) sources.Add(new Source { Document = linked, Link = link, ToHost = link.GetTotalTransform() });
            }
            log("nearby-datums.sources native=" + visibleNative.Count +
                " loadedLinks=" + (sources.Count - 1));
        }

        /// <summary>
        /// Returns ranked datums for one opening. The result is empty when validation fails, the
        /// height band throws, or the element limit or the time limit is hit during collection. In
        /// those cases reason holds a single explanation. Otherwise reason joins the sorted notes,
        /// and it is empty when there were none.
        /// </summary>
        internal IList<JalnotiaDimensionReferences.Datum> Find(Element opening, JalnotiaDimensionReferences.Center center,
            JalnotiaDimensionReferences.OpeningContext context, out string reason)
        {
            reason = "";
            List<JalnotiaDimensionReferences.Datum> result = new List<JalnotiaDimensionReferences.Datum>();
            // A centre with NaN or infinite coordinates is rejected here, because every later
            // distance and projection depends on it.
            if (opening == null || center == null || context == null || !Finite(center.Point))
            {
                reason = "The opening has no verified physical centre or host context.";
                return result;
            }
            // Wall mode needs a finite wall direction, since faces are later kept only when their
            // normal is parallel to it. Floor mode does not use it.
            if (!context.FloorMode && !Finite(context.AlongWall))
            {
                reason = "The host wall direction could not be established.";
                return result;
            }
            searchClock = Stopwatch.StartNew();
            checkpoint();
            HashSet<string> notes = new HashSet<string>(StringComparer.Ordinal);
            double minZ, maxZ;
            // HeightBand can throw when a floor's bounds contain non-finite values (from
            // Bounds.Add). That ends the search for this opening with an explanation instead of a
            // search over an unknown band.
            try { HeightBand(center.Point, context, out minZ, out maxZ); }
            catch (Exception exception) when (Recoverable(exception))
            {
                reason = "The recorded floor height could not be verified: " + exception.Message;
                log("nearby-datums.height-skipped opening=" + opening.Id.Value + " reason=" + reason);
                return result;
            }
            List<Nearby> nearby = new List<Nearby>();
            foreach (Source source in sources)
            {
                checkpoint();
                // The host-space box is Radius wide horizontally and spans the height band. It is
                // mapped by the inverse link transform into the source's own coordinates, and its
                // eight corners are re-boxed there, so a rotated link gets an enclosing, slightly
                // larger box.
                Bounds local = TransformBounds(new XYZ(center.Point.X - Radius, center.Point.Y - Radius, minZ),
                    new XYZ(center.Point.X + Radius, center.Point.Y + Radius, maxZ), source.ToHost.Inverse);
                using (Outline outline = new Outline(local.Min, local.Max))
                using (BoundingBoxIntersectsFilter boundsFilter = new BoundingBoxIntersectsFilter(outline))
                using (FilteredElementCollector elements = new FilteredElementCollector(source.Document))
                    foreach (Element candidate in elements.WherePasses(Categories()).WherePasses(boundsFilter).WhereElementIsNotElementType())
                    {
                        checkpoint();
                        // During collection a timeout discards everything gathered so far and
                        // returns an empty result. Later stages instead keep partial results and
                        // add a note.
                        if (searchClock.Elapsed.TotalSeconds > 15.0)
                        {
                            reason = "The nearby-element search exceeded 15 seconds; narrow the view or process selected openings.";
                            log("nearby-datums.limit opening=" + opening.Id.Value + " " + reason);
                            return result;
                        }
                        // Keep same-document elements visible to the view and
                        // never use the opening's own faces.
                        if (source.Link == null && (!visibleNative.Contains(candidate.Id.Value)
                            || candidate.Id == opening.Id))
                            continue;
                        // The key is built before the bounds check so that elements from different
                        // links with equal UniqueIds stay distinct.
                        string key = Key(source, candidate);
                        Bounds bounds;
                        try { bounds = ElementBounds(candidate, source.ToHost); }
                        catch (Exception exception) when (Recoverable(exception))
                        {
                            notes.Add("Some nearby element bounds were unreadable.");
                            continue;
                        }
                        // Elements without a model bounding box cannot be measured and are skipped
                        // silently.
                        if (bounds == null) continue;
                        double distance = bounds.Distance(center.Point);
                        // Distance is the Euclidean gap from the centre to the element's box, zero
                        // when the centre is inside it. The literal cut is a little larger than
                        // Radius, so corner elements of the search square can still qualify.
                        if (distance <= 28.21522309711286)
                            nearby.Add(new Nearby { Element = candidate, Source = source, Key = key, Distance = distance });
                        // The check runs after each addition, so the search aborts as soon as the
                        // list reaches 1201 entries. Nothing is returned in that case, even though
                        // nearby entries were found.
                        if (nearby.Count > MaxNearbyElements)
                        {
                            reason = "More than " + MaxNearbyElements + " nearby wall/column elements were found within 8 m; narrow the view or process selected openings.";
                            log("nearby-datums.limit opening=" + opening.Id.Value + " " + reason);
                            return result;
                        }
                    }
            }
            // Sorting by the ordinal key after distance keeps the order deterministic for ties.
            // Because of this order, the first element to emit a given face is always the nearest
            // one.
            nearby = nearby.OrderBy(x => x.Distance).ThenBy(x => x.Key, StringComparer.Ordinal).ToList();
            if (nearby.Count > MaxElementsPerOpening)
                notes.Add("Only the nearest " + MaxElementsPerOpening + " element bounds were inspected within 8 m.");
            List<Ranked> ranked = new List<Ranked>();
            HashSet<string> emitted = new HashSet<string>(StringComparer.Ordinal);
            foreach (Nearby container in nearby.Take(MaxElementsPerOpening))
            {
                checkpoint();
                if (searchClock.Elapsed.TotalSeconds > 15.0)
                {
                    notes.Add("The nearby reference search reached 15 seconds; remaining elements were skipped.");
                    break;
                }
                // Faces returns cached results when it can. On failure it adds a note and returns
                // an empty list, so this loop never needs its own exception handling.
                foreach (NativeFace face in Faces(container, notes))
                {
                    checkpoint();
                    if (searchClock.Elapsed.TotalSeconds > 15.0)
                    {
                        notes.Add("The nearby reference search reached 15 seconds; remaining faces were skipped.");
                        break;
                    }
                    if (Math.Abs(face.Normal.DotProduct(viewNormal)) > AngularTolerance) continue;
                    // In wall mode the face normal must be parallel to the wall direction
                    // (near-zero cross product), which keeps only faces that cut across the wall
                    // and so can bound the opening width.
                    if (!context.FloorMode && face.Normal.CrossProduct(context.AlongWall.Normalize()).GetLength() > AngularTolerance) continue;
                    // The perpendicular distance from the centre to the face plane must be at
                    // least Tolerance, which drops planes through the centre itself, and at most
                    // Radius.
                    double planeDistance = Math.Abs((center.Point - face.Origin).DotProduct(face.Normal));
                    if (planeDistance >= Tolerance && planeDistance <= Radius)
                    {
                        double proximity;
                        // emitted.Add runs only after ReachesFace succeeds. So a face with the
                        // same stable reference reached through a later, farther element is not
                        // added twice, but one that failed once can still be accepted later.
                        if (ReachesFace(face, center.Point, context.FloorMode, minZ, maxZ, out proximity) && emitted.Add(face.StableKey))
                            ranked.Add(new Ranked { PlaneDistance = planeDistance, Datum = new JalnotiaDimensionReferences.Datum
                            {
                                Reference = face.Reference, Origin = face.Origin, Normal = face.Normal,
                                StableKey = face.StableKey, Label = face.Label, IsLinked = face.IsLinked,
                                PhysicalSourceKey = face.PhysicalKey, Proximity = proximity
                            }});
                    }
                }
            }
            // Ranking prefers the smallest reachable hit distance, then the nearer plane, then the
            // stable key for a deterministic order.
            ranked = ranked.OrderBy(x => x.Datum.Proximity).ThenBy(x => x.PlaneDistance).ThenBy(x => x.Datum.StableKey, StringComparer.Ordinal).ToList();
            if (ranked.Count > MaxCandidates)
            {
                notes.Add("The eligible face list was limited to " + MaxCandidates + " candidates, preserving nearby direction alternatives.");
                // In floor mode the grouping treats opposite normals as one direction (see
                // DirectionKey), and g.First() is the best-ranked face of each group because the
                // list is already sorted.
                HashSet<string> retained = new HashSet<string>(StringComparer.Ordinal);
                // A nearby aligned facade may be outnumbered by parallel
                // interior finishes. Reserve one candidate per normal direction
                // first; the remaining slots take the nearest candidates.
                if (context.FloorMode)
                    foreach (Ranked direction in ranked.GroupBy(x => DirectionKey(x.Datum.Normal)).Select(g => g.First()).Take(MaxCandidates))
                        retained.Add(direction.Datum.StableKey);
                // The fill loop adds keys in rank order until 80 are held. Keys already reserved
                // for a direction are not counted twice, because retained is a set.
                foreach (Ranked fill in ranked)
                {
                    if (retained.Count >= MaxCandidates) break;
                    retained.Add(fill.Datum.StableKey);
                }
                // Filtering the sorted list, instead of using the set, keeps the returned datums
                // in rank order.
                result.AddRange(ranked.Where(x => retained.Contains(x.Datum.StableKey)).Select(x => x.Datum));
            }
            else result.AddRange(ranked.Select(x => x.Datum));
            if (result.Count == 0)
                notes.Add("No nearby native wall/column face reaches this opening's position and height within 8 m.");
            // Sorting the notes makes the reason text the same for the same findings, whatever
            // order they were added in.
            reason = string.Join(" ", notes.OrderBy(x => x, StringComparer.Ordinal).ToArray());
            log("nearby-datums.opening=" + opening.Id.Value + " elements=" + nearby.Count +
                " eligibleFaces=" + ranked.Count + " returned=" + result.Count + " parsedFaces=" + parsedFaces +
                (reason.Length == 0 ? "" : " note=" + reason));
            return result;
        }

        /// <summary>
        /// The band starts as the centre's Z plus or minus Tolerance. For example, with point.Z =
        /// 10 and a host floor spanning 9.5 to 10.2, the padded bounds are about 9.172 to 10.528.
        /// Both lie within 10 ± 1.9685, so the band becomes 9.172 to 10.528.
        /// </summary>
        private void HeightBand(XYZ point, JalnotiaDimensionReferences.OpeningContext context, out double minZ, out double maxZ)
        {
            minZ = point.Z - Tolerance;
            maxZ = point.Z + Tolerance;
            if (!context.FloorMode) return;
            // Widen the band to the host floors' padded bounds, capped around
            // the point. No fixed floor thickness is assumed.
            foreach (JalnotiaDimensionReferences.Host host in context.Hosts)
                if (host.Element is Floor)
                {
                    Bounds bounds = ElementBounds(host.Element, host.ToHost);
                    if (bounds != null)
                    {
                        // Each floor can only widen the band (Min of the current value, Max on the
                        // other side), so several host floors give their union, clamped around the
                        // point.
                        minZ = Math.Min(minZ, Math.Max(point.Z - MaxFloorHeightReach, bounds.Min.Z - HeightPadding));
                        maxZ = Math.Max(maxZ, Math.Min(point.Z + MaxFloorHeightReach, bounds.Max.Z + HeightPadding));
                    }
                }
        }

        /// <summary>
        /// Returns the element's parsed faces, the stored failure (as a note and an empty list), or
        /// a fresh parse. Only successful, complete parses are cached. A parse that throws partway
        /// leaves no partial list behind.
        /// </summary>
        private List<NativeFace> Faces(Nearby nearby, HashSet<string> notes)
        {
            List<NativeFace> cached;
            if (geometry.TryGetValue(nearby.Key, out cached)) return cached;
            string failure;
            if (geometryFailures.TryGetValue(nearby.Key, out failure)) { notes.Add(failure); return new List<NativeFace>(); }
            List<NativeFace> parsed = new List<NativeFace>();
            try
            {
                // Once the shared budget is used up, every element not yet cached fails at once
                // and is marked as failed. Elements already cached stay usable.
                if (parsedFaces >= MaxParsedFaces) throw new InvalidOperationException("The command's 12000-face geometry budget was reached; remaining uncached elements were skipped.");
                int objects = 0;
                // Exact coordinates are required for a datum; no mesh
                // tessellation or other approximate geometry is accepted.
                Options options = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = true, IncludeNonVisibleObjects = false };
                // Options holds native resources, so it is disposed even when Gather throws.
                try { Gather(nearby.Element.get_Geometry(options), nearby.Source.ToHost, nearby, parsed, ref objects, 0); }
                finally { if (options != null) options.Dispose(); }
                geometry.Add(nearby.Key, parsed);
                return parsed;
            }
            catch (Exception exception) when (Recoverable(exception))
            {
                // SearchTimeLimitException is itself an InvalidOperationException, so it reaches
                // this handler. It gets its own message and is not cached, so the same element can
                // be parsed again under a later opening's fresh clock.
                string message = exception is SearchTimeLimitException
                    ? "The nearby reference search reached 15 seconds; remaining elements were skipped."
                    : parsedFaces >= MaxParsedFaces
                        ? "The command's 12000-face geometry budget was reached; remaining uncached elements were skipped."
                        : "Some nearby native geometry could not be read; affected elements were skipped.";
                if (!(exception is SearchTimeLimitException)) geometryFailures[nearby.Key] = message;
                notes.Add(message);
                log("nearby-datums.geometry-skipped key=" + nearby.Key + " reason=" + exception.Message);
                return new List<NativeFace>();
            }
        }

        /// <summary>
        /// Walks solids and nested instances recursively, composing each instance transform with
        /// the parent's toHost. objects counts every geometry object of one element across all
        /// depths.
        /// </summary>
        private void Gather(GeometryElement native, Transform toHost, Nearby nearby, List<NativeFace> result,
            ref int objects, int depth)
        {
            if (native == null) return;
            // Depth 0 is the element itself, so nesting beyond 16 instance levels fails the whole
            // element.
            if (depth > 16) throw new InvalidOperationException("The datum family nesting is too deep.");
            foreach (GeometryObject geometryObject in native)
            {
                CheckGeometryBudget();
                if (++objects > 10000) throw new InvalidOperationException("The datum geometry is too complex.");
                Solid solid = geometryObject as Solid;
                if (solid != null)
                    foreach (Face face in solid.Faces)
                    {
                        CheckGeometryBudget();
                        // Each solid face counts against the budget before any filter runs, so
                        // skipped faces use it up too.
                        if (++parsedFaces > MaxParsedFaces)
                            throw new InvalidOperationException("The command's native-face geometry budget was reached.");
                        PlanarFace planar = face as PlanarFace;
                        // Only planar faces with a reference and a non-negligible area can become
                        // datums. Curved faces cannot give a single plane.
                        if (planar == null || planar.Reference == null || planar.Area < 1.0763910416709722e-07) continue;
                        // The normal and origin are mapped into host space. Faces whose normal is
                        // not perpendicular to the view direction are not seen edge-on in the view
                        // and are dropped before any further work.
                        XYZ normal = toHost.OfVector(planar.FaceNormal).Normalize();
                        XYZ origin = toHost.OfPoint(planar.Origin);
                        if (!Finite(normal) || !Finite(origin) || Math.Abs(normal.DotProduct(viewNormal)) > AngularTolerance) continue;
                        // Linked faces are turned into link references so the reference and its
                        // stable string are valid in the host document.
                        Reference reference = nearby.Source.Link == null ? planar.Reference : planar.Reference.CreateLinkReference(nearby.Source.Link);
                        // The stable string is the dedupe and ranking key, so faces that give no
                        // string are skipped.
                        string stable = reference.ConvertToStableRepresentation(document);
                        if (string.IsNullOrEmpty(stable)) continue;
                        // The four corners of the face's UV box, evaluated and mapped to host
                        // space, give the Z range ReachesFace uses to clip the height band.
                        Bounds faceBounds = new Bounds();
                        BoundingBoxUV uv = planar.GetBoundingBox();
                        for (int i = 0; i < 2; i++)
                            for (int j = 0; j < 2; j++)
                                faceBounds.Add(toHost.OfPoint(planar.Evaluate(new UV(i == 0 ? uv.Min.U : uv.Max.U,
                                    j == 0 ? uv.Min.V : uv.Max.V))));
                        List<NativeEdge> edges = new List<NativeEdge>();
                        // Edges are kept as curves in the face's own (untransformed) coordinates,
                        // so ReachesFace must map through ToHost and FromHost when it uses them.
                        foreach (EdgeArray loop in planar.EdgeLoops)
                            foreach (Edge edge in loop)
                            {
                                CheckGeometryBudget();
                                // A face with more than 96 boundary edges throws, which fails and
                                // caches the whole element, not just that face.
                                if (edges.Count >= 96) throw new InvalidOperationException("The native datum face has more than 96 boundary edges.");
                                Curve curve = edge.AsCurve();
                                if (curve == null || !curve.IsBound) continue;
                                edges.Add(new NativeEdge { Curve = curve, Straight = curve is Line,
                                    Start = curve.GetEndPoint(0), End = curve.GetEndPoint(1) });
                            }
                        result.Add(new NativeFace {
                            Face = planar, ToHost = toHost, FromHost = toHost.Inverse, Reference = reference,
                            Origin = origin, Normal = normal, StableKey = stable,
                            PhysicalKey = nearby.Key, IsLinked = nearby.Source.Link != null,
                            Label = (nearby.Element.Category == null ? "Face" : nearby.Element.Category.Name) + " - " + nearby.Element.Name,
                            MinZ = faceBounds.Min.Z, MaxZ = faceBounds.Max.Z, Edges = edges
                        });
                    }
                // A geometry object is checked both as a solid and as an instance, and only an
                // instance recurses into its symbol geometry.
                GeometryInstance instance = geometryObject as GeometryInstance;
                if (instance != null)
                    Gather(instance.GetSymbolGeometry(), toHost.Multiply(instance.Transform), nearby, result, ref objects, depth + 1);
            }
        }

        /// <summary>
        /// Returns true with the smallest accepted hit distance in proximity. It first projects the
        /// centre onto the face at up to four heights, then checks edge endpoints and the nearest
        /// points on the face edges. Any recoverable error gives false.
        /// </summary>
        private bool ReachesFace(NativeFace face, XYZ center, bool floor, double bandMin, double bandMax, out double proximity)
        {
            proximity = double.PositiveInfinity;
            try
            {
                // Link/family geometry may be inclined or stepped. Try several
                // points across the opening's construction band and the nearest
                // points on the face's boundary edges.
                double lo = Math.Max(bandMin, face.MinZ), hi = Math.Min(bandMax, face.MaxZ);
                // An empty overlap between the band and the face's Z range means the face cannot
                // be at the opening's height.
                if (lo > hi) return false;
                // The heights are the centre's Z clamped into the overlap, its middle, and points
                // just inside its bottom and top. When lo equals hi, all four are the same height.
                double[] heights = new[]{ Math.Max(lo, Math.Min(hi, center.Z)), (lo + hi) / 2.0,
                    Math.Min(hi, lo + Tolerance), Math.Max(lo, hi - Tolerance) };
                foreach (double height in heights)
                {
                    checkpoint();
                    XYZ point = new XYZ(center.X, center.Y, height);
                    XYZ hit;
                    if (TryProject(face, point, out hit))
                    {
                        KeepHit(face, center, hit, lo, hi, ref proximity);
                        // A valid projection at the clamped centre height returns at once. Other
                        // heights keep looking so the edge points can still lower proximity.
                        if (height == heights[0] && !double.IsInfinity(proximity)) return true;
                    }
                    // The test point is mapped into the face's coordinates because the stored edge
                    // curves are in those coordinates.
                    XYZ local = face.FromHost.OfPoint(point);
                    foreach (NativeEdge edge in face.Edges)
                    {
                        checkpoint();
                        try
                        {
                            KeepHit(face, center, face.ToHost.OfPoint(edge.Start), lo, hi, ref proximity);
                            KeepHit(face, center, face.ToHost.OfPoint(edge.End), lo, hi, ref proximity);
                            XYZ near;
                            if (edge.Straight)
                            {
                                // Nearest point on a straight segment by clamped projection. For
                                // Start (0,0,0), End (10,0,0) and local (4,3,0), length is 100,
                                // ratio is 40 / 100 = 0.4 and near is (4,0,0).
                                XYZ direction = edge.End - edge.Start;
                                double length = direction.DotProduct(direction);
                                if (length < 1e-16) continue;
                                double ratio = Math.Max(0.0, Math.Min(1.0, (local - edge.Start).DotProduct(direction) / length));
                                near = edge.Start + direction * ratio;
                            }
                            else
                            {
                                // Curved edges use the curve's own projection. The normalized
                                // parameter is clamped to the curve's bounds before it is
                                // evaluated.
                                IntersectionResult projected = edge.Curve.Project(local);
                                if (projected == null) continue;
                                double raw = edge.Curve.ComputeNormalizedParameter(projected.Parameter);
                                near = edge.Curve.Evaluate(Math.Max(0.0, Math.Min(1.0, raw)), true);
                            }
                            KeepHit(face, center, face.ToHost.OfPoint(near), lo, hi, ref proximity);
                        }
                        catch (Exception exception) when (Recoverable(exception)) { }
                    }
                }
                // An infinite proximity means no hit passed KeepHit's filters.
                return !double.IsInfinity(proximity);
            }
            catch (Exception exception) when (Recoverable(exception)) { return false; }
        }

        /// <summary>
        /// Accepts a hit only inside the clipped height range (with Tolerance slack), within a
        /// fixed sideways offset along the face, and within Radius of the centre. Accepted hits can
        /// only lower proximity.
        /// </summary>
        private void KeepHit(NativeFace face, XYZ center, XYZ hit, double lo, double hi, ref double proximity)
        {
            if (!Finite(hit) || hit.Z < lo - Tolerance || hit.Z > hi + Tolerance) return;
            // The view normal crossed with the face normal gives the horizontal-in-view direction
            // lying in the face, along which the sideways offset is measured.
            XYZ lateral = viewNormal.CrossProduct(face.Normal).Normalize();
            if (Math.Abs((hit - center).DotProduct(lateral)) > 6.562007874015748) return;
            double distance = hit.DistanceTo(center);
            if (distance <= Radius) proximity = Math.Min(proximity, distance);
        }

        /// <summary>
        /// Projects the point onto the face in the face's coordinates and requires the result to
        /// lie inside the face's boundary. It then checks that the mapped hit lies within Tolerance
        /// of the point's foot on the face's host-space plane.
        /// </summary>
        private static bool TryProject(NativeFace face, XYZ point, out XYZ hit)
        {
            hit = null;
            IntersectionResult projection = face.Face.Project(face.FromHost.OfPoint(point));
            if (projection == null || projection.UVPoint == null || !face.Face.IsInside(projection.UVPoint)) return false;
            hit = face.ToHost.OfPoint(projection.XYZPoint);
            XYZ plane = point - face.Normal * (point - face.Origin).DotProduct(face.Normal);
            if (!Finite(hit) || hit.DistanceTo(plane) > Tolerance) return false;
            return true;
        }

        /// <summary>
        /// Active-document elements share a fixed prefix, and linked elements are prefixed with
        /// their link instance's UniqueId.
        /// </summary>
        private static string Key(Source source, Element element)
        {
            return (source.Link == null ? "ACTIVE" : source.Link.UniqueId) + ":" + element.UniqueId;
        }

        /// <summary>
        /// Opposite normals get the same key: the normal is flipped when X is negative, or when X
        /// is near zero and Y is negative. For example, (-1,0,0) and (1,0,0) both map to the key of
        /// (1,0,0). Rounding to six decimals merges tiny numeric differences.
        /// </summary>
        private static string DirectionKey(XYZ normal)
        {
            if (normal.X < -AngularTolerance || (Math.Abs(normal.X) <= AngularTolerance && normal.Y < -AngularTolerance))
                normal = -normal;
            return Math.Round(normal.X, 6).ToString("0.000000", CultureInfo.InvariantCulture) + ":" +
                Math.Round(normal.Y, 6).ToString("0.000000", CultureInfo.InvariantCulture) + ":" +
                Math.Round(normal.Z, 6).ToString("0.000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the element's model bounding box, not a view box, and applies the box's own
        /// transform before the caller's source transform.
        /// </summary>
        private static Bounds ElementBounds(Element element, Transform transform)
        {
            BoundingBoxXYZ raw = element.get_BoundingBox(null);
            return raw == null ? null : TransformBounds(raw.Min, raw.Max, transform.Multiply(raw.Transform));
        }

        /// <summary>
        /// Maps all eight corners of an axis-aligned box and re-boxes them, which gives an
        /// axis-aligned box that encloses the result of any rotation.
        /// </summary>
        private static Bounds TransformBounds(XYZ min, XYZ max, Transform transform)
        {
            Bounds result = new Bounds();
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                        result.Add(transform.OfPoint(new XYZ(i == 0 ? min.X : max.X, j == 0 ? min.Y : max.Y, k == 0 ? min.Z : max.Z)));
            return result;
        }

        private static bool Finite(XYZ p) { return p != null && Finite(p.X) && Finite(p.Y) && Finite(p.Z); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Throws SearchTimeLimitException after 15 seconds of the current search. The exception
        /// unwinds out of Gather and is handled in Faces.
        /// </summary>
        private void CheckGeometryBudget()
        {
            checkpoint();
            if (searchClock != null && searchClock.Elapsed.TotalSeconds > 15.0)
                throw new SearchTimeLimitException();
        }

        /// <summary>
        /// Argument and invalid-operation errors are treated as local failures. Cancellations and
        /// regeneration failures are rethrown by every exception filter here, and all other
        /// exception types also propagate.
        /// </summary>
        private static bool Recoverable(Exception exception)
        {
            if (exception is Autodesk.Revit.Exceptions.RegenerationFailedException || exception is OperationCanceledException
                || exception is Autodesk.Revit.Exceptions.OperationCanceledException)
                return false;
            return exception is ArgumentException || exception is InvalidOperationException
                || exception is Autodesk.Revit.Exceptions.ArgumentException
                || exception is Autodesk.Revit.Exceptions.InvalidOperationException;
        }

        private sealed class SearchTimeLimitException : InvalidOperationException
        {
            internal SearchTimeLimitException() : base("The 15-second nearby reference search limit was reached.") { }
        }

        /// <summary>
        /// ToHost maps source coordinates into the host document's. Link is null only for the
        /// active document.
        /// </summary>
        private sealed class Source { internal Document Document; internal RevitLinkInstance Link; internal Transform ToHost; }
        /// <summary>
        /// Key identifies the element across sources, and Distance is the box distance from the
        /// opening centre.
        /// </summary>
        private sealed class Nearby { internal Element Element; internal Source Source; internal string Key; internal double Distance; }
        /// <summary>
        /// Stores the host-space origin and normal, both transforms for going between face and host
        /// coordinates, and the face's host-space Z range.
        /// </summary>
        private sealed class NativeFace
        {
            internal PlanarFace Face; internal Transform ToHost; internal Transform FromHost;
            internal Reference Reference; internal XYZ Origin; internal XYZ Normal; internal string StableKey; internal string PhysicalKey;
            internal string Label; internal bool IsLinked; internal double MinZ; internal double MaxZ;
            internal List<NativeEdge> Edges;
        }
        /// <summary>
        /// Start and End are in the face's own coordinates. Straight selects the closed-form
        /// nearest-point path in ReachesFace.
        /// </summary>
        private sealed class NativeEdge { internal Curve Curve; internal XYZ Start; internal XYZ End; internal bool Straight; }
        /// <summary>
        /// PlaneDistance is kept only as a tie-breaker when ranking.
        /// </summary>
        private sealed class Ranked { internal JalnotiaDimensionReferences.Datum Datum; internal double PlaneDistance; }
        /// <summary>
        /// An axis-aligned box that grows from its first point. It stays null-valued until Add is
        /// called.
        /// </summary>
        private sealed class Bounds
        {
            internal XYZ Min; internal XYZ Max;
            internal void Add(XYZ point)
            {
                if (!JalnotiaNearbyDimensionDatums.Finite(point)) throw new InvalidOperationException("A datum bound is not finite.");
                // The first point sets both corners. Later points only widen the box.
                if (Min == null) { Min = Max = point; return; }
                Min = new XYZ(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
                Max = new XYZ(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
            }
            /// <summary>
            /// Each axis gap is zero when the point lies between Min and Max. For X in [0,10] and
            /// point X = 12, dx is max(-12, 2) = 2.
            /// </summary>
            internal double Distance(XYZ point)
            {
                double dx = Math.Max(Min.X - point.X, Math.Max(0, point.X - Max.X));
                double dy = Math.Max(Min.Y - point.Y, Math.Max(0, point.Y - Max.Y));
                double dz = Math.Max(Min.Z - point.Z, Math.Max(0, point.Z - Max.Z));
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }
    }
}
