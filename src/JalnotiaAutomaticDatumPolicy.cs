/*
 * Picks ranked automatic reference plans from candidate reference planes. In wall mode each plan
 * holds one candidate whose normal is parallel to the along-wall direction. In floor mode each
 * plan holds a pair of mutually perpendicular candidates, and a bounded best-first list keeps the
 * top pairs. Select validates settings and required keys, normalizes candidates, merges duplicates
 * by StableKey, sorts them with CompareRank, cuts them to a shortlist, then builds plans. Any
 * failure clears the plans and sets Reason. The Checkpoint callback is invoked throughout, and
 * whatever it throws leaves Select.
 */
using System;
using System.Collections.Generic;

namespace JALNOTIA {
    internal static class JalnotiaAutomaticDatumPolicy {
        /// <summary>
        /// MinimumDistanceMm is both the smallest usable distance and the agreement tolerance for
        /// duplicates. AngularTolerance applies to dot products of unit normals: an absolute value
        /// of at least 1 - 1e-6 counts as parallel, and at most 1e-6 counts as perpendicular.
        /// </summary>
        private const double MinimumDistanceMm = 0.1, AngularTolerance = 1e-6;
        /// <summary>
        /// Normals need not be unit length, and the sign of SignedDistanceMm is ignored during
        /// ranking.
        /// </summary>
        internal sealed class Candidate {
            public double NormalX, NormalY, SignedDistanceMm, ProximityMm;
            public bool IsPreferredExisting;
            public string StableKey = "", PhysicalSourceKey = "";
        }
        internal sealed class Settings {
            public bool FloorMode;
            public double AlongWallX, AlongWallY;
            public Action Checkpoint;
            public int MaxPlans = 6;
            public int MaxCandidates = 80;
            public int MaxInputCandidates = 512;
            public int ComparisonLimit = 10000;
            public List<string> RequiredExistingKeys = new List<string>();
        }
        internal sealed class Plan {
            public int PreferredExistingCount;
            public double DistanceMm, ProximityMm;
            internal string FirstKey, SecondKey;
            public List<Candidate> Candidates = new List<Candidate>();
        }
        internal sealed class Result {
            public int InputCount, EligibleCount, ConsideredCount, Comparisons;
            public bool Truncated;
            public List<Plan> Plans = new List<Plan>();
            public string Reason = "";
        }
        /// <summary>
        /// X and Y hold the normalized normal, and Distance holds the absolute signed distance.
        /// </summary>
        private sealed class Ranked { internal Candidate Candidate; internal double X, Y, Distance; internal bool PreferredExisting, Required; }
        internal static Result Select(IEnumerable<Candidate> candidates, Settings settings) {
            Result result = new Result();
            if (candidates == null || settings == null || settings.MaxPlans <= 0 || settings.MaxCandidates <= 0 ||
                settings.MaxInputCandidates <= 0 || settings.ComparisonLimit <= 0)
                return Fail(result, "Invalid automatic-reference settings.");
            double ax = 0, ay = 0;
            if (!settings.FloorMode && !Normalize(settings.AlongWallX, settings.AlongWallY, out ax, out ay))
                return Fail(result, "The actual along-wall direction is unavailable.");

            // Caller limits are clamped to hard caps, so a MaxPlans of 10 becomes 6.
            int maxPlans = Math.Min(settings.MaxPlans, 6);
            int maxCandidates = Math.Min(settings.MaxCandidates, 128);
            int maxInput = Math.Min(settings.MaxInputCandidates, 2048);
            int comparisonLimit = Math.Min(settings.ComparisonLimit, 32768);
            var requiredKeys = new HashSet<string>(StringComparer.Ordinal);
            if (settings.RequiredExistingKeys != null) {
                if (settings.RequiredExistingKeys.Count > 128)
                    return Fail(result, "Existing-reference input limit reached.");
                foreach (string key in settings.RequiredExistingKeys) {
                    Check(settings);
                    if (String.IsNullOrWhiteSpace(key)) return Fail(result, "An existing reference has no stable identity.");
                    requiredKeys.Add(key);
                    // A wall plan locates one dimension and a floor plan locates two, so more
                    // required keys could never fit one plan. Repeated keys count once because of
                    // the HashSet.
                    if (requiredKeys.Count > (settings.FloorMode ? 2 : 1)) return Fail(result, "Too many existing references for the requested locating dimensions.");
                }
            }

            Dictionary<string, Ranked> unique = new Dictionary<string, Ranked>(StringComparer.Ordinal);
            Check(settings);
            foreach (Candidate raw in candidates) {
                Check(settings);
                // InputCount includes candidates that are later rejected. Exceeding the cap fails
                // the whole call rather than ranking a prefix.
                if (++result.InputCount > maxInput) { result.Truncated = true; return Fail(result, "Automatic-reference input limit reached; no partial ranking was accepted."); }
                Ranked ranked;
                // In wall mode, a normal of (0,1) against an along-wall direction of (1,0) gives a
                // dot product of 0, so that candidate is skipped. Antiparallel normals pass the
                // check.
                if (!TryRank(raw, out ranked) || (!settings.FloorMode && Math.Abs(ranked.X * ax + ranked.Y * ay) < 1.0 - AngularTolerance))
                    continue;
                ranked.Required = requiredKeys.Contains(raw.StableKey);
                ranked.PreferredExisting = raw.IsPreferredExisting || ranked.Required;
                Ranked existing;
                if (!unique.TryGetValue(raw.StableKey, out existing)) { unique.Add(raw.StableKey, ranked); continue; }
                // Duplicate keys must agree within 0.1 mm on distance and proximity and must be
                // parallel, or the whole selection fails. When they agree, the better-ranked copy
                // is kept.
                if (Math.Abs(existing.Distance - ranked.Distance) > MinimumDistanceMm ||
                    Math.Abs(existing.Candidate.ProximityMm - raw.ProximityMm) > MinimumDistanceMm ||
                    Math.Abs(existing.X * ranked.X + existing.Y * ranked.Y) < 1.0 - AngularTolerance)
                    return Fail(result, "One native reference has conflicting automatic-reference geometry.");
                if (CompareRank(ranked, existing) < 0) unique[raw.StableKey] = ranked;
            }

            List<Ranked> eligible = new List<Ranked>(unique.Values);
            // A required key that was filtered out, or never supplied, fails the call.
            foreach (string key in requiredKeys) if (!unique.ContainsKey(key)) return Fail(result, "An existing locating reference is unavailable or no longer eligible.");
            eligible.Sort(CompareRank);
            result.EligibleCount = eligible.Count;
            // Required and preferred candidates sort to the front before the cut. EligibleCount is
            // the count before truncation and ConsideredCount the count after.
            if (eligible.Count > maxCandidates) { eligible.RemoveRange(maxCandidates, eligible.Count - maxCandidates); result.Truncated = true; }
            result.ConsideredCount = eligible.Count;

            if (!settings.FloorMode) {
                for (int i = 0; i < eligible.Count && result.Plans.Count < maxPlans; ++i) {
                    Check(settings);
                    // The list is already sorted, so plans come out in rank order. When a required
                    // key exists, only that candidate yields a plan.
                    if (requiredKeys.Count == 0 || requiredKeys.Contains(eligible[i].Candidate.StableKey)) result.Plans.Add(MakePlan(eligible[i], null));
                }
            } else {
                for (int i = 0; i < eligible.Count; ++i) {
                    Check(settings);
                    for (int j = i + 1; j < eligible.Count; ++j) {
                        // Checkpoint runs on every 32nd comparison.
                        if ((result.Comparisons & 31) == 0) Check(settings);
                        // The limit is tested before the increment, so exactly comparisonLimit
                        // pairs are examined. With the default shortlist of 80 there are 3160
                        // pairs, which stays under the default limit of 10000.
                        if (result.Comparisons >= comparisonLimit) { result.Truncated = true; return Fail(result, "Automatic-reference comparison limit reached; no partial pair ranking was accepted."); }
                        ++result.Comparisons;
                        Ranked first = eligible[i], second = eligible[j];
                        if (!(Math.Abs(first.X * second.X + first.Y * second.Y) > AngularTolerance) && ContainsRequired(first, second, requiredKeys)) {
                            Plan plan = MakePlan(first, second);
                            // The sum of two finite values can overflow to infinity, so such pairs
                            // are dropped.
                            if (Finite(plan.DistanceMm) && Finite(plan.ProximityMm)) KeepBest(result.Plans, plan, maxPlans);
                        }
                    }
                }
            }
            result.Reason = result.Plans.Count == 0 ? (settings.FloorMode ? "No two eligible perpendicular references were found." : "No eligible reference measures along this wall.") :
                           (result.Truncated ? "Ranked alternatives from the bounded candidate shortlist." : "Ranked automatic-reference alternatives.");
            return result;
        }
        private static bool TryRank(Candidate candidate, out Ranked rank) {
            rank = null; double x, y;
            // Rejects null candidates, blank keys, non-finite values, negative proximity, an
            // absolute distance of 0.1 mm or less, and zero normals.
            if (candidate == null || String.IsNullOrWhiteSpace(candidate.StableKey) || !Finite(candidate.SignedDistanceMm) || !Finite(candidate.ProximityMm) ||
                candidate.ProximityMm < 0 || Math.Abs(candidate.SignedDistanceMm) <= MinimumDistanceMm || !Normalize(candidate.NormalX, candidate.NormalY, out x, out y)) return false;
            rank = new Ranked { Candidate = candidate, X = x, Y = y, Distance = Math.Abs(candidate.SignedDistanceMm) };
            return true;
        }
        /// <summary>
        /// Distances and proximities are summed. The keys are put in ordinal order, with Candidates
        /// swapped to match, so (B,A) and (A,B) yield the same plan.
        /// </summary>
        private static Plan MakePlan(Ranked first, Ranked second) {
            Plan plan = new Plan { PreferredExistingCount = first.PreferredExisting ? 1 : 0,
                DistanceMm = first.Distance, ProximityMm = first.Candidate.ProximityMm, FirstKey = first.Candidate.StableKey, SecondKey = "" };
            plan.Candidates.Add(first.Candidate);
            if (second != null) {
                plan.Candidates.Add(second.Candidate);
                plan.PreferredExistingCount += second.PreferredExisting ? 1 : 0;
                plan.DistanceMm += second.Distance; plan.ProximityMm += second.Candidate.ProximityMm;
                plan.SecondKey = second.Candidate.StableKey;
                if (String.CompareOrdinal(plan.FirstKey, plan.SecondKey) > 0) {
                    string key = plan.FirstKey; plan.FirstKey = plan.SecondKey; plan.SecondKey = key;
                    Candidate c = plan.Candidates[0]; plan.Candidates[0] = plan.Candidates[1]; plan.Candidates[1] = c;
                }
            }
            return plan;
        }
        /// <summary>
        /// Order is required first, then preferred, then smaller proximity, then smaller distance,
        /// then ordinal key. Because bool.CompareTo ranks true above false, comparing second to
        /// first puts true first. Distinct keys make this a total order, so sorting is
        /// deterministic.
        /// </summary>
        private static int CompareRank(Ranked first, Ranked second) {
            int c = second.Required.CompareTo(first.Required); if (c != 0) return c;
            c = second.PreferredExisting.CompareTo(first.PreferredExisting); if (c != 0) return c;
            c = first.Candidate.ProximityMm.CompareTo(second.Candidate.ProximityMm); if (c != 0) return c;
            c = first.Distance.CompareTo(second.Distance);
            return c == 0 ? String.CompareOrdinal(first.Candidate.StableKey, second.Candidate.StableKey) : c;
        }
        /// <summary>
        /// Same precedence as CompareRank, with a second-key tie-break that keeps pair order
        /// deterministic.
        /// </summary>
        private static int ComparePlan(Plan first, Plan second) {
            int c = second.PreferredExistingCount.CompareTo(first.PreferredExistingCount); if (c != 0) return c;
            c = first.ProximityMm.CompareTo(second.ProximityMm); if (c != 0) return c;
            c = first.DistanceMm.CompareTo(second.DistanceMm); if (c != 0) return c;
            c = String.CompareOrdinal(first.FirstKey, second.FirstKey);
            return c == 0 ? String.CompareOrdinal(first.SecondKey, second.SecondKey) : c;
        }
        /// <summary>
        /// The new plan is placed after every plan that ranks equal or better, which keeps the list
        /// sorted with existing ties first. A position at or past maximum discards the plan;
        /// otherwise the worst plan is dropped after insertion.
        /// </summary>
        private static void KeepBest(List<Plan> plans, Plan plan, int maximum) {
            int i = 0; while (i < plans.Count && ComparePlan(plans[i], plan) <= 0) ++i;
            if (i >= maximum) return;
            plans.Insert(i, plan);
            if (plans.Count > maximum) plans.RemoveAt(plans.Count - 1);
        }
        /// <summary>
        /// Returns true for an empty set. Each required key must match one of the two candidates.
        /// </summary>
        private static bool ContainsRequired(Ranked first, Ranked second, HashSet<string> required) {
            foreach (string key in required) if (first.Candidate.StableKey != key && second.Candidate.StableKey != key) return false;
            return true;
        }
        /// <summary>
        /// Scaling by the larger component first avoids overflow when squaring. For example,
        /// (3e200, 4e200) becomes (0.75, 1) with length 1.25, which gives (0.6, 0.8).
        /// </summary>
        private static bool Normalize(double x, double y, out double nx, out double ny) {
            nx = ny = 0; if (!Finite(x) || !Finite(y)) return false;
            double largest = Math.Max(Math.Abs(x), Math.Abs(y));
            if (largest <= 0) return false;
            x /= largest; y /= largest;
            double length = Math.Sqrt(x * x + y * y); nx = x / length; ny = y / length;
            return true;
        }
        /// <summary>
        /// Counters such as InputCount and Truncated survive, so callers can see how far processing
        /// got.
        /// </summary>
        private static Result Fail(Result result, string reason) { result.Plans.Clear(); result.Reason = reason; return result; }
        private static void Check(Settings settings) { if (settings.Checkpoint != null) settings.Checkpoint(); }
        private static bool Finite(double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value); }
    }
}
