using System;
using System.Collections.Generic;
using System.Linq;
using SI.Bindable;
using SI.Core;

namespace IxveVia;

/// "All milestones" (-1) as the filter value the career milestone list asks for.
/// It is never saved: it is set next to the list's context while the list is bound,
/// and it is removed again as soon as the list is released.
internal static class MilestoneContext
{
    /// The context name the milestone list looks for.
    const string Var = "milestoneid";

    /// The matching club summary list.
    const string ClubList = "milestoneclublist";

    /// "All milestones".
    const int AllMilestones = -1;

    const float Wait = 4f;

    /// <summary>
    /// The walk up from the list keeps at most MaxLevels + 1 nodes: the list's own node plus up to
    /// 8 above it.
    /// </summary>
    const int MaxLevels = 8;

    /// <summary>
    /// For each alias, the target node itself and up to 3 of its parents are taken, so at most 4
    /// nodes per alias.
    /// </summary>
    const int MaxAliasLevels = 3;

    const bool Search = false;

    /// Per list path.
    sealed class Shape
    {
        /// Above 0 as soon as a place for the value has been found, -1 as soon as it is
        /// settled that we must not set it.
        public int Found;

        /// The list we are set up for while Try is in progress.
        public BindList.Feed Probing;

        /// How many candidates have been tried.
        public int Try;

        public float TryAt;

        public Bindings.Key TryKey;

        public bool Told;

        /// Setting was refused - we set nothing at all.
        public bool Skipped;

        /// FM has answered this list itself.
        public bool Answered;
    }

    /// <summary>
    /// Keyed by list path, so what was learned for one list carries over to every later list with
    /// the same path; entries are never removed.
    /// </summary>
    static readonly Dictionary<string, Shape> Shapes = new();

    static Shape ShapeOf(BindList.Feed f)
    {
        var have = Shapes.TryGetValue(f.ListPath, out var s);
        if (!have)
        {
            Shapes[f.ListPath] = s = new Shape();
        }
        return s;
    }

    static Il2CppSystem.ReadOnlySpan<char> VarSpan => BindList.SpanOf(Var);

    public static bool IsMilestoneList(BindList.Feed f) =>
        f.ListPath.EndsWith(".CareerMilestones.MilestoneYearList", StringComparison.Ordinal);

    /// Whether a candidate is currently being tried on this list.
    public static bool Searching(BindList.Feed f) => f != null &&
         IsMilestoneList(f) && Shapes.Values.Any(s => ReferenceEquals(s.Probing, f));

    /// <summary>
    /// True once any list path has a place found or was answered by FM itself.
    /// </summary>
    public static bool AnyFound => Shapes.Values.Any(s => s.Found > 0 || s.Answered);

    /// Whether a place was found or FM answered for this list.
    public static bool Known(BindList.Feed f) => f != null &&
         Shapes.TryGetValue(f.ListPath, out var s) && (s.Found > 0 || s.Answered);

    /// Sets the filter value once the list is bound to a new node, at the place found before.
    public static void Check(Bindings b, BindList.Feed f)
    {
        // Nothing can be set until the list is bound to a node.
        if (!IsMilestoneList(f) || f.BoundOn == IntPtr.Zero)
        {
            return;
        }
        var s = ShapeOf(f);
        var now = UnityEngine.Time.unscaledTime;
        if (s.Found > 0)
        {
            // CtxOn is the node the value was last set for; the same node means it is already in
            // place, and setting again would add the key to CtxKeys twice.
            if (f.CtxOn == f.BoundOn)
            {
                return;
            }
            // Recorded before setting, so a failed set is not retried until the list is bound to a
            // different node.
            f.CtxOn = f.BoundOn;
            var hits = Candidates(b, f.BoundKey);
            // Found is a 1-based index into the candidates of the current node, e.g. Found = 3
            // uses hits[2]. If this node has fewer candidates, nothing is set.
            if (s.Found <= hits.Count && SetAt(b, hits[s.Found - 1]))
            {
                // CtxKeys is what Release removes later; Rebind marks the list to be bound again
                // so it reads the new value.
                f.CtxKeys.Add(hits[s.Found - 1]);
                f.Rebind = true;
            }
            return;
        }
        if (s.Found < 0)
        {
            return;
        }
        // No candidate is being tried and the list already has a result, so FM filled it without
        // our value. This is logged only once per path.
        if (s.Probing == null && f.Latest != null)
        {
            if (!s.Answered)
            {
                s.Answered = true;
                Plugin.Logger.LogInfo($"Milestone filter: FM delivers {f.ListPath} without a page ({Var} and {ClubList} set).");
            }
            return;
        }
    }

