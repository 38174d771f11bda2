/*
 * Accumulates one or two unit direction vectors. A new one is accepted only while the required
 * count is unmet, its input is finite and non-zero, and it is orthogonal within tolerance to every
 * direction already held. CanAdd gives TryAdd's answer without storing anything.
 */
using System;
using System.Collections.Generic;

namespace JALNOTIA
{
    // Tracks up to two mutually orthogonal verified directions; an incompatible
    // candidate is refused immediately.
    internal sealed class JalnotiaDimensionAxisProgress
    {
        private const double OrthogonalTolerance = 1e-6;
        private readonly int required;
        private readonly List<Direction> verified = new List<Direction>(2);

        internal JalnotiaDimensionAxisProgress(int requiredCount)
        {
            // Only one or two directions are supported, so Complete means exactly that many were
            // stored.
            if (requiredCount != 1 && requiredCount != 2)
                throw new ArgumentOutOfRangeException(nameof(requiredCount), "Opening dimensions require one or two verified directions.");
            required = requiredCount;
        }

        internal int Count { get { return verified.Count; } }
        internal bool Complete { get { return Count == required; } }
        internal bool Partial { get { return Count > 0 && !Complete; } }

        /// <summary>
        /// Runs the same three checks as TryAdd in the same order, leaving the list unchanged.
        /// </summary>
        internal bool CanAdd(double x, double y)
        {
            Direction candidate;
            return Count < required
                && Normalize(x, y, out candidate)
                && Compatible(candidate);
        }

        internal bool TryAdd(double x, double y)
        {
            Direction candidate;
            if (Count >= required || !Normalize(x, y, out candidate) || !Compatible(candidate)) return false;
            verified.Add(candidate);
            return true;
        }

        /// <summary>
        /// Both vectors are unit length, so the dot product is the cosine of their angle. With (1,
        /// 0) stored, (0, 1) passes, while (1, 1) gives about 0.707 and is refused.
        /// </summary>
        private bool Compatible(Direction candidate)
        {
            foreach (var accepted in verified)
                if (Math.Abs(accepted.X * candidate.X + accepted.Y * candidate.Y) > OrthogonalTolerance)
                    return false;
            return true;
        }

        private static bool Normalize(double x, double y, out Direction direction)
        {
            direction = default(Direction);
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) return false;
            // Dividing by the larger component first keeps x*x + y*y from overflowing or
            // underflowing. For example, (3e200, 4e200) becomes (0.75, 1), length 1.25, giving
            // (0.6, 0.8).
            var scale = Math.Max(Math.Abs(x), Math.Abs(y));
            if (scale == 0.0) return false;
            x /= scale;
            y /= scale;
            var length = Math.Sqrt(x * x + y * y);
            direction = new Direction { X = x / length, Y = y / length };
            return true;
        }

        private struct Direction
        {
            internal double X;
            internal double Y;
        }
    }
}
