using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

// Finds the game's loaded layout templates by name and instantiates them.
internal static partial class Templates
{
    // The descriptions found so far, by name.
    static readonly Dictionary<string, VisualTreeAsset> Cache = new();

    static readonly HashSet<string> Untouched = new();

    static readonly Dictionary<string, VisualTreeAsset> Own = new();

    static readonly Dictionary<string, (VisualTreeAsset Asset, float Miss)> Partial = new();

    static readonly Dictionary<string, string> ResolveLogged = new();

    // The mod's own loads.
    static readonly List<SI.Core.ResourceHandle<VisualTreeAsset>> Handles = new();

    static readonly HashSet<string> LoadTried = new();
    static readonly HashSet<string> NotFound = new();
    static float _nextScan;

    public static TemplateContainer Instantiate(string name)
    {
        var src = Find(name);
        if (src == null) return null;
        int dofs;
        var c = Whole(src, out dofs, 0, null).Instantiate();
        // The container itself ignores the pointer; its children still pick.
        c.pickingMode = PickingMode.Ignore;
        return c;
    }

    public static bool Complete(string name)
    {
        var src = Find(name);
        if (src == null) return false;
        int dofs;
        Whole(src, out dofs, 0, null);
        if (dofs == 0) return true;
        // Retries once after a rescan; returns false while the five-second throttle holds.
        if (!Rescan()) return false;
        Whole(src, out dofs, 0, null);
        return dofs == 0;
    }

    // A description already in the cache, by name.
    static VisualTreeAsset Loaded(string name)
    {
        // A cached null counts as absent.
        return string.IsNullOrEmpty(name) ? null :
            Cache.TryGetValue(name, out var a) && a != null ? a : null;
    }

    // Loads a description by key; each key is tried only once.
    static VisualTreeAsset Load(string key)
    {
        // A repeated key returns null even if the first load succeeded; the asset is then reached
        // through Cache by its own name.
        if (string.IsNullOrEmpty(key) || !LoadTried.Add(key)) return null;
        try
        {
            SI.Core.ResourceHandle<VisualTreeAsset> h;
            var a = key.LoadVisualTreeAsset(out h);
            // Kept even when no asset came back, so a later Rescan can still pick up its result by
            // name.
            Handles.Add(h);
            if (a == null && h.IsValid) a = h.Result;
            if (a != null && !string.IsNullOrEmpty(a.name)) Cache[a.name] = a;
            return a;
        }
        catch (System.Exception e)
        {
            if (Plugin.Verbose) Plugin.Logger.LogInfo($"FM loader: {key}: {e.Message}");
            return null;
        }
    }

    // The description with every nested template resolved, at any depth: a template FM left
    // unresolved is looked up by its alias among the loaded descriptions, then through FM's loader.
    // dofs counts the templates still missing, nested ones included. FM's own asset is never
    // changed: one that lacks nothing is used as it is (Untouched); otherwise a copy gets the found
    // templates, kept in Own once whole and in Partial while some are missing, to be filled further
    // on a later call.
    static VisualTreeAsset Whole(VisualTreeAsset src, out int dofs, int depth, HashSet<string> visited)
    {
        dofs = 0;
        var name = src.name ?? "";
        if (Untouched.Contains(name)) return src;
        if (Own.TryGetValue(name, out var own)) return own;
        // A template that holds itself, or a chain deeper than 16, ends here.
        visited ??= new HashSet<string>();
        if (depth > 16 || !visited.Add(name)) return src;
        var asset = Partial.TryGetValue(name, out var part) ? part.Asset : src;
        var found = new List<(string, VisualTreeAsset)>();
        var missing = new List<string>();
        var uses = asset.templateAssets;
        for (var i = 0; uses != null && i < uses.Count; i++)
        {
            var alias = uses[i].templateAlias;
            if (string.IsNullOrEmpty(alias) || found.Any(x => x.Item1 == alias) || missing.Contains(alias)) continue;
            var t = asset.ResolveTemplate(alias);
            var got = t ?? Loaded(alias) ?? Load(alias);
            if (got == null) { dofs++; missing.Add(alias); continue; }
            var w = Whole(got, out var d, depth + 1, visited);
            dofs += d;
            if (w != t) found.Add((alias, w));
        }
        visited.Remove(name);
        if (found.Count == 0 && dofs == 0 && asset == src) { Untouched.Add(name); return src; }
        if (found.Count > 0 && asset == src)
        {
            asset = UnityEngine.Object.Instantiate(src);
            asset.name = name;
            asset.hideFlags = HideFlags.HideAndDontSave;
        }
        foreach (var (alias, w) in found) asset.RegisterTemplate(alias, w);
        var now = Time.unscaledTime;
        // Miss keeps the time of the first miss, for the log.
        if (dofs == 0) { Own[name] = asset; Partial.Remove(name); }
        else Partial[name] = (asset, part.Asset != null ? part.Miss : now);
        var state = dofs == 0 ? $"{found.Count} nested template(s) added" : $"missing {string.Join(", ", missing)}";
        if (depth == 0 && (!ResolveLogged.TryGetValue(name, out var was) || was != state))
        {
            ResolveLogged[name] = state;
            Plugin.Logger.LogInfo(dofs == 0 ? $"FM template {name}: whole ({state})."
                : $"FM template {name}: {dofs} nested template(s) not loaded yet ({state}) – for {now - Partial[name].Miss:0} s.");
        }
        return asset;
    }

