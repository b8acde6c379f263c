// Stand-in for Il2CppInterop.Runtime.Injection.ClassInjector: there is no IL2CPP runtime to tell, so
// registering only checks, as the interop does, that the type derives from an IL2CPP type.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            if (!typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} doesn't derive from an IL2CPP type and can't be injected");
        }
    }
}
