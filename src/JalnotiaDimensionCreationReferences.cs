/*
 * Rebuilds fresh Revit references for recreating a dimension whose existing references are given
 * in order, replacing each one with a newly obtained reference that has the same identity. Each
 * entry in the opening map pairs a saved center-reference key with an opening UniqueId. That key
 * must match exactly one existing reference, and the position it matches gets a center reference
 * regenerated from the opening's current center. Every other position is a datum, reacquired from
 * its own geometry, and its normal must still lie along the dimension direction. The result is
 * accepted only if mapping it back against the originals gives the identity order. Regeneration
 * and cancellation exceptions propagate, while invalid-object, argument and invalid-operation
 * exceptions become false with a reason.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    internal static class JalnotiaDimensionCreationReferences
    {
        /// <summary>
        /// Cap shared by the number of existing references, the number of opening entries, and the
        /// number of center candidates taken from one opening.
        /// </summary>
        private const int MaximumCandidatesPerCenter = 128;

        internal static bool TryResolve(
            Document doc,
            View view,
            IList<Reference> orderedActualReferences,
            IDictionary<string, string> centerOpeningUniqueIds,
            XYZ direction,
            out List<Reference> creationReferences,
            out string reason,
            Action checkpoint = null,
            bool allowCenterOnly = false)
        {
            creationReferences = null;
            reason = "The creation reference source or opening membership is unavailable.";
            // The view must belong to the same document, and there must be at least two references
            // and at least one opening entry.
            if (doc == null || view == null || !doc.Equals(view.Document)
                || orderedActualReferences == null || orderedActualReferences.Count < 2
                || orderedActualReferences.Count > MaximumCandidatesPerCenter
                || centerOpeningUniqueIds == null || centerOpeningUniqueIds.Count < 1
                || centerOpeningUniqueIds.Count > MaximumCandidatesPerCenter
                || !Finite(direction))
            {
                return false;
            }
            try
            {
                Check(checkpoint);
                double directionLength = direction.GetLength();
                // A direction shorter than 1e-9 is treated as zero and rejected before it is
                // normalized.
                if (!Finite(directionLength) || directionLength < 1e-9)
                {
                    reason = "The native dimension direction is invalid.";
                    return false;
                }
                XYZ unitDirection = direction / directionLength;
                // The dot product of two unit vectors must be within 1e-6 of zero, so the
                // measuring direction has to lie in the view plane.
                if (Math.Abs(unitDirection.DotProduct(view.ViewDirection.Normalize())) > 1e-6)
                {
                    reason = "The native dimension direction is outside the active view plane.";
                    return false;
                }
                // For example, 4 references with 3 openings leave 1 datum, which is accepted. 3
                // references with 3 openings leave 0, which is accepted only when allowCenterOnly
                // is set and there are at least 2 openings. 4 references with 2 openings are
                // always rejected.
                int datumCount = orderedActualReferences.Count - centerOpeningUniqueIds.Count;
                if (datumCount != 1 && (!allowCenterOnly || datumCount != 0 || centerOpeningUniqueIds.Count < 2))
                {
                    reason = "Creation requires one known datum, or an explicitly identified center-only chain.";
                    return false;
                }
                int[] actualOrder;
                // Maps the existing references against themselves, and a failure here returns with
                // the reason that call sets.
                if (!JalnotiaDimensionReferenceIdentity.TryMap(
                        doc,
                        orderedActualReferences,
                        orderedActualReferences,
                        out actualOrder,
                        out reason,
                        checkpoint))
                {
                    return false;
                }

                var openingsByActualIndex = new Dictionary<int, string>();
                // Uses ordinal comparison, so the same opening UniqueId appearing under two
                // different center keys is reported as ambiguous.
                var openings = new HashSet<string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> opening in centerOpeningUniqueIds)
                {
                    Check(checkpoint);
                    if (string.IsNullOrWhiteSpace(opening.Key)
                        || string.IsNullOrWhiteSpace(opening.Value)
                        || !openings.Add(opening.Value))
                    {
                        reason = "Opening membership is missing or ambiguous.";
                        return false;
                    }
                    Reference centerSource;
                    if (!JalnotiaDimensionReferenceIdentity.TryResolve(doc, opening.Key, out centerSource))
                    {
                        reason = "A saved opening center reference cannot be restored.";
                        return false;
                    }
                    int matchedIndex = -1;
                    // Scans every reference rather than stopping at the first match, so a center
                    // key that matches two positions is caught.
                    for (int i = 0; i < orderedActualReferences.Count; i++)
                    {
                        Check(checkpoint);
                        if (JalnotiaDimensionReferenceIdentity.Equal(doc, centerSource, orderedActualReferences[i]))
                        {
                            if (matchedIndex >= 0)
                            {
                                reason = "Opening membership matches multiple native references.";
                                return false;
                            }
                            matchedIndex = i;
                        }
                    }
                    // Rejects a key with no match, as well as two keys that land on the same
                    // position. As a result, each key owns a distinct index, and the positions
                    // left without an opening equal datumCount, which is 0 or 1.
                    if (matchedIndex < 0 || openingsByActualIndex.ContainsKey(matchedIndex))
                    {
                        reason = "Opening membership does not identify a unique native reference.";
                        return false;
                    }
                    openingsByActualIndex.Add(matchedIndex, opening.Value);
                }

                var resolvedReferences = new List<Reference>(orderedActualReferences.Count);
                for (int i = 0; i < orderedActualReferences.Count; i++)
                {
                    Check(checkpoint);
                    Reference actualReference = orderedActualReferences[i];
                    Reference creationReference = null;
                    string openingUniqueId;
                    if (openingsByActualIndex.TryGetValue(i, out openingUniqueId))
                    {
                        // The opening is looked up again by UniqueId and must be valid, in this
                        // document, and carry exactly the same UniqueId under ordinal comparison.
                        Element opening = doc.GetElement(openingUniqueId);
                        if (opening == null || !opening.IsValidObject || !doc.Equals(opening.Document)
                            || !string.Equals(opening.UniqueId, openingUniqueId, StringComparison.Ordinal))
                        {
                            reason = "A recorded opening is no longer available in this document.";
                            return false;
                        }
                        JalnotiaDimensionReferences.Center center;
                        string centerReason;
                        if (!JalnotiaDimensionReferences.TryReadCenter(opening, out center, out centerReason))
                        {
                            reason = "The opening's current physical center is unavailable: " + centerReason;
                            return false;
                        }
                        Check(checkpoint);
                        // Candidates are built from the opening's current center, the unit
                        // direction and the view. The first candidate with the same identity as
                        // the existing reference is taken, and any later matches are ignored.
                        IList<Reference> candidates = JalnotiaDimensionReferences.CenterCandidates(
                            opening,
                            center,
                            unitDirection,
                            view);
                        if (candidates == null || candidates.Count == 0 || candidates.Count > MaximumCandidatesPerCenter)
                        {
                            reason = "Fresh opening center references are unavailable or exceed the candidate budget.";
                            return false;
                        }
                        foreach (Reference candidate in candidates)
                        {
                            Check(checkpoint);
                            if (JalnotiaDimensionReferenceIdentity.Equal(doc, candidate, actualReference))
                            {
                                creationReference = candidate;
                                break;
                            }
                        }
                        if (creationReference == null)
                        {
                            reason = "No fresh physical center reference matches the existing native center identity.";
                            return false;
                        }
                    }
                    else
                    {
                        JalnotiaDimensionReferences.Datum datum;
                        string datumReason;
                        // A failed read, a null datum or reference, or a non-finite normal all
                        // produce the same message, with the reader's own reason appended.
                        if (!JalnotiaDimensionReferences.TryReadDatum(
                                doc,
                                view,
                                actualReference,
                                out datum,
                                out datumReason)
                            || datum == null || datum.Reference == null || !Finite(datum.Normal))
                        {
                            reason = "The native datum could not be reacquired from its source geometry: " + datumReason;
                            return false;
                        }
                        Check(checkpoint);
                        double datumLength = datum.Normal.GetLength();
                        // The normalized datum normal must be parallel or antiparallel to the
                        // measuring direction, which means an absolute cosine of at least
                        // 0.999999, or within about 0.08 degrees. The fresh datum must also keep
                        // the same identity as the existing reference.
                        if (!Finite(datumLength) || datumLength < 1e-9
                            || Math.Abs((datum.Normal / datumLength).DotProduct(unitDirection)) < 0.999999
                            || !JalnotiaDimensionReferenceIdentity.Equal(doc, datum.Reference, actualReference))
                        {
                            reason = "The fresh datum does not retain the existing native identity and measurement direction.";
                            return false;
                        }
                        creationReference = datum.Reference;
                    }
                    resolvedReferences.Add(creationReference);
                }

                int[] resolvedOrder;
                // Maps the fresh references back against the originals. Each resolvedOrder[i] must
                // equal i, so each fresh reference identifies the original at the same position.
                if (!JalnotiaDimensionReferenceIdentity.TryMap(
                        doc,
                        resolvedReferences,
                        orderedActualReferences,
                        out resolvedOrder,
                        out reason,
                        checkpoint))
                {
                    return false;
                }
                for (int i = 0; i < resolvedOrder.Length; i++)
                {
                    if (resolvedOrder[i] != i)
                    {
                        reason = "Fresh creation references changed native reference order.";
                        return false;
                    }
                }
                // A final checkpoint runs before the result is published, and creationReferences
                // stays null on every failure path.
                Check(checkpoint);
                creationReferences = resolvedReferences;
                reason = "";
                return true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Autodesk.Revit.Exceptions.InvalidObjectException ex)
            {
                reason = "A native creation reference is no longer available: " + ex.Message;
                return false;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                reason = "Native creation reference resolution failed: " + ex.Message;
                return false;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                reason = "Native creation reference resolution failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs the optional callback if one is given; a null callback is skipped.
        /// </summary>
        private static void Check(Action checkpoint)
        {
            if (checkpoint != null)
            {
                checkpoint();
            }
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// A null point counts as not finite, and so does any point with a NaN or infinite
        /// coordinate.
        /// </summary>
        private static bool Finite(XYZ value)
        {
            return value != null && Finite(value.X) && Finite(value.Y) && Finite(value.Z);
        }
    }
}
