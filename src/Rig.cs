using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using FM.GamePlugin;
using FM.UI;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// A rig: a chain of remappers, templates and probes built from one line of text.
/// Segments are separated by " | ". "R A=a.B" remaps A to a.B (an optional ":n" gives
/// the type); several entries are separated by commas, and an entry ending in "!" clears
/// the remapper's flag. "S x=y" / "A x=y" set or alias x from y once y has a value;
/// everything after them waits in <see cref="Later"/> until then.
/// </summary>
internal sealed class Rig
{
    /// <summary>
    /// The line the rig was built from; kept with Line so log output can point back to it.
    /// </summary>
    public string Text = "";
    public int Line;
    /// <summary>The frame - an absolute box, 200 by 34.</summary>
    public VisualElement Root;
    /// <summary>The template instantiated by a "T" segment.</summary>
    public TemplateContainer Template;
    /// <summary>"OPEN" in the configuration line.</summary>
    public bool Open;
    /// <summary>"NOREBIND" in the configuration line.</summary>
    public bool NoRebind;
    /// <summary>"UP n" in the configuration line.</summary>
    public int Up;
    public float BuiltAt;
    /// <summary>
    /// Stays -1 until Tick attaches the waiting part.
    /// </summary>
    public float AttachedAt = -1f;

    public BindingRemapper LaterAt;
    public VisualElement Later;

    /// <summary>Values still waiting for their source.</summary>
    public readonly List<(BindingRemapper Remapper, string Target, string Source, bool Alias)> Sets = new();
    /// <summary>Targets already set.</summary>
    public readonly List<string> Done = new();

    /// <summary>
    /// A rig without an "S" or "A" segment has nothing waiting and counts as attached from the
    /// start.
    /// </summary>
    public bool Attached => Later == null || Later.hierarchy.parent != null;

