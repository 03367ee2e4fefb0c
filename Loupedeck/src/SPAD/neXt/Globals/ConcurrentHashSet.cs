/*
 * Implements a set as the keys of a ConcurrentDictionary whose values are all null. Single-element
 * operations map onto one dictionary call each. UnionWith and RemoveWhere act element by element,
 * so other threads can change the set between steps.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SPAD.neXt.Globals
{

#nullable enable
    // it seems Microsoft does not provide ConcurrentHashSet TElement
    // so its contructed from ConcurrentDictionary

    public partial class ConcurrentHashSet<TElement> : ISet<TElement>
    {
        private readonly ConcurrentDictionary<TElement, object?> _internal;
        public ConcurrentHashSet() => _internal = new ConcurrentDictionary<TElement, object?>();

        public ConcurrentHashSet(IEnumerable<TElement>? elements)
        {
            _internal = new ConcurrentDictionary<TElement, object?>();
            if (elements is not null) UnionWith(elements);
        }

        public ConcurrentHashSet(IEqualityComparer<TElement>? comparer) => _internal = new ConcurrentDictionary<TElement, object?>(comparer);

        public ConcurrentHashSet(IEnumerable<TElement>? elements, IEqualityComparer<TElement>? comparer)
        {
            _internal = new ConcurrentDictionary<TElement, object?>(comparer);
            if (elements is not null) UnionWith(elements);
        }

        public void UnionWith(IEnumerable<TElement> other)
        {
            if (other is null) throw new ArgumentNullException(nameof(other));
            // ToList snapshots other first, so passing this set itself does not add to the
            // sequence being enumerated.
            foreach (TElement element in other.ToList()) Add(element);
        }

        public bool Overlaps(IEnumerable<TElement> other)
        {
            // Returns false for an empty other.
            return other.Any(otherElement => _internal.ContainsKey(otherElement));
        }

        public bool SetEquals(IEnumerable<TElement> other)
        {
            // Duplicates in other count once, so {a, a} against {a} gives true.
            int otherCount = 0;
            int selfCount = Count;

            // Distinct uses the set's own comparer, so elements the set treats as equal count
            // once. The first element not in the set returns false.
            foreach (var element in other.Distinct(_internal.Comparer))
            {
                otherCount++;
                if (!_internal.ContainsKey(element)) return false;
            }

            // All distinct elements were found to be members, so equal counts mean equal sets. For
            // example, self {a, b} against {a} gives 1 versus 2, which is false.
            return otherCount == selfCount;
        }

        /// <summary>
        /// Returns false and leaves the set unchanged when the item is already present.
        /// </summary>
        public bool Add(TElement item) => _internal.TryAdd(item, null);

        public void Clear() => _internal.Clear();

        void ICollection<TElement>.Add(TElement item) => Add(item);

        public bool Contains(TElement item) => _internal.ContainsKey(item);

        public void CopyTo(TElement[] array, int arrayIndex) => _internal.Keys.CopyTo(array, arrayIndex);

        public bool Remove(TElement item) => _internal.TryRemove(item, out _);

        public int Count => _internal.Count;

        public bool IsReadOnly => false;

        public IEnumerator<TElement> GetEnumerator() => _internal.Keys.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void RemoveWhere(Func<TElement, bool> predicate)
        {
            // Matching keys are collected with ToList before any removal, so the dictionary is not
            // changed during filtering.
            _internal.Keys.Where(x => predicate(x)).ToList().ForEach(x => _internal.TryRemove(x, out _));
        }
    }
}