    static VisualTreeAsset Find(string name)
    {
        if (Cache.TryGetValue(name, out var hit) && hit != null) return hit;
        // While throttled this returns null without a warning, so the warning appears only after a
        // real scan.
        if (!Rescan()) return null;
        if (Cache.TryGetValue(name, out hit)) return hit;
        // Warned once per name.
        if (NotFound.Add(name))
            Plugin.Logger.LogWarning($"FM template not found (not loaded by FM yet): {name}");
        return null;
    }

    // Scans the loaded descriptions at most every five seconds.
    static bool Rescan()
    {
        if (Time.unscaledTime < _nextScan) return false;
        // Set before scanning, so a scan that throws is still throttled; the first call always
        // scans.
        _nextScan = Time.unscaledTime + 5f;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<VisualTreeAsset>()))
        {
            var a = o.TryCast<VisualTreeAsset>();
            // For duplicate names among scanned assets, the first one found stays.
            if (a != null && !string.IsNullOrEmpty(a.name) && !Cache.ContainsKey(a.name)) Cache[a.name] = a;
        }
        // What the mod holds itself resolves by name as well.
        foreach (var h in Handles)
        {
            // Runs after the scan and overwrites, so an asset the mod loaded itself wins over a
            // scanned one of the same name; each handle is guarded so one bad handle does not end
            // the loop.
            try { if (h.IsValid && h.Result != null && !string.IsNullOrEmpty(h.Result.name)) Cache[h.Result.name] = h.Result; }
            catch (System.Exception) { }
        }
        return true;
    }
}

// List binding through the game's binding tree.
internal static partial class BindList
{
    public const string Name = "jm-lists";

    static SI.Bindable.Bindings _bindings;
    static readonly Dictionary<string, BindingPath> Paths = new();

    static readonly List<Feed> Released = new();

    // Lines reported once per session.
    static readonly HashSet<string> Logged = new();

    public static int Calls { get; private set; }

    internal sealed class Feed
    {
        public string ListPath;
        public string Prefix;
        public string[] Props;
        public float Next;
        public float ChangedAt;
        public float WhoAt;
        public bool Trusted;
        public nint Host;
        public nint BoundOn;
        public SI.Bindable.Bindings.Key BoundKey;
        public SI.Bindable.Bindings.ValueChangedCallback Callback;
        public Il2CppSystem.Object Latest;
        public int Calls;
        public nint VarsOn;
        public (string, string, int)? VarFrom;
        public Feed VarSource;
        public nint VarFromOn;
        public (string, string)? ListVar;
        public Feed ListSource;
        public nint ListVarOn;
        public bool ListVarAlways;
        public SI.Core.TypedValue LatestValue;
        public bool Rebind;
        public float BoundAt;
        public float HostAt;
        public Feed Owner;
        public nint CtxOn;
        public int Signature = int.MinValue;
        public int Count = -1;
        public string Logged = "";
        public string Who = "";
        public (string, int)[] Vars = System.Array.Empty<(string, int)>();
        public (string, bool)[] Flags = System.Array.Empty<(string, bool)>();
        public readonly List<SI.Bindable.Bindings.Key> CtxKeys = new();
    }

