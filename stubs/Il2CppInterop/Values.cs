// Stand-in for the IL2CPP value types the plug-in touches: Il2CppSystem.DateTime (ticks) and
// Il2CppSystem.ReadOnlySpan<T> (a copy of the items it was made from).
namespace Il2CppSystem
{
    public struct DateTime
    {
        public DateTime(long ticks) => Ticks = ticks;

        public long Ticks { get; }
        public int Year => new System.DateTime(Ticks).Year;
        public int Month => new System.DateTime(Ticks).Month;
        public int Day => new System.DateTime(Ticks).Day;
    }

    public sealed class ReadOnlySpan<T> : Object
    {
        readonly T[] _items;

        public ReadOnlySpan(T[] array) => _items = (T[])array.Clone();

        public override string ToString() => _items is char[] c ? new string(c) : base.ToString();
    }
}
