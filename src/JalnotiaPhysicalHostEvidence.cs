/*
 * Turns a sequence of per-candidate overlap volumes into a sorted list of host keys, or a failure
 * with a reason. Evaluate reads the candidates once and calls the optional checkpoint before the
 * loop, before each candidate and after the loop. Any incomplete search, over-limit count, missing
 * key, unchecked candidate, bad volume or conflicting duplicate stops evaluation through Fail,
 * which empties the host list. Success needs at least one key whose volume exceeds
 * VolumeTolerance.
 */
using System;
using System.Collections.Generic;

namespace JALNOTIA
{
    /// <summary>
    /// Accepts only complete native intersection evidence. A candidate fact
    /// that cannot be reliably evaluated invalidates its entire evidence set.
    /// </summary>
    internal static class JalnotiaPhysicalHostEvidence
    {
        /// <summary>
        /// Volumes at or below this count as no overlap; a candidate with 5e-8 is recorded but not
        /// listed as a host.
        /// </summary>
        internal const double VolumeTolerance = 1e-7;
        /// <summary>
        /// Caps the caller's limit, so maxCandidates 5000 becomes 2048.
        /// </summary>
        const int HardCandidateLimit = 2048;

        internal sealed class Evidence
        {
            public string Key = "";
            public double IntersectionVolume;
            /// <summary>
            /// Defaults to true, so a candidate counts as fully checked unless it is marked
            /// otherwise.
            /// </summary>
            public bool Complete = true;
            public string FailureReason = "";
        }

        internal sealed class Result
        {
            public bool Success;
            public List<string> HostKeys = new List<string>();
            /// <summary>
            /// Counts every candidate read, repeated keys included, plus the one that failed.
            /// </summary>
            public int CandidatesChecked;
            public string Reason = "";
        }

        internal static Result Evaluate(
            IEnumerable<Evidence> candidates,
            bool searchComplete,
            int maxCandidates = 128,
            Action checkpoint = null)
        {
            var result = new Result();
            Check(checkpoint);
            if (!searchComplete)
                return Fail(result, "The physical host search was incomplete; no partial host list was accepted.");

            if (candidates == null || maxCandidates <= 0)
                return Fail(result, "The physical host evidence or candidate limit is invalid.");

            int limit = Math.Min(maxCandidates, HardCandidateLimit);
            var volumeByKey = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (Evidence candidate in candidates)
            {
                Check(checkpoint);
                // The counter rises before the comparison, so with a limit of 128 the 129th
                // candidate fails and CandidatesChecked reads 129.
                if (++result.CandidatesChecked > limit)
                    return Fail(result, "The physical host candidate limit was reached; no partial host list was accepted.");
                if (candidate == null || string.IsNullOrWhiteSpace(candidate.Key))
                    return Fail(result, "A physical host candidate has no reliable source identity.");
                if (!candidate.Complete)
                    return Fail(result, "A physical host candidate was not fully checked; no partial host list was accepted." +
                        (string.IsNullOrWhiteSpace(candidate.FailureReason) ? "" : " " + candidate.FailureReason));
                if (!Finite(candidate.IntersectionVolume) || candidate.IntersectionVolume < 0.0)
                    return Fail(result, "A physical host candidate has an invalid native intersection volume.");

                // A repeated key must match within 1e-10 and fall on the same side of the
                // tolerance: 1e-7 followed by 1e-7 + 5e-11 is within 1e-10 but crosses the
                // threshold, so it conflicts.
                if (volumeByKey.TryGetValue(candidate.Key, out double previous))
                {
                    bool stable = Math.Abs(previous - candidate.IntersectionVolume) <= 1e-10 &&
                                  (previous > VolumeTolerance) == (candidate.IntersectionVolume > VolumeTolerance);
                    if (!stable)
                        return Fail(result, "A physical host identity has conflicting overlap evidence.");
                    continue;
                }

                volumeByKey.Add(candidate.Key, candidate.IntersectionVolume);
                if (candidate.IntersectionVolume > VolumeTolerance)
                    result.HostKeys.Add(candidate.Key);
            }

            Check(checkpoint);
            if (result.HostKeys.Count == 0)
                return Fail(result, "No wall or floor has verified positive solid overlap with this opening.");
            // Ordinal sorting makes the output independent of the order in which candidates
            // arrive.
            result.HostKeys.Sort(StringComparer.Ordinal);
            result.Success = true;
            result.Reason = "Verified positive solid overlap with the complete host candidate set.";
            return result;
        }

        static Result Fail(Result result, string reason)
        {
            result.Success = false;
            // Clearing here stops hosts collected before the failure from being returned.
            result.HostKeys.Clear();
            result.Reason = reason;
            return result;
        }

        static void Check(Action checkpoint)
        {
            // Exceptions thrown by the checkpoint propagate out of Evaluate uncaught.
            if (checkpoint != null)
                checkpoint();
        }

        static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
