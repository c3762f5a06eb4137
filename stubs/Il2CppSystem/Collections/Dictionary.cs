// Stand-in for Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue>: a real dictionary.
using System.Collections;

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// Wraps a managed dictionary and implements the .NET dictionary interfaces. The interop class
    /// instead wraps a native IL2CPP dictionary and does not implement those interfaces.
    /// </summary>
    public class Dictionary<TKey, TValue> : Object, IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        private readonly global::System.Collections.Generic.Dictionary<TKey, TValue> _items;

        public Dictionary()
        {
            _items = new();
        }

        public Dictionary(IDictionary<TKey, TValue> items)
        {
            _items = new(items);
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public global::System.Collections.Generic.Dictionary<TKey, TValue>.ValueCollection Values => _items.Values;

        ICollection<TKey> IDictionary<TKey, TValue>.Keys => _items.Keys;

        ICollection<TValue> IDictionary<TKey, TValue>.Values => _items.Values;

        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => _items.Keys;

        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => _items.Values;

        public void Add(TKey key, TValue value) => _items.Add(key, value);

        public bool Remove(TKey key) => _items.Remove(key);

        public bool ContainsKey(TKey key) => _items.ContainsKey(key);

        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);

        public void Clear() => _items.Clear();

        public void Add(KeyValuePair<TKey, TValue> item) => _items.Add(item.Key, item.Value);

        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_items).Contains(item);

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)_items).CopyTo(array, arrayIndex);

        public bool Remove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_items).Remove(item);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
