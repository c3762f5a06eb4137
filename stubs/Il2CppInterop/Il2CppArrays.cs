// Stand-in for Il2CppInterop's array wrappers (Il2CppArrayBase, Il2CppReferenceArray, Il2CppStructArray, Il2CppStringArray): real managed arrays.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IList<T>, IReadOnlyList<T>
    {
        protected T[] Items;

        public Il2CppArrayBase() : this(0L)
        {
        }

        public Il2CppArrayBase(long size)
        {
            Items = new T[size];
        }

        public Il2CppArrayBase(T[] items)
        {
            Items = items ?? Array.Empty<T>();
        }

        /// <summary>
        /// The pointer goes to the base, but the array stays empty, unlike Il2CppInterop, which
        /// reads the native array's length and items.
        /// </summary>
        public Il2CppArrayBase(IntPtr pointer) : base(pointer)
        {
            Items = Array.Empty<T>();
        }

        public int Length => Items.Length;

        public int Count => Items.Length;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public T[] ToArray() => (T[])Items.Clone();

        /// <summary>
        /// Add grows the array by one here, unlike Il2CppInterop's fixed-size wrapper, which throws
        /// on Add.
        /// </summary>
        public void Add(T item)
        {
            Array.Resize(ref Items, Items.Length + 1);
            Items[^1] = item;
        }

        public Span<T> AsSpan() => Items.AsSpan();

        public int IndexOf(T item) => Array.IndexOf(Items, item);

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        void IList<T>.Insert(int index, T item) => throw new NotSupportedException("Arrays have a fixed size.");

        void IList<T>.RemoveAt(int index) => throw new NotSupportedException("Arrays have a fixed size.");

        void ICollection<T>.Clear() => Array.Clear(Items, 0, Items.Length);

        bool ICollection<T>.Remove(T item) => throw new NotSupportedException("Arrays have a fixed size.");

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(size)
        {
        }

        public Il2CppReferenceArray(T[] items) : base(items)
        {
        }

        public Il2CppReferenceArray(IntPtr pointer) : base(pointer)
        {
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(size)
        {
        }

        public Il2CppStructArray(T[] items) : base(items)
        {
        }

        public Il2CppStructArray(IntPtr pointer) : base(pointer)
        {
        }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(size)
        {
        }

        public Il2CppStringArray(string[] items) : base(items)
        {
        }

        public Il2CppStringArray(IntPtr pointer) : base(pointer)
        {
        }
    }
}
