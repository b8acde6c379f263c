// Stand-in for Il2CppInterop.Runtime.InteropTypes.Arrays: IL2CPP arrays, here wrapping a .NET array of
// fixed length.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        readonly T[] _items;

        protected Il2CppArrayBase(T[] items) => _items = items ?? throw new ArgumentNullException(nameof(items));

        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array._items.Clone();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] arr) : base((T[])arr.Clone()) { }

        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        /// <summary>
        /// Only the copying constructor exists here; Il2CppInterop's reference array also has a
        /// size constructor and an implicit conversion from T[].
        /// </summary>
        public Il2CppReferenceArray(T[] arr) : base((T[])arr.Clone()) { }
    }
}
