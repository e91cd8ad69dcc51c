using System.Collections.Generic;

namespace JiebaNet.Segmenter.Common
{
    /// <summary>
    /// Holds keys with integer counts; for "aab", Count is 2 and Total is 3.
    /// </summary>
    public interface ICounter<T>
    {
        /// <summary>
        /// Number of all elements, i.e., sum([1 for ch in s])
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Total counts of all elements, i.e., sum([self[ch] for ch in s])
        /// </summary>
        int Total { get; }

        int this[T key] { get; set; }

        /// <summary>
        /// Eelemnts  and their counts.
        /// </summary>
        IEnumerable<KeyValuePair<T, int>> Elements { get; }
        IEnumerable<KeyValuePair<T, int>> MostCommon(int n = -1);

        void Subtract(IEnumerable<T> items);
        void Subtract(ICounter<T> other);
        void Add(IEnumerable<T> items);
        void Add(ICounter<T> other);
        /// <summary>
        /// Add and Subtract change this counter and return nothing; Union returns an ICounter.
        /// </summary>
        ICounter<T> Union(ICounter<T> other);
        void Remove(T key);
        void Clear();
        bool Contains(T key);
    }
}
