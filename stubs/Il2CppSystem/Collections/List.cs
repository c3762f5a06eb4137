// Stand-in for Il2CppSystem.Collections.Generic.List<T>: a real list.
using System.Collections;

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IList<T>, IReadOnlyList<T>
    {
        private readonly global::System.Collections.Generic.List<T> _items;

        public List()
        {
            _items = new();
        }

        public List(int capacity)
        {
            _items = new(capacity);
        }

        public List(IEnumerable<T> items)
        {
            // A null sequence gives an empty list in this stub, whereas the game's List<T>, like
            // .NET's, throws on a null collection.
            _items = new(items ?? global::System.Linq.Enumerable.Empty<T>());
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public void Insert(int index, T item) => _items.Insert(index, item);

        public bool Remove(T item) => _items.Remove(item);

        public void RemoveAt(int index) => _items.RemoveAt(index);

        /// <summary>
        /// This stub's RemoveAll and Find take a managed System.Predicate&lt;T&gt;, whereas the
        /// game's List&lt;T&gt; takes an Il2CppSystem.Predicate&lt;T&gt;.
        /// </summary>
        public int RemoveAll(System.Predicate<T> match) => _items.RemoveAll(match);

        public void Clear() => _items.Clear();

        public bool Contains(T item) => _items.Contains(item);

        public int IndexOf(T item) => _items.IndexOf(item);

        public T Find(System.Predicate<T> match) => _items.Find(match);

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> ToArray() => new(_items.ToArray());

        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
