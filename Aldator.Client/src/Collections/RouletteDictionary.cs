using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Collections
{
    /// <summary>
    /// A dictionary that can also hand out one of its values at random.
    /// </summary>
    internal class RouletteDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        private static readonly Random s_random = new Random();

        public RouletteDictionary(IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
        }

        /// <summary>
        /// A random value; throws InvalidOperationException when the dictionary is empty.
        /// </summary>
        public TValue GetRandomValue()
        {
            return GetRandomValue(v => true);
        }

        /// <summary>
        /// A random value among those that match; throws InvalidOperationException when none matches.
        /// </summary>
        public TValue GetRandomValue(Func<TValue, bool> predicate)
        {
            var candidates = Values.Where(predicate).ToList();
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("No value matches.");
            }

            lock (s_random)
            {
                return candidates[s_random.Next(candidates.Count)];
            }
        }
    }
}
