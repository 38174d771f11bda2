/*
 * Checks that a chain of positive segment values and origins agrees with a list of reference
 * coordinates taken in order. Each segment i must have a value equal to the distance between
 * coordinates i and i+1 and an origin at their midpoint, both within tolerance. The coordinates
 * must move strictly in one direction, and the segment origins must advance in that same
 * direction. Verify forwards unchanged to VerifyOrdered, which returns false with a reason message
 * on the first failed check, or true with an empty reason.
 */
using System;
using System.Collections.Generic;

namespace JALNOTIA
{
    internal static class JalnotiaDimensionChainVerification
    {
        /// <summary>
        /// With the lower bound of 3, a chain checked here has between 2 and 127 segments.
        /// </summary>
        internal const int MaximumReferences = 128;

        /// <summary>
        /// The expected coordinates are treated as already being in native member order.
        /// </summary>
        internal static bool Verify(IList<double> expectedCoordinates, IList<double> segmentValues, IList<double> segmentOrigins, double tolerance, out string reason)
        {
            return VerifyOrdered(expectedCoordinates, segmentValues, segmentOrigins, tolerance, out reason);
        }

        internal static bool VerifyOrdered(IList<double> referenceCoordinatesInNativeOrder, IList<double> segmentValues, IList<double> segmentOrigins, double tolerance, out string reason)
        {
            // This default message stays in place for null lists, a non-positive or non-finite
            // tolerance, and non-finite coordinates or midpoints, because those paths return
            // without a more specific reason.
            reason = "Invalid chain-verification input.";
            if (referenceCoordinatesInNativeOrder == null || segmentValues == null || segmentOrigins == null || !Finite(tolerance) || tolerance <= 0)
            {
                return false;
            }
            int count = referenceCoordinatesInNativeOrder.Count;
            if (count < 3 || count > MaximumReferences)
            {
                reason = "A verified dimension chain requires 3 to 128 distinct reference positions.";
                return false;
            }
            // Segments sit between neighbouring references, so n references need exactly n-1
            // values and n-1 origins.
            if (segmentValues.Count != count - 1 || segmentOrigins.Count != count - 1)
            {
                reason = "The native chain segment count does not match its reference positions.";
                return false;
            }
            int expectedRelativeDirection;
            for (int i = 0; i < count; i++)
            {
                if (!Finite(referenceCoordinatesInNativeOrder[i]))
                {
                    return false;
                }
            }
            for (int i = 0; i < count - 1; i++)
            {
                // Segment values must be strictly positive, while origins only need to be finite.
                if (!Finite(segmentValues[i]) || segmentValues[i] <= 0 || !Finite(segmentOrigins[i]))
                {
                    reason = "A native chain segment has an invalid value or origin.";
                    return false;
                }
            }
            expectedRelativeDirection = 0;
            for (int i = 0; i < count - 1; i++)
            {
                double verifiedDelta = referenceCoordinatesInNativeOrder[i + 1] - referenceCoordinatesInNativeOrder[i];
                double expectedLength = Math.Abs(verifiedDelta);
                // A gap no larger than the tolerance counts as coinciding; for example,
                // coordinates 0 and 0.0005 with tolerance 0.001 fail here.
                if (!Finite(expectedLength) || expectedLength <= tolerance)
                {
                    reason = "Two chain reference positions coincide or are too close to verify.";
                    return false;
                }
                // The length is above a positive tolerance, so the sign is never 0, and the first
                // segment fixes the direction at +1 or -1 for the rest of the chain.
                int direction = Math.Sign(verifiedDelta);
                if (expectedRelativeDirection == 0)
                {
                    expectedRelativeDirection = direction;
                }
                if (direction != expectedRelativeDirection)
                {
                    reason = "The current reference positions do not follow the native chain's member order.";
                    return false;
                }
                // From the second segment on, origins must strictly increase when the coordinates
                // increase, and strictly decrease when they fall.
                if (i > 0 && (expectedRelativeDirection > 0
                    ? segmentOrigins[i] <= segmentOrigins[i - 1]
                    : segmentOrigins[i] >= segmentOrigins[i - 1]))
                {
                    reason = "Native chain segments do not have distinct ordered origins.";
                    return false;
                }
                // The expected origin is the midpoint; for example, coordinates 2 and 6 give
                // origin 4 and expected length 4.
                double expectedOrigin = referenceCoordinatesInNativeOrder[i]
                    + verifiedDelta * 0.5;
                if (!Finite(expectedOrigin))
                {
                    return false;
                }
                // The tolerance applies separately to the value and to the origin, and it is
                // inclusive, so a difference exactly equal to the tolerance passes.
                if (Math.Abs(segmentValues[i] - expectedLength) > tolerance)
                {
                    reason = "A native chain segment value does not match its adjacent reference positions.";
                    return false;
                }
                if (Math.Abs(segmentOrigins[i] - expectedOrigin) > tolerance)
                {
                    reason = "A native chain segment origin does not verify its adjacent reference positions.";
                    return false;
                }
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Rejects NaN as well as positive and negative infinity.
        /// </summary>
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
