/*
 * Splits a set of elements, each with a rectangular bound and an opening flag, into crop regions
 * that fit sheet limits, then checks and lays them out as paper. Split validates the limits and
 * input, and Partition then cuts the set recursively along empty strips found by Gaps. When no cut
 * exists it falls back to overlap groups from Clusters, may retry with a smaller margin, and emits
 * one Region per leaf, rotated when only the swapped dimensions fit. Split sorts the regions and
 * checks them with ValidateRegions. Pack places viewport sizes in columns, and two checks compare
 * measured title-block bounds with reported paper sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALNOTIA
{
    internal sealed class PrintSheetChoice
    {
        internal long Id;
        internal string Name;

        public override string ToString()
        {
            return Name;
        }
    }
    internal sealed class PrintLengthChoice
    {
        internal long Id;
        internal string Name;
        internal bool OnType;

        public override string ToString()
        {
            // The label tells whether the length is set on the type or on the instance, according
            // to OnType.
            return Name + (OnType ? " (type; a new type will be created)" : " (instance)");
        }
    }
    internal sealed class PrintReferenceSheet : PrintSheetChoiceBase
    {
        internal List<PrintLengthChoice> Lengths;
        internal double Width;
        internal double Height;
    }
    internal class PrintSheetChoiceBase
    {
        internal long Id;
        internal string Name;
        public override string ToString() { return Name; }
    }
    internal sealed class PrintSheetOptions
    {
        internal PrintSheetChoice Source;
        internal PrintReferenceSheet Reference;
        internal PrintLengthChoice Length;
        /// <summary>
        /// The reference sheet height less the top and bottom margins; for a 297 mm sheet with the
        /// defaults that is 297 - 20 - 20 = 257. Reference must be set before this is read.
        /// </summary>
        internal double UsableHeight { get { return Reference.Height - Top - Bottom; } }
        /// <summary>
        /// The configured maximum length less the side margins, which is 6000 - 20 - 190 = 5790
        /// with the defaults.
        /// </summary>
        internal double UsableWidthLimit { get { return MaxLength - Left - Right; } }
        internal double Left = 20, Right = 190, Top = 20, Bottom = 20, Gap = 15;
        internal double MaxLength = 6000, MaxRegionWidth = 900, EmptyGap = 60, Context = 8;
        internal string NumberPrefix = "JALNOTIA-PRINT";
        internal string SheetName = "JALNOTIA - Opening execution sheet";
        internal bool Overview = true;
        internal bool AllowRotation = true;
    }

    internal static class JalnotiaPrintSheetLayout
    {
        /// <summary>
        /// Axis-aligned rectangle with X0/Y0 as the minimum corner; Width and Height turn negative
        /// if the corners are swapped, and Valid rejects that.
        /// </summary>
        internal struct Box
        {
            internal double X0, Y0, X1, Y1;
            internal Box(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
            internal double Width { get { return X1 - X0; } }
            internal double Height { get { return Y1 - Y0; } }
            internal Box Expand(double margin) { return new Box(X0 - margin, Y0 - margin, X1 + margin, Y1 + margin); }
            /// <summary>
            /// True when b lies inside this box, letting each edge of b overshoot by up to
            /// tolerance.
            /// </summary>
            internal bool Contains(Box b, double tolerance = 0.01)
            {
                return b.X0 >= X0 - tolerance && b.Y0 >= Y0 - tolerance && b.X1 <= X1 + tolerance && b.Y1 <= Y1 + tolerance;
            }
            /// <summary>
            /// The comparisons are strict, so boxes that only share an edge do not intersect;
            /// Clusters expands by 0.01 to count touching as overlap, while ValidateRegions accepts
            /// adjacent regions.
            /// </summary>
            internal bool Intersects(Box b) { return X0 < b.X1 && X1 > b.X0 && Y0 < b.Y1 && Y1 > b.Y0; }
        }

        internal sealed class Item
        {
            internal long Id;
            internal bool Opening;
            internal Box Bounds;
        }
        internal sealed class Region
        {
            internal Box Bounds;
            internal List<Item> Items;
            internal bool RotateOnSheet;
            internal double Context;
            /// <summary>
            /// A region rotated a quarter turn has its model height as its paper width and its
            /// model width as its paper height.
            /// </summary>
            internal double PaperWidth { get { return RotateOnSheet ? Bounds.Height : Bounds.Width; } }
            internal double PaperHeight { get { return RotateOnSheet ? Bounds.Width : Bounds.Height; } }
            internal int OpeningCount { get { return Items.Count(x => x.Opening); } }
        }
        /// <summary>
        /// A MaxUnsplitWidth of zero makes MaxWidth the width limit, and a positive value replaces
        /// it. Check is invoked on every Partition call and during each Clusters pass, so an
        /// exception it throws aborts the split.
        /// </summary>
        internal sealed class Settings
        {
            internal double MaxWidth = 900, MaxHeight = 740, Context = 8, EmptyGap = 60;
            internal int MaxRegions = 40;
            internal double MaxUnsplitWidth;
            internal bool AllowRotation;
            internal bool AllowReducedContext;
            internal Action Check;
        }
        private sealed class Cut
        {
            /// <summary>
            /// A vertical cut separates items along X at At; Gap is the width of the empty span and
            /// Score ranks the candidates.
            /// </summary>
            internal bool Vertical;
            internal double At, Gap, Score;
        }
        /// <summary>
        /// Returns the bounding box of all boxes, and throws on an empty sequence instead of
        /// returning a degenerate box.
        /// </summary>
        internal static Box Union(IEnumerable<Box> boxes)
        {
            var list = boxes.ToList();
            if (list.Count == 0) throw new System.InvalidOperationException("No bounds were supplied.");
            return new Box(list.Min(x => x.X0), list.Min(x => x.Y0), list.Max(x => x.X1), list.Max(x => x.Y1));
        }
        /// <summary>
        /// Rejects inconsistent limits before any work: each dimension must exceed twice the
        /// context, as must a positive MaxUnsplitWidth. It also rejects input without an opening
        /// and items with empty or non-finite bounds.
        /// </summary>
        internal static List<Region> Split(IList<Item> input, Settings settings)
        {
            if (settings == null || settings.Context < 0 || settings.MaxWidth <= settings.Context * 2
                || settings.MaxHeight <= settings.Context * 2 || settings.EmptyGap <= 0 || settings.MaxRegions < 1
                || settings.MaxUnsplitWidth < 0 || double.IsNaN(settings.MaxUnsplitWidth)
                || double.IsInfinity(settings.MaxUnsplitWidth) || (settings.MaxUnsplitWidth > 0
                && settings.MaxUnsplitWidth <= settings.Context * 2))
                throw new ArgumentException("Invalid partition limits.");
            if (input == null || !input.Any(x => x.Opening)) throw new System.InvalidOperationException("No openings in the selected view.");
            foreach (var item in input)
                if (!Valid(item.Bounds)) throw new ArgumentException("Invalid geometry for element " + item.Id);
            var result = new List<Region>();
            // Partition appends the leaf regions to result in recursion order.
            Partition(input.ToList(), settings, result, 0);
            if (result.Count > settings.MaxRegions)
                throw new System.InvalidOperationException("Too many regions; increase the maximum region width or empty-gap threshold.");
            // Regions are ordered by center Y, the highest first, with ties broken by the left
            // edge.
            result = result.OrderByDescending(x => (x.Bounds.Y0 + x.Bounds.Y1) / 2).ThenBy(x => x.Bounds.X0).ToList();
            ValidateRegions(input, result);
            return result;
        }
        /// <summary>
        /// Each call either splits the items at the best cut, splits them into separate clusters,
        /// retries with context 4, throws, or adds exactly one region.
        /// </summary>
        private static void Partition(List<Item> items, Settings s, List<Region> result, int depth)
        {
            if (s.Check != null) s.Check();
            // Recursion stops at a depth above 64 or when the region list is already full.
            if (depth > 64 || result.Count >= s.MaxRegions)
                throw new System.InvalidOperationException("Partition complexity limit reached. No sheet was created.");
            // The envelope of all items plus the context margin on every side, which is the area a
            // region would crop.
            var total = Union(items.Select(x => x.Bounds)).Expand(s.Context);
            double width = s.MaxUnsplitWidth > 0 ? s.MaxUnsplitWidth : s.MaxWidth;
            // wide uses the smaller of MaxWidth and the effective width, so a larger
            // MaxUnsplitWidth still prefers cutting whenever a gap exists.
            bool wide = total.Width > Math.Min(s.MaxWidth, width) + 0.01;
            bool tall = total.Height > s.MaxHeight + 0.01;
            var cuts = Gaps(items, true, s.Context).Concat(Gaps(items, false, s.Context)).ToList();
            foreach (var cut in cuts)
            {
                bool needed = cut.Vertical ? wide : tall;
                // A cut that relieves an overflow gets 100000 added: a needed vertical gap of 20
                // scores 100020 and beats an optional horizontal gap of 500.
                cut.Score = (needed ? 100000 : 0) + cut.Gap;
            }
            // An optional cut counts only when its gap reaches EmptyGap; ties prefer vertical
            // cuts, then the lowest position.
            var best = cuts.Where(x => (x.Vertical ? wide : tall) || x.Gap >= s.EmptyGap)
                .OrderByDescending(x => x.Score).ThenBy(x => x.Vertical ? 0 : 1).ThenBy(x => x.At).FirstOrDefault();
            if (best == null)
            {
                var groups = Clusters(items, s);
                double area = groups.Sum(x => { var b = Union(x.Select(i => i.Bounds)).Expand(s.Context); return b.Width * b.Height; });
                // Clusters become separate regions when the area is over a limit or their
                // envelopes cover under 65% of the total. For example, two 100 by 100 envelopes
                // inside a 400 by 100 total cover 50%, so they are split.
                if (groups.Count > 1 && (wide || tall || area < total.Width * total.Height * 0.65))
                {
                    foreach (var child in groups.OrderBy(x => x.Min(i => i.Bounds.X0)))
                        Partition(child, s, result, depth + 1);
                    return;
                }
                if (wide || tall)
                {
                    // A single retry with a margin of 4 and reduced context switched off, so this
                    // branch cannot repeat; every other limit is copied over.
                    if (s.AllowReducedContext && s.Context > 4)
                    {
                        Partition(items, new Settings { Context = 4, EmptyGap = s.EmptyGap, MaxWidth = s.MaxWidth, MaxHeight = s.MaxHeight,
                            MaxUnsplitWidth = s.MaxUnsplitWidth, MaxRegions = s.MaxRegions, Check = s.Check,
                            AllowRotation = s.AllowRotation, AllowReducedContext = false }, result, depth + 1);
                        return;
                    }
                }
                // overLimit tests the effective width rather than the Min used for wide, so an
                // uncut region up to MaxUnsplitWidth is accepted without rotation.
                bool overLimit = total.Width > width + .01 || tall;
                // With 900 by 740 limits, a 700 wide by 850 tall region is tall, but 700 <= 740
                // and 850 <= 900, so it is placed rotated.
                bool rotate = overLimit && s.AllowRotation && total.Width <= s.MaxHeight + .01 && total.Height <= width + .01;
                if (overLimit && !rotate)
                {
                    string limit = tall ? "The fixed sheet height is the limiting dimension; increasing sheet length alone will not solve it." : "Increase maximum sheet length or use a reference sheet with more usable space.";
                    // The message lists up to five items, largest along the limiting dimension
                    // first, with ties broken by Id.
                    string blocked = string.Join(", ", items.OrderByDescending(x => tall ? x.Bounds.Height : x.Bounds.Width).ThenBy(x => x.Id)
                        .Take(5).Select(x => x.Id + " (" + Math.Round(x.Bounds.Width) + " x " + Math.Round(x.Bounds.Height) + " mm)"));
                    throw new System.InvalidOperationException("No safe empty cut fits a " + Math.Round(total.Width)
                        + " x " + Math.Round(total.Height) + " mm region at 1:25. Protected opening/tag/dimension envelopes block the cut. "
                        + "Usable limits are " + Math.Round(width) + " x " + Math.Round(s.MaxHeight) + " mm. "
                        + (s.AllowRotation ? "The region also cannot fit after a 90-degree rotation. " : "")
                        + limit + " Review spanning annotations or choose another source view. Largest protected element IDs: " + blocked + ".");
                }
                // The region keeps the context actually used, which may be the reduced value of 4.
                result.Add(new Region { Bounds = total, Items = items, RotateOnSheet = rotate, Context = s.Context });
                return;
            }
            // Because Gaps places At in the middle of a gap wider than twice the context, every
            // item ends before At or starts after it; the check below refuses any split that loses
            // an item.
            var first = items.Where(x => (best.Vertical ? x.Bounds.X1 : x.Bounds.Y1) < best.At).ToList();
            var second = items.Where(x => (best.Vertical ? x.Bounds.X0 : x.Bounds.Y0) > best.At).ToList();
            if (first.Count == 0 || second.Count == 0 || first.Count + second.Count != items.Count)
                throw new System.InvalidOperationException("Unsafe partition rejected.");
            Partition(first, s, result, depth + 1); Partition(second, s, result, depth + 1);
        }
        /// <summary>
        /// Starts with one group per item and merges groups whose margined envelopes intersect,
        /// using union-find over a sweep sorted by left edge. It repeats until a pass merges
        /// nothing, because a merged group's larger envelope can reach groups that neither member
        /// touched.
        /// </summary>
        private static List<List<Item>> Clusters(List<Item> items, Settings s)
        {
            var groups = items.Select(x => new List<Item> { x }).ToList();
            bool merged;
            do
            {
                if (s.Check != null) s.Check();
                merged = false;
                var boxes = groups.Select(x => Union(x.Select(i => i.Bounds)).Expand(s.Context)).ToList();
                var order = Enumerable.Range(0, groups.Count).OrderBy(x => boxes[x].X0).ToArray();
                int[] parent = Enumerable.Range(0, groups.Count).ToArray();
                // Path halving: each step links a node to its grandparent before moving up.
                int Find(int n) { while (parent[n] != n) { parent[n] = parent[parent[n]]; n = parent[n]; } return n; }
                for (int oi = 0; oi < order.Length; oi++)
                {
                    if (s.Check != null && oi % 32 == 0) s.Check();
                    int a = order[oi];
                    // The sweep stops once a box starts past a's right edge, since boxes later in
                    // X0 order cannot overlap a.
                    for (int oj = oi + 1; oj < order.Length && boxes[order[oj]].X0 <= boxes[a].X1 + .01; oj++)
                    {
                        int b = order[oj];
                        if (boxes[a].Expand(.01).Intersects(boxes[b]))
                        {
                            int ra = Find(a), rb = Find(b);
                            // Links b's root under a's root, and merged forces another pass with
                            // the combined envelopes.
                            if (ra != rb) { parent[rb] = ra; merged = true; }
                        }
                    }
                }
                if (merged)
                    groups = Enumerable.Range(0, groups.Count).GroupBy(Find)
                        .Select(g => g.SelectMany(i => groups[i]).ToList()).ToList();
            } while (merged);
            return groups;
        }
        /// <summary>
        /// Projects the bounds onto one axis, sorts the intervals and measures each gap from the
        /// furthest end so far to the next start; items must not be empty. With context 8, an end
        /// of 100 and a next start of 130, the gap of 30 exceeds 16.1, so a cut is made at 115.
        /// </summary>
        private static IEnumerable<Cut> Gaps(List<Item> items, bool vertical, double context)
        {
            var intervals = items.Select(x => vertical ? new[] { x.Bounds.X0, x.Bounds.X1 } : new[] { x.Bounds.Y0, x.Bounds.Y1 })
                .OrderBy(x => x[0]).ThenBy(x => x[1]).ToList();
            double end = intervals[0][1];
            for (int i = 1; i < intervals.Count; i++)
            {
                double g = intervals[i][0] - end;
                if (g > 2 * context + .1) yield return new Cut { Vertical = vertical, At = (end + intervals[i][0]) / 2, Gap = g };
                // The running maximum stops a long interval that covers later, shorter ones from
                // producing false gaps.
                end = Math.Max(end, intervals[i][1]);
            }
        }
        /// <summary>
        /// List.Contains compares Item objects by reference, so the regions must hold the same
        /// objects as input.
        /// </summary>
        internal static void ValidateRegions(IList<Item> input, IList<Region> regions)
        {
            foreach (var item in input)
            {
                var hits = regions.Where(x => x.Items.Contains(item)).ToList();
                if (hits.Count != 1 || !hits[0].Bounds.Contains(item.Bounds))
                    throw new System.InvalidOperationException("An opening or annotation was omitted or clipped: " + item.Id);
            }
            // Every pair of regions is compared, which is quadratic in the region count.
            for (int i = 0; i < regions.Count; i++)
                for (int j = i + 1; j < regions.Count; j++)
                    if (regions[i].Bounds.Intersects(regions[j].Bounds))
                        throw new System.InvalidOperationException("Overlapping crop regions rejected.");
        }
        /// <summary>
        /// Accepts the measured frame only if its width and height each match the reported size
        /// within 2 mm, and returns the frame unchanged.
        /// </summary>
        internal static Box TitleBlockPaper(Box frame, double width, double height)
        {
            if (!Valid(frame) || !Valid(new Box(0, 0, width, height)))
                throw new System.InvalidOperationException("Invalid title-block paper dimensions.");
            if (Math.Abs(frame.Width - width) > 2 || Math.Abs(frame.Height - height) > 2)
                throw new System.InvalidOperationException("Title-block geometry measures " + Math.Round(frame.Width)
                    + " x " + Math.Round(frame.Height) + " mm but Sheet Width/Height report "
                    + Math.Round(width) + " x " + Math.Round(height)
                    + " mm. Check title-block rotation or geometry outside its paper boundary. No sheet was retained.");
            return frame;
        }
        /// <summary>
        /// Applies the same 2 mm comparison as TitleBlockPaper, but raises the length-parameter
        /// message and returns nothing.
        /// </summary>
        internal static void ValidatePaperSize(Box paper, double width, double height)
        {
            if (!Valid(paper) || !Valid(new Box(0, 0, width, height))
                || Math.Abs(paper.Width - width) > 2 || Math.Abs(paper.Height - height) > 2)
                throw new System.InvalidOperationException("The selected parameter does not control horizontal title-block length as expected. Required "
                    + Math.Round(width) + " x " + Math.Round(height) + " mm, title block measures "
                    + Math.Round(paper.Width) + " x " + Math.Round(paper.Height)
                    + " mm. Check the selected length parameter, family formulas and orientation. No sheet was retained.");
        }
        /// <summary>
        /// Index points back into the sizes list passed to Pack.
        /// </summary>
        internal sealed class Placement { internal int Index; internal Box Bounds; }
        /// <summary>
        /// Places boxes in input order, stacking each below the last in the current column. A box
        /// that would overflow the height starts a new column, gap to the right of the widest box
        /// so far. With height 100, gap 10 and heights 60 then 50, the second box would reach 120,
        /// so it opens a new column.
        /// </summary>
        internal static List<Placement> Pack(IList<Box> sizes, double height, double gap, double maxWidth)
        {
            if (height <= 0 || gap < 0 || maxWidth <= 0) throw new ArgumentException("Invalid paper limits.");
            var result = new List<Placement>();
            double x = 0, y = 0, columnWidth = 0;
            for (int i = 0; i < sizes.Count; i++)
            {
                double w = sizes[i].Width, h = sizes[i].Height;
                if (!Valid(sizes[i]) || h > height + .01) throw new System.InvalidOperationException("Viewport " + (i + 1) + " exceeds the usable sheet height, including its title.");
                // The y > 0 test stops the first box of a column from causing a wrap, so no empty
                // column is created.
                if (y > 0 && y + h > height + .01) { x += columnWidth + gap; y = 0; columnWidth = 0; }
                // Width is checked after wrapping, so a new column that runs past maxWidth throws.
                if (x + w > maxWidth + .01) throw new System.InvalidOperationException("The required sheet length exceeds the configured maximum.");
                result.Add(new Placement { Index = i, Bounds = new Box(x, y, x + w, y + h) });
                y += h + gap; columnWidth = Math.Max(columnWidth, w);
            }
            return result;
        }
        /// <summary>
        /// Requires a positive width and height and finite coordinates; the NaN and infinity test
        /// runs on the sum of all four.
        /// </summary>
        private static bool Valid(Box b) { return b.Width > 0 && b.Height > 0 && !double.IsNaN(b.X0 + b.Y0 + b.X1 + b.Y1) && !double.IsInfinity(b.X0 + b.Y0 + b.X1 + b.Y1); }
    }
}
