using System;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Hilfen zum Aufbau datengebundener SI-UI-Elemente in Code.
/// </summary>
static class Bind
{
    // Referenztyp-Kennungen für typisierte Bindungen.
    public const uint Person = 0x4442_0001;
    public const uint Club = 0x4442_0003;
    public const uint Nation = 0x4442_000A;
    public const uint Team = 0x4442_0018;
    public const uint Fixture = 0x6669_7874;

    /// <summary>
    /// Only the first mapping can carry a type, and a type of 0 leaves it untyped. The pairs in
    /// more are always untyped.
    /// </summary>
    public static BindingRemapper Remap(string from, string to, uint type = 0, params (string From, string To)[] more)
    {
        var first = new RemapInfo
        {
            from = from,
            to = new BindingPath(to),
        };
        if (type != 0)
        {
            first.type = new ReferenceID(type);
            first.m_serialisedType = type;
        }
        var mappings = new Il2CppSystem.Collections.Generic.List<RemapInfo>();
        mappings.Add(first);
        foreach (var (f, t) in more) mappings.Add(new RemapInfo { from = f, to = new BindingPath(t) });
        // PickingMode.Ignore keeps the remapper from catching pointer events.
        return new BindingRemapper
        {
            Mappings = mappings,
            pickingMode = PickingMode.Ignore,
        };
    }

    /// <summary>
    /// The named serialised argument selects the bool overload, so this method does not call
    /// itself.
    /// </summary>
    public static BindingRemapper RemapTyped
        (params (string From, string To, uint Type)[] maps) => RemapTyped(serialised: true, maps);

    /// <summary>
    /// Typisierte Umleitungen. Mit <c>serialised</c> wird der Typ zusätzlich als
    /// serialisierter Typ abgelegt.
    /// </summary>
    public static BindingRemapper RemapTyped(bool serialised,
        params (string From, string To, uint Type)[] maps)
    {
        var mappings = new Il2CppSystem.Collections.Generic.List<RemapInfo>();
        foreach (var (from, to, type) in maps)
        {
            var remap = new RemapInfo { from = from, to = new BindingPath(to) };
            if (type != 0)
            {
                remap.type = new ReferenceID(type);
                if (serialised) remap.m_serialisedType = type;
            }
            mappings.Add(remap);
        }
        return new BindingRemapper
        {
            Mappings = mappings,
            pickingMode = PickingMode.Ignore,
        };
    }

    /// <summary>Gebundener Text mit einem direkten Bindungspfad, nicht anklickbar.</summary>
    public static SIText Text(string path, string name = null, params string[] classes)
    {
        var direct = new DirectBinding
        {
            Path = new BindingPath(path),
            Nullable = true,
        };
        var bm = new BindingMethod<SIText>
        {
            m_kind = BindingMethodKind.Direct,
            m_direct = direct,
        };
        var t = new SIText();
        if (name != null) t.name = name;
        foreach (var c in classes) t.AddToClassList(c);
        // Pointer events pass through to the elements below.
        t.pickingMode = PickingMode.Ignore;
        // Pfade mit Links: eingebettete Links einschalten, sofern unterstützt.
        if (path.Contains("Linkable", StringComparison.Ordinal))
        {
            // The setter may throw. The text is then built without links instead of failing.
            try { t.EnableEmbeddedLinks = true; }
            catch (Exception) { }
        }
        t.TextBinding = bm;
        return t;
    }

    /// <summary>
    /// Unsichtbarer Textknoten, der nur einen Bindungspfad auswertet.
    /// </summary>
    public static SIText Probe(string path)
    {
        // Zero size, absolute position and hidden visibility mean it takes no layout space but
        // still evaluates its path. The name lets it be found in the tree.
        var t = Text(path, "jm-probe");
        t.style.position = Position.Absolute;
        t.style.width = new StyleLength(0f);
        t.style.height = new StyleLength(0f);
        t.style.opacity = new StyleFloat(0f);
        t.style.visibility = Visibility.Hidden;
        t.style.overflow = Overflow.Hidden;
        return t;
    }

    /// <summary>
    /// Bindet ein Element und seine Kinder (bis Tiefe 40) an ihre Daten.
    /// </summary>
    public static void Now(VisualElement e, int depth = 0)
    {
        // Depth is capped at 40 to bound the recursion.
        if (e == null || depth > 40) return;
        try
        {
            // A failure is logged only in verbose mode and does not stop the children from being
            // bound.
            e.TryCast<IBindableComponent>()?.BindToData();
        }
        catch (Exception ex) { if (Plugin.Verbose) Plugin.Logger.LogInfo($"BindToData {Tree.TypeName(e)}: {ex.Message}"); }
        // hierarchy includes internal children, not only those of the content container.
        int count = e.hierarchy.childCount;
        for (int i = 0; i < count; i++) Now(e.hierarchy[i], depth + 1);
    }

    /// <summary>Direkter Bindungspfad eines <c>SIText</c>, sonst null.</summary>
    public static string PathOf(VisualElement e)
    {
        try
        {
            var st = e.TryCast<SIText>();
            if (st == null) return null;
            var tb = st.m_textBinding;
            if (tb == null) return null;
            // Only direct bindings yield a path. Any interop error also returns null.
            return tb.m_kind == BindingMethodKind.Direct ? tb.m_direct?.Path?.Path : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Rich-Text-Tags.</summary>
    static readonly Regex Tags = new("<[^>]*>");

    /// <summary>
    /// Removes everything between '&lt;' and '&gt;', including plain text that merely looks like a
    /// tag. Null stays null.
    /// </summary>
    public static string Plain(string text) =>
        text == null ? null : Tags.Replace(text, "").Trim();

    /// <summary>
    /// Whether one of the named fields or properties of the object (public or not, in the order
    /// given) holds a non-empty string.
    /// </summary>
    public static bool StringFirst(object o, params string[] names)
    {
        if (o == null) return false;
        const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        var t = o.GetType();
        foreach (var n in names)
        {
            var v = t.GetField(n, all)?.GetValue(o) ?? t.GetProperty(n, all)?.GetValue(o);
            if (v is string s && s.Length > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// The FM element behind a fact of a popup grid: the value right after the first caption
    /// (class margin-bottom-4) the test accepts; it gets the value and (caption, its plain text).
    /// </summary>
    public static VisualElement Reality(VisualElement grid, string name,
        Func<VisualElement, (VisualElement el, string label), bool> test)
    {
        VisualElement value = null;
        Tree.Find(grid, e =>
        {
            var p = e.hierarchy.parent;
            int i = p?.hierarchy.IndexOf(e) ?? -1;
            if (!e.ClassListContains("margin-bottom-4") || i < 0 || i + 1 >= p.hierarchy.childCount) return false;
            var next = p.hierarchy[i + 1];
            if (!test(next, (e, Plain(Tree.Text(e)) ?? ""))) return false;
            value = next;
            return true;
        });
        if (value == null && Plugin.Verbose) Plugin.Logger.LogInfo($"Popup fact {name}: no FM element behind it.");
        return value;
    }

    /// <summary>Angezeigter Text eines Textelements ohne Tags.</summary>
    public static string Value(VisualElement e) =>
        Plain(e?.TryCast<TextElement>()?.text) ?? "";
}
