// Stand-in for UnityEngine's GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform and coroutines
// (YieldInstruction, WaitForSeconds, WaitForEndOfFrame, Coroutine). HostLoop drives Update/LateUpdate and the coroutines.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Attach(new Transform()); }

        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// components when the active state changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var t = typeof(T);
            // Injected types only have Il2CppInterop's pointer constructor.
            var c = (T)(t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true)
                : Activator.CreateInstance(t, IntPtr.Zero));
            // UI components need a RectTransform; Unity swaps the plain Transform for one.
            if (c is RectTransform.Needed && transform is not RectTransform) Swap(new RectTransform());
            // No Awake or OnEnable runs on the new component here, whereas Unity calls Awake, and
            // OnEnable for an enabled component on an active object, before AddComponent returns.
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in Components) if (c is T t) return t;
            return null;
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            if (c is Transform t) transform = t;
        }

        void Swap(Transform t)
        {
            var old = transform;
            Components.Remove(old);
            Attach(t);
            if (old.parent != null) t.SetParent(old.parent, false);
            foreach (var k in old.Children.ToArray()) k.SetParent(t, false);
            old.SetParent(null, false);
            old.Kill();
        }

        internal override void Kill()
        {
            if (Dead) return;
            base.Kill();
            foreach (var k in transform.Children.ToArray()) k.gameObject.Kill();
            transform.SetParent(null, false);
            foreach (var c in Components.ToArray()) c.Kill();
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr ptr) : base(ptr) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var hits = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                foreach (var c in t.gameObject.Components) if (c is T x) hits.Add(x);
                foreach (var k in t.Children) Walk(k);
            }
            Walk(transform);
            return hits.ToArray();
        }

        internal override void Kill()
        {
            if (Dead) return;
            base.Kill();
            gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr ptr) : base(ptr) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Routines = new();

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }

        // Runs the routine up to its first yield at once, as Unity does; HostLoop resumes it.
        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        {
            // Starts even when the GameObject is inactive; Unity refuses to start a coroutine on
            // an inactive object and logs an error instead.
            var c = new Coroutine(routine);
            Routines.Add(c);
            c.Step(false);
            return c;
        }

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale { get { var s = localScale; if (parent != null) { var p = parent.lossyScale; s = new(s.x * p.x, s.y * p.y, s.z * p.z); } return s; } }

        /// <summary>
        /// worldPositionStays is ignored and only the parent link changes; Unity, when it is true,
        /// adjusts the local position, rotation and scale so the world values stay the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        // Marks the components (Canvas, UI graphics) that make Unity give their GameObject a RectTransform.
        internal interface Needed { }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 anchoredPosition { get; set; }

        // Size from the parent's rect and the anchors; a root (e.g. a screen-space canvas) spans the screen.
        public Rect rect
        {
            get
            {
                Vector2 ps = parent is RectTransform p ? p.rect.size : new(Screen.width, Screen.height);
                if (parent is not RectTransform && gameObject.GetComponent<Canvas>() != null) return new Rect(-pivot.x * ps.x, -pivot.y * ps.y, ps.x, ps.y);
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public class YieldInstruction : Il2CppSystem.Object { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        // A yielded enumerator runs nested, as in Unity; the innermost is on top.
        readonly Stack<Il2CppSystem.Collections.IEnumerator> _routines = new();
        internal bool Done, AtEndOfFrame;
        internal float ResumeAt;

        internal Coroutine(Il2CppSystem.Collections.IEnumerator routine) { _routines.Push(routine); }

        // endOfFrame: this is the end-of-frame pass, the only one that resumes a WaitForEndOfFrame.
        internal void Step(bool endOfFrame)
        {
            if (Done || AtEndOfFrame != endOfFrame || Time.time < ResumeAt) return;
            AtEndOfFrame = false;
            while (!_routines.Peek().MoveNext()) { _routines.Pop(); if (_routines.Count == 0) { Done = true; return; } }
            var y = _routines.Peek().Current;
            // A yielded Coroutine takes none of these branches, so the outer routine resumes on
            // the next step without waiting for it, unlike Unity, which waits until that coroutine
            // finishes.
            if (y is Il2CppSystem.Collections.IEnumerator inner) { _routines.Push(inner); Step(endOfFrame); }
            else if (y is WaitForEndOfFrame) AtEndOfFrame = true;
            else if (y is WaitForSeconds w) ResumeAt = Time.time + w.Seconds;
        }
    }
}
