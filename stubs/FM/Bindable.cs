// Stand-in for the game's bindable UI elements (SI.Bindable): SIText with its direct text binding and embedded
// links, the remappers that turn an alias into a real path, and the marker types FM's trees carry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable.Reference.Core;
using SI.Core;
using UnityEngine.UIElements;

namespace SI.Bindable
{
    public class BindingPath
    {
        public string Path;
        public BindingPath(string path) { Path = path; }
        public override string ToString() => Path;
        public static explicit operator Il2CppSystem.ReadOnlySpan<char>(BindingPath p) => new Il2CppSystem.ReadOnlySpan<char>(p.Path.ToCharArray());
    }

    public enum BindingMethodKind { None, Direct }

    public class DirectBinding
    {
        public BindingPath Path;
        public bool Nullable;
    }

    public class BindingMethod<T>
    {
        public BindingMethodKind m_kind;
        public DirectBinding m_direct;
    }

    public class RemapInfo : Il2CppSystem.Object
    {
        public string from;
        public BindingPath to;
        public ReferenceID type;
        public uint m_serialisedType;
    }

    // In the game an interface; here a view of the element it was cast from.
    public class IBindableComponent : Il2CppSystem.Object
    {
        readonly IBinds _owner;
        internal IBindableComponent(Il2CppObjectBase owner) : base(owner.Pointer) { _owner = (IBinds)owner; }
        public void BindToData() => _owner.BindToData();
    }

    internal interface IBinds { void BindToData(); }

    public class BindingRemapper : VisualElement
    {
        public Il2CppSystem.Collections.Generic.List<RemapInfo> Mappings = new();
        // Valid while the remapper is on a panel: its scope in the binding graph.
        public Bindings.Key Key => panel == null ? default : Bindings.Global.ScopeOf(this).Key;
    }

    public class BindingExpect : VisualElement { }

    public class BindingRemapperComponent : SI.UI.UIComponent
    {
        public Il2CppSystem.Collections.Generic.List<RemapInfo> Mappings = new();
    }

    public class BindingExpectComponent : SI.UI.UIComponent { }

    public class SIText : TextElement, IBinds
    {
        public sealed class Binder { public bool IsBound, IsReady; }

        static readonly HashSet<SIText> Bound = new();
        static readonly Regex LinkTag = new("<link=\"?(\\d+)");

        public BindingMethod<SIText> m_textBinding;
        public readonly Binder m_binder = new();
        public int m_hoveredLinkID = -1;
        public bool EnableEmbeddedLinks { get; set; }
        public Il2CppSystem.Collections.Generic.List<Record> EmbeddedData { get; private set; } = new();

        public SIText() { AddToClassList("sitext"); }

        public BindingMethod<SIText> TextBinding
        {
            get => m_textBinding;
            set { m_textBinding = value; m_binder.IsBound = m_binder.IsReady = false; }
        }

        // A template's copy keeps its binding, as in the game.
        protected internal override void CopyFrom(VisualElement from)
        {
            base.CopyFrom(from);
            if (from is SIText s) m_textBinding = s.m_textBinding;
        }

        protected override Il2CppObjectBase CastTo(Type type) =>
            type == typeof(IBindableComponent) ? new IBindableComponent(this) : null;

        // Resolves the direct path through the remappers above and shows the value; an object value
        // {"text": "... <link=0>…</link>", "links": [v0, …]} also carries the links' objects.
        public void BindToData()
        {
            var path = m_textBinding?.m_kind == BindingMethodKind.Direct ? m_textBinding.m_direct?.Path?.Path : null;
            if (string.IsNullOrEmpty(path)) return;
            m_binder.IsBound = true;
            Bound.Add(this);
            var v = new TypedValue(Bindings.Global.Resolve(this, path, out _));
            m_binder.IsReady = !v.IsNull;
            var records = new Il2CppSystem.Collections.Generic.List<Record>();
            if (v.Json is JsonObject o && o["links"] is JsonArray links)
                foreach (var l in links) records.Add(new Record(new JsonObject { ["value"] = l?.DeepClone() }));
            EmbeddedData = records;
            text = v.Text;
        }

        internal static void Rebind()
        {
            foreach (var t in Bound.ToList())
                if (t.panel == null) Bound.Remove(t); else t.BindToData();
        }

        IEnumerable<int> LinkIds => LinkTag.Matches(text ?? "").Select(m => int.Parse(m.Groups[1].Value)).Distinct();

        public int EmbeddedLinkCount => LinkIds.Count();
        public bool IsValidLink(int id) => LinkIds.Contains(id);
        public bool LinkHasActions(int id) => IsValidLink(id);

        public void InvokeLink(int id) => Console.WriteLine($"FM link invoked: #{name} link {id}");

        public void GetEmbeddedDataContextValues(Il2CppSystem.Collections.Generic.List<TypedValue> into)
        {
            for (int i = 0; i < EmbeddedData.Count; i++) into.Add(EmbeddedData[i].First().Value);
        }
    }
}
