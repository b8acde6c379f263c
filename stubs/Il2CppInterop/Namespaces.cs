// Stand-in for Il2CppInterop namespaces the plug-in imports without using anything from them
// (Il2CppInterop.Runtime.Runtime, .Startup, .InteropTypes.Fields); an internal marker keeps each namespace.
namespace Il2CppInterop.Runtime.Runtime { internal static class Marker { } }
namespace Il2CppInterop.Runtime.Startup { internal static class Marker { } }
namespace Il2CppInterop.Runtime.InteropTypes.Fields { internal static class Marker { } }
