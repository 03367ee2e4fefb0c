/*
 * Checks the in-place set operations and set comparisons of ConcurrentHashSet against known
 * results. The argument sequences hold duplicates, missing items and letter-case variants on
 * purpose.
 */
using System;
using System.Linq;
using SPAD.neXt.Globals;
using Xunit;

namespace SPADPlugin.Tests
{
    public class ConcurrentHashSetTests
    {
        [Fact]
        public void ExceptIntersectAndSymmetricExceptChangeTheSet()
        {
            // Each result is sorted before it is compared, so the assertions do not depend on
            // enumeration order.
            var set = new ConcurrentHashSet<int>(new[] { 1, 2, 3, 4 });
            // The duplicate 1 and the absent 5 in the argument change nothing beyond removing 1,
            // which leaves {2,3,4}.
            set.ExceptWith(new[] { 1, 1, 5 });
            Assert.Equal(new[] { 2, 3, 4 }, set.OrderBy(x => x));
            // This keeps only the items the argument also holds: {2,3,4} with {2,3,9} gives {2,3}.
            set.IntersectWith(new[] { 2, 3, 3, 9 });
            Assert.Equal(new[] { 2, 3 }, set.OrderBy(x => x));
            // This toggles each distinct argument item: 3 leaves, and 4 joins once despite
            // appearing twice, giving {2,4}.
            set.SymmetricExceptWith(new[] { 3, 4, 4 });
            Assert.Equal(new[] { 2, 4 }, set.OrderBy(x => x));
            Assert.Throws<ArgumentNullException>(() => set.IntersectWith(null));
        }

        [Fact]
        public void ComparisonsUseTheSetsComparerAndCountDuplicatesOnce()
        {
            // With OrdinalIgnoreCase, "A" and "a" are one element, so every comparison below
            // ignores letter case.
            var set = new ConcurrentHashSet<string>(new[] { "a", "b" }, StringComparer.OrdinalIgnoreCase);
            Assert.True(set.IsSubsetOf(new[] { "A", "b" }));
            Assert.False(set.IsSubsetOf(new[] { "a" }));
            // {"A","b","b"} has only two distinct items, the same as the set, so it is not a
            // proper subset.
            Assert.False(set.IsProperSubsetOf(new[] { "A", "b", "b" }));
            Assert.True(set.IsProperSubsetOf(new[] { "a", "b", "c" }));
            Assert.True(set.IsSupersetOf(new[] { "B", "b" }));
            // {"B","b"} collapses to {b}, which the set strictly contains.
            Assert.True(set.IsProperSupersetOf(new[] { "B", "b" }));
            Assert.False(set.IsProperSupersetOf(new[] { "a", "B" }));
            Assert.True(set.SetEquals(new[] { "a", "A", "B" }));
            // An empty set is a subset of an empty sequence but not a proper subset of it.
            Assert.True(new ConcurrentHashSet<string>().IsSubsetOf(new string[0]));
            Assert.False(new ConcurrentHashSet<string>().IsProperSubsetOf(new string[0]));
        }
    }
}
