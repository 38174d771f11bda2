/*
 * Plans new label positions and one-elbow leaders for a set of tags in a flat drawing plane, and
 * returns them as a Result rather than changing anything. Solve validates input and first tries a
 * backtracking search that places every movable tag at once, first keeping heads in place and then
 * allowing small recentering shifts. If that fails, it places tags greedily in up to five
 * orderings and keeps the ordering that places the most tags with the least total leader. Every
 * check goes through a Grid spatial hash of reservations: obstacles, fixed leaders, fixed or
 * unplaced tags' original footprints, and each accepted label box and leader segment. Tags that
 * cannot be placed keep their original geometry, and accepted placements that collide with those
 * originals are evicted in a cascade before a final retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALNOTIA
{
    // Draft-space label layout. It plans moves and simplified leaders only; callers must
    // validate final geometry before accepting Revit changes.
    internal static class JalnotiaPaperTagLayout
    {
        /// <summary>
        /// Tolerance used by every comparison here; because Contains and Intersects widen by it,
        /// rectangles that only touch, or come within 1e-6 of touching, count as intersecting.
        /// </summary>
        private const double Epsilon = 1e-06;

        internal struct Point2
        {
            internal double X, Y;
            internal Point2(double x, double y) { X = x; Y = y; }
            internal static Point2 Add(Point2 a, Point2 b) { return new Point2(a.X + b.X, a.Y + b.Y); }
        }

        /// <summary>
        /// Axis-aligned box; Move translates by a point, which is how label offsets relative to a
        /// head become an absolute label box via LabelOffsets.Move(head).
        /// </summary>
        internal struct Rect2
        {
            internal double MinX, MinY, MaxX, MaxY;
            internal Rect2(double minX, double minY, double maxX, double maxY) { MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY; }
            internal double Width { get { return MaxX - MinX; } }
            internal double Height { get { return MaxY - MinY; } }
            internal Point2 Center { get { return new Point2((MinX + MaxX) / 2.0, (MinY + MaxY) / 2.0); } }
            internal Rect2 Move(Point2 p) { return new Rect2(MinX + p.X, MinY + p.Y, MaxX + p.X, MaxY + p.Y); }
            internal Rect2 Expand(double d) { return new Rect2(MinX - d, MinY - d, MaxX + d, MaxY + d); }
            /// <summary>
            /// Both tests are inclusive and widened by Epsilon, so a point rectangle lying on an
            /// edge counts as contained, which SegmentHitsRect relies on for its endpoint test.
            /// </summary>
            internal bool Contains(Rect2 b) { return b.MinX >= MinX - Epsilon && b.MinY >= MinY - Epsilon && b.MaxX <= MaxX + Epsilon && b.MaxY <= MaxY + Epsilon; }
            internal bool Intersects(Rect2 b) { return MaxX >= b.MinX - Epsilon && b.MaxX >= MinX - Epsilon && MaxY >= b.MinY - Epsilon && b.MaxY >= MinY - Epsilon; }
        }

        internal struct Segment2
        {
            internal Point2 A, B;
            internal Segment2(Point2 a, Point2 b) { A = a; B = b; }
            internal Rect2 Bounds { get { return new Rect2(Math.Min(A.X, B.X), Math.Min(A.Y, B.Y), Math.Max(A.X, B.X), Math.Max(A.Y, B.Y)); } }
            internal double Length { get { var dx = B.X - A.X; var dy = B.Y - A.Y; return Math.Sqrt(dx * dx + dy * dy); } }
        }

        /// <summary>
        /// One tag to lay out. LabelOffsets is the label box relative to the head, and Anchor is
        /// where every planned leader starts. IsFixed tags are never moved and are reserved at
        /// their original footprint; Id must be unique across the input.
        /// </summary>
        internal sealed class Item
        {
            internal long Id;
            internal Point2 Anchor;
            internal Point2 OriginalHead;
            internal Rect2 LabelOffsets;
            /// <summary>
            /// Optional extra envelope that OriginalBounds unions into the original footprint,
            /// except for measured tags whose original geometry is known.
            /// </summary>
            internal Rect2? RetainedBounds;
            internal bool IsFixed;
            internal bool IsMeasured;
            internal bool OriginalGeometryKnown;
            internal List<Segment2> OriginalLeader = new List<Segment2>();
            internal string GroupKey = "";
        }

        /// <summary>
        /// An obstacle always blocks label boxes; BlocksLeaders only decides whether leader
        /// segments may cross it.
        /// </summary>
        internal sealed class Obstacle { internal Rect2 Bounds; internal bool BlocksLeaders = true; }
        internal sealed class Settings
        {
            /// <summary>
            /// Clearance: label boxes must stay a full gap from other reserved boxes, while leaders
            /// and boxes are kept half a gap apart.
            /// </summary>
            internal double GapMm = 2.0;
            internal double MaxLeaderMm = 70.0;
            /// <summary>
            /// Spatial hash cell size; Solve rejects values below 1.
            /// </summary>
            internal double CellMm = 24.0;
            /// <summary>
            /// Clamped to 16..640 wherever it is used. CandidateHeads yields 325 heads (the
            /// original plus 9 rings × 9 shifts × 4 sides), so with the default of 320 the last
            /// five are never examined.
            /// </summary>
            internal int CandidateLimit = 320;
            /// <summary>
            /// Counts pairwise conflict checks in JointSearch. Zero or less disables the joint
            /// search, and it also caps the fixed limits of 100000 and 300000 used by the Current
            /// and Compensated modes.
            /// </summary>
            internal int JointComparisonBudget = 3000000;
            internal Rect2? Crop;
            /// <summary>
            /// Optional extra acceptance test, applied together with Crop to every label box and to
            /// the bounds of every leader segment.
            /// </summary>
            internal Func<Rect2, bool> ContainsLabel;
            /// <summary>
            /// Called between steps; nothing here catches exceptions, so an exception thrown from
            /// it ends Solve.
            /// </summary>
            internal Action Checkpoint;
        }

        /// <summary>
        /// Planned position for one tag. Head is the new head point, Bounds is the absolute label
        /// box, and Leader holds the non-zero-length segments from the anchor to Attachment on the
        /// box edge. Elbow is set only when both segments exist.
        /// </summary>
        internal sealed class Placement
        {
            internal long Id;
            internal Point2 Head, Attachment;
            internal Point2? Elbow;
            internal Rect2 Bounds;
            internal List<Segment2> Leader = new List<Segment2>();
            internal double LeaderLengthMm;
            internal bool IsMeasured;
        }

        /// <summary>
        /// Placements and UnresolvedIds are sorted by Id; CollisionReport holds readable summary
        /// lines.
        /// </summary>
        internal sealed class Result
        {
            internal List<Placement> Placements = new List<Placement>();
            internal List<long> UnresolvedIds = new List<long>();
            internal List<string> CollisionReport = new List<string>();
        }

        /// <summary>
        /// An occupied region in the Grid. Owner is the tag Id, or long.MinValue for obstacles and
        /// fixed leaders. Segment is set for leader pieces, whose Bounds is the segment's box.
        /// Placement is set only for accepted placements. Active is cleared instead of removing the
        /// entry from its buckets.
        /// </summary>
        private sealed class Reservation
        {
            internal long Owner;
            internal Rect2 Bounds;
            internal Segment2? Segment;
            internal bool BlocksLeaders;
            internal Placement Placement;
            internal bool Active = true;
        }

        /// <summary>
        /// Uniform spatial hash. A reservation is listed in every cell its bounds touch, unless
        /// that would exceed 4096 cells; such reservations go into a separate list that every query
        /// scans.
        /// </summary>
        private sealed class Grid
        {
            private readonly double cell;
            private readonly Dictionary<long, List<Reservation>> buckets = new Dictionary<long, List<Reservation>>();
            private readonly List<Reservation> large = new List<Reservation>();
            private readonly List<Reservation> all = new List<Reservation>();
            /// <summary>
            /// Reservations grouped by owner, used only by RemoveOwner.
            /// </summary>
            private readonly Dictionary<long, List<Reservation>> owners = new Dictionary<long, List<Reservation>>();
            internal Grid(double size) { cell = Math.Max(1.0, size); }
            /// <summary>
            /// Cell index by floor, so negative values round down: with cell 24, -1 maps to -1 and
            /// 23.9 maps to 0.
            /// </summary>
            private int Index(double v) { return checked((int)Math.Floor(v / cell)); }
            /// <summary>
            /// Packs x into the high 32 bits and y's bit pattern into the low 32. Because x
            /// &lt;&lt; 32 has zero low bits, the XOR simply joins the two, so (-1, 2) gives
            /// 0xFFFFFFFF00000002 and distinct cells get distinct keys.
            /// </summary>
            private static long Key(int x, int y) { return ((long)x << 32) ^ (uint)y; }
            internal void Add(Reservation r)
            {
                all.Add(r);
                List<Reservation> owned;
                if (!owners.TryGetValue(r.Owner, out owned)) owners.Add(r.Owner, owned = new List<Reservation>());
                owned.Add(r);
                int x0 = Index(r.Bounds.MinX), x1 = Index(r.Bounds.MaxX), y0 = Index(r.Bounds.MinY), y1 = Index(r.Bounds.MaxY);
                // Example: with cell 24, a 2000 × 2000 box spans about 84 × 84 = 7056 cells, which
                // is over 4096, so it goes into the large list instead of into each bucket.
                if (((long)x1 - x0 + 1) * ((long)y1 - y0 + 1) > 4096)
                {
                    large.Add(r);
                    return;
                }
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        long key = Key(x, y);
                        List<Reservation> bucket;
                        if (!buckets.TryGetValue(key, out bucket)) { bucket = new List<Reservation>(); buckets.Add(key, bucket); }
                        bucket.Add(r);
                    }
            }
            /// <summary>
            /// Deactivates entries rather than deleting them, so the buckets keep them and Query
            /// filters on Active. A later Add for the same owner starts a fresh owned list, which
            /// RetryRetained relies on when it re-reserves an original.
            /// </summary>
            internal void RemoveOwner(long owner)
            {
                List<Reservation> owned;
                if (!owners.TryGetValue(owner, out owned)) return;
                foreach (var reservation in owned) reservation.Active = false;
                owners.Remove(owner);
            }
            internal IEnumerable<Reservation> Query(Rect2 box)
            {
                int x0 = Index(box.MinX), x1 = Index(box.MaxX), y0 = Index(box.MinY), y1 = Index(box.MaxY);
                // A query spanning more than 4096 cells scans the full list instead of walking
                // cells; that list already includes the large reservations.
                if (((long)x1 - x0 + 1) * ((long)y1 - y0 + 1) > 4096)
                {
                    foreach (var r in all) if (r.Active && r.Bounds.Intersects(box)) yield return r;
                    yield break;
                }
                // A reservation listed in several cells would otherwise be yielded once per cell;
                // seen makes each one appear once.
                var seen = new HashSet<Reservation>();
                foreach (var r in large) if (r.Active && r.Bounds.Intersects(box) && seen.Add(r)) yield return r;
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        List<Reservation> bucket;
                        if (!buckets.TryGetValue(Key(x, y), out bucket)) continue;
                        foreach (var r in bucket)
                        {
                            if (!r.Active || !r.Bounds.Intersects(box) || !seen.Add(r)) continue;
                            yield return r;
                        }
                    }
            }
        }

        /// <summary>
        /// Outcome of one layout attempt: Fits by tag Id, the Ids left unplaced, and Cost, the
        /// total leader length of Fits, which breaks ties between attempts with equal fit counts.
        /// </summary>
        private sealed class Trial
        {
            internal double Cost;
            internal Dictionary<long, Placement> Fits = new Dictionary<long, Placement>();
            internal HashSet<long> Unresolved = new HashSet<long>();
        }

        /// <summary>
        /// Cost only orders a single tag's options; the trial's Cost is recomputed from leader
        /// lengths.
        /// </summary>
        private sealed class JointOption
        {
            internal Placement Placement;
            internal double Cost;
        }

        /// <summary>
        /// All uses the full CandidateHeads list, Current uses only the original head, and
        /// Compensated uses the original head plus recentering shifts.
        /// </summary>
        private enum JointHeads { All, Current, Compensated }

        private static IEnumerable<Point2> JointCandidateHeads(Item item, Settings s, JointHeads mode)
        {
            if (mode == JointHeads.All)
            {
                foreach (var candidate in CandidateHeads(item, s)) yield return candidate;
                yield break;
            }

            yield return item.OriginalHead;
            if (mode != JointHeads.Compensated || !item.IsMeasured) yield break;
            // Each shift moves the head so the label box's center lands on the original head in x,
            // in y, or in both. Example: a center offset of (3, 4) gives shifts of length 3, 4 and
            // 5, and all are kept; shifts longer than 5 or effectively zero are dropped.
            // Unmeasured items get only the original head.
            var center = item.LabelOffsets.Center;
            foreach (var shift in new[]
            {
                new Point2(-center.X, 0), new Point2(0, -center.Y), new Point2(-center.X, -center.Y)
            })
            {
                var distance = Math.Sqrt(shift.X * shift.X + shift.Y * shift.Y);
                if (distance > Epsilon && distance <= 5) yield return Point2.Add(item.OriginalHead, shift);
            }
        }

        /// <summary>
        /// Assigns every active tag a placement at once, or returns null. Each tag's options are
        /// first filtered against static reservations and against the other active tags' anchors.
        /// JointSearch then picks one option per tag so that no pair conflicts. A non-null result
        /// has no unresolved tags.
        /// </summary>
        private static Trial JointTrial(
            List<Item> active,
            IList<Item> all,
            IList<Obstacle> obstacles,
            IList<Segment2> fixedLeaders,
            Settings s,
            JointHeads heads = JointHeads.All)
        {
            // With more than 48 tags, or no budget, the joint search is skipped, and the null
            // result sends Solve to the greedy passes.
            if (active.Count > 48 || s.JointComparisonBudget <= 0) return null;
            // An empty retained set means only IsFixed tags are reserved; movable tags' original
            // positions do not block options here.
            var grid = BaseGrid(all, obstacles, fixedLeaders, s, new HashSet<long>());
            var domains = new List<JointOption>[active.Count];
            for (int i = 0; i < active.Count; i++)
            {
                Check(s);
                var item = active[i];
                var options = new List<JointOption>();
                foreach (var head in JointCandidateHeads(item, s, heads).Take(Math.Max(16, Math.Min(640, s.CandidateLimit))))
                {
                    Check(s);
                    var box = item.LabelOffsets.Move(head);
                    if (!Inside(box, s) || HeadBlocked(box, grid, s)) continue;
                    foreach (var placement in Routes(item, head, box))
                    {
                        if (placement.LeaderLengthMm > s.MaxLeaderMm + Epsilon) continue;
                        if (placement.Leader.Any(line => !Inside(line.Bounds, s) || LeaderBlocked(line, grid, s))) continue;
                        bool conflict = false;
                        foreach (var other in active)
                        {
                            if (other.Id == item.Id) continue;
                            // Each other tag's anchor is a zero-size box. An option is rejected if
                            // its label, grown by half a gap, touches that anchor or its leader
                            // passes through it, because the later pairwise checks compare only
                            // placements, not anchors.
                            var point = new Rect2(other.Anchor.X, other.Anchor.Y, other.Anchor.X, other.Anchor.Y);
                            if (box.Expand(s.GapMm / 2.0).Intersects(point) ||
                                placement.Leader.Any(line => SegmentHitsRect(line, point)))
                            {
                                conflict = true;
                                break;
                            }
                        }
                        if (conflict) continue;
                        var deltaX = head.X - item.OriginalHead.X;
                        var deltaY = head.Y - item.OriginalHead.Y;
                        var headTravel = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                        // In Compensated mode travel dominates: a 3 mm shift costs 3000 plus the
                        // leader length, so any option at the original head beats any moved
                        // option. Otherwise a 10 mm leader after a 50 mm move costs 10 + 4 = 14.
                        var cost = heads == JointHeads.Compensated
                            ? headTravel * 1000.0 + placement.LeaderLengthMm
                            : placement.LeaderLengthMm + headTravel * 0.08;
                        options.Add(new JointOption { Placement = placement, Cost = cost });
                    }
                }
                domains[i] = options.OrderBy(o => o.Cost).ToList();
                // If any tag has no option, the whole joint assignment is impossible.
                if (options.Count == 0) return null;
            }

            // The effective budget is the smaller of the mode's cap and JointComparisonBudget.
            var budgetLimit = heads == JointHeads.Compensated ? 300000 : heads == JointHeads.Current ? 100000 : s.JointComparisonBudget;
            int budget = Math.Min(budgetLimit, s.JointComparisonBudget), nodes = 0;
            var chosen = new Placement[active.Count];
            if (!JointSearch(domains, chosen, s, ref budget, ref nodes)) return null;
            var result = new Trial();
            foreach (var p in chosen) result.Fits.Add(p.Id, p);
            // Cost is the plain total leader length, so it is comparable with the Cost of greedy
            // trials.
            result.Cost = chosen.Sum(p => p.LeaderLengthMm);
            return result;
        }

        /// <summary>
        /// Backtracking with forward checking. It picks the unassigned tag with the fewest
        /// remaining options (the first one on ties), tries its options in cost order, and filters
        /// every other unassigned tag's options down to those that do not conflict with the choice.
        /// Each comparison spends one unit of budget and each call one node, capped at 20000. Every
        /// level clears its own entry of chosen before returning false, so a false result leaves
        /// chosen all null.
        /// </summary>
        private static bool JointSearch(List<JointOption>[] domains, Placement[] chosen, Settings s, ref int budget, ref int nodes)
        {
            Check(s);
            if (budget <= 0 || nodes >= 20000) return false;
            nodes++;
            int choose = -1;
            for (int i = 0; i < domains.Length; i++)
                if (chosen[i] == null && (choose < 0 || domains[i].Count < domains[choose].Count)) choose = i;
            // No unassigned tag is left, so chosen is complete.
            if (choose < 0) return true;
            if (domains[choose].Count == 0) return false;

            foreach (var option in domains[choose])
            {
                chosen[choose] = option.Placement;
                // A shallow copy is enough, because filtered lists replace entries instead of
                // altering the lists shared with the caller.
                var next = (List<JointOption>[])domains.Clone();
                bool viable = true;
                for (int i = 0; i < domains.Length && viable; i++)
                {
                    if (chosen[i] != null) continue;
                    var filtered = new List<JointOption>();
                    foreach (var candidate in domains[i])
                    {
                        // Runs the checkpoint once every 256 comparisons.
                        if ((budget & 255) == 0) Check(s);
                        if (--budget <= 0) { chosen[choose] = null; return false; }
                        if (!JointConflict(option.Placement, candidate.Placement, s)) filtered.Add(candidate);
                    }
                    next[i] = filtered;
                    if (filtered.Count == 0) viable = false;
                }
                if (viable && JointSearch(next, chosen, s, ref budget, ref nodes)) return true;
                chosen[choose] = null;
                if (budget <= 0 || nodes >= 20000) return false;
            }
            return false;
        }

        /// <summary>
        /// Two placements conflict if their boxes are within a full gap, if either leader comes
        /// within half a gap of the other's box, or if their leaders cross or touch. Segments that
        /// meet only at an endpoint also count as crossing.
        /// </summary>
        private static bool JointConflict(Placement a, Placement b, Settings s)
        {
            if (a.Bounds.Expand(s.GapMm).Intersects(b.Bounds)) return true;
            if (a.Leader.Any(line => SegmentHitsRect(line, b.Bounds.Expand(s.GapMm / 2.0)))) return true;
            if (b.Leader.Any(line => SegmentHitsRect(line, a.Bounds.Expand(s.GapMm / 2.0)))) return true;
            foreach (var left in a.Leader)
                foreach (var right in b.Leader)
                    if (SegmentsIntersect(left, right)) return true;
            return false;
        }

        /// <summary>
        /// Throws on null items, on non-finite or out-of-range settings or geometry, and on
        /// duplicate Ids. Null obstacles or fixed leaders are treated as empty. Coordinates must
        /// have a magnitude below 1e7 (see Finite).
        /// </summary>
        internal static Result Solve(IList<Item> items, IList<Obstacle> obstacles, IList<Segment2> fixedLeaders, Settings settings)
        {
            if (items == null) throw new ArgumentNullException("items");
            var s = settings ?? new Settings();
            Check(s);
            if (!Finite(s.GapMm) || s.GapMm < 0 || !Finite(s.MaxLeaderMm) || s.MaxLeaderMm <= 0 || !Finite(s.CellMm) || s.CellMm < 1)
                throw new ArgumentException("Layout distances must be finite; gap >= 0, maximum leader > 0, cell >= 1.");
            if (s.Crop.HasValue && !Valid(s.Crop.Value, false)) throw new ArgumentException("Invalid crop bounds.");
            var byId = new Dictionary<long, Item>();
            foreach (var item in items)
            {
                Check(s);
                if (item == null || !Valid(item.LabelOffsets, true) || !Valid(item.Anchor) || !Valid(item.OriginalHead)) throw new ArgumentException("Each item requires a finite anchor/head and positive label-only bounds.");
                if (item.RetainedBounds.HasValue && !Valid(item.RetainedBounds.Value, false)) throw new ArgumentException("An original full-tag envelope must have finite, ordered bounds.");
                if (byId.ContainsKey(item.Id)) throw new ArgumentException("Tag IDs must be unique.");
                // Writes to the caller's item, so later code can enumerate OriginalLeader without
                // null checks.
                if (item.OriginalLeader == null) item.OriginalLeader = new List<Segment2>();
                foreach (var line in item.OriginalLeader) if (!Valid(line.A) || !Valid(line.B)) throw new ArgumentException("Invalid original leader.");
                byId.Add(item.Id, item);
            }
            var obs = obstacles ?? new List<Obstacle>();
            var fixedLines = fixedLeaders ?? new List<Segment2>();
            foreach (var o in obs) if (o == null || !Valid(o.Bounds, false)) throw new ArgumentException("Invalid obstacle.");
            foreach (var line in fixedLines) if (!Valid(line.A) || !Valid(line.B)) throw new ArgumentException("Invalid fixed leader.");

            // Fixed tags never enter the orderings; they act only as reservations through
            // BaseGrid.
            var ordered = items.Where(i => !i.IsFixed).ToList();
            // Greedy results depend on order, so five orderings are prepared. pass1 puts the most
            // crowded anchors first; the others sort by group key or by anchor position in
            // different directions. Id breaks every remaining tie, so results are repeatable.
            var density = CountNeighbours(ordered, s);
            var pass1 = ordered
                .OrderByDescending(i => density[i.Id])
                .ThenBy(i => i.GroupKey ?? "", StringComparer.Ordinal)
                .ThenBy(i => i.Anchor.X)
                .ThenBy(i => i.Anchor.Y)
                .ThenBy(i => i.Id)
                .ToList();
            var pass2 = ordered
                .OrderBy(i => i.GroupKey ?? "", StringComparer.Ordinal)
                .ThenByDescending(i => i.Anchor.X)
                .ThenByDescending(i => i.Anchor.Y)
                .ThenBy(i => i.Id)
                .ToList();
            var pass3 = ordered.OrderBy(i => i.Anchor.X).ThenBy(i => i.Anchor.Y).ThenBy(i => i.Id).ToList();
            var pass4 = ordered.OrderBy(i => i.Anchor.Y).ThenBy(i => i.Anchor.X).ThenBy(i => i.Id).ToList();
            var pass5 = ordered.OrderByDescending(i => i.Anchor.Y).ThenByDescending(i => i.Anchor.X).ThenBy(i => i.Id).ToList();
            // The joint attempts come first. Either non-null result has no unresolved tags, so the
            // loop below exits at once; otherwise pass1's greedy trial becomes the baseline.
            var trial = JointTrial(ordered, items, obs, fixedLines, s, JointHeads.Current)
                ?? JointTrial(ordered, items, obs, fixedLines, s, JointHeads.Compensated)
                ?? RunTrial(pass1, items, obs, fixedLines, s, byId);
            foreach (var pass in new[] { pass2, pass3, pass4, pass5 })
            {
                Check(s);
                if (trial.Unresolved.Count == 0) break;
                var attempt = RunTrial(pass, items, obs, fixedLines, s, byId);
                // A later ordering replaces the current best only by placing more tags, or the
                // same number with a shorter total leader.
                if (attempt.Fits.Count > trial.Fits.Count || (attempt.Fits.Count == trial.Fits.Count && attempt.Cost < trial.Cost - Epsilon)) trial = attempt;
            }
            if (trial.Unresolved.Count > 0)
            {
                // A full-candidate joint search runs as a last resort. A non-null result places
                // every tag, so it always beats a greedy result that has unresolved tags.
                var joint = JointTrial(ordered, items, obs, fixedLines, s);
                if (joint != null) trial = joint;
            }

            var result = new Result();
            result.Placements = trial.Fits.Values.OrderBy(p => p.Id).ToList();
            result.UnresolvedIds = trial.Unresolved.OrderBy(id => id).ToList();
            if (trial.Unresolved.Count > 0) result.CollisionReport.Add(trial.Unresolved.Count + " tag(s) retain their original head and leader: no safe measured-size position within the crop/leader limit.");
            // Counts unmeasured movable tags, whether or not they were placed.
            int estimated = ordered.Count(i => !i.IsMeasured);
            if (estimated > 0) result.CollisionReport.Add(estimated + " tag(s) use estimated label bounds; validate actual Revit geometry after applying.");
            ReportRetainedConflicts(items, trial, obs, fixedLines, s, result.CollisionReport);
            return result;
        }

        /// <summary>
        /// Counts the other anchors within 24 units of each anchor on each axis (a square, not a
        /// circle), capped at 128. The 24 is fixed and does not depend on CellMm. Example: anchors
        /// at (0,0), (20,5) and (30,0) give counts of 1, 2 and 1.
        /// </summary>
        private static Dictionary<long, int> CountNeighbours(List<Item> items, Settings s)
        {
            var grid = new Grid(s.CellMm);
            foreach (var item in items)
                grid.Add(new Reservation { Owner = item.Id, Bounds = new Rect2(item.Anchor.X, item.Anchor.Y, item.Anchor.X, item.Anchor.Y) });
            var result = new Dictionary<long, int>();
            foreach (var item in items)
            {
                Check(s);
                int count = 0;
                foreach (var other in grid.Query(new Rect2(item.Anchor.X - 24, item.Anchor.Y - 24, item.Anchor.X + 24, item.Anchor.Y + 24)))
                {
                    if (other.Owner == item.Id) continue;
                    if (++count >= 128) break;
                }
                result.Add(item.Id, count);
            }
            return result;
        }

        /// <summary>
        /// Builds the static reservations shared by an attempt: obstacles and fixed leaders under
        /// owner long.MinValue, plus the original footprint and leader of each fixed tag and of
        /// each Id in retained.
        /// </summary>
        private static Grid BaseGrid(IList<Item> all, IList<Obstacle> obstacles, IList<Segment2> fixedLeaders, Settings s, HashSet<long> retained)
        {
            var grid = new Grid(s.CellMm);
            foreach (var o in obstacles) grid.Add(new Reservation { Owner = long.MinValue, Bounds = o.Bounds, BlocksLeaders = o.BlocksLeaders });
            foreach (var line in fixedLeaders) AddSegment(grid, long.MinValue, line, null);
            foreach (var item in all) if (item.IsFixed || retained.Contains(item.Id)) ReserveOriginal(grid, item);
            return grid;
        }

        /// <summary>
        /// Greedy attempt in the given order. The first cycle places what it can. If any tag fails,
        /// a second cycle restarts with those tags reserved at their originals, so the rest plan
        /// around them. Tags that fail in the second cycle were not reserved while others were
        /// placed, so PreserveOriginalClosure evicts fits that overlap them before RetryRetained
        /// tries the unresolved tags again.
        /// </summary>
        private static Trial RunTrial(List<Item> order, IList<Item> all, IList<Obstacle> obstacles, IList<Segment2> fixedLeaders, Settings s, Dictionary<long, Item> byId)
        {
            var retained = new HashSet<long>();
            Trial trial = null;
            for (int cycle = 0; cycle < 2; cycle++)
            {
                trial = new Trial();
                // Tags retained from the first cycle are unresolved from the start of the second.
                trial.Unresolved.UnionWith(retained);
                var grid = BaseGrid(all, obstacles, fixedLeaders, s, retained);
                foreach (var item in order)
                {
                    Check(s);
                    if (retained.Contains(item.Id)) continue;
                    var placement = FindPlacement(item, grid, s);
                    if (placement == null) trial.Unresolved.Add(item.Id);
                    else { trial.Fits.Add(item.Id, placement); ReserveFit(grid, placement); }
                }
                retained.UnionWith(trial.Unresolved);
                if (trial.Unresolved.Count == 0) break;
            }
            PreserveOriginalClosure(trial, byId, s);
            RetryRetained(trial, order, all, obstacles, fixedLeaders, s);
            trial.Cost = trial.Fits.Values.Sum(p => p.LeaderLengthMm);
            return trial;
        }

        /// <summary>
        /// Works on a grid holding the static reservations, every unresolved original and every
        /// fit. Each unresolved tag frees its own original, searches, and then either takes the
        /// spot found or restores its original. A second pass runs only if the first accepted
        /// something, since each accepted tag frees the space its original occupied.
        /// </summary>
        private static void RetryRetained(Trial trial, List<Item> order, IList<Item> all, IList<Obstacle> obstacles, IList<Segment2> fixedLeaders, Settings s)
        {
            if (trial.Unresolved.Count == 0) return;
            var grid = BaseGrid(all, obstacles, fixedLeaders, s, trial.Unresolved);
            foreach (var placement in trial.Fits.Values) ReserveFit(grid, placement);
            for (int pass = 0; pass < 2; pass++)
            {
                int accepted = 0;
                foreach (var item in order)
                {
                    if (!trial.Unresolved.Contains(item.Id)) continue;
                    grid.RemoveOwner(item.Id);
                    var placement = FindPlacement(item, grid, s);
                    if (placement == null) { ReserveOriginal(grid, item); continue; }
                    trial.Fits.Add(item.Id, placement);
                    trial.Unresolved.Remove(item.Id);
                    ReserveFit(grid, placement);
                    accepted++;
                }
                if (accepted == 0) break;
            }
        }

        /// <summary>
        /// Treats each unresolved tag's original label and leader as immovable and removes every
        /// fit that collides with them: box to box within a full gap, leader to box within half a
        /// gap, and leader to leader on any crossing. Each evicted tag becomes unresolved and is
        /// queued, so its original is checked in turn. The loop ends because a tag can leave Fits
        /// and join Unresolved only once.
        /// </summary>
        private static void PreserveOriginalClosure(Trial trial, Dictionary<long, Item> byId, Settings s)
        {
            // Only fits are reserved here, so clashes between two originals, or between an
            // original and an obstacle, are not examined; ReportRetainedConflicts counts those.
            var grid = new Grid(s.CellMm);
            foreach (var placement in trial.Fits.Values) ReserveFit(grid, placement);
            var queue = new Queue<long>(trial.Unresolved.OrderBy(id => id));
            while (queue.Count != 0)
            {
                Check(s);
                var item = byId[queue.Dequeue()];
                var label = OriginalBounds(item);
                var conflicting = new HashSet<long>();
                foreach (var other in grid.Query(label.Expand(s.GapMm)))
                {
                    // Grid entries are not removed on eviction, so the Fits lookup skips tags that
                    // have already been evicted.
                    if (other.Placement == null || !trial.Fits.ContainsKey(other.Owner)) continue;
                    bool hit = other.Segment.HasValue
                        ? SegmentHitsRect(other.Segment.Value, label.Expand(s.GapMm / 2.0))
                        : other.Bounds.Intersects(label.Expand(s.GapMm));
                    if (hit) conflicting.Add(other.Owner);
                }
                foreach (var line in item.OriginalLeader)
                {
                    foreach (var other in grid.Query(line.Bounds.Expand(s.GapMm)))
                    {
                        if (other.Placement == null || !trial.Fits.ContainsKey(other.Owner)) continue;
                        bool hit = other.Segment.HasValue
                            ? SegmentsIntersect(line, other.Segment.Value)
                            : SegmentHitsRect(line, other.Bounds.Expand(s.GapMm / 2.0));
                        if (hit) conflicting.Add(other.Owner);
                    }
                }
                foreach (var owner in conflicting.OrderBy(id => id))
                {
                    if (!trial.Fits.Remove(owner)) continue;
                    if (trial.Unresolved.Add(owner)) queue.Enqueue(owner);
                }
            }
        }

        /// <summary>
        /// Returns the lowest-scoring placement among the first limit candidate heads, or null if
        /// none passes the crop, blocking and leader-length checks. Example: a 13 mm leader at the
        /// original head scores 13 and beats a 10 mm leader after a 50 mm move, which scores 10 + 4
        /// = 14. A score must improve by more than Epsilon, so ties keep the earlier candidate.
        /// </summary>
        private static Placement FindPlacement(Item item, Grid grid, Settings s)
        {
            Placement best = null;
            var bestCost = double.MaxValue;
            int limit = Math.Max(16, Math.Min(640, s.CandidateLimit));
            int c = 0;
            foreach (var head in CandidateHeads(item, s))
            {
                if ((c & 15) == 0) Check(s);
                // The count includes the original head.
                if (++c > limit) break;
                var box = item.LabelOffsets.Move(head);
                if (!Inside(box, s) || HeadBlocked(box, grid, s)) continue;
                foreach (var p in Routes(item, head, box))
                {
                    if (p.LeaderLengthMm > s.MaxLeaderMm + Epsilon) continue;
                    bool accept = true;
                    foreach (var line in p.Leader)
                        if (!Inside(line.Bounds, s) || LeaderBlocked(line, grid, s)) { accept = false; break; }
                    if (!accept) continue;
                    var deltaX = head.X - item.OriginalHead.X;
                    var deltaY = head.Y - item.OriginalHead.Y;
                    var score = p.LeaderLengthMm + Math.Sqrt(deltaX * deltaX + deltaY * deltaY) * 0.08;
                    if (score < bestCost - Epsilon) { bestCost = score; best = p; }
                }
            }
            return best;
        }

        private static void Check(Settings settings)
        {
            if (settings.Checkpoint != null) settings.Checkpoint();
        }

        /// <summary>
        /// Yields the original head, then 324 heads that place the label on the right, left, top
        /// and bottom of the anchor. Each ring pushes the label 7 units further out. Within a ring,
        /// the shifts step the label along that side, alternating 0, +1, -1 and so on, by one label
        /// height plus gap for left and right, or one width plus gap for top and bottom.
        /// </summary>
        private static IEnumerable<Point2> CandidateHeads(Item item, Settings s)
        {
            // Prefer the current placement first: this is the least-disruptive choice.
            yield return item.OriginalHead;
            // Subtracting the offsets' center turns a desired box center into a head, because the
            // box is LabelOffsets.Move(head).
            var centerOffset = item.LabelOffsets.Center;
            double width = item.LabelOffsets.Width, height = item.LabelOffsets.Height;
            // Example: a label height of 4 with gap 2 gives a lane of 6.25; with gap 2, heights
            // below 0.75 fall back to the minimum of 3.
            double lane = Math.Max(3.0, height + s.GapMm + 0.25);
            int[] shifts = { 0, 1, -1, 2, -2, 3, -3, 4, -4 };
            for (int ring = 0; ring < shifts.Length; ring++)
                foreach (int c in shifts)
                {
                    // This is the distance from the anchor to the nearest label edge: with gap 2,
                    // ring 0 gives 5 and ring 8 gives 61. On the right side, for example, the
                    // box's MinX ends up at anchor.X + outward.
                    double outward = s.GapMm + 3 + ring * 7;
                    double dy = c * lane;
                    double dx = c * Math.Max(4.0, width + s.GapMm + 0.25);
                    yield return new Point2(item.Anchor.X + width / 2 + outward - centerOffset.X, item.Anchor.Y + dy - centerOffset.Y);
                    yield return new Point2(item.Anchor.X - width / 2 - outward - centerOffset.X, item.Anchor.Y + dy - centerOffset.Y);
                    yield return new Point2(item.Anchor.X + dx - centerOffset.X, item.Anchor.Y + height / 2 + outward - centerOffset.Y);
                    yield return new Point2(item.Anchor.X + dx - centerOffset.X, item.Anchor.Y - height / 2 - outward - centerOffset.Y);
                }
        }

        /// <summary>
        /// Yields up to two L-shaped leaders: one meeting a left or right box edge at mid-height,
        /// and one meeting the top or bottom edge at mid-width. An anchor inside the box's x and y
        /// ranges (within Epsilon) yields nothing, so that head is never used.
        /// </summary>
        private static IEnumerable<Placement> Routes(Item item, Point2 head, Rect2 box)
        {
            var a = item.Anchor;
            var center = box.Center;
            // Horizontal attachment first, then vertical; each route has at most one elbow.
            if (a.X < box.MinX - Epsilon) yield return MakePlacement(item, head, box, new Point2(a.X, center.Y), new Point2(box.MinX, center.Y));
            else if (a.X > box.MaxX + Epsilon) yield return MakePlacement(item, head, box, new Point2(a.X, center.Y), new Point2(box.MaxX, center.Y));
            if (a.Y < box.MinY - Epsilon) yield return MakePlacement(item, head, box, new Point2(center.X, a.Y), new Point2(center.X, box.MinY));
            else if (a.Y > box.MaxY + Epsilon) yield return MakePlacement(item, head, box, new Point2(center.X, a.Y), new Point2(center.X, box.MaxY));
        }

        /// <summary>
        /// Zero-length pieces are dropped, so a straight leader becomes a single segment;
        /// LeaderLengthMm still sums both pieces, which gives the same total.
        /// </summary>
        private static Placement MakePlacement(Item item, Point2 head, Rect2 box, Point2 elbow, Point2 attachment)
        {
            var p = new Placement { Id = item.Id, Head = head, Bounds = box, Attachment = attachment, IsMeasured = item.IsMeasured };
            var first = new Segment2(item.Anchor, elbow); var second = new Segment2(elbow, attachment);
            if (first.Length > Epsilon) p.Leader.Add(first);
            if (second.Length > Epsilon) p.Leader.Add(second);
            p.Elbow = first.Length > Epsilon && second.Length > Epsilon ? (Point2?)elbow : null;
            p.LeaderLengthMm = first.Length + second.Length;
            return p;
        }

        /// <summary>
        /// A label box is blocked by any reserved box within a full gap, or by any reserved segment
        /// within half a gap. BlocksLeaders is ignored here, so every obstacle blocks labels.
        /// </summary>
        private static bool HeadBlocked(Rect2 box, Grid grid, Settings s)
        {
            var search = box.Expand(s.GapMm);
            foreach (var r in grid.Query(search))
            {
                if (r.Segment.HasValue)
                {
                    if (SegmentHitsRect(r.Segment.Value, box.Expand(s.GapMm / 2.0))) return true;
                    continue;
                }
                if (r.Bounds.Intersects(search)) return true;
            }
            return false;
        }

        /// <summary>
        /// A leader may run at any distance from other segments but must not cross or touch them.
        /// Reserved boxes block it only when BlocksLeaders is set, with half a gap of clearance.
        /// </summary>
        private static bool LeaderBlocked(Segment2 line, Grid grid, Settings s)
        {
            foreach (var r in grid.Query(line.Bounds.Expand(s.GapMm / 2.0)))
            {
                if (r.Segment.HasValue)
                {
                    if (SegmentsIntersect(line, r.Segment.Value)) return true;
                    continue;
                }
                if (r.BlocksLeaders && SegmentHitsRect(line, r.Bounds.Expand(s.GapMm / 2.0))) return true;
            }
            return false;
        }

        /// <summary>
        /// The box and each leader segment carry the tag's Id and the Placement, so RemoveOwner and
        /// the eviction checks treat them together.
        /// </summary>
        private static void ReserveFit(Grid grid, Placement p)
        {
            grid.Add(new Reservation { Owner = p.Id, Bounds = p.Bounds, BlocksLeaders = true, Placement = p });
            foreach (var line in p.Leader) AddSegment(grid, p.Id, line, p);
        }

        private static void ReserveOriginal(Grid grid, Item item)
        {
            grid.Add(new Reservation { Owner = item.Id, Bounds = OriginalBounds(item), BlocksLeaders = true });
            foreach (var line in item.OriginalLeader) AddSegment(grid, item.Id, line, null);
        }

        /// <summary>
        /// Label box at the original head, widened to include RetainedBounds when that is present.
        /// Measured tags with known original geometry use the label box alone.
        /// </summary>
        private static Rect2 OriginalBounds(Item item)
        {
            var labelOnly = item.LabelOffsets.Move(item.OriginalHead);
            if (!item.RetainedBounds.HasValue || (item.IsMeasured && item.OriginalGeometryKnown)) return labelOnly;
            var retained = item.RetainedBounds.Value;
            return new Rect2(Math.Min(labelOnly.MinX, retained.MinX), Math.Min(labelOnly.MinY, retained.MinY),
                Math.Max(labelOnly.MaxX, retained.MaxX), Math.Max(labelOnly.MaxY, retained.MaxY));
        }

        private static void AddSegment(Grid grid, long owner, Segment2 line, Placement p)
        {
            if (line.Length <= Epsilon) return;
            grid.Add(new Reservation { Owner = owner, Bounds = line.Bounds, Segment = line, BlocksLeaders = true, Placement = p });
        }

        /// <summary>
        /// Both the crop (inclusive, within Epsilon) and the optional predicate must accept; when
        /// neither is set, every box passes.
        /// </summary>
        private static bool Inside(Rect2 bounds, Settings s)
        {
            return (!s.Crop.HasValue || s.Crop.Value.Contains(bounds)) && (s.ContainsLabel == null || s.ContainsLabel(bounds));
        }
        /// <summary>
        /// Also rejects magnitudes of 1e7 or more, which bounds every validated coordinate.
        /// </summary>
        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < 1e7; }
        private static bool Valid(Point2 p) { return Finite(p.X) && Finite(p.Y); }
        /// <summary>
        /// Label offsets need a positive width and height; other rectangles may be flat or a single
        /// point.
        /// </summary>
        private static bool Valid(Rect2 r, bool positive)
        {
            return Finite(r.MinX) && Finite(r.MinY) && Finite(r.MaxX) && Finite(r.MaxY) && (positive ? r.Width > Epsilon && r.Height > Epsilon : r.Width >= 0 && r.Height >= 0);
        }

        /// <summary>
        /// True when the segment touches the rectangle. After a bounding-box rejection, an endpoint
        /// inside covers segments that lie wholly inside; otherwise the segment must cross one of
        /// the four edges.
        /// </summary>
        internal static bool SegmentHitsRect(Segment2 line, Rect2 r)
        {
            if (!line.Bounds.Intersects(r)) return false;
            if (r.Contains(new Rect2(line.A.X, line.A.Y, line.A.X, line.A.Y)) || r.Contains(new Rect2(line.B.X, line.B.Y, line.B.X, line.B.Y))) return true;
            var a = new Point2(r.MinX, r.MinY); var b = new Point2(r.MaxX, r.MinY); var c = new Point2(r.MaxX, r.MaxY); var d = new Point2(r.MinX, r.MaxY);
            return SegmentsIntersect(line, new Segment2(a, b)) || SegmentsIntersect(line, new Segment2(b, c)) || SegmentsIntersect(line, new Segment2(c, d)) || SegmentsIntersect(line, new Segment2(d, a));
        }

        /// <summary>
        /// Orientation test: o1 and o2 give the sides of b's endpoints relative to a, and o3 and o4
        /// the sides of a's endpoints relative to b. Strictly opposite signs on both pairs mean a
        /// proper crossing. Otherwise a near-zero orientation plus a bounding-box check catches
        /// touching and collinear overlap, so shared endpoints count as intersecting.
        /// </summary>
        internal static bool SegmentsIntersect(Segment2 a, Segment2 b)
        {
            if (!a.Bounds.Intersects(b.Bounds)) return false;
            double o1 = Cross(a.A, a.B, b.A), o2 = Cross(a.A, a.B, b.B), o3 = Cross(b.A, b.B, a.A), o4 = Cross(b.A, b.B, a.B);
            if (o1 > Epsilon && o2 < -Epsilon || o1 < -Epsilon && o2 > Epsilon)
                if (o3 > Epsilon && o4 < -Epsilon || o3 < -Epsilon && o4 > Epsilon) return true;
            return Math.Abs(o1) <= Epsilon && OnSegment(a, b.A) || Math.Abs(o2) <= Epsilon && OnSegment(a, b.B)
                || Math.Abs(o3) <= Epsilon && OnSegment(b, a.A) || Math.Abs(o4) <= Epsilon && OnSegment(b, a.B);
        }
        /// <summary>
        /// Twice the signed area of the triangle a, b, c; positive when a, b, c turn
        /// counterclockwise.
        /// </summary>
        private static double Cross(Point2 a, Point2 b, Point2 c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }
        /// <summary>
        /// Only checks the bounding box, which is enough because each caller first establishes
        /// collinearity.
        /// </summary>
        private static bool OnSegment(Segment2 line, Point2 p)
        {
            return p.X >= line.Bounds.MinX - Epsilon && p.X <= line.Bounds.MaxX + Epsilon && p.Y >= line.Bounds.MinY - Epsilon && p.Y <= line.Bounds.MaxY + Epsilon;
        }

        /// <summary>
        /// Counts fixed and unresolved tags whose original footprint or leader collides with
        /// obstacles, fixed leaders, or a lower-Id retained tag. Each tag is reserved after its own
        /// check, so a colliding pair is counted once, against the higher Id. Accepted placements
        /// are not part of this check.
        /// </summary>
        private static void ReportRetainedConflicts(IList<Item> all, Trial trial, IList<Obstacle> obstacles, IList<Segment2> fixedLeaders, Settings s, List<string> report)
        {
            var retained = all.Where(i => i.IsFixed || trial.Unresolved.Contains(i.Id)).OrderBy(i => i.Id).ToList();
            var grid = new Grid(s.CellMm);
            foreach (var o in obstacles) grid.Add(new Reservation { Owner = long.MinValue, Bounds = o.Bounds, BlocksLeaders = o.BlocksLeaders });
            foreach (var line in fixedLeaders) AddSegment(grid, long.MinValue, line, null);
            int conflicts = 0;
            foreach (var item in retained)
            {
                bool conflict = HeadBlocked(OriginalBounds(item), grid, s);
                if (!conflict)
                    foreach (var line in item.OriginalLeader)
                        if (LeaderBlocked(line, grid, s)) { conflict = true; break; }
                if (conflict) conflicts++;
                ReserveOriginal(grid, item);
            }
            if (conflicts > 0) report.Add(conflicts + " retained/fixed tag(s) still intersect an existing reservation; existing conflicts were not moved or hidden.");
        }
    }
}