    internal static Il2CppSystem.ReadOnlySpan<char> SpanOf(string path)
    {
        return Span(path);
    }

    // The parsed path, cached per string.
    static Il2CppSystem.ReadOnlySpan<char> Span(string path)
    {
        // Each distinct path is parsed once; the cache never shrinks.
        if (!Paths.TryGetValue(path, out var p)) Paths[path] = p = new BindingPath(path);
        return (Il2CppSystem.ReadOnlySpan<char>)p;
    }

    // The hidden remapper that carries the list bindings, with the career lists probed when asked.
    public static SI.Bindable.BindingRemapper Build(bool career = true, string from = "person", string alias = "player")
    {
        // With from "person" the career branch maps "milestoneclublist" to
        // "person.CareerMilestoneClubs", which the last probe reads.
        var r = career
            ? Bind.Remap(alias, from, 1145176065u, new[] { ("milestoneclublist", from + ".CareerMilestoneClubs") })
            : Bind.Remap(alias, from, 1145176065u, System.Array.Empty<(string, string)>());
        r.name = Name;
        // Hidden with zero size instead of removed, so it stays in the panel where Values finds it
        // by name and WatchValue needs remap.panel.
        r.style.position = Position.Absolute;
        r.style.width = 0f;
        r.style.height = 0f;
        r.style.overflow = Overflow.Hidden;
        r.style.visibility = Visibility.Hidden;
        if (career)
        {
            r.Add(Bind.Probe(alias + ".CareerStatsPerSeason"));
            r.Add(Bind.Probe(alias + ".CareerMilestones.MilestoneYearList"));
            r.Add(Bind.Probe("milestoneclublist"));
        }
        return r;
    }

    static void LogOnce(string line)
    {
        // Capped, so a repeating fault does not flood the log.
        if (Logged.Count < 400 && Logged.Add(line)) Plugin.Logger.LogInfo(line);
    }
    static Bindings Graph(VisualElement host)
    {
        // The first graph found is reused for every host; it stays null after a failure, so the
        // next call tries again.
        if (_bindings != null) return _bindings;
        // The binding tree is reached through an FM list found by its type.
        var carrier = Find(host) ?? Find(host.panel?.visualTree);
        if (carrier == null) { LogOnce("Lists: no FM list in the box - no access to the binding tree."); return null; }
        try { _bindings = carrier.RequireBindings(); }
        catch (System.Exception e) { LogOnce("Lists: binding tree not reachable: " + e.Message); }
        return _bindings;
    }
    static StreamedListView Find(VisualElement e, int depth = 0)
    {
        // Depth-first, first match wins; the depth cap bounds deep trees.
        if (e == null || depth > 40) return null;
        var s = e.TryCast<StreamedListView>(); if (s != null) return s;
        for (var i = 0; i < e.hierarchy.childCount; i++) { var r = Find(e.hierarchy[i], depth + 1); if (r != null) return r; }
        return null;
    }

    // A change-watched key in the binding graph, one per remapper and path. More than 300 watches
    // are all released and rebuilt.
    static readonly Dictionary<string, Feed> Watches = new();

