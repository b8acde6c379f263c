// Stand-in for UnityEngine.Object, HideFlags, ScriptableObject and Resources: every live object sits in a registry
// that Resources.FindObjectsOfTypeAll reads; Destroy takes effect at the end of the frame (HostLoop.Step), as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> Live = new();
        static readonly List<Object> Doomed = new();
        static int _ids;
        readonly int _id = --_ids;
        internal bool Dead;

        public Object() { lock (Live) Live.Add(this); }
        public Object(IntPtr ptr) : base(ptr) { lock (Live) Live.Add(this); }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // Unity's null check: a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => a is null || a.Dead ? b is null || b.Dead : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null || o.Dead);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Dead;
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj) { if (obj is not null && !obj.Dead) lock (Doomed) Doomed.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj is not null && !obj.Dead) obj.Kill(); }
        /// <summary>
        /// Does nothing here; Unity moves the object's root GameObject into its DontDestroyOnLoad
        /// scene so that later scene loads keep it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // A new object (own id and pointer) with a copy of the original's fields: collections are copied, references to
        // other objects are kept, as Unity copies serialized data.
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only field values are copied, so a cloned GameObject's component list holds the
            // original's own components and transform, whereas Unity clones every component and
            // the whole child hierarchy.
            var copy = (T)Activator.CreateInstance(original.GetType(), true);
            for (var t = original.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(original);
                    if (v is Array a) v = a.Clone();
                    else if (v is ICollection && v.GetType().IsGenericType) v = Activator.CreateInstance(v.GetType(), v);
                    f.SetValue(copy, v);
                }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal virtual void Kill()
        {
            if (Dead) return;
            lock (Live) Live.RemoveAt(Live.FindIndex(o => ReferenceEquals(o, this)));
            Dead = true;
        }

        internal static void FlushDestroyed()
        {
            Object[] due;
            lock (Doomed) { due = Doomed.ToArray(); Doomed.Clear(); }
            foreach (var o in due) if (!o.Dead) o.Kill();
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr ptr) : base(ptr) { }
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        {
            var hits = new List<Object>();
            lock (Object.Live) foreach (var o in Object.Live) if (type.IsAssignableFrom(o.GetIl2CppType())) hits.Add(o);
            return new Il2CppReferenceArray<Object>(hits.ToArray());
        }
    }
}
