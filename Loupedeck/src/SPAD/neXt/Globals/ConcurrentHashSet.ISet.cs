/*
 * Finishes the ISet operations by copying other into a HashSet once, then working element by
 * element through this set's Add, Remove, RemoveWhere and Contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SPAD.neXt.Globals
{
    /// <summary>
    /// The rest of ISet: each compares through the set's own comparer, and duplicates in other count
    /// once.
    /// </summary>
    public partial class ConcurrentHashSet<TElement>
    {
        private HashSet<TElement> ToSet(IEnumerable<TElement> other)
        {
            if (other is null) throw new ArgumentNullException(nameof(other));
            return new HashSet<TElement>(other, _internal.Comparer);
        }

        public void ExceptWith(IEnumerable<TElement> other)
        {
            foreach (TElement element in ToSet(other)) Remove(element);
        }

        public void IntersectWith(IEnumerable<TElement> other)
        {
            var keep = ToSet(other);
            RemoveWhere(element => !keep.Contains(element));
        }

        public void SymmetricExceptWith(IEnumerable<TElement> other)
        {
            foreach (TElement element in ToSet(other))
            {
                // A false Remove means the element was absent, so it is added: this {1,2} with
                // other {2,3} becomes {1,3}.
                if (!Remove(element)) Add(element);
            }
        }

        public bool IsSubsetOf(IEnumerable<TElement> other)
        {
            var set = ToSet(other);
            return this.All(set.Contains);
        }

        public bool IsProperSubsetOf(IEnumerable<TElement> other)
        {
            var set = ToSet(other);
            // Other must be strictly larger and hold every element here: {1} against {1,2} passes,
            // but {1,2} against {1,2} fails on the count.
            return set.Count > Count && this.All(set.Contains);
        }

        public bool IsSupersetOf(IEnumerable<TElement> other) => ToSet(other).All(Contains);

        public bool IsProperSupersetOf(IEnumerable<TElement> other)
        {
            var set = ToSet(other);
            // With other {1} and this {1,2}, the count 1 < 2 holds and 1 is contained, so the
            // result is true.
            return set.Count < Count && set.All(Contains);
        }
    }
}