    public static SI.Core.TypedValue WatchValue(VisualElement scope, SI.Bindable.BindingRemapper remap, string path)
    {
        if (scope == null || remap == null || remap.panel == null || string.IsNullOrEmpty(path)) return null;
        // One watch per remapper instance and path, for example
        // "<pointer>|player.CareerStatsPerSeason".
        var k = remap.Pointer.ToInt64() + "|" + path;
        if (!Watches.TryGetValue(k, out var f))
        {
            var bindings = Graph(scope);
            // Nothing is recorded on failure, so the next call tries again.
            if (bindings == null) return null;
            SI.Bindable.Bindings.Key tk;
            try { tk = remap.Key; if (!tk.IsValid()) return null; }
            catch (System.Exception) { return null; }
            // Past 300, every watch is released and dropped before the new one goes in, so a Feed
            // kept from an earlier call is then released.
            if (Watches.Count > 300)
            {
                foreach (var d in Watches.Values) Release(d);
                Watches.Clear();
            }
            f = new Feed { ListPath = path, Prefix = "jmw", Props = System.Array.Empty<string>() };
            Subscribe(bindings, tk, remap, f);
            Watches[k] = f;
        }
        return f.LatestValue;
    }

    // Watches the feed's path under the key: every change FM reports lands in Latest and counts in
    // Calls (the feed's and the session's).
    static void Subscribe(Bindings b, Bindings.Key key, BindingRemapper remap, Feed f)
    {
        var path = Span(f.ListPath);
        f.Callback = DelegateSupport.ConvertDelegate<Bindings.ValueChangedCallback>(
            (System.Action<Bindings.Key, TypedValue>)((on, v) => Changed(b, f, on, v)));
        try { f.BoundKey = b.Subscribe(ref key, ref path, f.Callback); }
        catch (System.Exception e) { LogOnce($"Lists: {f.ListPath} not watched under #{remap.name}: {e.Message}"); f.Callback = null; return; }
        f.BoundAt = Time.unscaledTime;
    }

    static void Changed(Bindings b, Feed f, Bindings.Key on, TypedValue v)
    {
        // A callback that comes after the feed was released is ignored.
        if (f.Callback == null) return;
        f.BoundOn = (nint)(long)on.m_key;
        f.LatestValue = v;
        f.Latest = v == null || v.IsNull ? null : v.Get() as Il2CppSystem.Object;
        f.Calls++;
        Calls++;
        f.ChangedAt = Time.unscaledTime;
        MilestoneContext.Check(b, f);
    }

    // Stops watching, without touching what was set for the list.
    static void Unbind(Feed f)
    {
        if (f.Callback == null) return;
        try { _bindings?.Unsubscribe(f.Callback); }
        catch (System.Exception e) { LogOnce($"Lists: {f.ListPath} not unwatched: {e.Message}"); }
        f.Callback = null;
        f.BoundOn = 0;
        f.Latest = null;
        f.LatestValue = null;
    }

    // The feed is done with: unwatched, what was set for it removed, and back to its first state
    // (its host stays, so the caller decides about that).
    public static void Release(Feed f)
    {
        if (f == null) return;
        Unbind(f);
        MilestoneContext.Release(_bindings, f);
        f.Count = -1;
        f.Trusted = false;
        f.Signature = int.MinValue;
        f.VarsOn = 0;
        f.Who = "";
        f.Rebind = false;
        f.Next = 0f;
    }

