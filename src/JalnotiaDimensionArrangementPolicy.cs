/*
 * Checks whether dimension annotations, each made of stroke segments and value text rectangles,
 * can be moved without conflicts. SameMeasurement confirms that two snapshots of a dimension
 * measure the same references and values, in either reference order. Shift builds a copy of a
 * drawing moved along the normal of its direction and rebuilds witness lines from their anchors.
 * Offsets supplies candidate offsets. Clear tests a drawing against the crop, its own parts, the
 * given areas and the other dimensions, and stops at the first conflict with a reason and optional
 * diagnostics. All of Clear's tests run through a Budget that calls the caller's checkpoint and
 * aborts after 200000 tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static JALNOTIA.JalnotiaDimensionLayout;

namespace JALNOTIA;

internal static class JalnotiaDimensionArrangementPolicy
{
    /// <summary>
    /// Gap is the clearance added around text, linework and areas in the collision tests. Epsilon
    /// is the tolerance for near-zero lengths and for boundary contact.
    /// </summary>
    internal const double Gap = .35; const double Epsilon = 1e-6;
    /// <summary>
    /// Returns true when both snapshots are valid and list the same references, forward or
    /// reversed, and each value and midpoint differs by at most tolerance. A negative or non-finite
    /// tolerance fails.
    /// </summary>
    internal static bool SameMeasurement(Measurement before, Measurement after, double tolerance, out string reason)
    {
        // The reason is set first so that every early false return carries it; it is cleared only
        // on success.
        reason = "Native dimension references or measurements changed.";
        if (!Finite(tolerance) || tolerance < 0 || !ValidMeasurement(before) || !ValidMeasurement(after)
            || before.References.Count != after.References.Count) return false;
        bool forward = before.References.SequenceEqual(after.References, StringComparer.Ordinal);
        // Because references must be distinct and at least two, forward and reversed cannot both
        // hold, so the reversed mapping is used only when the forward match fails.
        bool reversed = before.References.SequenceEqual(after.References.AsEnumerable().Reverse(), StringComparer.Ordinal);
        if (!forward && !reversed) return false;
        for (int i = 0; i < before.Values.Count; i++)
        {
            // When reversed, value i between references i and i+1 pairs with the value counted
            // from the other end. With references A,B,C against C,B,A, before value 0 (A-B) is
            // compared with after value 1 (B-A).
            int j = forward ? i : before.Values.Count - 1 - i;
            if (Math.Abs(before.Values[i] - after.Values[j]) > tolerance || Math.Abs(before.Midpoints[i] - after.Midpoints[j]) > tolerance) return false;
        }
        reason = ""; return true;
    }
    /// <summary>
    /// A valid measurement has 2 to 129 non-empty, ordinally distinct references, one value and one
    /// midpoint per adjacent pair, values finite and above Epsilon, and finite midpoints.
    /// </summary>
    static bool ValidMeasurement(Measurement state)
    {
        return state != null && state.References != null && state.Values != null && state.Midpoints != null
            && state.References.Count >= 2 && state.References.Count <= 129
            && state.Values.Count == state.References.Count - 1 && state.Midpoints.Count == state.Values.Count
            && state.References.All(k => !string.IsNullOrEmpty(k)) && state.References.Distinct(StringComparer.Ordinal).Count() == state.References.Count && state.Values.All(v => Finite(v) && v > Epsilon) && state.Midpoints.All(Finite);
    }
    /// <summary>
    /// Returns a new drawing moved by offset along the normal, or null when the input is invalid,
    /// the offset is non-finite or beyond ±100, a witness anchor ends up too close to the new
    /// baseline, or the result fails Valid.
    /// </summary>
    internal static Drawing Shift(Drawing source, double offset, Action checkpoint = null)
    {
        if (!Valid(source) || !Finite(offset) || Math.Abs(offset) > 100) return null;
        // The normal is the direction turned 90 degrees counterclockwise. Direction (1,0) with
        // offset 5 gives normal (0,1) and shift (0,5), and the baseline goes up by 5.
        Point2 normal = new Point2(-source.Direction.Y, source.Direction.X), shift = Mul(normal, offset);
        Drawing result = new Drawing { Key = source.Key, Direction = source.Direction, Baseline = source.Baseline + offset }; int work = 0;
        foreach (Stroke original in source.Strokes)
        {
            // The shared work counter calls checkpoint on every 64th unit of work, starting with
            // the first, across both the stroke loop and the junction scan below.
            if ((work++ & 63) == 0 && checkpoint != null) checkpoint();
            // Missing junction lists are filled from the source line: the indices of opaque text
            // whose native mask that line passes through. Existing lists are copied, so the result
            // never shares a list with the source.
            Stroke stroke = new Stroke { Witness = original.Witness, OpeningKey = original.OpeningKey, Anchor = original.Anchor, StartGap = original.StartGap, Overrun = original.Overrun, OpaqueTextJunctions = original.OpaqueTextJunctions == null ? Enumerable.Range(0, source.Text.Count).Where(i => { if ((work++ & 63) == 0 && checkpoint != null) checkpoint(); return NativeMaskJunction(original.Line, source, i); }).ToList() : new List<int>(original.OpaqueTextJunctions) };
            if (original.Witness)
            {
                // The distance is measured along the normal from the anchor to the new baseline.
                // If it is no larger than StartGap, the gap before the witness line would reach
                // the baseline, so the shift fails.
                double distance = result.Baseline - Dot(original.Anchor, normal); if (Math.Abs(distance) <= original.StartGap + Epsilon) return null;
                // The witness runs from StartGap past the anchor to Overrun past the baseline, on
                // the baseline's side. With anchor projection 2, baseline 10, StartGap 1 and
                // Overrun 0.5, distance is 8 and the line spans 1 to 8.5 along the normal.
                double sign = Math.Sign(distance); stroke.Line = new Segment2(Add(original.Anchor, Mul(normal, sign * original.StartGap)), Add(original.Anchor, Mul(normal, distance + sign * original.Overrun)));
            }
            else stroke.Line = new Segment2(Add(original.Line.A, shift), Add(original.Line.B, shift));
            result.Strokes.Add(stroke);
        }
        // Text, masks and text positions move by the same shift as ordinary strokes. Opacity flags
        // are copied unchanged, and null masks stay null.
        foreach (Rect2 r in source.Text) result.Text.Add(new Rect2(r.MinX + shift.X, r.MinY + shift.Y, r.MaxX + shift.X, r.MaxY + shift.Y)); result.TextOpaque.AddRange(source.TextOpaque); foreach (Rect2? m in source.TextMasks) result.TextMasks.Add(m.HasValue ? (Rect2?)new Rect2(m.Value.MinX + shift.X, m.Value.MinY + shift.Y, m.Value.MaxX + shift.X, m.Value.MaxY + shift.Y) : null); foreach (Point2 p in source.TextPositions) result.TextPositions.Add(Add(p, shift));
        return Valid(result) ? result : null;
    }
    /// <summary>
    /// Yields 0 and then alternating positive and negative multiples of 5 up to ±50, which is 21
    /// offsets, all within the ±100 limit that Shift accepts.
    /// </summary>
    internal static IEnumerable<double> Offsets() { yield return 0; for (int i = 1; i <= 10; i++) { yield return i * 5; yield return -i * 5; } }
    /// <summary>
    /// The comparison limit surfaces as an exception from Budget; it is turned into a false result
    /// with its own reason here, so callers never see it.
    /// </summary>
    internal static bool Clear(Drawing candidate, IList<Drawing> dimensions, IList<Area> areas, Rect2? crop, Func<Rect2, bool> contains, Action checkpoint, out string reason, CollisionDiagnostics diagnostics = null)
    {
        try { return ClearCore(candidate, dimensions, areas, crop, contains, checkpoint, out reason, diagnostics); }
        catch (ComparisonLimitException) { reason = "Arrangement comparison limit reached; retain native dimensions for a smaller selection."; return false; }
    }
    static bool ClearCore(Drawing candidate, IList<Drawing> dimensions, IList<Area> areas, Rect2? crop, Func<Rect2, bool> contains, Action checkpoint, out string reason, CollisionDiagnostics diagnostics)
    {
        // This reason remains for every rejection of input that cannot be checked, including an
        // invalid area or another invalid dimension found later.
        reason = "The native annotation footprint is unavailable.";
        // Inputs with more than 500 dimensions or 5000 areas are refused before any comparison is
        // counted.
        if (!Valid(candidate) || dimensions == null || areas == null || dimensions.Count > 500 || areas.Count > 5000) return false;
        if (crop.HasValue && !RectValid(crop.Value)) return false;
        // One budget covers every test below, including the area and dimension validity checks, so
        // the limit is on the total work for this candidate.
        Budget budget = new Budget(checkpoint, diagnostics);
        // Text is expanded by Gap before the crop test, so values must keep clearance from the
        // crop edge. The contains callback, when given, must also accept the expanded rectangle.
        foreach (Rect2 text in candidate.Text) if (!budget.Test(() => Inside(text.Expand(Gap), crop, contains))) { Record(diagnostics, "crop", candidate, candidate.Text.IndexOf(text)); reason = "Dimension text is outside the annotation crop."; return false; }
        foreach (Stroke stroke in candidate.Strokes) if (!budget.Test(() => Inside(stroke.Line.Bounds.Expand(Gap), crop, contains))) { Record(diagnostics, "crop", candidate, stroke: candidate.Strokes.IndexOf(stroke)); reason = "Dimension linework is outside the annotation crop."; return false; }
        for (int i = 0; i < candidate.Text.Count; i++)
        {
            for (int j = 0; j < i; j++)
            {
                // Only pairs with j less than i are tested, so each pair of values is compared
                // once. Expanding one side by Gap gives the required spacing.
                if (budget.Test(() => { Rect2 r = candidate.Text[i]; return r.Intersects(candidate.Text[j].Expand(Gap)); })) { Record(diagnostics, "own-values", candidate, i, otherBounds: candidate.Text[j], otherText: j); reason = "Neighbouring dimension values overlap."; return false; }
            }
            // A stroke may cross its own text only where OwnTextCollision finds that an opaque
            // native mask covers that crossing.
            foreach (Stroke stroke in candidate.Strokes) if (budget.Test(() => OwnTextCollision(stroke, candidate, i))) { Record(diagnostics, "own-line-text", candidate, i, candidate.Strokes.IndexOf(stroke)); reason = "Dimension linework crosses its value text."; return false; }
        }
        foreach (Area area in areas)
        {
            // An invalid area rejects the candidate with the unavailable-footprint reason instead
            // of being skipped.
            if (!budget.Test(() => ValidArea(area))) return false;
            foreach (Rect2 text in candidate.Text) if (budget.Test(() => AreaIntersects(area, text.Expand(Gap)))) { Record(diagnostics, "area", candidate, candidate.Text.IndexOf(text), otherKey: area.Key, otherBounds: area.Bounds, area: areas.IndexOf(area)); reason = "Dimension text overlaps " + area.Kind + "."; return false; }
            // Witness strokes are exempt from leader areas and from the opening area whose key
            // matches their own OpeningKey. Every other stroke is rejected when it comes within
            // Gap of the area.
            foreach (Stroke stroke in candidate.Strokes) if (!budget.Test(() => stroke.Witness && (area.Leader || area.Opening && !string.IsNullOrEmpty(stroke.OpeningKey) && stroke.OpeningKey == area.Key)) && budget.Test(() => AreaCrosses(area, stroke.Line, Gap))) { Record(diagnostics, "area", candidate, stroke: candidate.Strokes.IndexOf(stroke), otherKey: area.Key, otherBounds: area.Bounds, area: areas.IndexOf(area)); reason = "Dimension " + (stroke.Witness ? "witness" : "linework") + " overlaps " + area.Kind + "."; return false;
            }
        }
        foreach (Drawing other in dimensions)
        {
            // Another invalid dimension fails the whole check. A dimension with the candidate's
            // own key is skipped, so the candidate's earlier state in the list never blocks it.
            if (!budget.Test(() => Valid(other))) return false; if (other.Key == candidate.Key) continue;
            foreach (Rect2 text in candidate.Text)
            {
                foreach (Rect2 oldText in other.Text) if (budget.Test(() => text.Intersects(oldText.Expand(Gap)))) { Record(diagnostics, "dimension-values", candidate, candidate.Text.IndexOf(text), otherKey: other.Key, otherBounds: oldText, otherText: other.Text.IndexOf(oldText)); reason = "Dimension values overlap another dimension."; return false; }
                foreach (Stroke oldStroke in other.Strokes) if (budget.Test(() => Crosses(oldStroke.Line, text.Expand(Gap)))) { Record(diagnostics, "foreign-line-text", candidate, candidate.Text.IndexOf(text), otherKey: other.Key, otherLine: oldStroke.Line, otherStroke: other.Strokes.IndexOf(oldStroke)); reason = "Other dimension linework crosses a value."; return false; }
            }
            foreach (Stroke stroke in candidate.Strokes)
            {
                foreach (Rect2 oldText in other.Text) if (budget.Test(() => Crosses(stroke.Line, oldText.Expand(Gap)))) { Record(diagnostics, "line-foreign-text", candidate, stroke: candidate.Strokes.IndexOf(stroke), otherKey: other.Key, otherBounds: oldText, otherText: other.Text.IndexOf(oldText)); reason = "Dimension linework crosses another dimension's value."; return false; }
                // Only non-witness lines are compared with each other, so witness lines may touch
                // or cross other dimensions' lines, but not their text.
                if (stroke.Witness) continue; foreach (Stroke oldStroke in other.Strokes) if (budget.Test(() => !oldStroke.Witness && Close(stroke.Line, oldStroke.Line, Gap))) { Record(diagnostics, "dimension-linework", candidate, stroke: candidate.Strokes.IndexOf(stroke), otherKey: other.Key, otherLine: oldStroke.Line, otherStroke: other.Strokes.IndexOf(oldStroke)); reason = "Dimension baselines or tick marks overlap."; return false; }
            }
        }
        reason = ""; return true;
    }
    /// <summary>
    /// Structural check used on inputs and on every Shift result: lists present, mask and opacity
    /// lists empty or aligned with Text, each mask inside its text, 1 to 10000 strokes and 1 to 256
    /// texts, a unit-length direction within 1e-5, distinct in-range junction indices, finite
    /// witness data with non-negative gaps, and finite rectangles and positions.
    /// </summary>
    internal static bool Valid(Drawing value)
    {
        return value != null && value.Strokes != null && value.Text != null && value.TextPositions != null && value.TextOpaque != null && value.TextMasks != null && (value.TextMasks.Count == 0 || value.TextMasks.Count == value.Text.Count && value.TextMasks.Select((m, i) => !m.HasValue || RectValid(m.Value) && value.Text[i].Contains(m.Value)).All(x => x)) && (value.TextOpaque.Count == 0 || value.TextOpaque.Count == value.Text.Count) && value.Strokes.Count > 0 && value.Strokes.Count <= 10000 && value.Text.Count > 0 && value.Text.Count <= 256
            && Finite(value.Baseline) && Finite(value.Direction) && Math.Abs(Length(value.Direction) - 1) < 1e-5 && value.Strokes.All(s => s != null && Finite(s.Line.A) && Finite(s.Line.B) && (s.OpaqueTextJunctions == null || (s.OpaqueTextJunctions.Count <= value.Text.Count && s.OpaqueTextJunctions.All(i => i >= 0 && i < value.Text.Count) && s.OpaqueTextJunctions.Distinct().Count() == s.OpaqueTextJunctions.Count)) && (!s.Witness || Finite(s.Anchor) && Finite(s.StartGap) && s.StartGap >= 0 && Finite(s.Overrun) && s.Overrun >= 0)) && value.Text.All(RectValid) && value.TextPositions.All(Finite);
    }
    /// <summary>
    /// Text counts as opaque only when the opacity list is aligned with Text; an empty list means
    /// nothing is opaque.
    /// </summary>
    static bool Opaque(Drawing drawing, int index) { return drawing.TextOpaque.Count == drawing.Text.Count && drawing.TextOpaque[index]; }
    /// <summary>
    /// Returns the bounding rectangle when the four points are exactly the corners of an
    /// axis-aligned rectangle with non-zero size, and null otherwise, for example for a rotated
    /// quad.
    /// </summary>
    internal static Rect2? AlignedTextMask(IList<Point2> polygon)
    {
        if (polygon == null || polygon.Count != 4 || polygon.Any(p => !Finite(p))) return null;
        Rect2 bounds = new Rect2(polygon.Min(p => p.X), polygon.Min(p => p.Y), polygon.Max(p => p.X), polygon.Max(p => p.Y));
        if (bounds.MaxX - bounds.MinX <= Epsilon || bounds.MaxY - bounds.MinY <= Epsilon) return null;
        HashSet<int> corners = new HashSet<int>();
        foreach (Point2 p in polygon)
        {
            int x = Math.Abs(p.X - bounds.MinX) <= Epsilon ? 0 : Math.Abs(p.X - bounds.MaxX) <= Epsilon ? 1 : -1;
            int y = Math.Abs(p.Y - bounds.MinY) <= Epsilon ? 0 : Math.Abs(p.Y - bounds.MaxY) <= Epsilon ? 1 : -1;
            // Each point is coded as corner x + 2y in the range 0 to 3. A point away from a
            // corner, or two points on one corner, rejects the polygon. For
            // (0,0),(2,0),(2,1),(0,1) the codes are 0,1,3,2 and the result is Rect(0,0,2,1).
            if (x < 0 || y < 0 || !corners.Add(x + 2 * y)) return null;
        }
        return bounds;
    }
    /// <summary>
    /// True when the line runs through the interior of the opaque text's mask for a length greater
    /// than Epsilon. Touching or grazing the mask edge does not count.
    /// </summary>
    static bool NativeMaskJunction(Segment2 line, Drawing drawing, int textIndex)
    {
        if (!Opaque(drawing, textIndex) || drawing.TextMasks.Count != drawing.Text.Count || !drawing.TextMasks[textIndex].HasValue) return false;
        Rect2 mask = drawing.TextMasks[textIndex].Value;
        // Masks of 2e-6 or less on either side are refused, so shrinking by Epsilon on each side
        // below still leaves a positive extent.
        if (mask.MaxX - mask.MinX <= 2e-6 || mask.MaxY - mask.MinY <= 2e-6) return false;
        // The line's parameter range [0,1] is clipped against both slabs of the shrunken mask. The
        // remaining fraction times the segment length is the length inside the mask.
        double lo = 0, hi = 1; return Clip(line.A.X, line.B.X - line.A.X, mask.MinX + Epsilon, mask.MaxX - Epsilon, ref lo, ref hi) && Clip(line.A.Y, line.B.Y - line.A.Y, mask.MinY + Epsilon, mask.MaxY - Epsilon, ref lo, ref hi) && (hi - lo) * Length(Sub(line.B, line.A)) > Epsilon;
    }
    static bool OwnTextCollision(Stroke stroke, Drawing drawing, int textIndex)
    {
        // A stroke with no junction list, or one listing this text, is allowed through opaque text
        // where a mask hides it. Otherwise any approach within Gap of the text is a collision.
        if ((stroke.OpaqueTextJunctions == null || stroke.OpaqueTextJunctions.Contains(textIndex)) && NativeMaskJunction(stroke.Line, drawing, textIndex)) return false;
        return Crosses(stroke.Line, drawing.Text[textIndex].Expand(Gap));
    }
    /// <summary>
    /// Overwrites the diagnostics with the latest conflict. An index of -1 means that part is
    /// absent. Text and stroke details are read from the candidate, and Opaque is null when opacity
    /// flags are not aligned with Text.
    /// </summary>
    static void Record(CollisionDiagnostics detail, string scope, Drawing candidate, int text = -1, int stroke = -1, string otherKey = "", Rect2? otherBounds = null, Segment2? otherLine = null, int otherText = -1, int otherStroke = -1, int area = -1)
    {
        if (detail == null) return; detail.Scope = scope; detail.TextIndex = text; detail.StrokeIndex = stroke; detail.OtherKey = otherKey; detail.OtherBounds = otherBounds; detail.OtherStrokeLine = otherLine; detail.OtherTextIndex = otherText; detail.OtherStrokeIndex = otherStroke; detail.AreaIndex = area;
        if (text >= 0) { detail.TextBounds = candidate.Text[text]; detail.Opaque = candidate.TextOpaque.Count == candidate.Text.Count ? (bool?)candidate.TextOpaque[text] : null; detail.MaskSupported = candidate.TextMasks.Count == candidate.Text.Count && candidate.TextMasks[text].HasValue; }
        if (stroke >= 0) { detail.StrokeLine = candidate.Strokes[stroke].Line; detail.StrokeKind = candidate.Strokes[stroke].Witness ? "witness" : "native-linework"; }
    }
    /// <summary>
    /// An area needs valid bounds. A polygon is optional, but if present it must have 2 to 16
    /// finite points inside the bounds.
    /// </summary>
    static bool ValidArea(Area area)
    {
        if (area == null || !RectValid(area.Bounds)) return false;
        if (area.Polygon == null) return true;
        if (area.Polygon.Count < 2 || area.Polygon.Count > 16) return false;
        foreach (Point2 p in area.Polygon) if (!Finite(p) || !area.Bounds.Contains(new Rect2(p.X, p.Y, p.X, p.Y))) return false;
        // A two-point polygon is accepted only as a non-degenerate leader segment.
        if (area.Polygon.Count == 2) return area.Leader && Length(Sub(area.Polygon[0], area.Polygon[1])) > Epsilon;
        // With three or more points, the convex hull must have exactly as many points as the
        // polygon, and the polygon must trace the hull in order from its first point, either way
        // round. This limits areas to convex polygons given in boundary order.
        List<Point2> hull = ConvexHull(area.Polygon); if (hull.Count != area.Polygon.Count) return false;
        int offset = hull.FindIndex(p => Length(Sub(p, area.Polygon[0])) <= Epsilon); if (offset < 0) return false;
        bool forward = true, reversed = true;
        for (int i = 0; i < hull.Count; i++) { forward &= Length(Sub(hull[(offset + i) % hull.Count], area.Polygon[i])) <= Epsilon; reversed &= Length(Sub(hull[(offset - i + hull.Count) % hull.Count], area.Polygon[i])) <= Epsilon; }
        return forward || reversed;
    }
    static bool Inside(Rect2 rect, Rect2? crop, Func<Rect2, bool> contains) { return RectValid(rect) && (!crop.HasValue || crop.Value.Contains(rect)) && (contains == null || contains(rect)); }
    /// <summary>
    /// Tests a rectangle against an area: bounds first, then the polygon by vertex containment,
    /// rectangle corners inside the polygon, and edge crossings. Any hit counts as overlap.
    /// </summary>
    static bool AreaIntersects(Area area, Rect2 rect)
    {
        if (!area.Bounds.Intersects(rect)) return false;
        if (area.Polygon == null) return true;
        // An out-of-range polygon is treated as overlapping, so an unchecked shape can never let
        // text through.
        if (area.Polygon.Count < 2 || area.Polygon.Count > 16) return true;
        foreach (Point2 p in area.Polygon) if (rect.Contains(new Rect2(p.X, p.Y, p.X, p.Y))) return true;
        // Corner containment needs at least three points, which catches a rectangle that lies
        // fully inside the polygon without touching any edge.
        foreach (Point2 corner in new Point2[] { new Point2(rect.MinX, rect.MinY), new Point2(rect.MaxX, rect.MinY), new Point2(rect.MaxX, rect.MaxY), new Point2(rect.MinX, rect.MaxY) }) if (area.Polygon.Count > 2 && InConvex(corner, area.Polygon)) return true;
        for (int i = 0; i < area.Polygon.Count; i++) if (Crosses(new Segment2(area.Polygon[i], area.Polygon[(i + 1) % area.Polygon.Count]), rect)) return true;
        return false;
    }
    /// <summary>
    /// A segment collides with an area when it reaches the expanded bounds of an area with no
    /// polygon, has an endpoint inside the polygon, or comes within gap of any polygon edge.
    /// </summary>
    static bool AreaCrosses(Area area, Segment2 line, double gap)
    {
        if (!area.Bounds.Expand(gap).Intersects(line.Bounds)) return false;
        if (area.Polygon == null) return Crosses(line, area.Bounds.Expand(gap));
        if (area.Polygon.Count > 2 && (InConvex(line.A, area.Polygon) || InConvex(line.B, area.Polygon))) return true;
        for (int i = 0; i < area.Polygon.Count; i++) if (Close(line, new Segment2(area.Polygon[i], area.Polygon[(i + 1) % area.Polygon.Count]), gap)) return true;
        return false;
    }
    /// <summary>
    /// A point is inside or on a convex polygon when the cross products along the edges never take
    /// both signs beyond Epsilon, which works for either winding. For the unit square, (0.5,0.5) is
    /// all positive and inside, while (2,0.5) gets +0.5 on the bottom edge and -1 on the right
    /// edge, so it is outside.
    /// </summary>
    internal static bool InConvex(Point2 p, IList<Point2> polygon)
    { bool positive = false, negative = false; for (int i = 0; i < polygon.Count; i++) { double cross = Cross(Sub(polygon[(i + 1) % polygon.Count], polygon[i]), Sub(p, polygon[i])); positive |= cross > Epsilon; negative |= cross < -Epsilon; } return !(positive && negative); }
    /// <summary>
    /// Segment-versus-rectangle test by clipping the parameter range [0,1] against the x and then
    /// the y slab. A segment that only touches the rectangle counts as crossing.
    /// </summary>
    static bool Crosses(Segment2 line, Rect2 box) { double lo = 0, hi = 1; return Clip(line.A.X, line.B.X - line.A.X, box.MinX, box.MaxX, ref lo, ref hi) && Clip(line.A.Y, line.B.Y - line.A.Y, box.MinY, box.MaxY, ref lo, ref hi); }
    /// <summary>
    /// Narrows [lo,hi] to the part of the segment inside one slab; a near-zero delta only tests
    /// whether the origin lies in the slab. For (0,0) to (10,0) against x from 2 to 4, a=0.2 and
    /// b=0.4, leaving [0.2,0.4].
    /// </summary>
    static bool Clip(double origin, double delta, double min, double max, ref double lo, ref double hi)
    { if (Math.Abs(delta) <= Epsilon) return origin >= min - Epsilon && origin <= max + Epsilon; double a = (min - origin) / delta, b = (max - origin) / delta; lo = Math.Max(lo, Math.Min(a, b)); hi = Math.Min(hi, Math.Max(a, b)); return lo <= hi + Epsilon; }
    /// <summary>
    /// Segments conflict when their orientation signs show they touch or cross, or when any
    /// endpoint lies within gap of the other segment. The expanded bounds test rejects distant
    /// pairs first.
    /// </summary>
    static bool Close(Segment2 a, Segment2 b, double gap)
    {
        if (!a.Bounds.Expand(gap).Intersects(b.Bounds)) return false;
        double d1 = Cross(Sub(a.B, a.A), Sub(b.A, a.A)), d2 = Cross(Sub(a.B, a.A), Sub(b.B, a.A)), d3 = Cross(Sub(b.B, b.A), Sub(a.A, b.A)), d4 = Cross(Sub(b.B, b.A), Sub(a.B, b.A));
        return (d1 * d2 <= 0 && d3 * d4 <= 0) || Distance(a.A, b) <= gap || Distance(a.B, b) <= gap || Distance(b.A, a) <= gap || Distance(b.B, a) <= gap;
    }
    /// <summary>
    /// Distance from the point to the nearest point on the segment: the projection is clamped to
    /// [0,1], and a degenerate segment uses its first endpoint.
    /// </summary>
    static double Distance(Point2 point, Segment2 line) { Point2 d = Sub(line.B, line.A); double l = Dot(d, d); double t = l <= Epsilon ? 0 : Math.Max(0, Math.Min(1, Dot(Sub(point, line.A), d) / l)); return Length(Sub(point, Add(line.A, Mul(d, t)))); }
    internal static bool RectValid(Rect2 r) { return Finite(r.MinX) && Finite(r.MinY) && Finite(r.MaxX) && Finite(r.MaxY) && r.MinX <= r.MaxX && r.MinY <= r.MaxY; }
    internal static bool Finite(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }
    internal static bool Finite(Point2 p) { return Finite(p.X) && Finite(p.Y); }
    internal static Point2 Add(Point2 a, Point2 b) { return new Point2(a.X + b.X, a.Y + b.Y); }
    internal static Point2 Sub(Point2 a, Point2 b) { return new Point2(a.X - b.X, a.Y - b.Y); }
    internal static Point2 Mul(Point2 a, double s) { return new Point2(a.X * s, a.Y * s); }
    internal static double Dot(Point2 a, Point2 b) { return a.X * b.X + a.Y * b.Y; }
    internal static double Length(Point2 a) { return Math.Sqrt(Dot(a, a)); }
    static double Cross(Point2 a, Point2 b) { return a.X * b.Y - a.Y * b.X; }
    /// <summary>
    /// Witness strokes are rebuilt by Shift from Anchor, StartGap and Overrun, while other strokes
    /// are translated. A null junction list means it is derived from the native masks.
    /// </summary>
    internal sealed class Stroke { internal Segment2 Line; internal bool Witness; internal string OpeningKey = ""; internal Point2 Anchor; internal double StartGap, Overrun; internal List<int> OpaqueTextJunctions; }
    /// <summary>
    /// Baseline is the drawing's offset along the normal of Direction. TextOpaque and TextMasks are
    /// either empty or run index for index with Text.
    /// </summary>
    internal sealed class Drawing { internal string Key = ""; internal Point2 Direction; internal double Baseline; internal List<Stroke> Strokes = new List<Stroke>(); internal List<Rect2> Text = new List<Rect2>(); internal List<bool> TextOpaque = new List<bool>(); internal List<Rect2?> TextMasks = new List<Rect2?>(); internal List<Point2> TextPositions = new List<Point2>(); }
    /// <summary>
    /// Comparisons is the running test count from Budget. The other fields describe only the last
    /// conflict recorded.
    /// </summary>
    internal sealed class CollisionDiagnostics { internal int Comparisons; internal string Scope = ""; internal int TextIndex = -1, StrokeIndex = -1, OtherTextIndex = -1, OtherStrokeIndex = -1, AreaIndex = -1; internal string OtherKey = "", StrokeKind = ""; internal Rect2? TextBounds, OtherBounds; internal Segment2? StrokeLine, OtherStrokeLine; internal bool? Opaque; internal bool MaskSupported; }
    /// <summary>
    /// Bounds always apply. Polygon refines them when present, and Opening and Leader decide which
    /// witness strokes are exempt.
    /// </summary>
    internal sealed class Area { internal string Key = ""; internal Rect2 Bounds; internal string Kind = ""; internal bool Opening, Leader; internal List<Point2> Polygon; }
    /// <summary>
    /// References are ordered, and Values and Midpoints hold one entry per adjacent pair of
    /// references.
    /// </summary>
    internal sealed class Measurement { internal List<string> References = new List<string>(); internal List<double> Values = new List<double>(), Midpoints = new List<double>(); }
    sealed class ComparisonLimitException : Exception { }
    /// <summary>
    /// Counts tests across one Clear call, calls the checkpoint every 64 tests and stops the whole
    /// check once the limit is passed.
    /// </summary>
    sealed class Budget
    {
        int count; readonly Action check; readonly CollisionDiagnostics diagnostics;
        internal Budget(Action checkpoint, CollisionDiagnostics detail)
        { check = checkpoint; diagnostics = detail; }
        /// <summary>
        /// The checkpoint runs before the count rises, so the very first test triggers it. The
        /// 200001st call throws before its predicate runs.
        /// </summary>
        internal bool Test(Func<bool> predicate) { if ((count & 63) == 0 && check != null) check(); count++; if (diagnostics != null) diagnostics.Comparisons = count; if (count > 200000) throw new ComparisonLimitException(); return predicate(); }
    }
}
