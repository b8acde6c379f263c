// Stand-in for the game's binding graph (SI.Bindable.Bindings): a tree of nodes keyed by number. Each remapper on a
// panel owns a scope node; values and aliases set under a scope are seen by the texts below that remapper;
// every other path is read from ScreenValues. Watches are called when the value behind their path changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using SI.Core;
using SI.UI;
using UnityEngine.UIElements;

namespace SI.Bindable
{
    public class IReadOnlyNode : Il2CppSystem.Object { }

    public class Bindings : Il2CppSystem.Object
    {
        public struct Key
        {
            public ulong m_key;
            public bool IsValid() => m_key != 0;
        }

        public struct PropertyID { public uint id; }

        public enum NodeFlags { ZERO = 0 }

        [Flags] public enum SetFlags { none = 0, notify = 1, forceLocal = 2 }

        public sealed class ValueChangedCallback : Il2CppSystem.MulticastDelegate
        {
            public void Invoke(Key key, TypedValue value) => Call(key, value);
        }

        public sealed class ContextInfo { public bool allSet; }

        public class Node : IReadOnlyNode
        {
            public Node Parent;
            public Key Key;
            public Key Alias;
            public string Name;
            public bool RequiresContext;
            public PropertyID PropID;
            internal JsonNode Value;
            internal string DataPath;
            internal VisualElement Scope;
            internal readonly Dictionary<string, Node> Kids = new();
        }

        sealed class Watch
        {
            public VisualElement At;
            public string Path;
            public ValueChangedCallback Callback;
            public string Last;
        }

        internal static readonly Bindings Global = new();

        ulong _next;
        readonly Dictionary<ulong, Node> _nodes = new();
        readonly Dictionary<VisualElement, Node> _scopes = new();
        readonly List<Watch> _watches = new();
        readonly Node _root;

        Bindings() { _root = NewNode(null, "root"); }

        Node NewNode(Node parent, string name)
        {
            var n = new Node { Parent = parent, Name = name, Key = new Key { m_key = ++_next } };
            _nodes[n.Key.m_key] = n;
            if (parent != null) parent.Kids[name] = n;
            return n;
        }

        Node Get(Key k) => _nodes.TryGetValue(k.m_key, out var n) ? n : null;

        internal Node ScopeOf(VisualElement e)
        {
            if (_scopes.TryGetValue(e, out var n)) return n;
            var up = e.hierarchy.parent;
            while (up != null && up is not BindingRemapper) up = up.hierarchy.parent;
            n = new Node { Parent = up == null ? _root : ScopeOf(up), Name = "#" + e.name, Scope = e, Key = new Key { m_key = ++_next } };
            _nodes[n.Key.m_key] = n;
            return _scopes[e] = n;
        }

        // The node for a path read from ScreenValues, made on demand along the path.
        Node DataNode(string[] segs)
        {
            var n = _root;
            for (int i = 0; i < segs.Length; i++)
                n = n.Kids.TryGetValue(segs[i], out var k) ? k : NewNode(n, segs[i]);
            n.DataPath ??= string.Join(".", segs);
            return n;
        }

        JsonNode ValueOf(Node n, int hops = 0)
        {
            if (n == null || hops > 16) return null;
            if (n.Alias.IsValid()) return ValueOf(Get(n.Alias), hops + 1);
            return n.DataPath != null ? ScreenValues.Walk(ScreenValues.Root, n.DataPath.Split('.')) : n.Value;
        }

        // Walks up from e: a value or alias set under a remapper's scope answers the path's first name,
        // otherwise the remapper's mappings replace it; what is left is read from ScreenValues.
        internal JsonNode Resolve(VisualElement e, string path, out Node node)
        {
            var segs = path.Split('.');
            for (var a = e; a != null; a = a.hierarchy.parent)
            {
                if (a is BindingRemapper r && _scopes.TryGetValue(r, out var scope) && scope.Kids.TryGetValue(segs[0], out var local))
                {
                    node = local;
                    return ScreenValues.Walk(ValueOf(local), segs.Skip(1));
                }
                var maps = a is BindingRemapper br ? br.Mappings : (a as ComponentElement)?.RemapperMappings;
                for (int i = 0; maps != null && i < maps.Count; i++)
                    if (maps[i].from == segs[0] && maps[i].to?.Path is { Length: > 0 } to)
                    {
                        segs = to.Split('.').Concat(segs.Skip(1)).ToArray();
                        break;
                    }
            }
            node = DataNode(segs);
            return ScreenValues.Walk(ScreenValues.Root, segs);
        }

