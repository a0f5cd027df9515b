using System;
using System.Collections.Generic;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// An IComparer made from a comparison delegate, for OrderBy and Sort.
    /// </summary>
    public class DelegatedComparer<T> : IComparer<T>
    {
        private readonly Func<T, T, int> _compare;

        public DelegatedComparer(Func<T, T, int> compare)
        {
            _compare = compare;
        }

        public int Compare(T x, T y) => _compare(x, y);
    }
}