    // Keeps the feed's list bound in the host's list box and its rows in carriers Prefix+i, each
    // with a probe per property (Prefix+i.Prop), which Values reads. A new host or a new who binds
    // the list afresh, so no row of the one before is read.
    public static void Pump(VisualElement host, Feed f, string who)
    {
        if (host == null || f == null) return;
        var now = Time.unscaledTime;
        if (now < f.Next) return;
        // Rows are looked at ten times a second at most.
        f.Next = now + 0.1f;
        var box = Tree.ByName(host, Name)?.TryCast<BindingRemapper>();
        if (box == null || box.panel == null) return;
        if (f.Host != box.Pointer) { Release(f); f.Host = box.Pointer; f.HostAt = now; }
        if ((who ?? "") != f.Who) { Release(f); f.Who = who ?? ""; f.WhoAt = now; }
        // MilestoneContext set a value for the list: bound again so FM reads it.
        if (f.Rebind) { Unbind(f); f.Rebind = false; }
        var b = Graph(host);
        if (b == null) return;
        if (f.Callback == null)
        {
            Bindings.Key key;
            try { key = box.Key; if (!key.IsValid()) return; }
            catch (System.Exception) { return; }
            // The list's context (amounts, table type, flags) goes on the box before the list is
            // bound.
            if (f.VarsOn != box.Pointer)
            {
                f.VarsOn = box.Pointer;
                try
                {
                    foreach (var (c, v) in f.Vars) { var s = Span(c); b.Set(ref key, ref s, TypedValue.Create(v), Bindings.NodeFlags.ZERO, Bindings.SetFlags.forceLocal); }
                    foreach (var (c, v) in f.Flags) { var s = Span(c); b.Set(ref key, ref s, TypedValue.Create(v), Bindings.NodeFlags.ZERO, Bindings.SetFlags.forceLocal); }
                }
                catch (System.Exception e) { LogOnce($"Lists: context of {f.ListPath} not set: {e.Message}"); }
            }
            Subscribe(b, key, box, f);
            if (f.Callback == null) return;
        }
        var n = ItemsOf(f.Latest, f.ListPath)?.Count ?? -1;
        // Count changed: the rows are not in yet.
        if (n != f.Count) { f.Count = n; f.Trusted = false; f.ChangedAt = now; }
        if (n < 0) return;
        var sig = System.HashCode.Combine(f.Calls, n);
        if (sig == f.Signature && f.Trusted) return;
        var ok = true;
        for (var i = 0; i < n; i++)
        {
            var row = Tree.ByName(box, f.Prefix + i);
            if (row == null)
            {
                row = new VisualElement { name = f.Prefix + i, pickingMode = PickingMode.Ignore };
                foreach (var p in f.Props) row.Add(Bind.Probe(f.Prefix + i + "." + p));
                box.Add(row);
            }
            ok &= SetItem(host, box, f.Prefix + i, f, i);
            Bind.Now(row);
        }
        f.Signature = sig;
        f.Trusted = ok;
        f.ChangedAt = now;
        if (Plugin.Verbose) LogOnce($"Lists: {f.ListPath} for {f.Who}: {n} rows, {f.Calls} callbacks, {now - f.WhoAt:0.0} s after the switch.");
    }

    // By index into FM's own list, or null.
    public static TypedValue Item(Feed f, int index)
    {
        var items = f == null ? null : ItemsOf(f.Latest, f.ListPath);
        // ItemsOf builds a fresh copy on each call.
        return items == null || index < 0 || index >= items.Count ? null : items[index];
    }

    static System.Collections.Generic.List<TypedValue> ItemsOf(Il2CppSystem.Object obj, string path)
    {
        if (obj == null) return null;
        var res = new System.Collections.Generic.List<TypedValue>();
        var il = obj.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
        if (il != null) { for (var i = 0; i < il.Count; i++) res.Add(il[i]); return res; }
        // A list of another element type is read item by item.
        var il2 = obj.TryCast<Il2CppSystem.Collections.IList>();
        if (il2 != null)
        {
            int n = obj.TryCast<Il2CppSystem.Collections.ICollection>()?.Count ?? 0;
            for (var i = 0; i < n; i++)
            {
                var t = il2[i]?.TryCast<TypedValue>();
                if (t != null) res.Add(t);
            }
            return res;
        }
        LogOnce("Lists: " + path + " is not a list but " + obj.GetIl2CppType().FullName);
        return null;
    }

    // Writes the feed's item at the index into the target's node.
    public static bool SetItem(VisualElement host, SI.Bindable.BindingRemapper target, string node, Feed f, int index)
    {
        if (host == null || target == null || f == null || index < 0) return false;
        var items = ItemsOf(f.Latest, f.ListPath);
        if (items == null || items.Count <= index) return false;
        var b = Graph(host); if (b == null) return false;
        try
        {
            var tk = target.Key;
            if (!tk.IsValid()) return false;
            var nk = Span(node);
            // The notify flag lets listeners on the node see the change.
            b.Set(ref tk, ref nk, items[index], SI.Bindable.Bindings.NodeFlags.ZERO, SI.Bindable.Bindings.SetFlags.notify);
            return true;
        }
        catch (System.Exception e) { LogOnce($"Lists: {node} not set: {e.Message}"); return false; }
    }