    /// The list is gone: what was set for it is removed again.
    public static void Release(Bindings b, BindList.Feed f)
    {
        if (b == null || f == null)
        {
            return;
        }
        // A candidate still being tried on this list is undone.
        foreach (var s in Shapes.Values)
        {
            if (ReferenceEquals(s.Probing, f))
            {
                // TryKey only holds a key after at least one try, and nothing was set when setting
                // was refused.
                if (s.Try > 0 && !s.Skipped)
                {
                    Remove(b, s.TryKey);
                }
                s.Probing = null;
                // The interrupted candidate no longer counts as tried; the count never drops below
                // 0.
                s.Try = Math.Max(0, s.Try - 1);
            }
        }
        foreach (var key in f.CtxKeys)
        {
            Remove(b, key);
        }
        f.CtxKeys.Clear();
        // Cleared so that the next Check sets the value again for whatever node is bound next.
        f.CtxOn = IntPtr.Zero;
    }

    /// Every node above the one the list is bound to, then the nodes each alias on the
    /// way leads to and a few levels above them.
    static List<Bindings.Key> Candidates(Bindings b, Bindings.Key list)
    {
        var res = new List<Bindings.Key>();
        var seen = new HashSet<ulong>();
        void Add(Bindings.Key k)
        {
            // Reading a key can throw. seen lists each raw key only once, even when it is reached
            // both as an ancestor and through an alias; ancestors come first.
            try { if (k.IsValid() && seen.Add(k.m_key)) res.Add(k); }
            catch (Exception) { }
        }
        var chain = new List<Bindings.Node>();
        var walk = NodeOf(b, list);
        while (walk != null && chain.Count <= MaxLevels)
        {
            chain.Add(walk);
            walk = walk.Parent;
        }
        // Starts at 1: chain[0] is the list's own node, which is not a candidate.
        for (var i = 1; i < chain.Count; i++)
        {
            Add(chain[i].Key);
        }
        foreach (var n in chain)
        {
            Bindings.Key alias;
            try
            {
                alias = n.Alias;
                if (!alias.IsValid())
                {
                    continue;
                }
            }
            catch (Exception)
            {
                continue;
            }
            var an = NodeOf(b, alias);
            // d = 0 is the alias target itself.
            for (var d = 0; d <= MaxAliasLevels && an != null; d++, an = an.Parent)
            {
                Add(an.Key);
            }
        }
        return res;
    }

    static bool SetAt(Bindings b, Bindings.Key at)
    {
        try
        {
            var path = VarSpan;
            // A value that is already present is left alone, and false keeps its key out of
            // CtxKeys, so Release never removes it.
            if (b.Exists(ref at, ref path))
            {
                // Never overwrite a value FM has set itself.
                Plugin.Logger.LogInfo($"Milestone filter: {Path(b, at)} already has a {Var} from FM – skipped.");
                return false;
            }
            b.Set(ref at, ref path, TypedValue.Create(AllMilestones), 0, Bindings.SetFlags.forceLocal);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogInfo($"Milestone filter: not set at {Path(b, at)}: {e.Message}");
            return false;
        }
    }

