// Stand-in for Il2CppSystem.Collections.Generic.HashSet<T>: a real set.
using System.Collections;

namespace Il2CppSystem.Collections.Generic
{
    public class HashSet<T> : Object, ISet<T>, IReadOnlyCollection<T>
    {
        private readonly global::System.Collections.Generic.HashSet<T> _items;

        public HashSet()
        {
            _items = new();
        }

        public HashSet(IEnumerable<T> items)
        {
            _items = new(items);
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public bool Add(T item) => _items.Add(item);

        void ICollection<T>.Add(T item) => _items.Add(item);

        public bool Remove(T item) => _items.Remove(item);

        public void Clear() => _items.Clear();

        public bool Contains(T item) => _items.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        public void ExceptWith(IEnumerable<T> other) => _items.ExceptWith(other);

        public void IntersectWith(IEnumerable<T> other) => _items.IntersectWith(other);

        public bool IsProperSubsetOf(IEnumerable<T> other) => _items.IsProperSubsetOf(other);

        public bool IsProperSupersetOf(IEnumerable<T> other) => _items.IsProperSupersetOf(other);

        public bool IsSubsetOf(IEnumerable<T> other) => _items.IsSubsetOf(other);

        public bool IsSupersetOf(IEnumerable<T> other) => _items.IsSupersetOf(other);

        public bool Overlaps(IEnumerable<T> other) => _items.Overlaps(other);

        public bool SetEquals(IEnumerable<T> other) => _items.SetEquals(other);

        public void SymmetricExceptWith(IEnumerable<T> other) => _items.SymmetricExceptWith(other);

        public void UnionWith(IEnumerable<T> other) => _items.UnionWith(other);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
