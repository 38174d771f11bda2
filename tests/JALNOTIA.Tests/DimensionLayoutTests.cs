/*
 * Checks the pure planning helpers in 2D paper-millimetre coordinates, with no Revit document
 * involved. Plan walks its lanes and reports the first block, the attempts and the placed
 * geometry. TryGroup sorts items along the axis, deals them into capped chains and gives each
 * chain a baseline. Chain verification checks native segment values and origins against the
 * reference positions. Select filters datum candidates and either ranks them singly along a wall
 * or pairs perpendicular ones on a floor.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using L = JALNOTIA.JalnotiaDimensionLayout;
using G = JALNOTIA.JalnotiaDimensionChainGrouping;
using V = JALNOTIA.JalnotiaDimensionChainVerification;
using D = JALNOTIA.JalnotiaAutomaticDatumPolicy;

namespace JALNOTIA.Tests
{
    public class DimensionLayoutTests
    {
        // Default settings: lanes +8, -8, +13, ...; text 12 x 3 sits 1.5 + (gap 1 + overrun 1) past the line.
        [Fact]
        public void Plan_SkipsTheLaneWhoseTextHitsAnObstacleAndTakesTheMirroredLane()
        {
            // Rect2 takes (minX, minY, maxX, maxY), so the obstacle covers x 20 to 30 and y 5 to
            // 12.
            var center = new L.Point2(50, 0);
            var obstacle = new L.Obstacle { Bounds = new L.Rect2(20, 5, 30, 12) };
            var settings = new L.Settings { OpeningKey = "op-1" };

            // The datum lies off the measured axis: its foot level with the centre is (0,0).
            var p = L.Plan(center, new L.Point2(0, 30), new L.Point2(2, 0), settings,
                new List<L.Obstacle> { obstacle }, new List<L.Reservation>());

            Assert.True(p.Success);
            Assert.Equal("Placed", p.Reason);
            Assert.Equal(50, p.MeasuredDistanceMm, 9);
            Assert.Equal(0, p.DatumProjection.X, 9);
            Assert.Equal(0, p.DatumProjection.Y, 9);
            // +8 put the text at (19..31, 10..13), inside the obstacle grown by the 1 mm gap.
            Assert.Equal(2, p.Attempts);
            Assert.Equal(1, p.RejectedText);
            Assert.Equal("obstacle.text", p.FirstBlockKind);
            Assert.Equal(0, p.FirstBlockedObstacleIndex);
            Assert.Equal(-8, p.OffsetMm, 9);
            // The line runs from the datum's foot to the centre at the chosen offset of -8.
            Assert.Equal(new[] { 0.0, -8, 50, -8 }, new[] { p.Line.A.X, p.Line.A.Y, p.Line.B.X, p.Line.B.Y });
            // The text's x centre is the midpoint, 25. Its y is -8 - (1.5 + 2) = -11.5, and the
            // text's 12 x 3 size gives the bounds 19..31 by -13..-10.
            Assert.Equal(25, p.TextCenter.X, 9);
            Assert.Equal(-11.5, p.TextCenter.Y, 9);
            Assert.Equal(new[] { 19.0, -13, 31, -10 },
                new[] { p.TextBounds.MinX, p.TextBounds.MinY, p.TextBounds.MaxX, p.TextBounds.MaxY });
            // Witness 0 runs from the centre, 1 mm off it to 1 mm past the line, and carries the opening key.
            var w = p.Reservation.WitnessLines[0];
            Assert.Equal(new[] { 50.0, -1, 50, -9 }, new[] { w.A.X, w.A.Y, w.B.X, w.B.Y });
            // The second witness, on the datum, carries an empty key.
            Assert.Equal(new[] { "op-1", "" }, p.Reservation.WitnessKeys);
        }

        [Fact]
        public void Plan_RefusesACentreOnTheDatumAndLanesOutsideTheCrop()
        {
            // The datum point's foot falls at x 10, which is the centre's x, so the distance is
            // zero. Null obstacle and reservation lists are accepted.
            var onDatum = L.Plan(new L.Point2(10, 4), new L.Point2(10, 90), new L.Point2(1, 0),
                new L.Settings(), null, null);
            Assert.False(onDatum.Success);
            Assert.Equal("Opening centre lies on datum", onDatum.Reason);

            // Every lane (offsets 8..38 on both sides: 14 lanes) leaves a crop only 5 mm tall each side.
            var cropped = L.Plan(new L.Point2(50, 0), new L.Point2(0, 0), new L.Point2(1, 0),
                new L.Settings { Crop = new L.Rect2(-5, -5, 55, 5) }, null, null);
            Assert.False(cropped.Success);
            // Every lane is tried, and each one is rejected for the crop.
            Assert.Equal(14, cropped.Attempts);
            Assert.Equal(14, cropped.RejectedCrop);
            Assert.Equal("crop.text", cropped.FirstBlockKind);
            Assert.Equal("All tested dimension lanes extend outside the annotation crop", cropped.Reason);
        }

        /// <summary>
        /// Builds a chain item from its opening key, its coordinate along the axis and its
        /// coordinate perpendicular to it.
        /// </summary>
        static G.Item Item(string key, double along, double perpendicular)
        {
            return new G.Item { OpeningKey = key, Along = along, Perpendicular = perpendicular };
        }

        [Fact]
        public void TryGroup_StartsANewChainForAGapWithinToleranceAndPutsEachBaselinePastItsMembers()
        {
            // Input order c, a, d, b; sorted along: a 0, b 0.05, c 1, d 2.
            var items = new List<G.Item> { Item("c", 1, 2), Item("a", 0, 1), Item("d", 2, 0.5), Item("b", 0.05, 3) };

            // The arguments are a gap tolerance of 0.1, a baseline offset of 0.5 and at most 32
            // members per chain. Indices refer to positions in the input list.
            Assert.True(G.TryGroup(items, 0.1, 0.5, 32, out var groups, out var reason));

            Assert.Equal("", reason);
            Assert.Equal(2, groups.Count);
            // b is too close to a, so it opens chain 2; c then extends the lowest open end (a), d the next (b).
            Assert.Equal(new[] { 1, 0 }, groups[0].Indices);
            // Chain one holds a (perpendicular 1) and c (2), so its baseline is 2 + 0.5. Chain two
            // holds b (3) and d (0.5), so its baseline is 3 + 0.5.
            Assert.Equal(2.5, groups[0].BaselinePerpendicular, 9);
            Assert.Equal(new[] { 3, 2 }, groups[1].Indices);
            Assert.Equal(3.5, groups[1].BaselinePerpendicular, 9);

            // A full chain is never extended.
            Assert.True(G.TryGroup(new[] { Item("p", 0, 0), Item("q", 1, 0), Item("r", 2, 0) }, 0.1, 0.5, 2,
                out var capped, out _));
            // With a cap of 2, p and q fill chain one, so r starts chain two even though its gap
            // is larger than the tolerance.
            Assert.Equal(new[] { new[] { 0, 1 }, new[] { 2 } }, capped.Select(g => g.Indices.ToArray()));
        }

        [Fact]
        public void TryGroup_RefusesARepeatedOpeningOrANonPositiveOffset()
        {
            Assert.False(G.TryGroup(new[] { Item("a", 0, 0), Item("a", 1, 0) }, 0.1, 0.5, 32,
                out var groups, out var reason));
            // On refusal, groups is an empty list, not null.
            Assert.Empty(groups);
            Assert.Equal("Every chain item requires a distinct opening identity and finite projected coordinates.", reason);

            // A baseline offset of 0 is refused before any item is checked.
            Assert.False(G.TryGroup(new[] { Item("a", 0, 0), Item("b", 1, 0) }, 0.1, 0, 32, out groups, out reason));
            Assert.Equal("Invalid chain grouping input.", reason);
        }

        [Fact]
        public void ChainVerification_AcceptsSegmentsMatchingAdjacentPositionsInEitherDirection()
        {
            // The origins 1 and 3.5 are the midpoints of 0..2 and 2..5, and the values 2 and 3 are
            // their lengths.
            Assert.True(V.Verify(new[] { 0.0, 2, 5 }, new[] { 2.0, 3 }, new[] { 1.0, 3.5 }, 0.01, out var reason));
            Assert.Equal("", reason);
            // The same chain listed from its far end also verifies, with values and origins in
            // that order.
            Assert.True(V.VerifyOrdered(new[] { 5.0, 2, 0 }, new[] { 3.0, 2 }, new[] { 3.5, 1.0 }, 0.01, out reason));
        }

        [Theory]
        [InlineData(new[] { 0.0, 5 }, new[] { 5.0 }, new[] { 2.5 },
            "A verified dimension chain requires 3 to 128 distinct reference positions.")]
        [InlineData(new[] { 0.0, 5, 2 }, new[] { 5.0, 3 }, new[] { 2.5, 3.5 },
            "The current reference positions do not follow the native chain's member order.")]
        [InlineData(new[] { 0.0, 2, 5 }, new[] { 2.0, 3.5 }, new[] { 1.0, 3.5 },
            "A native chain segment value does not match its adjacent reference positions.")]
        [InlineData(new[] { 0.0, 2, 5 }, new[] { 2.0, 3 }, new[] { 1.0, 3.0 },
            "A native chain segment origin does not verify its adjacent reference positions.")]
        public void ChainVerification_RefusesWithTheReasonOfTheFirstMismatch(double[] positions, double[] values,
            double[] origins, string expected)
        {
            // The cases fail for four reasons in turn: only two positions; 0, 5, 2 is not
            // monotonic; a value of 3.5 where 5 - 2 = 3; and an origin of 3.0 where the midpoint
            // is 3.5. The tolerance is 0.01.
            Assert.False(V.VerifyOrdered(positions, values, origins, 0.01, out var reason));
            Assert.Equal(expected, reason);
        }

        /// <summary>
        /// Builds a datum candidate from its key, its normal, its signed distance from the centre
        /// and its proximity.
        /// </summary>
        static D.Candidate Datum(string key, double nx, double ny, double signed, double proximity)
        {
            return new D.Candidate { StableKey = key, NormalX = nx, NormalY = ny, SignedDistanceMm = signed, ProximityMm = proximity };
        }

        [Fact]
        public void Select_WallModeKeepsReferencesAlongTheWallRankedByProximityAndHonoursARequiredKey()
        {
            var candidates = new[]
            {
                Datum("g1", 1, 0, -500, 200),
                Datum("g2", -1, 0, 300, 50),
                Datum("g3", 0, 1, 100, 1),    // across the wall: dropped
                Datum("g4", 1, 0, 0.05, 1),   // at the centre: dropped
            };
            // The wall direction (3, 0) is not a unit vector. g1 and g2 have normals along it, so
            // they are kept.
            var settings = new D.Settings { AlongWallX = 3, AlongWallY = 0 };

            var result = D.Select(candidates, settings);

            Assert.Equal(4, result.InputCount);
            Assert.Equal(2, result.EligibleCount);
            // Plans are ranked by proximity, so g2 (50) comes before g1 (200). DistanceMm is the
            // magnitude of the signed distance, 300.
            Assert.Equal(new[] { "g2", "g1" }, result.Plans.Select(p => p.FirstKey));
            Assert.Equal(300, result.Plans[0].DistanceMm, 9);
            Assert.Equal("Ranked automatic-reference alternatives.", result.Reason);

            // Requiring g1 leaves g1 as the only plan and counts it as one preferred existing
            // reference.
            settings.RequiredExistingKeys.Add("g1");
            var required = D.Select(candidates, settings);
            Assert.Equal(new[] { "g1" }, required.Plans.Select(p => p.FirstKey));
            Assert.Equal(1, required.Plans[0].PreferredExistingCount);
        }

        [Fact]
        public void Select_FloorModePairsPerpendicularReferencesWithKeysInOrdinalOrder()
        {
            var wall = Datum("wall", 1, 0, -100, 5);
            var grid = Datum("grid", 0, 1, 200, 10);
            var beam = Datum("beam", 0, -1, 50, 30);

            // Floor mode needs no wall direction.
            var result = D.Select(new[] { wall, grid, beam }, new D.Settings { FloorMode = true });

            // grid and beam are parallel, so only two of the three pairs qualify.
            Assert.Equal(3, result.Comparisons);
            Assert.Equal(2, result.Plans.Count);
            // In each pair the keys are ordered ordinally. The grid pair's proximity is 5 + 10 =
            // 15 and its distance is 100 + 200 = 300, and it is ranked before the beam pair's 5 +
            // 30 = 35.
            Assert.Equal(("grid", "wall"), (result.Plans[0].FirstKey, result.Plans[0].SecondKey));
            Assert.Same(grid, result.Plans[0].Candidates[0]);
            Assert.Equal(15, result.Plans[0].ProximityMm, 9);
            Assert.Equal(300, result.Plans[0].DistanceMm, 9);
            Assert.Equal(("beam", "wall"), (result.Plans[1].FirstKey, result.Plans[1].SecondKey));
            Assert.Equal(35, result.Plans[1].ProximityMm, 9);
        }

        [Fact]
        public void Select_RefusesConflictingDuplicatesAMissingRequiredKeyAndAWallWithNoDirection()
        {
            // The key 'g' appears twice with signed distances 300 and 310, so the whole selection
            // is refused.
            var conflict = D.Select(new[] { Datum("g", 1, 0, 300, 5), Datum("g", 1, 0, 310, 5) },
                new D.Settings { AlongWallX = 1 });
            Assert.Empty(conflict.Plans);
            Assert.Equal("One native reference has conflicting automatic-reference geometry.", conflict.Reason);

            var floor = new D.Settings { FloorMode = true };
            floor.RequiredExistingKeys.Add("gone");
            var missing = D.Select(new[] { Datum("a", 1, 0, 10, 1), Datum("b", 0, 1, 10, 1) }, floor);
            Assert.Empty(missing.Plans);
            Assert.Equal("An existing locating reference is unavailable or no longer eligible.", missing.Reason);

            // With default settings, wall mode has a zero along-wall direction, which is refused.
            Assert.Equal("The actual along-wall direction is unavailable.",
                D.Select(new[] { Datum("a", 1, 0, 10, 1) }, new D.Settings()).Reason);
        }
    }
}
