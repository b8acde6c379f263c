using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;

namespace IxveVia;

/// <summary>
/// Save files: FM's automatic save counter off the names.
/// </summary>
internal static class SaveFiles
{
    /// <summary>root + " (number)" at the very end.</summary>
    private static readonly Regex Counter = new(
        "^(\".*\")\\s*\\([^()]*\\d[^()]*\\)\\s*$");

    /// <summary>One log line per save.</summary>
    private static readonly HashSet<string> Told = new();

    /// <summary>What we file a save under - constant across FM's counters.</summary>
    public static string Stable(string name)
    {
        // Null becomes an empty name; an unmatched name is returned trimmed.
        string save = (name ?? "").Trim();
        // Only a fully quoted name followed by a bracket group containing a digit matches.
        // "\"Club\" (3)" gives "\"Club\"".
        var match = Counter.Match(save);
        if (!match.Success) return save;
        string stable = match.Groups[1].Value;
        // Logs once per stable name.
        if (Told.Add(stable))
            Plugin.Logger.LogInfo($"Save: '{save}' is remembered as '{stable}' (without FM's save counter).");
        return stable;
    }

    /// <summary>A file name the file system takes.</summary>
    public static string Safe(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Characters invalid in file names become '_'. Where '"' is invalid, "\"Club\"" becomes
        // "_Club_".
        string clean = new(((s ?? "")).Select(c => bad.Contains(c) ? '_' : c).ToArray());
        // Trailing dots are dropped; an empty result becomes "save".
        clean = clean.Trim().TrimEnd('.');
        return clean.Length > 0 ? clean : "save";
    }

    /// <summary>
    /// Files (or folders) named like the save plus a bracketed number, newest first.
    /// </summary>
    public static List<string> Earlier(string dir, string save, string extension, bool folders = false)
    {
        var found = new List<string>();
        try
        {
            if (!Directory.Exists(dir)) return found;
            // Built the same way the save's own file name is, so the prefixes line up.
            string root = Safe(Stable(save));
            foreach (string full in folders
                ? Directory.GetDirectories(dir)
                : Directory.GetFiles(dir, "*" + extension))
            {
                string name = Path.GetFileName(full);
                if (!folders) name = name.Substring(0, name.Length - extension.Length);
                // The exact stable name is the current save, not an earlier copy.
                if (name == root) continue;
                if (!name.StartsWith(root, StringComparison.Ordinal)) continue;
                // The rest must be one bracket group containing a digit. For "_Club_ (2)" it is
                // "(2)".
                if (!System.Text.RegularExpressions.Regex.IsMatch(name.Substring(root.Length).Trim(), @"^\([^()]*\d[^()]*\)$")) continue;
                found.Add(full);
            }
            // Newest first by last write time.
            return found.OrderByDescending(p => folders
                ? Directory.GetLastWriteTimeUtc(p)
                : File.GetLastWriteTimeUtc(p)).ToList();
        }
        catch (Exception) { return found; }
    }
}
