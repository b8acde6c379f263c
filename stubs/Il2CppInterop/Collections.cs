// Stand-in for Il2CppSystem.Collections(.Generic): the interop turns IL2CPP interfaces into classes, so here
// ICollection, IList and IEnumerator are base classes and TryCast to them is a plain type check. List<T>
// and Dictionary<TKey, TValue> wrap the .NET ones.
namespace Il2CppSystem.Collections
{
    public abstract class ICollection : Object
    {
        public abstract int Count { get; }
    }

    public abstract class IList : ICollection
    {
        public Object this[int index] => ItemAt(index);
        protected abstract Object ItemAt(int index);
    }

    public abstract class IEnumerator : Object
    {
        public abstract Object Current { get; }
        public abstract bool MoveNext();
        public abstract void Reset();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : IList
    {
        readonly System.Collections.Generic.List<T> _items = new();

        public override int Count => _items.Count;
        public new T this[int index] { get => _items[index]; set => _items[index] = value; }
        protected override Object ItemAt(int index) => _items[index] as Object;

        public void Add(T item) => _items.Add(item);
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : ICollection
    {
        readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public override int Count => _items.Count;
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }
}
