// Stand-in for namespaces of the game's assemblies that the plug-in imports without using a type from them.
namespace SI { internal static class Marker { } }
namespace SI.GameUI { internal static class Marker { } }
namespace SI.Bindable.Reference { internal static class Marker { } }
namespace FM.UI.Elements { internal static class Marker { } }
namespace Il2CppSI.Bindable { internal static class Marker { } }
namespace Il2CppSI.Bindable.Reference { internal static class Marker { } }
namespace Il2CppFM { internal static class Marker { } }
namespace Il2CppScrollRectPlus { internal static class Marker { } }
