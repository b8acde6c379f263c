// Stand-in for Il2CppInterop's runtime base types (Il2CppInterop.Runtime.InteropTypes): in the game every
// managed wrapper of an IL2CPP object derives from Il2CppObjectBase. Here Pointer is a stable, unique id per
// object and TryCast/Cast are real .NET type checks.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x10000;
        readonly IntPtr _ptr;

        // A zero pointer stands for "a new IL2CPP object": it gets a fresh id.
        public Il2CppObjectBase(IntPtr pointer) =>
            _ptr = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Add(ref _next, 16));

        protected Il2CppObjectBase() : this(IntPtr.Zero) { }

        public IntPtr Pointer => _ptr;
        public bool WasCollected { get; internal set; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T ?? CastTo(typeof(T)) as T;

        // A class that stands for an IL2CPP interface the object implements gives its view here.
        protected virtual Il2CppObjectBase CastTo(Type type) => null;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => Type.Of(GetType());
    }
}
