using System.Collections.Generic;

namespace Fluency
{
    /// <summary>
    /// A dictionary that also keeps, for each value, the keys that map to it in the order they were set,
    /// so lookups by value need no scan.
    /// </summary>
    public class CachedDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();
        private readonly Dictionary<TValue, List<TKey>> keysByValue = new Dictionary<TValue, List<TKey>>();
        private readonly List<TKey> keysOfNull = new List<TKey>();

        public int Count
        {
            get { return items.Count; }
        }

        public TValue this[TKey key]
        {
            get { return items[key]; }
            set
            {
                TValue old;
                if (items.TryGetValue(key, out old))
                {
                    if (EqualityComparer<TValue>.Default.Equals(old, value))
                        return;
                    List<TKey> oldKeys = KeysOf(old, false);
                    oldKeys.Remove(key);
                    if (oldKeys.Count == 0 && old != null)
                        keysByValue.Remove(old);
                }
                items[key] = value;
                KeysOf(value, true).Add(key);
            }
        }

        public bool ContainsValue(TValue value)
        {
            return KeysOf(value, false).Count > 0;
        }

        /// <summary>
        /// The keys holding the value, oldest first; empty when none does.
        /// </summary>
        public IList<TKey> GetKeysForValue(TValue value)
        {
            return KeysOf(value, false).AsReadOnly();
        }

        private List<TKey> KeysOf(TValue value, bool create)
        {
            if (value == null)
                return keysOfNull;
            List<TKey> keys;
            if (!keysByValue.TryGetValue(value, out keys))
            {
                keys = new List<TKey>();
                if (create)
                    keysByValue[value] = keys;
            }
            return keys;
        }
    }
}
