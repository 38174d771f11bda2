/*
 * Plans where to place a linear dimension between an opening centre and a datum. It tries lanes at
 * growing offsets on alternating sides of the measured span and keeps the first one that is clear.
 * For each lane, Plan builds a main line, two witness lines, a text box and optional endpoint
 * boxes. It tests them in this order: against the opening's own footprint, the crop, each obstacle
 * and each prior reservation. The winning lane comes back as a Reservation of the same shape as
 * the priors Plan accepts; a failure reports per-kind rejection counts. One comparison budget and
 * a caller checkpoint callback span all lanes of a call, and the remaining methods are geometry
 * helpers for clipping, convex polygons and tolerant tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALNOTIA;

internal static class JalnotiaDimensionLayout
{
    /// <summary>
    /// Absolute tolerance used by every geometric comparison, in coordinate units for distances and
    /// unscaled for dot and cross products. Touching shapes count as meeting rather than apart.
    /// </summary>
    private const double Epsilon = 0.000001;

    /// <summary>
    /// Mutable value type that the helpers below also use as a direction vector.
    /// </summary>
    internal struct Point2
    {
        internal Point2(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        internal double X;
        internal double Y;
    }

    /// <summary>
    /// Axis-aligned box with closed edges. The code expects MinX &lt;= MaxX and MinY &lt;= MaxY,
    /// which ValidRect checks before caller boxes are used.
    /// </summary>
    internal struct Rect2
    {
        internal Rect2(
            double minX,
            double minY,
            double maxX,
            double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        internal double MinX;
        internal double MinY;
        internal double MaxX;
        internal double MaxY;

        /// <summary>
        /// Turns a clearance into a larger box, e.g. (0,0,10,5).Expand(1) gives (-1,-1,11,6).
        /// </summary>
        internal Rect2 Expand(double amount)
        {
            return new Rect2(
                MinX - amount,
                MinY - amount,
                MaxX + amount,
                MaxY + amount);
        }

        /// <summary>
        /// Edges are treated as closed and widened by Epsilon, so boxes that only share an edge, or
        /// sit a hair apart, still intersect.
        /// </summary>
        internal bool Intersects(Rect2 other)
        {
            return MaxX >= other.MinX - Epsilon &&
                   other.MaxX >= MinX - Epsilon &&
                   MaxY >= other.MinY - Epsilon &&
                   other.MaxY >= MinY - Epsilon;
        }

        /// <summary>
        /// True when other lies wholly within this box, with Epsilon slack; a zero-size box at a
        /// point turns this into a point-in-box test elsewhere.
        /// </summary>
        internal bool Contains(Rect2 other)
        {
            return other.MinX >= MinX - Epsilon &&
                   other.MaxX <= MaxX + Epsilon &&
                   other.MinY >= MinY - Epsilon &&
                   other.MaxY <= MaxY + Epsilon;
        }
    }

    internal struct Segment2
    {
        internal Segment2(Point2 a, Point2 b)
        {
            A = a;
            B = b;
        }

        internal Point2 A;
        internal Point2 B;

        /// <summary>
        /// Box of the two endpoints, used as a cheap prefilter before exact segment tests.
        /// </summary>
        internal Rect2 Bounds
        {
            get
            {
                return new Rect2(
                    Math.Min(A.X, B.X),
                    Math.Min(A.Y, B.Y),
                    Math.Max(A.X, B.X),
                    Math.Max(A.Y, B.Y));
            }
        }
    }

    /// <summary>
    /// Something already drawn. Bounds is the coarse box; a leader line or a convex leader polygon,
    /// when given, is the exact shape. ValidObstacle requires Bounds to enclose it and allows at
    /// most one of the two.
    /// </summary>
    internal sealed class Obstacle
    {
        internal Rect2 Bounds;
        /// <summary>
        /// When false, the obstacle is ignored for endpoints, main line and witnesses, though it
        /// can still block the text through BlocksText.
        /// </summary>
        internal bool BlocksLine = true;
        internal bool BlocksText = true;
        internal Segment2? LeaderLine;
        internal List<Point2> LeaderPolygon;
        /// <summary>
        /// Compared ordinally with Settings.OpeningKey so the centre-side witness can pass a leader
        /// belonging to the same opening.
        /// </summary>
        internal string OpeningKey = "";
    }

    /// <summary>
    /// Footprint of a placed dimension. Plan returns one for the chosen lane and checks candidates
    /// against any passed in. EndpointBounds holds zero or two boxes, and the witness lists run in
    /// parallel: origin and key at index i describe WitnessLines[i].
    /// </summary>
    internal sealed class Reservation
    {
        internal Segment2 Line;
        internal Rect2 TextBounds;
        internal List<Rect2> EndpointBounds = new List<Rect2>();
        internal List<Segment2> WitnessLines = new List<Segment2>();
        internal List<Point2> WitnessOrigins = new List<Point2>();
        /// <summary>
        /// An empty key never matches, so only equal non-empty keys earn the shared-junction
        /// exemption.
        /// </summary>
        internal List<string> WitnessKeys = new List<string>();
    }

    /// <summary>
    /// Tuning and context for one Plan call; ValidSettings rejects non-finite values and
    /// out-of-range fields before any geometry is built.
    /// </summary>
    internal sealed class Settings
    {
        /// <summary>
        /// When set, the centre must lie inside it, and each candidate's text, main line and
        /// endpoints must clear it grown by GapMm.
        /// </summary>
        internal Rect2? OpeningBounds;
        internal double EndpointRadiusMm;
        internal double TextOffsetMm;
        internal string OpeningKey = "";
        /// <summary>
        /// Optional box that every candidate part, grown by GapMm, must fit inside;
        /// ContainsEnvelope is a further caller test applied to the same boxes.
        /// </summary>
        internal Rect2? Crop;
        internal Func<Rect2, bool> ContainsEnvelope;
        /// <summary>
        /// Invoked at regular points in long loops; anything it throws propagates out of Plan.
        /// </summary>
        internal Action Checkpoint;
        internal double LeaderClearanceMm = 1.0;
        internal double MinOffsetMm = 8.0;
        internal double MaxOffsetMm = 40.0;
        internal double LaneStepMm = 5.0;
        internal double TextWidthMm = 12.0;
        internal double TextHeightMm = 3.0;
        internal double GapMm = 1.0;
        internal double WitnessStartGapMm = 1.0;
        internal double WitnessOverrunMm = 1.0;
        /// <summary>
        /// Capped at 128 in Plan. With the defaults, MaxOffsetMm ends the search first, after 14
        /// lanes: 8, 13, 18 and so on up to 38, on each side.
        /// </summary>
        internal int CandidateLimit = 32;
        /// <summary>
        /// Budget of obstacle and reservation checks shared by all lanes of one call, not reset per
        /// lane.
        /// </summary>
        internal int ComparisonLimit = 200000;
    }

    /// <summary>
    /// Result and diagnostics of Plan. Line, text, offset and reservation fields are set only when
    /// Success is true, while the rejection counters tally every refused lane.
    /// </summary>
    internal sealed class Placement
    {
        internal bool Success;
        internal string Reason;
        internal Point2 CenterReference;
        internal Point2 DatumProjection;
        internal Point2 TextCenter;
        internal Segment2 Line;
        internal Rect2 TextBounds;
        internal double MeasuredDistanceMm;
        internal double OffsetMm;
        /// <summary>
        /// Counts lanes that reached the checks, including ones dropped for non-finite geometry,
        /// which add to no rejection counter.
        /// </summary>
        internal int Attempts;
        internal Reservation Reservation;
        /// <summary>
        /// Scope counters for own opening and crop, with RejectedReservation below. Obstacle
        /// rejections have no scope counter and appear only in the per-kind counters.
        /// </summary>
        internal int RejectedOwnOpening;
        internal int RejectedCrop;
        internal int RejectedText;
        internal int RejectedMainLine;
        internal int RejectedWitness;
        internal int RejectedEndpoint;
        internal int RejectedReservation;
        /// <summary>
        /// Index into obstacles of the first rejection, or -1 when the first rejection came from
        /// another scope or none happened.
        /// </summary>
        internal int FirstBlockedObstacleIndex = -1;
        internal string FirstBlockKind = "";

        /// <summary>
        /// One-line dump of the counters for logs, e.g. "own=0 crop=2 text=2 ... first=crop.text
        /// blocker=-1".
        /// </summary>
        internal string RejectionSummary()
        {
            return "own=" + RejectedOwnOpening
                + " crop=" + RejectedCrop
                + " text=" + RejectedText
                + " main=" + RejectedMainLine
                + " witness=" + RejectedWitness
                + " endpoint=" + RejectedEndpoint
                + " prior=" + RejectedReservation
                + " first=" + FirstBlockKind
                + " blocker=" + FirstBlockedObstacleIndex;
        }
    }

    /// <summary>
    /// Which part of a candidate failed; None means the check passed. Reject maps each value to a
    /// counter.
    /// </summary>
    private enum Rejection
    {
        None,
        Text,
        MainLine,
        Witness,
        Endpoint
    }

    /// <summary>
    /// Tries lanes in order and returns the first that passes every check. Centre and datum are
    /// projected onto dimensionDirection, so only their separation along it is measured. Null
    /// obstacles or reservations mean none.
    /// </summary>
    internal static Placement Plan(
        Point2 center,
        Point2 datumPoint,
        Point2 dimensionDirection,
        Settings settings,
        IList<Obstacle> obstacles,
        IList<Reservation> reservations)
    {
        // Reason stays "Invalid input" for every early return below that does not set its own
        // message.
        Placement result = new Placement { CenterReference = center, Reason = "Invalid input" };
        if (settings == null ||
            !ValidSettings(settings) ||
            !Finite(center) ||
            !Finite(datumPoint) ||
            !Finite(dimensionDirection))
        {
            return result;
        }
        // A zero-size box at the centre makes Contains a point test.
        if (settings.OpeningBounds.HasValue &&
            !settings.OpeningBounds.Value.Contains(new Rect2(
                center.X, center.Y,
                center.X, center.Y)))
        {
            return result;
        }
        Checkpoint(settings);

        // Fails for a zero or near-zero direction, which leaves no axis to measure along.
        Point2 direction;
        if (!TryNormalize(dimensionDirection, out direction))
        {
            return result;
        }
        // Direction turned 90 degrees counterclockwise, e.g. (1,0) gives (0,1); lanes sit along
        // this normal, with positive offsets on its side.
        Point2 normal = new Point2(-direction.Y, direction.X);
        // Signed distance from datum to centre along the direction, e.g. centre (30,5), datum
        // (10,0), direction (1,0) gives 20.
        double parallel = Dot(Subtract(center, datumPoint), direction);
        if (!Finite(parallel))
        {
            return result;
        }
        result.MeasuredDistanceMm = Math.Abs(parallel);
        // Point level with the centre across the direction but at the datum's position along it:
        // with the numbers above, (30,5) - 20*(1,0) = (10,5). The dimension spans from here to the
        // centre.
        result.DatumProjection = Subtract(center, Multiply(direction, parallel));
        if (!Finite(result.DatumProjection))
        {
            return result;
        }
        if (result.MeasuredDistanceMm <= Epsilon)
        {
            result.Reason = "Opening centre lies on datum";
            return result;
        }

        // A single lane needs one comparison per obstacle and reservation, so if even that cannot
        // fit, no lane could finish.
        int obstacleCount = obstacles == null ? 0 : obstacles.Count;
        int reservationCount = reservations == null ? 0 : reservations.Count;
        if ((long)obstacleCount + reservationCount > settings.ComparisonLimit)
        {
            result.Reason = "Comparison limit reached";
            return result;
        }
        // Each input is validated once, so the per-lane checks can assume finite, well-formed
        // shapes; any bad item fails the whole call.
        for (int index = 0; index < obstacleCount; index++)
        {
            // (index & 63) == 0 runs the checkpoint every 64 items.
            if ((index & 63) == 0) Checkpoint(settings);
            if (obstacles[index] == null || !ValidObstacle(obstacles[index])) return result;
        }
        for (int index = 0; index < reservationCount; index++)
        {
            if ((index & 63) == 0) Checkpoint(settings);
            if (reservations[index] == null ||
                !Finite(reservations[index].Line.A) ||
                !Finite(reservations[index].Line.B) ||
                !ValidRect(reservations[index].TextBounds))
            {
                return result;
            }
            if (!ValidEndpoints(reservations[index])) return result;
            // At most 16 witness lines per reservation keeps per-pair work bounded.
            if (reservations[index].WitnessLines == null ||
                reservations[index].WitnessLines.Count > 16)
            {
                return result;
            }
            foreach (Segment2 witness in reservations[index].WitnessLines)
            {
                if (!Finite(witness.A) || !Finite(witness.B)) return result;
            }
            if (!ValidWitnessMetadata(reservations[index])) return result;
        }

        // Shared across lanes, so later lanes may stop on the budget even though each would fit on
        // its own.
        int comparisonCount = 0;
        int candidateLimit = Math.Min(settings.CandidateLimit, 128);
        for (int ordinal = 0; ordinal < candidateLimit; ordinal++)
        {
            // ordinal / 2 pairs lanes: ordinals 0 and 1 both use MinOffsetMm, 2 and 3 use
            // MinOffsetMm + LaneStepMm, and so on. The even ordinal goes on the positive side, the
            // odd one on the negative.
            double magnitude = settings.MinOffsetMm +
                ((ordinal / 2) * settings.LaneStepMm);
            // Magnitudes only grow, so the first one that is too far ends the search.
            if (!Finite(magnitude) || magnitude > settings.MaxOffsetMm + Epsilon) break;
            Checkpoint(settings);
            result.Attempts++;
            double offset = (ordinal & 1) == 0 ? magnitude : -magnitude;
            Point2 offsetVector = Multiply(normal, offset);
            // Main line runs from the datum projection to the centre, shifted sideways by the
            // offset.
            Segment2 dimension = new Segment2(
                Add(result.DatumProjection, offsetVector),
                Add(center, offsetVector));
            // Witness lines run along the normal from WitnessStartGapMm off each end to
            // WitnessOverrunMm past the main line. Offset 8 with both gaps 1 gives 1 to 9, and
            // offset -8 gives -1 to -9.
            Point2 witnessStart = Multiply(normal,
                Math.Sign(offset) * settings.WitnessStartGapMm);
            Point2 witnessEnd = Multiply(normal,
                offset + Math.Sign(offset) * settings.WitnessOverrunMm);
            // Index 0 is the main line, 1 the centre witness and 2 the datum witness. The
            // collision helpers rely on this order to tell main-line hits from witness hits and to
            // find the shared witness.
            List<Segment2> allLines = new List<Segment2>
            {
                dimension,
                new Segment2(Add(center, witnessStart), Add(center, witnessEnd)),
                new Segment2(
                    Add(result.DatumProjection, witnessStart),
                    Add(result.DatumProjection, witnessEnd))
            };
            Point2 midpoint = Multiply(Add(dimension.A, dimension.B), 0.5);
            // Text clears the line by at least the gap plus the larger of overrun and endpoint
            // radius, so it does not sit on a witness tip or endpoint box. The defaults give
            // max(0, 1 + max(1, 0)) = 2.
            double textOffset = Math.Max(settings.TextOffsetMm,
                settings.GapMm + Math.Max(settings.WitnessOverrunMm,
                    settings.EndpointRadiusMm));
            // Text is pushed away from the span on the lane's side; with height 3 and offset 2 its
            // centre sits 3.5 from the line.
            Point2 textCenter = Add(midpoint, Multiply(normal, Math.Sign(offset) *
                (settings.TextHeightMm / 2.0 + textOffset)));
            // Axis-aligned box around the text rotated to the direction. For direction (0.6,0.8)
            // and 12 by 3 text, halfW = 0.6*6 + 0.8*1.5 = 4.8 and halfH = 0.8*6 + 0.6*1.5 = 5.7;
            // for (1,0) the box is simply 6 by 1.5.
            double halfW = Math.Abs(direction.X) * settings.TextWidthMm / 2.0 +
                Math.Abs(normal.X) * settings.TextHeightMm / 2.0;
            double halfH = Math.Abs(direction.Y) * settings.TextWidthMm / 2.0 +
                Math.Abs(normal.Y) * settings.TextHeightMm / 2.0;
            Rect2 textBounds = new Rect2(
                textCenter.X - halfW, textCenter.Y - halfH,
                textCenter.X + halfW, textCenter.Y + halfH);
            // Only the centre-side witness carries the opening key; the datum side gets an empty
            // key, so it can never share a junction.
            Reservation current = new Reservation
            {
                Line = dimension,
                TextBounds = textBounds,
                WitnessLines = new List<Segment2>(
                    new[] { allLines[1], allLines[2] }),
                WitnessOrigins = new List<Point2>(new[] {
                    center, result.DatumProjection }),
                WitnessKeys = new List<string>(new[] {
                    settings.OpeningKey ?? "", "" })
            };
            // Endpoint boxes exist only for a positive radius; ValidEndpoints expects A's box
            // first, then B's.
            if (settings.EndpointRadiusMm > 0)
            {
                current.EndpointBounds.Add(PointBounds(dimension.A,
                    settings.EndpointRadiusMm));
                current.EndpointBounds.Add(PointBounds(dimension.B,
                    settings.EndpointRadiusMm));
            }
            // Lanes whose geometry overflows are skipped without a rejection count but stay
            // counted in Attempts.
            if (!Finite(dimension.A) || !Finite(dimension.B) ||
                !ValidRect(textBounds) || !ValidEndpoints(current)) continue;

            // Text, main line and endpoints must clear the opening's own footprint. Witness lines
            // are not tested here, since the centre-side one begins next to the centre, which lies
            // inside the opening.
            if (settings.OpeningBounds.HasValue)
            {
                Rect2 opening = settings.OpeningBounds.Value;
                Rect2 ownFootprint = opening.Expand(settings.GapMm);
                // Text is checked first, so a lane failing several ways is recorded only by its
                // first failure.
                Rejection ownCollision = textBounds.Intersects(ownFootprint)
                    ? Rejection.Text
                    : SegmentIntersectsRect(dimension, ownFootprint)
                        ? Rejection.MainLine
                        : Rejection.None;
                if (ownCollision == Rejection.None &&
                    current.EndpointBounds.Any(bounds =>
                        bounds.Intersects(ownFootprint)))
                {
                    ownCollision = Rejection.Endpoint;
                }
                if (ownCollision != Rejection.None)
                {
                    Reject(result, ownCollision, "own-opening");
                    continue;
                }
            }

            // Each part is grown by GapMm before the crop test, so every part must stay that far
            // inside the crop.
            Rejection cropFailure = Inside(textBounds.Expand(settings.GapMm), settings)
                ? Rejection.None
                : Rejection.Text;
            // Main line reports MainLine; either witness reports Witness.
            for (int index = 0; index < allLines.Count && cropFailure == Rejection.None; index++)
            {
                Rect2 lineBounds = allLines[index].Bounds;
                if (!Inside(lineBounds.Expand(settings.GapMm), settings))
                {
                    cropFailure = index == 0 ? Rejection.MainLine : Rejection.Witness;
                }
            }
            if (cropFailure == Rejection.None && current.EndpointBounds.Any(bounds =>
                    !Inside(bounds.Expand(settings.GapMm), settings)))
            {
                cropFailure = Rejection.Endpoint;
            }
            if (cropFailure != Rejection.None)
            {
                Reject(result, cropFailure, "crop");
                continue;
            }

            // Each obstacle and each prior reservation costs one comparison, and checking stops at
            // the first collision.
            bool rejected = false;
            for (int index = 0; index < obstacleCount && !rejected; index++)
            {
                // Running out of budget mid-lane ends the whole call, not just this lane.
                if (!Spend(settings, ref comparisonCount))
                {
                    result.Reason = "Comparison limit reached";
                    return result;
                }
                Rejection reason = ObstacleCollision(current, allLines,
                    obstacles[index], settings);
                rejected = reason != Rejection.None;
                if (rejected) Reject(result, reason, "obstacle", index);
            }
            for (int index = 0; index < reservationCount && !rejected; index++)
            {
                if (!Spend(settings, ref comparisonCount))
                {
                    result.Reason = "Comparison limit reached";
                    return result;
                }
                Rejection reason = ReservationCollision(current, allLines,
                    reservations[index], settings.GapMm);
                rejected = reason != Rejection.None;
                if (rejected) Reject(result, reason, "reservation");
            }
            if (rejected) continue;

            // First surviving lane wins. The ordering prefers smaller offsets and, for equal
            // magnitude, the positive side.
            result.Success = true;
            result.Reason = "Placed";
            result.Line = dimension;
            result.TextCenter = textCenter;
            result.TextBounds = textBounds;
            result.OffsetMm = offset;
            result.Reservation = current;
            return result;
        }
        // Specific messages appear only when every tested lane failed in the same scope; a lane
        // dropped for non-finite geometry rules out both.
        result.Reason = result.Attempts > 0 && result.RejectedCrop == result.Attempts
            ? "All tested dimension lanes extend outside the annotation crop"
            : result.Attempts > 0 && result.RejectedOwnOpening == result.Attempts
                ? "All tested dimension lanes overlap the opening's own footprint"
                : "No clear dimension lane within limits";
        return result;
    }

    /// <summary>
    /// Tests one candidate against one obstacle in the order text, endpoints, main line, witnesses,
    /// returning the first hit. Plain obstacles use Bounds grown by GapMm. Leader obstacles use the
    /// exact line or polygon, with LeaderClearanceMm instead of GapMm for witness lines.
    /// </summary>
    private static Rejection ObstacleCollision(
        Reservation current,
        IList<Segment2> lines,
        Obstacle obstacle,
        Settings settings)
    {
        bool leader = obstacle.LeaderLine.HasValue ||
                      obstacle.LeaderPolygon != null;
        Rect2 inflated = obstacle.Bounds.Expand(settings.GapMm);
        if (obstacle.BlocksText)
        {
            bool textHit = leader
                ? LeaderIntersectsRect(obstacle, current.TextBounds.Expand(settings.GapMm))
                : current.TextBounds.Intersects(inflated);
            if (textHit) return Rejection.Text;
        }
        if (!obstacle.BlocksLine) return Rejection.None;
        foreach (Rect2 endpoint in current.EndpointBounds)
        {
            bool endpointHit = leader
                ? LeaderIntersectsRect(obstacle, endpoint.Expand(settings.GapMm))
                : endpoint.Intersects(inflated);
            if (endpointHit) return Rejection.Endpoint;
        }
        for (int index = 0; index < lines.Count; index++)
        {
            // Only the centre-side witness may pass a leader of the same opening. Both are clipped
            // to their parts outside the opening grown by 1.0, so where they meet inside it is
            // ignored.
            bool sharedOpening = index == 1 &&
                settings.OpeningBounds.HasValue &&
                !string.IsNullOrEmpty(settings.OpeningKey) &&
                string.Equals(settings.OpeningKey, obstacle.OpeningKey,
                    StringComparison.Ordinal);
            bool lineHit = leader
                ? LeaderBlocksSegment(obstacle, lines[index],
                    index == 0 ? settings.GapMm : settings.LeaderClearanceMm,
                    sharedOpening ? settings.OpeningBounds.Value.Expand(1.0) : (Rect2?)null)
                : SegmentIntersectsRect(lines[index], inflated);
            if (lineHit)
            {
                if (index == 0) return Rejection.MainLine;
                return Rejection.Witness;
            }
        }
        return Rejection.None;
    }

    /// <summary>
    /// Compares a candidate with one placed dimension in this order: text against text, then
    /// candidate endpoints against prior text, lines and endpoints. Next come prior endpoints
    /// against candidate text and lines, candidate lines against prior text and lines, and finally
    /// prior lines against candidate text. Each test grows only one of the two shapes by gap.
    /// </summary>
    private static Rejection ReservationCollision(
        Reservation current,
        IList<Segment2> lines,
        Reservation prior,
        double gap)
    {
        if (current.TextBounds.Intersects(prior.TextBounds.Expand(gap)))
        {
            return Rejection.Text;
        }
        // Prior witnesses come first and its main line last, so a priorIndex below
        // WitnessLines.Count names a witness.
        List<Segment2> priorLines = new List<Segment2>(prior.WitnessLines);
        priorLines.Add(prior.Line);
        foreach (Rect2 endpoint in current.EndpointBounds)
        {
            if (endpoint.Intersects(prior.TextBounds.Expand(gap)))
            {
                return Rejection.Endpoint;
            }
            foreach (Segment2 priorLine in priorLines)
            {
                if (SegmentIntersectsRect(priorLine, endpoint.Expand(gap)))
                {
                    return Rejection.Endpoint;
                }
            }
            foreach (Rect2 priorEndpoint in prior.EndpointBounds)
            {
                if (endpoint.Intersects(priorEndpoint.Expand(gap)))
                {
                    return Rejection.Endpoint;
                }
            }
        }
        foreach (Rect2 endpoint in prior.EndpointBounds)
        {
            if (current.TextBounds.Intersects(endpoint.Expand(gap)))
            {
                return Rejection.Text;
            }
            foreach (Segment2 line in lines)
            {
                if (SegmentIntersectsRect(line, endpoint.Expand(gap)))
                {
                    return Rejection.Endpoint;
                }
            }
        }
        for (int index = 0; index < lines.Count; index++)
        {
            Segment2 line = lines[index];
            Rejection lineRejection = index == 0
                ? Rejection.MainLine
                : Rejection.Witness;
            if (SegmentIntersectsRect(line, prior.TextBounds.Expand(gap)))
            {
                return lineRejection;
            }
            for (int priorIndex = 0; priorIndex < priorLines.Count; priorIndex++)
            {
                // Candidate index - 1 maps to the witness list (1 to 0, 2 to 1). Perpendicular
                // witnesses of the same opening that start from the same origin may touch.
                if (index > 0 && priorIndex < prior.WitnessLines.Count &&
                    SharedWitnessJunction(current, index - 1, prior, priorIndex))
                {
                    continue;
                }
                if (SegmentsTooClose(line, priorLines[priorIndex], gap))
                {
                    return lineRejection;
                }
            }
        }
        foreach (Segment2 priorLine in priorLines)
        {
            if (SegmentIntersectsRect(priorLine, current.TextBounds.Expand(gap)))
            {
                return Rejection.Text;
            }
        }
        return Rejection.None;
    }

    /// <summary>
    /// Bumps the scope counter (obstacle has none) and the kind counter, and records the first
    /// rejection as scope.kind, such as "obstacle.endpoint", with its obstacle index.
    /// </summary>
    private static void Reject(Placement result, Rejection kind,
        string scope, int obstacleIndex = -1)
    {
        if (scope == "own-opening") result.RejectedOwnOpening++;
        else if (scope == "crop") result.RejectedCrop++;
        else if (scope == "reservation") result.RejectedReservation++;
        string detail;
        switch (kind)
        {
            case Rejection.Text:
                result.RejectedText++;
                detail = "text";
                break;
            case Rejection.MainLine:
                result.RejectedMainLine++;
                detail = "main-line";
                break;
            case Rejection.Witness:
                result.RejectedWitness++;
                detail = "witness";
                break;
            // Endpoint, and any other kind, lands here.
            default:
                result.RejectedEndpoint++;
                detail = "endpoint";
                break;
        }
        if (result.FirstBlockKind.Length == 0)
        {
            result.FirstBlockKind = scope + "." + detail;
            result.FirstBlockedObstacleIndex = obstacleIndex;
        }
    }

    /// <summary>
    /// Square of half-size radius around a point; radius 0 gives a point box for Contains tests.
    /// </summary>
    private static Rect2 PointBounds(Point2 point, double radius)
    {
        return new Rect2(point.X - radius, point.Y - radius,
            point.X + radius, point.Y + radius);
    }

    /// <summary>
    /// Accepts no endpoint boxes, or exactly two, where the first holds Line.A and the second
    /// Line.B.
    /// </summary>
    private static bool ValidEndpoints(Reservation reservation)
    {
        if (reservation.EndpointBounds == null ||
            (reservation.EndpointBounds.Count != 0 &&
             reservation.EndpointBounds.Count != 2))
        {
            return false;
        }
        if (reservation.EndpointBounds.Count == 0) return true;
        return ValidRect(reservation.EndpointBounds[0]) &&
               ValidRect(reservation.EndpointBounds[1]) &&
               reservation.EndpointBounds[0].Contains(
                   PointBounds(reservation.Line.A, 0)) &&
               reservation.EndpointBounds[1].Contains(
                   PointBounds(reservation.Line.B, 0));
    }

    /// <summary>
    /// Enforces finiteness and the ranges below. WitnessStartGapMm &lt;= MinOffsetMm keeps every
    /// witness start no farther out than the nearest lane.
    /// </summary>
    private static bool ValidSettings(Settings s)
    {
        return Finite(s.MinOffsetMm) && Finite(s.MaxOffsetMm) &&
               Finite(s.LaneStepMm) && Finite(s.TextWidthMm) &&
               Finite(s.TextHeightMm) && Finite(s.GapMm) &&
               Finite(s.WitnessStartGapMm) && Finite(s.WitnessOverrunMm) &&
               Finite(s.LeaderClearanceMm) && s.LeaderClearanceMm >= 0 &&
               Finite(s.EndpointRadiusMm) && s.EndpointRadiusMm >= 0 &&
               s.EndpointRadiusMm <= 50 &&
               Finite(s.TextOffsetMm) && s.TextOffsetMm >= 0 &&
               s.TextOffsetMm <= 50 &&
               s.MinOffsetMm > Epsilon && s.MaxOffsetMm >= s.MinOffsetMm &&
               s.MaxOffsetMm <= 250 && s.LaneStepMm > Epsilon &&
               s.TextWidthMm > Epsilon && s.TextHeightMm > Epsilon &&
               s.GapMm >= 0 && s.WitnessStartGapMm >= 0 &&
               s.WitnessStartGapMm <= s.MinOffsetMm &&
               s.WitnessOverrunMm >= 0 && s.CandidateLimit > 0 &&
               s.ComparisonLimit > 0 &&
               (!s.Crop.HasValue || ValidRect(s.Crop.Value)) &&
               (!s.OpeningBounds.HasValue ||
                   ValidRect(s.OpeningBounds.Value));
    }

    /// <summary>
    /// Requires Bounds to enclose the leader and at most one leader kind. A polygon must have 3 to
    /// 16 points forming a strictly convex outline listed in order, either clockwise or
    /// counterclockwise.
    /// </summary>
    private static bool ValidObstacle(Obstacle obstacle)
    {
        if (!ValidRect(obstacle.Bounds) ||
            (obstacle.LeaderLine.HasValue && obstacle.LeaderPolygon != null))
        {
            return false;
        }
        if (obstacle.LeaderLine.HasValue)
        {
            return Finite(obstacle.LeaderLine.Value.A) &&
                   Finite(obstacle.LeaderLine.Value.B) &&
                   obstacle.Bounds.Contains(obstacle.LeaderLine.Value.Bounds);
        }
        if (obstacle.LeaderPolygon == null) return true;
        if (obstacle.LeaderPolygon.Count < 3 ||
            obstacle.LeaderPolygon.Count > 16)
        {
            return false;
        }
        foreach (Point2 point in obstacle.LeaderPolygon)
        {
            if (!Finite(point) || !obstacle.Bounds.Contains(new Rect2(
                    point.X, point.Y, point.X, point.Y)))
            {
                return false;
            }
        }
        // The hull drops collinear and duplicate points, so a count mismatch means the polygon is
        // not strictly convex or repeats a point.
        List<Point2> hull = ConvexHull(obstacle.LeaderPolygon);
        if (hull.Count != obstacle.LeaderPolygon.Count) return false;
        // Finds the hull vertex matching the polygon's first point, then walks both ways. A square
        // given clockwise matches the counterclockwise hull in reverse.
        int start = hull.FindIndex(
            point => Length(Subtract(point, obstacle.LeaderPolygon[0])) <= Epsilon);
        if (start < 0) return false;
        bool matchesForward = true;
        bool matchesReverse = true;
        for (int index = 0; index < hull.Count; index++)
        {
            matchesForward &= Length(Subtract(
                hull[(start + index) % hull.Count],
                obstacle.LeaderPolygon[index])) <= Epsilon;
            matchesReverse &= Length(Subtract(
                hull[(start - index + hull.Count) % hull.Count],
                obstacle.LeaderPolygon[index])) <= Epsilon;
        }
        return matchesForward || matchesReverse;
    }

    /// <summary>
    /// Monotone-chain hull: sort by X then Y, drop sorted neighbours within Epsilon, then build the
    /// lower and upper chains in one list, popping any turn that is not clearly counterclockwise.
    /// The result is counterclockwise with no collinear points and starts at the lowest point by X
    /// then Y; two or fewer unique points come back as they are.
    /// </summary>
    internal static List<Point2> ConvexHull(IList<Point2> source)
    {
        List<Point2> points = source.OrderBy(point => point.X)
            .ThenBy(point => point.Y).ToList();
        List<Point2> unique = new List<Point2>();
        foreach (Point2 point in points)
        {
            if (unique.Count == 0 ||
                Length(Subtract(unique[unique.Count - 1], point)) > Epsilon)
            {
                unique.Add(point);
            }
        }
        if (unique.Count <= 2) return unique;
        List<Point2> lower = new List<Point2>();
        foreach (Point2 point in unique)
        {
            while (lower.Count >= 2 &&
                Cross(Subtract(lower[lower.Count - 1], lower[lower.Count - 2]),
                    Subtract(point, lower[lower.Count - 1])) <= Epsilon)
            {
                lower.RemoveAt(lower.Count - 1);
            }
            lower.Add(point);
        }
        // Upper-chain pops stop at lowerCount, so the lower chain is never undone.
        int lowerCount = lower.Count;
        for (int index = unique.Count - 2; index >= 0; index--)
        {
            Point2 point = unique[index];
            while (lower.Count > lowerCount &&
                Cross(Subtract(lower[lower.Count - 1], lower[lower.Count - 2]),
                    Subtract(point, lower[lower.Count - 1])) <= Epsilon)
            {
                lower.RemoveAt(lower.Count - 1);
            }
            lower.Add(point);
        }
        // The last point added repeats the first.
        lower.RemoveAt(lower.Count - 1);
        return lower;
    }

    /// <summary>
    /// Bounds serve as a cheap reject, followed by the exact segment or polygon test.
    /// </summary>
    private static bool LeaderIntersectsRect(
        Obstacle obstacle,
        Rect2 rect)
    {
        if (!obstacle.Bounds.Intersects(rect)) return false;
        if (obstacle.LeaderLine.HasValue)
            return SegmentIntersectsRect(obstacle.LeaderLine.Value, rect);
        return PolygonIntersectsRect(obstacle.LeaderPolygon, rect);
    }

    /// <summary>
    /// True when the segment comes within gap of the leader. With sharedOpening, both are first
    /// reduced to their parts outside that box, so overlap inside it is ignored; a segment wholly
    /// inside leaves nothing to test and returns false.
    /// </summary>
    private static bool LeaderBlocksSegment(
        Obstacle obstacle,
        Segment2 segment,
        double gap,
        Rect2? sharedOpening)
    {
        if (!obstacle.Bounds.Expand(gap).Intersects(segment.Bounds)) return false;
        List<Segment2> segments = sharedOpening.HasValue
            ? Outside(segment, sharedOpening.Value)
            : new List<Segment2> { segment };
        if (obstacle.LeaderLine.HasValue)
        {
            List<Segment2> leaders = sharedOpening.HasValue
                ? Outside(obstacle.LeaderLine.Value, sharedOpening.Value)
                : new List<Segment2> { obstacle.LeaderLine.Value };
            foreach (Segment2 dimension in segments)
            {
                foreach (Segment2 leader in leaders)
                {
                    if (SegmentsTooClose(dimension, leader, gap)) return true;
                }
            }
            return false;
        }
        List<List<Point2>> polygons = sharedOpening.HasValue
            ? Outside(obstacle.LeaderPolygon, sharedOpening.Value)
            : new List<List<Point2>> { obstacle.LeaderPolygon };
        foreach (Segment2 dimension in segments)
        {
            foreach (List<Point2> polygon in polygons)
            {
                if (PolygonBlocksSegment(polygon, dimension, gap)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An endpoint inside the polygon catches segments lying wholly within it; otherwise any edge
    /// within gap counts.
    /// </summary>
    private static bool PolygonBlocksSegment(
        IList<Point2> polygon,
        Segment2 segment,
        double gap)
    {
        if (PointInPolygon(segment.A, polygon) ||
            PointInPolygon(segment.B, polygon))
        {
            return true;
        }
        for (int index = 0; index < polygon.Count; index++)
        {
            Segment2 edge = new Segment2(
                polygon[index], polygon[(index + 1) % polygon.Count]);
            if (SegmentsTooClose(segment, edge, gap)) return true;
        }
        return false;
    }

    /// <summary>
    /// Covers the three ways a convex polygon and a box can overlap: a vertex in the box, a box
    /// corner in the polygon, or an edge crossing the box.
    /// </summary>
    private static bool PolygonIntersectsRect(
        IList<Point2> polygon,
        Rect2 rect)
    {
        foreach (Point2 point in polygon)
        {
            if (rect.Contains(new Rect2(point.X, point.Y, point.X, point.Y)))
            {
                return true;
            }
        }
        Point2[] corners = new[]
        {
            new Point2(rect.MinX, rect.MinY),
            new Point2(rect.MaxX, rect.MinY),
            new Point2(rect.MaxX, rect.MaxY),
            new Point2(rect.MinX, rect.MaxY)
        };
        foreach (Point2 corner in corners)
            if (PointInPolygon(corner, polygon)) return true;
        for (int index = 0; index < polygon.Count; index++)
        {
            Segment2 edge = new Segment2(
                polygon[index], polygon[(index + 1) % polygon.Count]);
            if (SegmentIntersectsRect(edge, rect)) return true;
        }
        return false;
    }

    /// <summary>
    /// Convex-only test: the point is inside unless it is strictly left of one edge and strictly
    /// right of another. Points on an edge count as inside, and either winding works.
    /// </summary>
    private static bool PointInPolygon(Point2 point, IList<Point2> polygon)
    {
        bool positive = false;
        bool negative = false;
        for (int index = 0; index < polygon.Count; index++)
        {
            Point2 a = polygon[index];
            Point2 b = polygon[(index + 1) % polygon.Count];
            double cross = Cross(Subtract(b, a), Subtract(point, a));
            positive |= cross > Epsilon;
            negative |= cross < -Epsilon;
        }
        return !(positive && negative);
    }

    /// <summary>
    /// Parts of the segment outside box, via parametric clipping. A horizontal segment from x=0 to
    /// x=10 through a box spanning x 4 to 6 gives low 0.4 and high 0.6, so the pieces are 0 to 4
    /// and 6 to 10. A miss returns the whole segment; full containment returns an empty list.
    /// </summary>
    private static List<Segment2> Outside(
        Segment2 segment,
        Rect2 box)
    {
        double low = 0.0;
        double high = 1.0;
        Point2 delta = Subtract(segment.B, segment.A);
        if (!ClipAxis(segment.A.X, delta.X, box.MinX, box.MaxX, ref low, ref high) ||
            !ClipAxis(segment.A.Y, delta.Y, box.MinY, box.MaxY, ref low, ref high))
        {
            return new List<Segment2> { segment };
        }
        List<Segment2> result = new List<Segment2>();
        if (low > Epsilon)
            result.Add(new Segment2(segment.A, Add(segment.A, Multiply(delta, low))));
        if (high < 1.0 - Epsilon)
            result.Add(new Segment2(Add(segment.A, Multiply(delta, high)), segment.B));
        return result;
    }

    /// <summary>
    /// Splits a convex polygon into convex pieces outside box. For each box edge in turn, the part
    /// beyond it becomes a piece and the rest carries on, so the pieces do not overlap and together
    /// cover the polygon minus the box.
    /// </summary>
    private static List<List<Point2>> Outside(
        IList<Point2> polygon,
        Rect2 box)
    {
        List<List<Point2>> result = new List<List<Point2>>();
        List<Point2> inside = polygon.ToList();
        for (int edge = 0; edge < 4 && inside.Count >= 3; edge++)
        {
            List<Point2> outside = ClipPolygon(inside, box, edge, false);
            if (outside.Count >= 3) result.Add(outside);
            inside = ClipPolygon(inside, box, edge, true);
        }
        return result;
    }

    /// <summary>
    /// One half-plane clipping step against one box edge; inside false flips the sign so the outer
    /// half-plane is kept. Points within Epsilon of the edge are kept, and results of three or more
    /// points are rebuilt through ConvexHull, which may shrink them below three.
    /// </summary>
    private static List<Point2> ClipPolygon(
        IList<Point2> polygon,
        Rect2 box,
        int edge,
        bool inside)
    {
        List<Point2> output = new List<Point2>();
        if (polygon.Count == 0) return output;
        Point2 previous = polygon[polygon.Count - 1];
        double previousDistance = EdgeDistance(previous, box, edge)
            * (inside ? 1 : -1);
        foreach (Point2 current in polygon)
        {
            double currentDistance = EdgeDistance(current, box, edge)
                * (inside ? 1 : -1);
            bool currentInside = currentDistance >= -Epsilon;
            bool previousInside = previousDistance >= -Epsilon;
            if (currentInside != previousInside)
            {
                // Only one of the two distances is at least -Epsilon here, so the denominator is
                // positive; fraction marks where the edge crosses zero distance.
                double fraction = previousDistance /
                    (previousDistance - currentDistance);
                output.Add(Add(previous, Multiply(
                    Subtract(current, previous), fraction)));
            }
            if (currentInside) output.Add(current);
            previous = current;
            previousDistance = currentDistance;
        }
        return output.Count >= 3 ? ConvexHull(output) : output;
    }

    /// <summary>
    /// Signed distance inside one box edge (0 min X, 1 max X, 2 min Y, 3 max Y), positive on the
    /// box side.
    /// </summary>
    private static double EdgeDistance(Point2 p, Rect2 box, int edge)
    {
        if (edge == 0) return p.X - box.MinX;
        if (edge == 1) return box.MaxX - p.X;
        if (edge == 2) return p.Y - box.MinY;
        return box.MaxY - p.Y;
    }

    /// <summary>
    /// Origins and keys may both be empty, meaning no junction data. Otherwise they must match
    /// WitnessLines one to one, keys must be non-null, and each line must lie on a ray from its
    /// origin.
    /// </summary>
    private static bool ValidWitnessMetadata(Reservation reservation)
    {
        if (reservation.WitnessOrigins == null || reservation.WitnessKeys == null)
            return false;
        if (reservation.WitnessOrigins.Count == 0 &&
            reservation.WitnessKeys.Count == 0)
        {
            return true;
        }
        if (reservation.WitnessOrigins.Count != reservation.WitnessLines.Count ||
            reservation.WitnessKeys.Count != reservation.WitnessLines.Count)
        {
            return false;
        }
        for (int index = 0; index < reservation.WitnessLines.Count; index++)
        {
            if (reservation.WitnessKeys[index] == null) return false;
            Point2 direction;
            if (!TryWitnessRay(reservation.WitnessOrigins[index],
                    reservation.WitnessLines[index], out direction))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// True only when both witnesses carry the same non-empty key, start from the same origin
    /// within Epsilon, and point in perpendicular directions. Any missing metadata means no
    /// exemption.
    /// </summary>
    private static bool SharedWitnessJunction(
        Reservation a,
        int ai,
        Reservation b,
        int bi)
    {
        if (a.WitnessOrigins.Count <= ai || a.WitnessKeys.Count <= ai ||
            b.WitnessOrigins.Count <= bi || b.WitnessKeys.Count <= bi)
        {
            return false;
        }
        if (string.IsNullOrEmpty(a.WitnessKeys[ai]) ||
            !string.Equals(a.WitnessKeys[ai], b.WitnessKeys[bi],
                StringComparison.Ordinal))
        {
            return false;
        }
        if (Length(Subtract(a.WitnessOrigins[ai], b.WitnessOrigins[bi])) > Epsilon)
            return false;
        Point2 aDirection;
        Point2 bDirection;
        return TryWitnessRay(a.WitnessOrigins[ai], a.WitnessLines[ai], out aDirection) &&
               TryWitnessRay(b.WitnessOrigins[bi], b.WitnessLines[bi], out bDirection) &&
               Math.Abs(Dot(aDirection, bDirection)) <= Epsilon;
    }

    /// <summary>
    /// Direction runs from origin to B, and the line must lie on that ray with A no farther out
    /// than B. Origin (0,0), A (0,1), B (0,9) passes; A behind the origin or off the ray fails.
    /// </summary>
    private static bool TryWitnessRay(
        Point2 origin,
        Segment2 segment,
        out Point2 direction)
    {
        direction = new Point2();
        if (!Finite(origin) || !Finite(segment.A) || !Finite(segment.B) ||
            !TryNormalize(Subtract(segment.B, origin), out direction)) return false;
        Point2 start = Subtract(segment.A, origin);
        double along = Dot(start, direction);
        double end = Dot(Subtract(segment.B, origin), direction);
        return Math.Abs(Cross(start, direction)) <= Epsilon &&
               along >= -Epsilon && end >= along - Epsilon;
    }

    /// <summary>
    /// Checks the budget before spending, so with limit N exactly N calls succeed. The checkpoint
    /// runs at counts 0, 64, 128 and so on.
    /// </summary>
    private static bool Spend(Settings settings, ref int comparisons)
    {
        if ((comparisons & 63) == 0) Checkpoint(settings);
        if (comparisons >= settings.ComparisonLimit) return false;
        comparisons++;
        return true;
    }

    private static void Checkpoint(Settings settings)
    {
        if (settings.Checkpoint != null) settings.Checkpoint();
    }

    /// <summary>
    /// The envelope must be a valid box, inside Crop when set, and accepted by ContainsEnvelope
    /// when given; with neither set, any valid box passes.
    /// </summary>
    private static bool Inside(Rect2 envelope, Settings settings)
    {
        return ValidRect(envelope) &&
               (!settings.Crop.HasValue || settings.Crop.Value.Contains(envelope)) &&
               (settings.ContainsEnvelope == null ||
                   settings.ContainsEnvelope(envelope));
    }

    /// <summary>
    /// The box test rules out far segments; clipping on X then Y then decides whether any part of
    /// the segment lies in the rect, touching included.
    /// </summary>
    private static bool SegmentIntersectsRect(Segment2 line, Rect2 rect)
    {
        if (!line.Bounds.Intersects(rect)) return false;
        double low = 0.0;
        double high = 1.0;
        return ClipAxis(line.A.X, line.B.X - line.A.X, rect.MinX, rect.MaxX, ref low, ref high) &&
               ClipAxis(line.A.Y, line.B.Y - line.A.Y, rect.MinY, rect.MaxY,
                   ref low, ref high);
    }

    /// <summary>
    /// Narrows the window [lower, upper] to the t where origin + t*delta lies in [min, max]. A
    /// near-zero delta means no movement on this axis, so only whether origin is in range matters.
    /// The window is changed even when the result is false.
    /// </summary>
    private static bool ClipAxis(
        double origin,
        double delta,
        double min,
        double max,
        ref double lower,
        ref double upper)
    {
        if (Math.Abs(delta) <= Epsilon)
            return origin >= min - Epsilon && origin <= max + Epsilon;
        double t1 = (min - origin) / delta;
        double t2 = (max - origin) / delta;
        if (t1 > t2) { double swap = t1; t1 = t2; t2 = swap; }
        lower = Math.Max(lower, t1);
        upper = Math.Min(upper, t2);
        return lower <= upper + Epsilon;
    }

    /// <summary>
    /// True when the segments cross or come within gap. Crossing is tested first; otherwise two
    /// non-crossing segments are closest at an endpoint of one of them, so four endpoint distances
    /// suffice.
    /// </summary>
    private static bool SegmentsTooClose(
        Segment2 first,
        Segment2 second,
        double gap)
    {
        Rect2 inflated = first.Bounds.Expand(gap);
        if (!inflated.Intersects(second.Bounds)) return false;

        double c1 = Cross(Subtract(first.B, first.A),
            Subtract(second.A, first.A));
        double c2 = Cross(Subtract(first.B, first.A),
            Subtract(second.B, first.A));
        double c3 = Cross(Subtract(second.B, second.A),
            Subtract(first.A, second.A));
        double c4 = Cross(Subtract(second.B, second.A),
            Subtract(first.B, second.A));
        // Both segments span the other's supporting line, so they intersect,
        // which is rejected even for a zero-width gap.
        if (((c1 >= 0.0 && c2 <= 0.0) || (c1 <= 0.0 && c2 >= 0.0)) &&
            ((c3 >= 0.0 && c4 <= 0.0) || (c3 <= 0.0 && c4 >= 0.0)))
        {
            return true;
        }
        double normalTolerance = gap + Epsilon;
        return PointSegmentDistance(first.A, second) <= normalTolerance ||
               PointSegmentDistance(first.B, second) <= normalTolerance ||
               PointSegmentDistance(second.A, first) <= normalTolerance ||
               PointSegmentDistance(second.B, first) <= normalTolerance;
    }

    /// <summary>
    /// Projects the point onto the line, clamps to the segment and measures; a degenerate segment
    /// falls back to the distance from A.
    /// </summary>
    private static double PointSegmentDistance(Point2 point, Segment2 line)
    {
        Point2 direction;
        Point2 delta = Subtract(line.B, line.A);
        if (!TryNormalize(delta, out direction)) return Length(Subtract(point, line.A));
        double along = Math.Max(0.0, Math.Min(Length(delta),
            Dot(Subtract(point, line.A), direction)));
        return Length(Subtract(point, Add(line.A, Multiply(direction, along))));
    }

    /// <summary>
    /// Fails for non-finite or near-zero length, leaving normalized at zero.
    /// </summary>
    private static bool TryNormalize(Point2 value, out Point2 normalized)
    {
        double length = Length(value);
        normalized = new Point2();
        if (!Finite(length) || length <= Epsilon)
        {
            return false;
        }
        normalized = new Point2(value.X / length, value.Y / length);
        return true;
    }

    /// <summary>
    /// Scales by the larger component before squaring, so huge or tiny values neither overflow nor
    /// underflow. (3e200, 4e200) gives 4e200 * sqrt(0.5625 + 1) = 5e200, where plain squaring would
    /// give infinity.
    /// </summary>
    private static double Length(Point2 value)
    {
        double scale = Math.Max(Math.Abs(value.X), Math.Abs(value.Y));
        if (scale == 0) return 0;
        double ux = value.X / scale;
        double uy = value.Y / scale;
        return scale * Math.Sqrt(ux * ux + uy * uy);
    }

    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static bool Finite(Point2 p)
    {
        return Finite(p.X) && Finite(p.Y);
    }

    /// <summary>
    /// Finite and not inverted; zero width or height is allowed.
    /// </summary>
    private static bool ValidRect(Rect2 r)
    {
        return Finite(r.MinX) && Finite(r.MinY) &&
               Finite(r.MaxX) && Finite(r.MaxY) &&
               r.MinX <= r.MaxX && r.MinY <= r.MaxY;
    }

    private static Point2 Add(Point2 a, Point2 b)
    {
        return new Point2(a.X + b.X, a.Y + b.Y);
    }

    private static Point2 Subtract(Point2 a, Point2 b)
    {
        return new Point2(a.X - b.X, a.Y - b.Y);
    }

    private static Point2 Multiply(Point2 a, double scale)
    {
        return new Point2(a.X * scale, a.Y * scale);
    }

    private static double Dot(Point2 a, Point2 b)
    {
        return a.X * b.X + a.Y * b.Y;
    }

    /// <summary>
    /// Z part of the 3D cross product, positive when b turns counterclockwise from a, e.g.
    /// Cross((1,0),(0,1)) = 1.
    /// </summary>
    private static double Cross(Point2 a, Point2 b)
    {
        return a.X * b.Y - a.Y * b.X;
    }
}
