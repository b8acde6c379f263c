/*
 * Builds experiments from lab.txt into the UI and logs what they show. Each non-empty line that
 * does not start with # becomes a Rig. The Rig goes into a nearly invisible box beside the given
 * parent, or is hung a number of levels higher. Tick checks the file every 2 s and rebuilds when
 * it changed, when the box left its panel, or when the parent changed. Every frame it ticks each
 * Rig with a logger, then reports in order: contents at 1 s (and opens Open dropdowns), their
 * lists after 2 s (then closes them), contents again at 5 s.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    /// <summary>
    /// Laboratory: experiments from lab.txt built beside our menu. Results land in the log – not in the
    /// menu – so reading them does not disturb anything.
    /// </summary>
    static class Lab
    {
        static string File => Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia", "lab.txt");
        /// <summary>
        /// _nextCheck starts at 0, so the first Tick checks the file at once.
        /// </summary>
        static DateTime _stamp; static float _nextCheck; static float _builtAt;
        static readonly List<Rig> Runs = new List<Rig>();
        static VisualElement _box;      // holds the experiments that are not hung higher up
        static VisualElement _parent;   // where _box sits – on every rebuild
        /// <summary>
        /// Report stage: 0 to 3, reset to 0 by each build.
        /// </summary>
        static int _reported;

        /// <summary>
        /// From the start screen's column, every tick: builds lab.txt beside the menu – again when the file
        /// (looked at every 2 s) or the menu changed – feeds the values the experiments wait for, and reports
        /// 1 s and 5 s after the build, the lists of the OPEN ones in between.
        /// </summary>
        public static void Tick(VisualElement parent)
        {
            float now = Time.unscaledTime;
            if (now >= _nextCheck)
            {
                _nextCheck = now + 2f;
                // A missing file yields the default stamp, which matches the initial _stamp, so
                // without lab.txt nothing is ever built.
                var stamp = System.IO.File.Exists(File) ? System.IO.File.GetLastWriteTimeUtc(File) : default;
                if (stamp != _stamp || (_box != null && (_box.panel == null || !ReferenceEquals(parent, _parent)))) { _stamp = stamp; Build(parent); }
            }
            // After a failed read Clear has left _box null, so nothing runs until the file changes
            // again.
            if (_box == null) return;
            foreach (var r in Runs) r.Tick(r.Root, m => Plugin.Logger.LogInfo($"Lab {r.Line}: {m}"));
            float age = now - _builtAt;
            // Each tick advances at most one stage: if built at 10 s, the first report comes after
            // 11 s, the lists after 12 s and the last report after 15 s.
            if (_reported == 0 && age > 1f) { _reported++; Report("1 s"); OpenLists(); }
            else if (_reported == 1 && age > 2f) { _reported++; ReportLists(); }
            else if (_reported == 2 && age > 5f) { _reported++; Report("5 s"); }
        }
    
        static void Clear()
        {
            try { _box?.RemoveFromHierarchy(); } catch (Exception) { }
            // Hung rigs sit outside _box, so each is detached on its own.
            foreach (var r in Runs) try { r.Root.RemoveFromHierarchy(); } catch (Exception) { }
            _box = null; Runs.Clear();
        }
        static void Build(VisualElement parent)
        {
            Clear(); string[] lines;
            // On a read error _box stays null from Clear and no experiments exist.
            try { lines = System.IO.File.ReadAllLines(File); } catch (Exception) { return; }
            _box = new VisualElement { name = "jm-lab", pickingMode = PickingMode.Ignore };
            _box.style.position = Position.Absolute; _box.style.left = 0; _box.style.top = 0;
            // Opacity 0.01 rather than hidden keeps the box attached and laid out while barely
            // visible.
            _box.style.width = 200; _box.style.height = 34; _box.style.opacity = 0.01f; // nearly invisible
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal)) continue;
                try
                {
                    // Line numbers are 1-based, so log entries match lines in lab.txt.
                    var rig = Rig.Build(t, i + 1, "Lab " + (i + 1));
                    if (rig.Up > 0)
                    {
                        // hung Up steps higher in the parent chain
                        VisualElement up = parent;
                        // Climbing stops at the root when the chain is shorter than Up.
                        for (int k = 0; k < rig.Up && up.hierarchy.parent != null; k++) up = up.hierarchy.parent;
                        rig.Root.style.opacity = 0.01f;          // invisible, but inserted – Q(null) does not find unattached children
                        up.Add(rig.Root);
                        Bind.Now(rig.Root);
                        Plugin.Logger.LogInfo($"Lab {i+1}: hung in {Tree.TypeName(up)} #{up.name}.");
                    }
                    else _box.Add(rig.Root);
                    Runs.Add(rig);
                }
                catch (Exception e) { Plugin.Logger.LogInfo($"Lab {i+1}: {e.Message}"); }
            }
            parent.Add(_box); _parent = parent; Bind.Now(_box); _builtAt = Time.unscaledTime;
            // All rigs share one build time, and resetting _reported restarts the staged reports.
            foreach (var r in Runs) r.BuiltAt = _builtAt; _reported = 0;
            Plugin.Logger.LogInfo($"Lab: {Runs.Count} experiments built beside {Tree.TypeName(parent)} #{parent.name}.");
        }
    
        static void Report(string when)
        {
            foreach (var r in Runs)
            {
                int line = r.Line; string probe = r.Text; VisualElement rbp = r.Root;
                var probes = new List<string>(); var words = new List<string>(); string drop = "";
                void Walk(VisualElement e, int d)
                {
                    // The depth limit of 40 bounds the recursion on deep trees.
                    if (e == null || d > 40) return;
                    // A probe's subtree is not searched for words or dropdowns.
                    if (e.name == "jm-probe") probes.Add(Bind.PathOf(e) + "='" + Raw(e) + "'");
                    else
                    {
                        var tx = e.TryCast<TextElement>();
                        if (tx != null && !string.IsNullOrWhiteSpace(tx.text)) words.Add(Bind.Plain(tx.text));
                        var dd = e.TryCast<SI.Bindable.SIDropdown>();
                        if (dd != null)
                        {
                            drop = e.enabledInHierarchy ? "dropdown enabled" : "dropdown DISABLED";
                            // If ChoicesCount throws, the dropdown's enabled state is still
                            // reported.
                            try { drop += $", choices {dd.ChoicesCount}"; } catch (Exception) { }
                        }
                    }
                    for (int i = 0; i < e.hierarchy.childCount; i++) Walk(e.hierarchy[i], d + 1);
                }
                Walk(rbp, 0);
                // Only the first four texts of the template are logged.
                Plugin.Logger.LogInfo($"Lab {line} ({when}) [{probe}]: {string.Join(", ", probes)}"
                    + (words.Count > 0 || drop.Length > 0 ? $"; template {drop} shows '{string.Join(" | ", words.Take(4))}'" : ""));
            }
        }
    
        /// <summary>
        /// Newlines are flattened so each probe value stays on one log line.
        /// </summary>
        static string Raw(VisualElement e) => e.TryCast<TextElement>()?.text?.Replace("\n", " ") ?? "";

        /// <summary>Lets the experiments marked Open open their dropdown (ShowDropdown) so we can see what their floating root shows.</summary>
        static void OpenLists()
        {
            foreach (var r in Runs)
            {
                if (!r.Open) continue;
                // Only the first dropdown in the rig's subtree is opened.
                var dd = Tree.Find(r.Root, x => x.TryCast<SI.Bindable.SIDropdown>() != null)?.TryCast<SI.Bindable.SIDropdown>();
                try { dd?.ShowDropdown(); } catch (Exception e) { Plugin.Logger.LogInfo("Lab: ShowDropdown failed – " + e.Message); }
            }
        }

        static void ReportLists()
        {
            foreach (var r in Runs)
            {
                if (!r.Open) continue;
                int line = r.Line;
                var dd = Tree.Find(r.Root, x => x.TryCast<SI.Bindable.SIDropdown>() != null)?.TryCast<SI.Bindable.SIDropdown>();
                // The opened list is searched from the panel's root, not under the rig.
                var drop = dd?.panel?.visualTree?.Q("floating-element-root");
                var items = new List<string>();
                // Walking stops once more than eight texts are collected, so at most nine are
                // logged.
                void Walk(VisualElement e, int d) { if (e == null || d > 30 || items.Count > 8) return;
                    var tx = e.TryCast<TextElement>(); if (tx != null && !string.IsNullOrWhiteSpace(tx.text)) items.Add(Bind.Plain(tx.text));
                    for (int i = 0; i < e.hierarchy.childCount; i++) Walk(e.hierarchy[i], d + 1); }
                Walk(drop, 0);
                Plugin.Logger.LogInfo($"Lab {line}: list {(dd == null ? "– no dropdown" : dd.IsOpen ? "open" : "NOT open")}, shows '{string.Join(" | ", items)}'.");
                // Closes the dropdown that OpenLists opened.
                try { if (dd != null && dd.IsOpen) dd.HideDropdown(); } catch (Exception) { }
            }
        }
    }
}
