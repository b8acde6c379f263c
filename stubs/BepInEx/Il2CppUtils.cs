// Stand-in for BepInEx.Unity.IL2CPP's helpers: WrapToIl2Cpp turns a managed iterator into an IL2CPP
// IEnumerator that MonoBehaviour.StartCoroutine can run; the other imported namespaces hold a marker only.
using System;
using Il2CppSystem.Collections;

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        public static IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) => new Il2CppManagedEnumerator(self);
    }

    public class Il2CppManagedEnumerator : IEnumerator
    {
        readonly System.Collections.IEnumerator _enumerator;

        public Il2CppManagedEnumerator(System.Collections.IEnumerator enumerator) =>
            _enumerator = enumerator ?? throw new ArgumentNullException(nameof(enumerator));

        // A yielded managed iterator is wrapped too, so nested coroutines run as in the game.
        public override Il2CppSystem.Object Current => _enumerator.Current switch
        {
            null => null,
            System.Collections.IEnumerator inner => inner.WrapToIl2Cpp(),
            Il2CppSystem.Object o => o,
            var other => throw new NotSupportedException($"{other.GetType()} cannot be yielded to IL2CPP"),
        };

        public override bool MoveNext() => _enumerator.MoveNext();
        public override void Reset() => _enumerator.Reset();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils { internal static class Marker { } }
namespace BepInEx.Unity.IL2CPP.UnityEngine { internal static class Marker { } }
