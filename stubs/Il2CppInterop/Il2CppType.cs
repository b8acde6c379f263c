// Stand-in for Il2CppInterop.Runtime.Il2CppType and Il2CppSystem.Type: one Type object per .NET type, named
// as IL2CPP names it (the interop's "Il2Cpp" namespace prefix removed).
using System.Collections.Concurrent;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Type : Object
    {
        static readonly ConcurrentDictionary<System.Type, Type> All = new();
        readonly System.Type _type;

        Type(System.Type type) => _type = type;

        internal static Type Of(System.Type type) => All.GetOrAdd(type, t => new Type(t));

        public string Name => _type.Name;
        public string FullName => _type.FullName is { } n && n.StartsWith("Il2Cpp") ? n.Substring(6) : _type.FullName;

        public bool IsAssignableFrom(Type c) => c != null && _type.IsAssignableFrom(c._type);
    }
}