    static void Remove(Bindings b, Bindings.Key at)
    {
        try
        {
            var path = VarSpan;
            // Failures are ignored so that one key cannot stop the release of the others.
            if (b.Exists(ref at, ref path))
            {
                b.Remove(ref at, ref path);
            }
        }
        catch (Exception) { }
    }

    static Bindings.Node NodeOf(Bindings b, Bindings.Key key)
    {
        IReadOnlyNode node = default;
        try
        {
            // Null when the lookup fails, throws, or the node is not a Bindings.Node.
            return b.TryGetNode(ref key, ref node) ? node?.TryCast<Bindings.Node>() : null;
        }
        catch (Exception) { return null; }
    }

    /// Logs the nodes on the way up from the list, their aliases, their contexts and
    /// whether all of those are set.
    static void Describe(Bindings b, BindList.Feed f)
    {
        var parts = new List<string>();
        var node = NodeOf(b, f.BoundKey);
        for (var i = 0; i <= MaxLevels && node != null; i++, node = node.Parent)
        {
            var desc = $"{i}: '{node.Name}'";
            try { if (node.RequiresContext) desc += " needs context"; } catch (Exception) { }
            try
            {
                var alias = node.Alias;
                if (alias.IsValid())
                {
                    desc += " → " + Path(b, alias);
                }
            }
            catch (Exception) { }
            try
            {
                var prop = node.PropID.id;
                if (prop != 0 && prop != uint.MaxValue)
                {
                    var accepted = Contexts(prop);
                    if (accepted.Length > 0)
                    {
                        desc += " (context " + accepted + ")";
                    }
                    var info = b.GetContextInfo(node);
                    if (info != null)
                    {
                        desc += info.allSet ? " all set" : " not all set";
                    }
                }
            }
            catch (Exception e) { desc += " [" + e.GetType().Name + "]"; }
            parts.Add(desc);
        }
        Plugin.Logger.LogInfo(
            $"Milestone filter: FM does not answer on {f.ListPath} ({Path(b, f.BoundKey)}); {Var} from there: {Found(b, Var, f)}; {ClubList}: {Found(b, ClubList, f)}. Nodes: {string.Join(" | ", parts)}");
    }

    /// The contexts the milestone-related references accept for one property.
    static string Contexts(uint prop)
    {
        var names = new List<string>();
        void From(Func<uint, bool> accepts, Action<uint, Il2CppSystem.Collections.Generic.List<SI.Bindable.Reference.Core.ContextID>> get)
        {
            try
            {
                if (!accepts(prop))
                {
                    return;
                }
                var l = new Il2CppSystem.Collections.Generic.List<SI.Bindable.Reference.Core.ContextID>();
                get(prop, l);
                for (var i = 0; i < l.Count; i++)
                {
                    names.Add(l[i].ToString());
                }
            }
            catch (Exception) { }
        }
        From(FM.UI.PersonReference.AcceptsPropertyInternal, FM.UI.PersonReference.GetContextsInternal);
        From(FM.UI.CareerMilestonesReference.AcceptsPropertyInternal, FM.UI.CareerMilestonesReference.GetContextsInternal);
        From(FM.UI.CareerMilestoneSummaryReference.AcceptsPropertyInternal, FM.UI.CareerMilestoneSummaryReference.GetContextsInternal);
        // The same context can be reported by more than one reference.
        return string.Join(", ", names.Distinct());
    }

    static string Found(Bindings b, string name, BindList.Feed f)
    {
        try
        {
            var start = f.BoundKey;
            var span = BindList.SpanOf(name);
            var key = b.FindContext(ref start, ref span);
            return key.IsValid() ? Path(b, key) : "not found";
        }
        catch (Exception e) { return "error " + e.Message; }
    }

    static string Path(Bindings b, Bindings.Key key)
    {
        try { return b.GetPathDebug(ref key) ?? "?"; }
        catch (Exception) { return "?"; }
    }
}