        static string Str(ref Il2CppSystem.ReadOnlySpan<char> s) => s.ToString();

        Node Local(Key at, string name, bool make)
        {
            var n = Get(at);
            if (n == null) return null;
            return n.Kids.TryGetValue(name, out var k) ? k : make ? NewNode(n, name) : null;
        }

        public void Set(ref Key at, ref Il2CppSystem.ReadOnlySpan<char> path, TypedValue value, NodeFlags flags, SetFlags set)
        {
            var n = Local(at, Str(ref path), true) ?? throw new InvalidOperationException("unknown key");
            n.Value = value?.Json;
            n.Alias = default;
            Changed();
        }

        public void SetAlias(ref Key at, ref Il2CppSystem.ReadOnlySpan<char> path, Key target, NodeFlags flags)
        {
            var n = Local(at, Str(ref path), true) ?? throw new InvalidOperationException("unknown key");
            n.Alias = target;
            n.Value = null;
            Changed();
        }

        public bool Exists(ref Key at, ref Il2CppSystem.ReadOnlySpan<char> path) => Local(at, Str(ref path), false) != null;

        public void Remove(ref Key at, ref Il2CppSystem.ReadOnlySpan<char> path)
        {
            var n = Local(at, Str(ref path), false);
            if (n == null) return;
            n.Parent.Kids.Remove(n.Name);
            _nodes.Remove(n.Key.m_key);
            Changed();
        }

        public bool TryGetNode(ref Key key, ref IReadOnlyNode node)
        {
            node = Get(key);
            return node != null;
        }

        // The nearest node at or above start that has a child of that name.
        public Key FindContext(ref Key start, ref Il2CppSystem.ReadOnlySpan<char> name)
        {
            var s = Str(ref name);
            for (var n = Get(start); n != null; n = n.Parent)
                if (n.Kids.TryGetValue(s, out var k)) return k.Key;
            return default;
        }

        public ContextInfo GetContextInfo(Node node) => node == null ? null : new ContextInfo { allSet = !node.RequiresContext };

        public string GetPathDebug(ref Key key)
        {
            var names = new List<string>();
            for (var n = Get(key); n != null && n != _root; n = n.Parent) names.Insert(0, n.Name);
            return string.Join(".", names);
        }

        // Watches path as seen from the remapper at `at`; the callback gets the value now and after each change.
        // Returns the key of the node the path leads to.
        public Key Subscribe(ref Key at, ref Il2CppSystem.ReadOnlySpan<char> path, ValueChangedCallback callback)
        {
            var n = Get(at);
            if (n?.Scope == null) return default;
            var w = new Watch { At = n.Scope, Path = Str(ref path), Callback = callback };
            _watches.Add(w);
            var v = Resolve(w.At, w.Path, out var node);
            w.Last = v?.ToJsonString();
            if (v != null) callback.Invoke(node.Key, new TypedValue(v));
            return node.Key;
        }

        public void Unsubscribe(ValueChangedCallback callback) => _watches.RemoveAll(w => w.Callback == callback);

        internal void Changed()
        {
            SIText.Rebind();
            foreach (var w in _watches.ToList())
            {
                if (w.At.panel == null) continue;
                var v = Resolve(w.At, w.Path, out var node);
                var s = v?.ToJsonString();
                if (s == w.Last) continue;
                w.Last = s;
                w.Callback.Invoke(node.Key, new TypedValue(v));
            }
        }
    }

    // In the game the carrier of the binding graph for its rows; here its items are its children.
    public class StreamedListView : VisualElement
    {
        public Bindings RequireBindings() => Bindings.Global;
        public int ItemCount => contentContainer.childCount;
    }
}
