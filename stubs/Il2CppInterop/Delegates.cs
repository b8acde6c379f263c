// Stand-in for IL2CPP delegates (Il2CppSystem.Delegate, MulticastDelegate, Action) and
// Il2CppInterop.Runtime.DelegateSupport: an IL2CPP delegate here holds the managed delegates it calls, in order.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Il2CppSystem
{
    public class Delegate : Object
    {
        internal System.Delegate[] Calls = System.Array.Empty<System.Delegate>();

        public static Delegate Combine(Delegate a, Delegate b)
        {
            if (a == null || b == null) return a ?? b;
            return a.With(a.Calls.Concat(b.Calls).ToArray());
        }

        public static Delegate Remove(Delegate source, Delegate value)
        {
            if (source == null || value == null) return source;
            var left = source.Calls.ToList();
            foreach (var c in value.Calls) { int i = left.LastIndexOf(c); if (i >= 0) left.RemoveAt(i); }
            return left.Count == 0 ? null : source.With(left.ToArray());
        }

        // A new delegate object of the same type (its own Pointer) with the given calls.
        Delegate With(System.Delegate[] calls)
        {
            var d = (Delegate)Activator.CreateInstance(GetType(), true);
            d.Calls = calls;
            return d;
        }

        // Calls every managed delegate in order, as IL2CPP invokes a multicast delegate.
        internal void Call(params object[] args)
        {
            foreach (var c in Calls)
                try { c.DynamicInvoke(args); }
                catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class MulticastDelegate : Delegate { }

    public sealed class Action<T> : MulticastDelegate
    {
        public void Invoke(T obj) => Call(obj);
        public static implicit operator Action<T>(System.Action<T> d) => d == null ? null : new Action<T> { Calls = new System.Delegate[] { d } };
    }

    public sealed class Action<T1, T2, T3> : MulticastDelegate
    {
        public void Invoke(T1 arg1, T2 arg2, T3 arg3) => Call(arg1, arg2, arg3);
        public static Action<T1, T2, T3> operator +(Action<T1, T2, T3> a, Action<T1, T2, T3> b) => (Action<T1, T2, T3>)Combine(a, b);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        // Wraps a managed delegate into the IL2CPP delegate type; its parameters must match that type's Invoke.
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(System.Delegate @delegate) where TIl2Cpp : InteropTypes.Il2CppObjectBase
        {
            if (@delegate == null) return null;
            var invoke = typeof(TIl2Cpp).GetMethod("Invoke");
            if (!typeof(Il2CppSystem.Delegate).IsAssignableFrom(typeof(TIl2Cpp)) || invoke == null)
                throw new ArgumentException($"{typeof(TIl2Cpp)} is not a delegate");
            var want = invoke.GetParameters().Select(p => p.ParameterType);
            if (!want.SequenceEqual(@delegate.Method.GetParameters().Select(p => p.ParameterType)))
                throw new ArgumentException($"Delegate signature does not match {typeof(TIl2Cpp)}");
            var d = (Il2CppSystem.Delegate)Activator.CreateInstance(typeof(TIl2Cpp), true);
            d.Calls = new[] { @delegate };
            return (TIl2Cpp)(object)d;
        }
    }
}