    // Aliases the target's node to the live key the watch on this path is bound to. Returns the
    // resolved path for the log, or null.
    public static string AliasTo(VisualElement host, SI.Bindable.BindingRemapper target, string node, string path)
    {
        if (host == null || target == null || target.panel == null) return null;
        // Works only after WatchValue made a watch for this same remapper and path and it holds a
        // value; the key is built the same way.
        if (!Watches.TryGetValue(target.Pointer.ToInt64() + "|" + path, out var f) || f.LatestValue == null) return null;
        var b = Graph(host); if (b == null) return null;
        try
        {
            var tk = target.Key;
            if (!tk.IsValid() || !f.BoundKey.IsValid()) return null;
            var nk = Span(node);
            // An alias follows the live key, whereas SetItem copies the item as it is now.
            b.SetAlias(ref tk, ref nk, f.BoundKey, SI.Bindable.Bindings.NodeFlags.ZERO);
            var resolved = "set";
            try
            {
                var bk = f.BoundKey;
                resolved = b.GetPathDebug(ref bk)?.ToString() ?? "set";
            }
            catch (System.Exception) { }
            return resolved;
        }
        catch (System.Exception e) { LogOnce($"Lists: alias {node} → {path} not set: {e.Message}"); return null; }
    }

    // Writes one value into the target's node.
    public static bool SetValue(VisualElement host, SI.Bindable.BindingRemapper target, string node, SI.Core.TypedValue value)
    {
        // A null value is refused, so this cannot clear a node.
        if (host == null || target == null || value == null || value.IsNull) return false;
        var b = Graph(host); if (b == null) return false;
        try { var tk = target.Key; if (!tk.IsValid()) return false; var nk = Span(node); b.Set(ref tk, ref nk, value, SI.Bindable.Bindings.NodeFlags.ZERO, SI.Bindable.Bindings.SetFlags.notify); return true; }
        catch (System.Exception e) { LogOnce($"Lists: {node} not set: {e.Message}"); return false; }
    }

    // Reads every carrier's values by property; null while the carriers are not all there.
    public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Values(VisualElement host, Feed f)
    {
        // Gated: Count just changed and the items are not in yet.
        if (host == null || f == null || f.Count < 0 || !f.Trusted) return null;
        // Waits 0.25 s after a change of Count.
        if (Time.unscaledTime - f.ChangedAt < 0.25f) return null;
        var box = Tree.ByName(host, Name);
        if (box == null) return null;
        var res = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();
        for (int i = 0; i < f.Count; i++)
        {
            var kid = Tree.ByName(box, f.Prefix + i);
            // One missing carrier voids the whole result rather than returning part of it.
            if (kid == null) return null;
            var d = new System.Collections.Generic.Dictionary<string, string>();
            var root = f.Prefix + i + ".";
            for (int j = 0; j < kid.childCount; j++)
            {
                var pth = Bind.PathOf(kid[j]) ?? "";
                // Children whose path lacks the row prefix all share the key "", so the last one
                // wins. With prefix "jmw" and row 2, "jmw2.Name" gives "Name".
                d[pth.StartsWith(root, System.StringComparison.Ordinal) ? pth.Substring(root.Length) : ""] = Bind.Value(kid[j]);
            }
            res.Add(d);
        }
        // Covers the first three rows with non-empty values only, and is logged only when it
        // changes; since Logged starts as "", an empty first digest is never logged.
        var digest = string.Join(" // ", res.Take(3).Select(d => string.Join(", ",
            d.Where(kv => kv.Value.Length > 0).Select(kv => kv.Key + "=" + kv.Value))));
        if (digest != f.Logged)
        {
            f.Logged = digest;
            Plugin.Logger.LogInfo($"List values {f.ListPath} ({res.Count}): {digest}");
        }
        return res;
    }
}
