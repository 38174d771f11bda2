/*
 * Tests the tag layout solver `T.Solve` and the print-sheet layout helpers `S.Split` and `S.Pack`
 * on hand-built items whose coordinates are in millimetres, so every expected position can be
 * checked exactly. The tag tests use one tag whose label is covered by an obstacle. One test
 * checks that the solver moves the tag. The other checks that, when the leader limit rules out
 * every candidate, the tag stays unresolved with report lines. The sheet tests cover splitting at
 * wide empty gaps, rotating or refusing a region too wide to cut, and packing viewports into
 * columns under height and length limits. Messages are compared word for word, so any change to
 * their wording in the layout code breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using T = JALNOTIA.JalnotiaPaperTagLayout;
using S = JALNOTIA.JalnotiaPrintSheetLayout;

namespace JALNOTIA.Tests
{
    public class TagAndSheetLayoutTests
    {
        // A 10 x 4 mm label to the right of its head; anchor at the origin, head 30 mm to the left,
        // and an obstacle covering the label there.
        static T.Item BlockedTag(long id)
        {
            return new T.Item
            {
                Id = id, Anchor = new T.Point2(0, 0), OriginalHead = new T.Point2(-30, 0),
                LabelOffsets = new T.Rect2(0, -2, 10, 2), IsMeasured = true
            };
        }

        /// <summary>
        /// Spans x -32 to -18 and y -4 to 4, so it fully contains the label's original place (head
        /// -30 plus offsets 0..10 gives x -30 to -20, and y -2 to 2), and the tag must move.
        /// </summary>
        static readonly T.Obstacle Cover = new T.Obstacle { Bounds = new T.Rect2(-32, -4, -18, 4) };

        [Fact]
        public void Solve_MovesABlockedLabelToTheNearestRingWithAStraightLeader()
        {
            var result = T.Solve(new[] { BlockedTag(7) }, new[] { Cover }, null, new T.Settings());

            // Ring 0 sits gap 2 + 3 = 5 mm out; of its four leaders of 5 mm, the left one moves the
            // head least (15 mm, against 35 right), so it scores 5 + 0.08 x 15.
            var p = Assert.Single(result.Placements);
            Assert.Equal(7, p.Id);
            Assert.Equal((-15.0, 0.0), (p.Head.X, p.Head.Y));
            Assert.Equal((-5.0, 0.0), (p.Attachment.X, p.Attachment.Y));
            // The chosen ring position lies straight left of the anchor, so the leader needs no
            // bend.
            Assert.Null(p.Elbow);
            Assert.Equal(5, p.LeaderLengthMm, 9);
            var leg = Assert.Single(p.Leader);
            Assert.Equal(new[] { 0.0, 0, -5, 0 }, new[] { leg.A.X, leg.A.Y, leg.B.X, leg.B.Y });
            // Bounds are the new head plus the label offsets: x -15+0 to -15+10 and y -2 to 2. The
            // label now ends at the attachment point -5, clear of Cover, which stops at x -18.
            Assert.Equal(new[] { -15.0, -2, -5, 2 }, new[] { p.Bounds.MinX, p.Bounds.MinY, p.Bounds.MaxX, p.Bounds.MaxY });
            Assert.Empty(result.UnresolvedIds);
            Assert.Empty(result.CollisionReport);
        }

        [Fact]
        public void Solve_KeepsATagWithNoLegalPositionAndReportsItsExistingConflict()
        {
            // No candidate leader is shorter than 5 mm.
            var result = T.Solve(new[] { BlockedTag(7) }, new[] { Cover }, null, new T.Settings { MaxLeaderMm = 4 });

            // With every candidate leader at 5 mm or more against a 4 mm limit, nothing is placed
            // and the tag is listed by ID instead.
            Assert.Empty(result.Placements);
            Assert.Equal(new long[] { 7 }, result.UnresolvedIds);
            Assert.Equal(new[]
            {
                "1 tag(s) retain their original head and leader: no safe measured-size position within the crop/leader limit.",
                "1 retained/fixed tag(s) still intersect an existing reservation; existing conflicts were not moved or hidden."
            }, result.CollisionReport);

            // The duplicate-ID check also fires when obstacles and settings are null.
            var duplicate = Assert.Throws<ArgumentException>(() =>
                T.Solve(new[] { BlockedTag(7), BlockedTag(7) }, null, null, null));
            Assert.Equal("Tag IDs must be unique.", duplicate.Message);
        }

        static S.Item Element(long id, bool opening, double x0, double y0, double x1, double y1)
        {
            // Opening marks the element as an opening, which Split counts and requires at least
            // one of.
            return new S.Item { Id = id, Opening = opening, Bounds = new S.Box(x0, y0, x1, y1) };
        }

        /// <summary>
        /// Flattens a box so a whole rectangle can be compared in one array assertion.
        /// </summary>
        static double[] Coordinates(S.Box b) { return new[] { b.X0, b.Y0, b.X1, b.Y1 }; }

        [Fact]
        public void Split_CutsAtAWideEmptyGapAndKeepsNearbyAnnotationsWithTheirOpening()
        {
            var opening = Element(1, true, 0, 0, 50, 50);
            var tag = Element(2, false, 80, 0, 120, 20);
            var far = Element(3, true, 400, 0, 450, 50);

            // The items are passed out of order, yet the test still expects the group near the
            // origin as the first region.
            var regions = S.Split(new[] { far, tag, opening }, new S.Settings());

            // The 280 mm gap between x 120 and 400 exceeds EmptyGap 60. The 30 mm one does not, and the
            // two boxes (66 x 66 + 56 x 36) cover over 65% of their 136 x 66 union, so they stay together.
            Assert.Equal(2, regions.Count);
            // Each region is its items' union grown by the 8 mm context on every side: x 0..120
            // becomes -8..128 and y 0..50 becomes -8..58.
            Assert.Equal(new[] { -8.0, -8, 128, 58 }, Coordinates(regions[0].Bounds));
            Assert.Equal(new long[] { 1, 2 }, regions[0].Items.Select(i => i.Id).OrderBy(i => i));
            Assert.Equal(1, regions[0].OpeningCount);
            // The far opening alone, padded the same way: 400-8 = 392 and 450+8 = 458.
            Assert.Equal(new[] { 392.0, -8, 458, 58 }, Coordinates(regions[1].Bounds));
            Assert.Same(far, Assert.Single(regions[1].Items));
            Assert.False(regions[0].RotateOnSheet);
            Assert.Equal(8, regions[0].Context);
        }

        [Fact]
        public void Split_TurnsAnUncuttableWideRegionWhenItFitsRotatedElseRefuses()
        {
            // A single 700 x 50 opening padded by 8 per side is 716 x 66 mm. It has no empty gap
            // to cut at, and it is wider than MaxWidth 600.
            var wide = Element(1, true, 0, 0, 700, 50);

            var rotated = Assert.Single(S.Split(new[] { wide }, new S.Settings { MaxWidth = 600, AllowRotation = true }));
            Assert.True(rotated.RotateOnSheet);
            // Turned on the sheet, the paper size becomes 66 wide by 716 high, which fits within
            // the 600 x 740 usable limits named in the refusal below.
            Assert.Equal((66.0, 716.0), (rotated.PaperWidth, rotated.PaperHeight));

            var error = Assert.Throws<InvalidOperationException>(() =>
                S.Split(new[] { wide }, new S.Settings { MaxWidth = 600 }));
            Assert.Equal("No safe empty cut fits a 716 x 66 mm region at 1:25. Protected opening/tag/dimension envelopes "
                + "block the cut. Usable limits are 600 x 740 mm. Increase maximum sheet length or use a reference sheet "
                + "with more usable space. Review spanning annotations or choose another source view. "
                + "Largest protected element IDs: 1 (700 x 50 mm).", error.Message);

            // A view with only non-opening elements is refused before any region is built.
            Assert.Equal("No openings in the selected view.", Assert.Throws<InvalidOperationException>(() =>
                S.Split(new[] { Element(2, false, 0, 0, 10, 10) }, new S.Settings())).Message);
        }

        [Fact]
        public void Pack_StacksViewportsDownAColumnThenStartsTheNextColumnAfterTheGap()
        {
            // Three viewports 400, 300 and 200 mm tall; the call below passes usable height 740,
            // gap 15 and maximum length 1000.
            var sizes = new List<S.Box> { new S.Box(0, 0, 200, 400), new S.Box(0, 0, 150, 300), new S.Box(0, 0, 100, 200) };

            var placed = S.Pack(sizes, 740, 15, 1000);

            Assert.Equal(new[] { 0, 1, 2 }, placed.Select(p => p.Index));
            Assert.Equal(new[] { 0.0, 0, 200, 400 }, Coordinates(placed[0].Bounds));
            // Stacked under the first: 400 + 15 = 415 down to 415 + 300 = 715.
            Assert.Equal(new[] { 0.0, 415, 150, 715 }, Coordinates(placed[1].Bounds));
            // 730 + 200 overflows 740, so the third starts a column at the widest (200) + 15.
            Assert.Equal(new[] { 215.0, 0, 315, 200 }, Coordinates(placed[2].Bounds));

            // With a maximum of 300, the second column reaching x 315 is too long.
            Assert.Equal("The required sheet length exceeds the configured maximum.",
                Assert.Throws<InvalidOperationException>(() => S.Pack(sizes, 740, 15, 300)).Message);
            // At height 390 the first viewport (400 tall) cannot fit; the message numbers it 1.
            Assert.Equal("Viewport 1 exceeds the usable sheet height, including its title.",
                Assert.Throws<InvalidOperationException>(() => S.Pack(sizes, 390, 15, 1000)).Message);
        }
    }
}
