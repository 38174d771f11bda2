/*
 * Checks the evaluation that turns per-candidate overlap evidence into a physical host list. Hosts
 * with positive overlap are kept once each in ordinal order. An incomplete, conflicting,
 * over-limit or empty result fails with an empty host list and its own reason.
 */
using Xunit;
using E = JALNOTIA.JalnotiaPhysicalHostEvidence;

namespace JALNOTIA.Tests
{
    public class HostEvidenceTests
    {
        /// <summary>
        /// Complete is left unset, and the first test shows such evidence is accepted as fully
        /// checked.
        /// </summary>
        static E.Evidence Overlap(string key, double volume)
        {
            return new E.Evidence { Key = key, IntersectionVolume = volume };
        }

        [Fact]
        public void Evaluate_KeepsHostsWithPositiveOverlapOnceEachInOrdinalOrder()
        {
            // wall-c's 5e-8 counts as no overlap, and the repeated wall-b agrees with its first
            // volume, so floor-a and wall-b remain; the repeat still counts, giving 4 candidates
            // checked.
            var result = E.Evaluate(new[]
            {
                Overlap("wall-b", 0.5), Overlap("floor-a", 2), Overlap("wall-c", 5e-8), Overlap("wall-b", 0.5)
            }, true);

            Assert.True(result.Success);
            Assert.Equal(new[] { "floor-a", "wall-b" }, result.HostKeys);
            Assert.Equal(4, result.CandidatesChecked);
            Assert.Equal("Verified positive solid overlap with the complete host candidate set.", result.Reason);
        }

        [Fact]
        public void Evaluate_RefusesPartialOrConflictingEvidenceWithoutAPartialHostList()
        {
            var partial = E.Evaluate(new[]
            {
                Overlap("wall-a", 1), new E.Evidence { Key = "wall-b", Complete = false, FailureReason = "Boolean failed." }
            }, true);
            Assert.False(partial.Success);
            Assert.Empty(partial.HostKeys);
            Assert.Equal("A physical host candidate was not fully checked; no partial host list was accepted. Boolean failed.",
                partial.Reason);

            // One key with volumes 1 and 0 fails rather than either value being chosen.
            Assert.Equal("A physical host identity has conflicting overlap evidence.",
                E.Evaluate(new[] { Overlap("wall-a", 1), Overlap("wall-a", 0) }, true).Reason);
            // A volume of 1e-7 is still treated as no overlap, so the cut-off lies above it.
            Assert.Equal("No wall or floor has verified positive solid overlap with this opening.",
                E.Evaluate(new[] { Overlap("wall-a", 1e-7) }, true).Reason);
            // The false argument marks the search itself incomplete, which fails even with valid
            // evidence.
            Assert.Equal("The physical host search was incomplete; no partial host list was accepted.",
                E.Evaluate(new[] { Overlap("wall-a", 1) }, false).Reason);

            // With a limit of 2 and three candidates, all three are still counted but the list is
            // refused.
            var overLimit = E.Evaluate(new[] { Overlap("a", 1), Overlap("b", 1), Overlap("c", 1) }, true, 2);
            Assert.Equal(3, overLimit.CandidatesChecked);
            Assert.Empty(overLimit.HostKeys);
            Assert.Equal("The physical host candidate limit was reached; no partial host list was accepted.", overLimit.Reason);
        }
    }
}