    public static Rig Build(string text, int line, string tag)
    {
        var rig = new Rig { Line = line, Text = text, BuiltAt = Time.unscaledTime };
        var root = new VisualElement { pickingMode = PickingMode.Ignore };
        // Where the next segment goes. "R" and "S"/"A" move it down, so each later segment nests
        // inside the one before.
        VisualElement into = root;
        root.style.position = Position.Absolute;
        root.style.width = 200f;
        root.style.height = 34f;
        rig.Root = root;
        // Only " | " with spaces splits; a bare "|" stays inside its segment.
        foreach (string part in text.Split(" | "))
        {
            string seg = part.Trim();
            if (seg.StartsWith("R ", StringComparison.Ordinal))
            {
                var maps = new List<(string, string, uint)>();
                bool flag = true;
                foreach (string entry in seg.Substring(2).Split(','))
                {
                    string map = entry.Trim();
                    // A "!" on any one entry clears the flag for the whole remapper, not just that
                    // entry.
                    if (map.EndsWith("!", StringComparison.Ordinal))
                    {
                        flag = false;
                        map = map.TrimEnd('!');
                    }
                    int eq = map.IndexOf('=');
                    // Entries without "=" are skipped.
                    if (eq < 0) continue;
                    string from = map.Substring(0, eq).Trim();
                    string to = map.Substring(eq + 1).Trim();
                    uint type = 0;
                    // The last colon splits off the type: "a.B:3" gives path "a.B", type 3. If the
                    // suffix is not a number, the colon stays in the path and the type is 0.
                    int colon = to.LastIndexOf(':');
                    if (colon > 0 && uint.TryParse(to.Substring(colon + 1), out uint parsed))
                    {
                        type = parsed;
                        to = to.Substring(0, colon);
                    }
                    maps.Add((from, to, type));
                }
                var remap = Bind.RemapTyped(flag, maps.ToArray());
                remap.style.flexGrow = 1f;
                into.Add(remap);
                into = remap;
            }
            else if (seg.StartsWith("T ", StringComparison.Ordinal))
            {
                string name = seg.Substring(2).Trim();
                var template = Templates.Instantiate(name);
                if (template == null)
                    Plugin.Logger.LogInfo($"{tag}: template '{name}' not found.");
                else
                {
                    template.style.flexGrow = 1f;
                    // STRIP and UNWRAP are matched anywhere in the whole line, not as segments of
                    // their own.
                    if (text.Contains("STRIP", StringComparison.Ordinal)) TrainingMail.Strip(template, tag, 0);
                    if (text.Contains("UNWRAP", StringComparison.Ordinal)) TrainingMail.Unwrap(template, tag, 0);
                    into.Add(template);
                    rig.Template = template;
                }
            }
            else if (seg == "OPEN") rig.Open = true;
            else if (seg == "NOREBIND") rig.NoRebind = true;
            else if (seg == "STRIP" || seg == "UNWRAP") continue; // applied with the template
            else if (seg.StartsWith("UP ", StringComparison.Ordinal))
                int.TryParse(seg.Substring(3).Trim(), out rig.Up);
            else if (seg.StartsWith("MOVE ", StringComparison.Ordinal))
            {
                string[] xy = seg.Substring(5).Split(',');
                // Needs exactly two numbers. The invariant culture makes "1.5" parse the same in
                // every locale; anything else leaves the frame where it is.
                if (xy.Length == 2
                    && float.TryParse(xy[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(xy[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    root.style.translate = new Translate(x, y);
            }
            else if (seg.StartsWith("S ", StringComparison.Ordinal) || seg.StartsWith("A ", StringComparison.Ordinal))
            {
                // The current container must be the last remapper. After an "S", it is the waiting
                // element instead, so a second "S" in the same line is logged and skipped.
                var remapper = into.TryCast<BindingRemapper>();
                if (remapper == null)
                {
                    Plugin.Logger.LogInfo($"{tag}: S needs an R before it.");
                    continue;
                }
                foreach (string entry in seg.Substring(2).Split(','))
                {
                    string set = entry.Trim();
                    // Within an "S", a leading "@" makes just that entry an alias.
                    bool alias = seg[0] == 'A' || set.StartsWith("@", StringComparison.Ordinal);
                    set = set.TrimStart('@');
                    int eq = set.IndexOf('=');
                    // Skips entries with no "=" or an empty target.
                    if (eq <= 0) continue;
                    string source = set.Substring(eq + 1).Trim();
                    rig.Sets.Add((remapper, set.Substring(0, eq).Trim(), source, alias));
                    // The probe binds the source so that it can deliver a value for Tick to read.
                    remapper.Add(Bind.Probe(source));
                }
                // the rest is built now but attached only when all values are set
                var later = new VisualElement { pickingMode = PickingMode.Ignore };
                later.style.flexGrow = 1f;
                // Later is not added to the tree here, so Attached stays false until Tick adds it.
                rig.LaterAt = remapper;
                rig.Later = later;
                into = later;
            }
            else
            {
                // Any other segment is a list of comma-separated probe paths; empty entries are
                // ignored.
                foreach (string probe in seg.Split(','))
                    if (probe.Trim().Length > 0)
                        into.Add(Bind.Probe(probe.Trim()));
            }
        }
        return rig;
    }

    /// <summary>Sets what has arrived; once nothing is missing, attaches the rest. True on the frame it attaches.</summary>
    public bool Tick(VisualElement scope, Action<string> log)
    {
        // Once attached, this always returns false, so the true result comes only once.
        if (Attached) return false;
        float waited = Time.unscaledTime - BuiltAt;
        // Runs backwards because entries are removed during the loop.
        for (int i = Sets.Count - 1; i >= 0; i--)
        {
            var (remapper, target, source, alias) = Sets[i];
            TypedValue value = BindList.WatchValue(scope, remapper, source);
            if (value == null) continue;
            string aliased = alias ? BindList.AliasTo(scope, remapper, target, source) : null;
            // An alias is tried first. If it fails, the value is set instead, and the log reports
            // "set (alias failed)".
            if (aliased == null && !BindList.SetValue(scope, remapper, target, value)) continue;
            Sets.RemoveAt(i);
            Done.Add(target);
            log?.Invoke($"{target} {(aliased != null ? "aliased to " + aliased : alias ? "set (alias failed)" : "set")} from {source} ({value.DataType?.Name}) after {waited:0.0} s.");
        }
        // If an "S" produced no valid entries, Sets is empty and the rest attaches on the first
        // tick.
        if (Sets.Count > 0) return false;
        LaterAt.Add(Later);
        Bind.Now(Later, 0);
        AttachedAt = Time.unscaledTime;
        log?.Invoke("all set – the rest bound now.");
        return true;
    }

    /// <summary>
    /// Pending entries as "target=source", for logging.
    /// </summary>
    public string Missing() => string.Join(", ", Sets.Select(s => s.Target + "=" + s.Source));
}
