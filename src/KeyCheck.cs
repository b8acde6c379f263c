using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace IxveVia
{
    /// <summary>
    /// Avoid double assignments. The Academy mod opens with F7, so a card archive key
    /// still on F7 is moved to F3 once; then every key of ours that another mod also
    /// uses is logged as a warning.
    /// </summary>
    internal static class KeyCheck
    {
        private const KeyCode OldArchive = KeyCode.F7; // moved to F3 once (the Academy mod opens with F7)
    
        /// <summary>
        /// Move runs before the scan so a moved archive key is checked at its new value. Each step
        /// has its own try, so a failed move still lets the conflict check run.
        /// </summary>
        public static void Run()
        {
            try { Move(); }
            catch (Exception e) { Plugin.Logger.LogWarning("Keys: not moved (" + e.Message + ")."); }
    
            try
            {
                // Ours always apply – only the consumer listing is cached.
                foreach (var (key, mine) in Ours())
                {
                    foreach (var other in Users(key))
                        Plugin.Logger.LogWarning("Keys: " + key + " (" + mine + ") is also used by " + other + ". Change it in the skin's settings (Keys) or in the other mod.");
                }
            }
            catch (Exception e) { Plugin.Logger.LogWarning("Keys: other mods not checked (" + e.Message + ")."); }
        }
    
        static string Marker => Path.Combine(Paths.BepInExRootPath, "IxveVia", "keys-moved.txt");

        static void Move()
        {
            // The marker is written even when nothing was moved. A user who later sets the archive
            // back to F7 is therefore never moved again.
            if (File.Exists(Marker)) return; // once per config – later keys are yours
    
            string moved = null;
            if (Plugin.ArchiveKey.Value == OldArchive) { Plugin.ArchiveKey.Value = KeyCode.F3; moved = "card archive F7 → F3"; }
            // The IxveVia folder may not exist yet, and WriteAllText would throw without it.
            Directory.CreateDirectory(Path.GetDirectoryName(Marker));
            File.WriteAllText(Marker, "1.31.0: " + (moved ?? "nothing to move") + Environment.NewLine);
            if (moved != null) Plugin.Logger.LogInfo("Keys: " + moved + " (the Academy mod opens with F7).");
        }
    
        /// <summary>Our keys – None means off.</summary>
        static System.Collections.Generic.IEnumerable<(KeyCode key, string mine)> Ours()
        {
            yield return (Plugin.ToggleKey.Value, "skin on/off");
            yield return (Plugin.ArchiveKey.Value, "card archive");
            yield return (Plugin.DumpKey.Value, "screen dump");
        }

        static float _othersAt = -99f;
        /// <summary>Cached for 5 seconds.</summary>
        static List<(KeyCode key, string mod)> _others;
    
        /// <summary>Who else uses this key (other mods' cfgs – ours never list their own).</summary>
        public static List<string> Users(KeyCode k)
        {
            var list = new List<string>();
            // None is how our keys are switched off, so it never produces a warning.
            if (k == KeyCode.None) return list;                            // "not used" is not a warning
            foreach (var (key, mod) in Others())
                if (key == k && !list.Contains(mod)) list.Add(mod);
            // F12 is added on every call, whatever the cfgs say. It is not part of the cached
            // list.
            if (k == KeyCode.F12) list.Add(Loc.T("Steam (Screenshots)", "Steam (screenshots)"));
            return list;
        }

        /// <summary>Default keys of known mods – used when their cfg lists none.</summary>
        static readonly (string part, string mod, KeyCode key)[] Known =
        {
            ("academy",     "Academy",         KeyCode.F7),
            ("fmsidebar",   "FMSidebar",       KeyCode.F8),
            ("kitswitcher", "FMKitSwitcher",   KeyCode.F9),
            ("seasonreview","Season Review",   KeyCode.F10),
            ("pitchhud",    "PitchHUD",        KeyCode.F11),
        };

        /// <summary>Who uses which keys: the other mods' cfgs, and the defaults of known mods found in plugins as fallback.</summary>
        static List<(KeyCode key, string mod)> Others()
        {
            // Run asks for three keys in a row, and the cache makes that a single disk scan.
            // Unscaled time keeps the cache expiring while the game is paused.
            if (_others != null && Time.unscaledTime - _othersAt < 5f) return _others; // at most every 5 s
            _othersAt = Time.unscaledTime;
            var list = new List<(KeyCode key, string mod)>();
            string plugins = Path.Combine(Paths.BepInExRootPath, "plugins");
            // Files and folders are both listed. Spaces are removed and case is lowered so that
            // "Season Review" matches the part "seasonreview".
            var exes = Directory.Exists(plugins)
                ? Directory.GetFileSystemEntries(plugins, "*", SearchOption.AllDirectories)
                           .Select(f => Path.GetFileName(f).Replace(" ", "").ToLowerInvariant()).ToList()
                : new List<string>();

            string cfgDir = Path.Combine(Paths.BepInExRootPath, "config");
            // Only lines whose whole value is one of these key names match. Combinations such as
            // "F7 + LeftControl" are ignored. This name set is the same as Allowed, so every
            // choice of ours can be found in other cfgs.
            var rx = new Regex(@"^\s*([A-Za-z0-9_ ]+?)\s*=\s*(F[0-9]{1,2}|Insert|Home|End|PageUp|PageDown|Pause|ScrollLock)\s*$");
            if (Directory.Exists(cfgDir))
                foreach (string cfg in Directory.GetFiles(cfgDir, "*.cfg"))
                {
                    string name = Path.GetFileNameWithoutExtension(cfg);
                    // Cfgs with this prefix are ours and would otherwise report our own keys as
                    // conflicts.
                    if (name.StartsWith("com.syralin.", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.Equals("BepInEx", StringComparison.OrdinalIgnoreCase)) continue;
                    // With no Known part in the file name, FirstOrDefault returns a default tuple
                    // whose mod is null, so the cfg file name is used instead.
                    string mod = Known.FirstOrDefault(x => name.Replace(" ", "").ToLowerInvariant().Contains(x.part)).mod ?? name;
                    foreach (string line in File.ReadLines(cfg))
                    {
                        var m = rx.Match(line);
                        // Enum.TryParse is case-sensitive, so "F7" gives KeyCode.F7 while "f7" is
                        // skipped.
                        if (m.Success && Enum.TryParse(m.Groups[2].Value, out KeyCode code)) list.Add((code, mod));
                    }
                }

            // Keys in config entries do not exist for users who do not configure
            // them - the default key counts as being used as well.
            foreach (var (part, mod, key) in Known)
                if (exes.Any(f => f.Contains(part)) && !list.Any(x => x.mod == mod)) list.Add((key, mod));
            return _others = list;
        }
    
        /// <summary>Key name as it appears in key=… in the cfgs (key names + Bind translations).</summary>
        public static string Name(KeyCode k)
        {
            switch (k)
            {
                // None means off and is shown as a dash. Keys without a case, such as Pause or F5,
                // use the enum name.
                case KeyCode.None:     return "–";
                case KeyCode.Insert:   return Loc.T("Einfg", "Insert");
                case KeyCode.Home:     return Loc.T("Pos1", "Home");
                case KeyCode.End:      return Loc.T("Ende", "End");
                case KeyCode.PageUp:   return Loc.T("Bild auf", "Page Up");
                case KeyCode.PageDown: return Loc.T("Bild ab", "Page Down");
                case KeyCode.ScrollLock: return Loc.T("Rollen", "Scroll Lock");
                default:               return k.ToString();
            }
        }
    
        /// <summary>Allowed key choices – no number keys, no Space.</summary>
        public static readonly KeyCode[] Allowed =
        {
            KeyCode.F1, KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F5, KeyCode.F6,
            KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12,
            KeyCode.Insert, KeyCode.Home, KeyCode.End, KeyCode.PageUp, KeyCode.PageDown,
            KeyCode.Pause, KeyCode.ScrollLock
        };
    }
}
