// Stand-in for UnityEngine.UIElements' CallbackEventHandler, Focusable and VisualElement: a real element tree
// (hierarchy, name, class list, inline style), callbacks with trickle-down/bubble-up dispatch, and a plain
// flexbox-like layout computed on demand (see Layout.cs) with the transforms behind worldBound.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class CallbackEventHandler : Il2CppSystem.Object, IEventHandler
    {
        readonly List<(Type Type, Delegate Callback, TrickleDown Phase)> _callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (!_callbacks.Exists(c => c.Callback.Equals(callback) && c.Phase == useTrickleDown))
                _callbacks.Add((typeof(TEventType), callback, useTrickleDown));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => _callbacks.RemoveAll(c => c.Callback.Equals(callback) && c.Phase == useTrickleDown);

        public abstract void SendEvent(EventBase e);

        internal void Invoke(EventBase e, TrickleDown phase)
        {
            foreach (var c in _callbacks.ToArray())
                if (c.Phase == phase && c.Type == e.GetType()) e.Call(c.Callback);
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public abstract FocusController focusController { get; }
    }

    public partial class VisualElement : Focusable
    {
        public enum MeasureMode { Undefined, Exactly, AtMost }

        // Bumped by every change that can move or resize something; a tree lays itself out again when read after one.
        internal static int Version;
        internal static void Changed() => Version++;

        internal readonly List<VisualElement> Kids = new();
        internal VisualElement Up;
        internal RuntimePanel OwnerPanel;   // set on a panel's visualTree only
        readonly List<string> _classes = new();
        readonly InlineStyle _style = new();
        bool _enabled = true;

        public string name { get; set; } = "";
        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; } = "";
        public object userData { get; set; }
        public IStyle style => _style;
        public VisualElementStyleSheetSet styleSheets => new(this);
        internal readonly List<StyleSheet> Sheets = new();
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public Hierarchy hierarchy => new(this);
        public VisualElement parent => Up;
        public virtual VisualElement contentContainer => this;

        public IPanel panel
        {
            get
            {
                var r = this;
                while (r.Up != null) r = r.Up;
                return r.OwnerPanel;
            }
        }

        public override FocusController focusController => panel?.focusController;

        // The logical children: those of the content container.
        public int childCount => contentContainer.Kids.Count;
        public VisualElement this[int index] => contentContainer.Kids[index];
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => contentContainer.Kids.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer.Kids;
        public void Add(VisualElement child) => contentContainer.hierarchy.Add(child);
        public void Insert(int index, VisualElement element) => contentContainer.hierarchy.Insert(index, element);
        public void Remove(VisualElement element) => contentContainer.hierarchy.Remove(element);
        public void RemoveAt(int index) => contentContainer.hierarchy.Remove(contentContainer.Kids[index]);
        public void Clear() => contentContainer.hierarchy.Clear();
        public void RemoveFromHierarchy() => Up?.hierarchy.Remove(this);
        public void BringToFront() { if (Up != null) Up.hierarchy.Insert(Up.Kids.Count, this); }

        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.Up) if (e == this) return true;
            return false;
        }

        public void AddToClassList(string className) { if (!_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }

        public Il2CppSystem.Collections.Generic.List<string> GetClasses()
        {
            var l = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (var c in _classes) l.Add(c);
            return l;
        }

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool enabledInHierarchy => _enabled && (Up?.enabledInHierarchy ?? true);

        public void SetEnabled(bool value)
        {
            _enabled = value;
            EnableInClassList("unity-disabled", !value);
        }

        // Pointer events go to the element under their position, others to this one; then trickle down from the
        // root, run at the target and bubble back up.
        public override void SendEvent(EventBase e)
        {
            // With no panel the event is still delivered here, to this element and its ancestors,
            // unlike Unity, which drops events sent to an element that is not in a panel.
            var p = panel as RuntimePanel;
            if (e.target == null)
                e.target = e.At is { } at && p != null ? p.Pick(at) ?? p.visualTree : this;
            var target = (VisualElement)e.target;
            var path = new List<VisualElement>();
            for (var x = target; x != null; x = x.Up) path.Add(x);
            for (int i = path.Count - 1; i > 0 && !e.isPropagationStopped; i--) path[i].Deliver(e, TrickleDown.TrickleDown);
            if (!e.isPropagationStopped) target.Deliver(e, TrickleDown.TrickleDown);
            for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Deliver(e, TrickleDown.NoTrickleDown);
            e.currentTarget = null;
            p?.Dispatched(e, target);
        }

        void Deliver(EventBase e, TrickleDown phase)
        {
            e.currentTarget = this;
            e.Reached(this);
            Invoke(e, phase);
        }

        // Copies what an element is made of (not its children) for VisualTreeAsset's copies; controls add their own.
        protected internal virtual void CopyFrom(VisualElement from)
        {
            name = from.name;
            pickingMode = from.pickingMode;
            tooltip = from.tooltip;
            userData = from.userData;
            focusable = from.focusable;
            _enabled = from._enabled;
            foreach (var c in from._classes) AddToClassList(c);
            foreach (var kv in from._style.Values) _style.Values[kv.Key] = kv.Value;
        }

        public override string ToString() => $"{GetType().Name} {name} ({layout.x:0.#}, {layout.y:0.#}, {layout.width:0.#}, {layout.height:0.#})";
    }

    public class StyleSheet : ScriptableObject { }

    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement _owner;
        internal VisualElementStyleSheetSet(VisualElement owner) => _owner = owner;
        public int count => _owner.Sheets.Count;
        public void Add(StyleSheet styleSheet) { if (!_owner.Sheets.Contains(styleSheet)) _owner.Sheets.Add(styleSheet); }
    }

    public struct Hierarchy
    {
        readonly VisualElement _owner;
        internal Hierarchy(VisualElement owner) => _owner = owner;

        public VisualElement parent => _owner.Up;
        public int childCount => _owner.Kids.Count;
        public VisualElement this[int index] => _owner.Kids[index];
        public int IndexOf(VisualElement element) => _owner.Kids.IndexOf(element);
        public void Add(VisualElement child) => Insert(_owner.Kids.Count, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot insert null child");
            if (child.Contains(_owner)) throw new ArgumentException("Cannot insert an element into itself or its own descendant");
            if (child.Up == _owner && _owner.Kids.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            if (index < 0 || index > _owner.Kids.Count) throw new ArgumentOutOfRangeException(nameof(index));
            _owner.Kids.Insert(index, child);
            child.Up = _owner;
            VisualElement.Changed();
        }

        public void Remove(VisualElement child)
        {
            if (child == null || child.Up != _owner) throw new ArgumentException("This VisualElement is not my child");
            _owner.Kids.Remove(child);
            child.Up = null;
            VisualElement.Changed();
        }

        public void Clear()
        {
            while (_owner.Kids.Count > 0) Remove(_owner.Kids[^1]);
        }
    }

    // Queries over an element and its descendants (the element itself included), depth first, by name and class.
    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
        {
            if (e == null) return null;
            if (Matches(e, name, className)) return e;
            foreach (var k in e.Kids)
                if (Q(k, name, className) is { } hit) return hit;
            return null;
        }

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => new(e, name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => new(e, name, className);

        internal static bool Matches(VisualElement e, string name, string className) =>
            (name == null || e.name == name) && (className == null || e.ClassListContains(className));
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement _root;
        readonly string _name, _class;
        readonly string[] _more;
        internal UQueryBuilder(VisualElement root, string name, string className, string[] more = null) { _root = root; _name = name; _class = className; _more = more; }

        public UQueryBuilder<T> Class(string classname) => new(_root, _name, _class, [.. _more ?? [], classname]);

        public UQueryState<T> Build()
        {
            var hits = new List<T>();
            if (_root != null) Walk(_root, hits);
            return new UQueryState<T>(hits);
        }

        void Walk(VisualElement e, List<T> hits)
        {
            if (e is T t && UQueryExtensions.Matches(e, _name, _class) && (_more == null || Array.TrueForAll(_more, e.ClassListContains))) hits.Add(t);
            foreach (var k in e.Kids) Walk(k, hits);
        }
    }

    public struct UQueryState<T> where T : VisualElement
    {
        readonly List<T> _hits;
        internal UQueryState(List<T> hits) => _hits = hits;

        public Il2CppSystem.Collections.Generic.List<T> ToList()
        {
            var l = new Il2CppSystem.Collections.Generic.List<T>();
            foreach (var h in _hits) l.Add(h);
            return l;
        }
    }

    public static class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) => ele.World().Inverse().Apply(p);
        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p) => ele.World().Apply(p);
    }
}
