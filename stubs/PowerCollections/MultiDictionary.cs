// Stand-in for the PowerCollections library's MultiDictionary, which the package registry here does
// not serve. It holds only the members that Kit Studio calls.
using System.Collections;
using System.Collections.Generic;

namespace Wintellect.PowerCollections
{
    /// <summary>
    /// A dictionary that keeps any number of values under each key.
    /// </summary>
    public class MultiDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, ICollection<TValue>>>
    {
        private readonly Dictionary<TKey, List<TValue>> items = new Dictionary<TKey, List<TValue>>();
        private readonly bool allowDuplicateValues;

        /// <summary>
        /// With allowDuplicateValues false, a value equal to one already under the same key is not
        /// added again.
        /// </summary>
        public MultiDictionary(bool allowDuplicateValues)
        {
            this.allowDuplicateValues = allowDuplicateValues;
        }

        public void Add(TKey key, TValue value)
        {
            List<TValue> values;

            if (!this.items.TryGetValue(key, out values))
            {
                values = new List<TValue>();
                this.items.Add(key, values);
            }

            if (this.allowDuplicateValues || !values.Contains(value))
            {
                values.Add(value);
            }
        }

        public void Clear()
        {
            this.items.Clear();
        }

        /// <summary>
        /// The values under key, or an empty collection when the key has none.
        /// </summary>
        public ICollection<TValue> this[TKey key]
        {
            get
            {
                List<TValue> values;

                if (this.items.TryGetValue(key, out values))
                {
                    return values;
                }

                return new List<TValue>();
            }
        }

        public IEnumerator<KeyValuePair<TKey, ICollection<TValue>>> GetEnumerator()
        {
            foreach (KeyValuePair<TKey, List<TValue>> pair in this.items)
            {
                yield return new KeyValuePair<TKey, ICollection<TValue>>(pair.Key, pair.Value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
