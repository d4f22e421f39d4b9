using System;
using System.Collections.Generic;
using System.Linq;
using TubeBase.SystemQueues;

namespace TubeBase.LinqExtensions
{
    /// <summary>
    /// Grouping of entries that are equal within a tolerance.
    /// </summary>
    public static class nqLinqEx
    {
        /// <summary>
        /// Groups the indices of the entries whose keys are equal, within aTolerance, to the key of
        /// the first entry of a group. The groups and their indices keep the order of the source.
        /// </summary>
        public static List<IGrouping<TKey, int>> IdxGroupWithTolerance<T, TKey, E>(IEnumerable<T> aSource, E aTolerance, Func<T, TKey> aKeySelector)
            where TKey : IEquatableWithTolerance<TKey, E>
        {
            var groups = new List<nqIdxGroup<TKey>>();
            var index = 0;
            foreach (var item in aSource)
            {
                var key = aKeySelector(item);
                var group = groups.FirstOrDefault(g => g.Key.EqualsWithTolerance(key, aTolerance));
                if (group == null)
                {
                    group = new nqIdxGroup<TKey>(key);
                    groups.Add(group);
                }

                group.Indices.Add(index++);
            }

            return groups.Cast<IGrouping<TKey, int>>().ToList();
        }

        /// <summary>
        /// The indices to remove so that one entry (the first) of each group stays in aSource.
        /// </summary>
        public static List<int> GetRemovableIndicies<T, TKey>(IEnumerable<IGrouping<TKey, int>> aGroups, IEnumerable<T> aSource)
        {
            var count = aSource.Count();
            return aGroups.SelectMany(g => g.Skip(1)).Where(i => i < count).OrderBy(i => i).ToList();
        }

        private class nqIdxGroup<TKey> : IGrouping<TKey, int>
        {
            public nqIdxGroup(TKey aKey)
            {
                Key = aKey;
            }

            public TKey Key { get; }

            public List<int> Indices { get; } = new List<int>();

            public IEnumerator<int> GetEnumerator()
            {
                return Indices.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
