/*
 * Decides whether Revit references point to the same geometry, and builds a one-to-one mapping
 * from returned references to requested ones. TryResolve turns stable string keys into live
 * references, and Equal compares them. The stable-key mapping methods resolve their inputs and
 * pass them on, through TryMapStable, to TryMap. Every mapping entry point rejects lists with
 * fewer than two entries, more than MaximumReferences entries, or unequal counts. An optional
 * checkpoint callback runs periodically inside the loops.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace JALNOTIA
{
    internal static class JalnotiaDimensionReferenceIdentity
    {
        /// <summary>
        /// TryMap compares every actual entry against every expected entry, so at this cap it can
        /// make up to 128 × 128 = 16384 Equal calls.
        /// </summary>
        internal const int MaximumReferences = 128;

        /// <summary>
        /// Cheap id checks run first, so a null, invalid or differing ElementId rejects before
        /// EqualTo is called. Linked ids reject only when both are present, valid and different;
        /// otherwise EqualTo decides.
        /// </summary>
        internal static bool Equal(Document doc, Reference a, Reference b)
        {
            if (doc == null || a == null || b == null) return false;
            // Regeneration failures are rethrown to the caller, while stale or rejected references
            // simply count as unequal.
            try
            {
                if (a.ElementId == null || b.ElementId == null
                    || a.ElementId.Equals(ElementId.InvalidElementId)
                    || !a.ElementId.Equals(b.ElementId)) return false;
                var al = a.LinkedElementId; var bl = b.LinkedElementId;
                if (al != null && bl != null && !al.Equals(ElementId.InvalidElementId)
                    && !bl.Equals(ElementId.InvalidElementId) && !al.Equals(bl)) return false;
                return a.EqualTo(b);
            }
            catch (RegenerationFailedException) { throw; }
            catch (InvalidObjectException) { return false; }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return false; }
        }

        internal static bool EqualStable(Document doc, string a, string b)
        {
            if (doc == null || string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // Identical key strings count as equal without parsing. Otherwise both keys must
            // resolve, and any resolution failure yields false.
            if (string.Equals(a, b, StringComparison.Ordinal)) return true;
            Reference ra, rb;
            return TryResolve(doc, a, out ra) && TryResolve(doc, b, out rb) && Equal(doc, ra, rb);
        }

        internal static bool TryResolve(Document doc, string stable, out Reference reference)
        {
            reference = null;
            if (doc == null || string.IsNullOrWhiteSpace(stable)) return false;
            // A parse that throws one of the caught exceptions, or that returns null, reports
            // false with a null reference.
            try { reference = Reference.ParseFromStableRepresentation(doc, stable); return reference != null; }
            catch (RegenerationFailedException) { throw; }
            catch (InvalidObjectException) { return false; }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return false; }
        }

        internal static bool TryMap(
            Document doc,
            IList<Reference> expected,
            IList<Reference> actual,
            out int[] actualToExpected,
            out string reason,
            Action checkpoint = null)
        {
            actualToExpected = null;
            // The reason is preset so that each early return carries a message. It is cleared to
            // an empty string only on success.
            reason = "The native reference lists are missing, unequal, or exceed the reference budget.";
            if (doc == null || expected == null || actual == null
                || expected.Count < 2 || expected.Count > MaximumReferences
                || expected.Count != actual.Count) return false;

            // mapping[a] holds the index into expected that matched actual[a], and taken stops two
            // actual entries from claiming one expected entry.
            var mapping = new int[actual.Count];
            var taken = new bool[expected.Count];
            int relationSteps = 0;
            for (int a = 0; a < actual.Count; a++)
            {
                int match = -1;
                for (int e = 0; e < expected.Count; e++)
                {
                    // The callback fires when the step counter is a multiple of 32. With 4 × 4
                    // lists there are 16 steps, so it fires once, at step 0.
                    if ((relationSteps++ & 31) == 0) { if (checkpoint != null) checkpoint(); }
                    if (!Equal(doc, expected[e], actual[a])) continue;
                    // An actual reference equal to several expected ones is ambiguous, so the
                    // mapping fails rather than picking one.
                    if (match >= 0)
                    {
                        reason = "A native reference matches more than one requested reference.";
                        return false;
                    }
                    match = e;
                }

                if (match < 0)
                {
                    reason = "A returned native reference has no equivalent requested reference.";
                    return false;
                }
                // For example, with expected [A, B] and actual [A, A], the second A matches index
                // 0, which is already taken, so the mapping fails here.
                if (taken[match])
                {
                    reason = "Two returned native references match the same requested reference.";
                    return false;
                }
                mapping[a] = match;
                taken[match] = true;
            }

            // A final checkpoint runs after the last comparison, before the result is published.
            if (checkpoint != null) checkpoint();
            actualToExpected = mapping;
            reason = "";
            return true;
        }

        internal static bool TryMapStable(
            Document doc,
            IList<string> expectedKeys,
            IList<Reference> actual,
            out int[] actualToExpected,
            out string reason,
            Action checkpoint = null)
        {
            actualToExpected = null;
            reason = "A stored native reference could not be resolved in this document.";
            // The document is not checked here. A null document makes TryResolve fail and return
            // false, carrying this preset reason.
            if (expectedKeys == null || expectedKeys.Count < 2
                || expectedKeys.Count > MaximumReferences
                || actual == null || expectedKeys.Count != actual.Count) return false;

            // Keys are resolved in order, so each index into expected equals the index of its key.
            // The first key that fails to resolve ends the call.
            var expected = new List<Reference>(expectedKeys.Count);
            foreach (string key in expectedKeys)
            {
                if (checkpoint != null) checkpoint();
                Reference re;
                if (!TryResolve(doc, key, out re)) return false;
                expected.Add(re);
            }
            return TryMap(doc, expected, actual, out actualToExpected, out reason, checkpoint);
        }

        internal static bool TryMapStableKeys(
            Document doc,
            IList<string> expectedKeys,
            IList<string> actualKeys,
            out int[] actualToExpected,
            out string reason,
            Action checkpoint = null)
        {
            actualToExpected = null;
            reason = "A captured native reference could not be resolved in this document.";
            if (actualKeys == null || actualKeys.Count < 2
                || actualKeys.Count > MaximumReferences
                || expectedKeys == null || expectedKeys.Count != actualKeys.Count) return false;

            // Actual keys are resolved here, and the expected keys are resolved afterwards inside
            // TryMapStable. A failure at either stage leaves a resolution reason set.
            var actual = new List<Reference>(actualKeys.Count);
            foreach (string key in actualKeys)
            {
                if (checkpoint != null) checkpoint();
                Reference re;
                if (!TryResolve(doc, key, out re)) return false;
                actual.Add(re);
            }
            return TryMapStable(doc, expectedKeys, actual, out actualToExpected, out reason, checkpoint);
        }
    }
}
