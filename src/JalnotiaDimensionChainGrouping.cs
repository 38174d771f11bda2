/*
 * Builds an order-independent key naming a chain scope, and splits projected openings into chains
 * of at most maxMembers along one axis. Items are sorted by their along coordinate. Each item then
 * extends the chain whose last member lies lowest, if the gap exceeds the tolerance, or else
 * starts a new chain. Each chain's baseline is then placed offsetFeet beyond its largest
 * perpendicular coordinate. The optional checkpoint is invoked once per item in both item loops
 * and once per chain during baseline validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALNOTIA
{
    // Groups projected openings into chains within one verified scope and gives each
    // chain a baseline outside its members.
    internal static class JalnotiaDimensionChainGrouping
    {
        internal const int MaximumMembers = 32;
        internal const int MaximumItems = 500;
        internal sealed class Item
        {
            internal double Along;
            internal double Perpendicular;
            internal string OpeningKey = "";
        }
        internal sealed class Group
        {
            internal double BaselinePerpendicular;
            internal List<int> Indices = new List<int>();
        }
        internal static string ScopeKey(bool floorMode, IEnumerable<string> hostKeys,
            string directionKey, string dimensionTypeKey)
        {
            if (hostKeys == null) throw new ArgumentNullException("hostKeys");
            var hosts = hostKeys.Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();
            if (hosts.Count == 0 || hosts.Any(string.IsNullOrWhiteSpace)
                || string.IsNullOrWhiteSpace(directionKey)
                || string.IsNullOrWhiteSpace(dimensionTypeKey))
                throw new ArgumentException("A chain scope requires verified hosts, direction and dimension type.");
            // Each part is length-prefixed, as in "2:ab", so different splits of the same
            // characters cannot yield the same key. Hosts are de-duplicated and ordinally sorted
            // first, so input order and repeats do not change it.
            return (floorMode ? "floor:" : "wall:") + Part(directionKey) + Part(dimensionTypeKey)
                + string.Concat(hosts.Select(Part));
        }
        private static string Part(string value) { return value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + value; }
        internal static bool TryGroup(IList<Item> items, double tolerance, double offsetFeet,
            int maxMembers, out List<Group> groups, out string reason, Action checkpoint = null)
        {
            groups = new List<Group>();
            reason = "Invalid chain grouping input.";
            // On any rejected input the method returns false with an empty groups list and the
            // matching reason.
            if (items == null || items.Count > MaximumItems || !Finite(tolerance) || tolerance <= 0.0
                || !Finite(offsetFeet) || offsetFeet <= 0.0 || maxMembers < 2 || maxMembers > MaximumMembers) return false;
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<int>(items.Count);
            for (var i = 0; i < items.Count; i++)
            {
                if (checkpoint != null) checkpoint();
                var item = items[i];
                if (item == null || string.IsNullOrWhiteSpace(item.OpeningKey) || !identities.Add(item.OpeningKey)
                    || !Finite(item.Along) || !Finite(item.Perpendicular))
                {
                    reason = "Every chain item requires a distinct opening identity and finite projected coordinates.";
                    return false;
                }
                order.Add(i);
            }
            // Alongside a distinct identity set, this total order makes equal
            // coordinates deterministic; no member identity is repeated in one pass.
            order.Sort((a, b) =>
            {
                var p = items[a].Along.CompareTo(items[b].Along);
                return p != 0 ? p : StringComparer.Ordinal.Compare(items[a].OpeningKey, items[b].OpeningKey);
            });
            // Finite endpoints can still span an infinite range, for example from -1e308 to 1e308,
            // so the extent is checked once after sorting.
            if (order.Count > 1 && !Finite(items[order[order.Count - 1]].Along - items[order[0]].Along))
            {
                reason = "The projected chain extent is not finite.";
                return false;
            }
            var pending = new List<PendingGroup>();
            var chainEnds = new SortedSet<PendingGroup>(Comparer<PendingGroup>.Create((a, b) =>
            {
                // The comparator is a valid total order: coordinate, then creation.
                // Duplicate coordinates therefore attach deterministically.
                var p = a.LastAlong.CompareTo(b.LastAlong);
                return p != 0 ? p : a.Order.CompareTo(b.Order);
            }));
            // Equal chain ends remain in creation order; a full chain is never extended.
            foreach (var index in order)
            {
                if (checkpoint != null) checkpoint();
                var item = items[index];
                var group = chainEnds.Count == 0 ? null : chainEnds.Min;
                // A gap within the tolerance starts a new chain instead. With tolerance 1 and
                // along values 0, 0.5 and 3: 0 starts chain A, 0.5 is too close to A and starts
                // chain B, and 3 extends A, giving {0, 3} and {0.5}.
                if (group == null || item.Along - group.LastAlong <= tolerance)
                {
                    group = new PendingGroup { Order = pending.Count, LastAlong = item.Along, MaximumPerpendicular = item.Perpendicular };
                    pending.Add(group);
                }
                else chainEnds.Remove(group);
                group.Indices.Add(index);
                group.LastAlong = item.Along;
                group.MaximumPerpendicular = Math.Max(group.MaximumPerpendicular, item.Perpendicular);
                if (group.Indices.Count < maxMembers) chainEnds.Add(group);
            }
            // Every baseline is validated before any group is published, so a failure leaves
            // groups empty.
            foreach (var group in pending)
            {
                if (checkpoint != null) checkpoint();
                var baseline = group.MaximumPerpendicular + offsetFeet;
                // When offsetFeet is tiny relative to the perpendicular magnitude, the sum rounds
                // back to the maximum and would not lie outside the chain.
                if (!Finite(baseline) || baseline <= group.MaximumPerpendicular) {
                    reason = "A finite baseline outside the group could not be represented.";
                    return false;
                }
            }
            foreach (var group in pending)
                groups.Add(new Group { Indices = group.Indices.ToList(), BaselinePerpendicular = group.MaximumPerpendicular + offsetFeet });
            reason = "";
            return true;
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Working state for one chain while grouping. Order is its index in pending, and LastAlong
        /// and MaximumPerpendicular are updated as members are appended.
        /// </summary>
        private sealed class PendingGroup
        {
            internal int Order;
            internal double LastAlong, MaximumPerpendicular;
            internal readonly List<int> Indices = new List<int>();
        }
    }
}
