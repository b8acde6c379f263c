using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxveVia;

/// The players and people that are my own, kept as a list in a file per save,
/// one line per key.
internal static class MyPlayers
{
    /// <summary>
    /// The save whose keys are in _keys; null until the first load.
    /// </summary>
    static string _save;

    static HashSet<string> _keys = new();

    static bool _dirty;

    static string Folder => Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia", "players");

    static string FileOf(string save) => Path.Combine(Folder, SaveFiles.Safe(SaveFiles.Stable(save)) + ".txt");

    /// Loads the keys of the save that is loaded – false when there is no save yet.
    static bool Load()
    {
        var save = Career.SaveName;
        if (string.IsNullOrWhiteSpace(save))
        {
            return false;
        }
        // Files are read again only when the save name changes.
        if (save == _save)
        {
            return true;
        }
        _save = save;
        // Reset before reading, so keys of the previous save never carry over, even when reading
        // fails.
        _keys = new HashSet<string>();
        try
        {
            var file = FileOf(save);
            if (File.Exists(file))
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    // Blank lines are skipped and entries are trimmed.
                    if (line.Trim().Length > 0)
                    {
                        _keys.Add(line.Trim());
                    }
                }
            }
            else
            {
                // No file for this save yet: take over the keys from earlier files of
                // the same save (and keep them in this save's file from now on).
                var earlier = SaveFiles.Earlier(Folder, save, ".txt", false);
                foreach (var other in earlier)
                {
                    foreach (var line in File.ReadAllLines(other))
                    {
                        if (line.Trim().Length > 0)
                        {
                            _keys.Add(line.Trim());
                        }
                    }
                }
                if (earlier.Count > 0)
                {
                    Directory.CreateDirectory(Folder);
                    // Written at once, so the next load of this save reads its own file and does
                    // not merge again.
                    File.WriteAllLines(file, _keys.OrderBy(k => k));
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Own players: not readable - " + e.Message);
        }
        // True even after a read error: the save counts as loaded with whatever keys were read.
        return true;
    }

    /// The list of my own players: the short form of each name next to the full name.
    public static IEnumerable<List<string>> All()
    {
        if (!Load())
        {
            yield break;
        }
        // Only full names; keys that begin with an initial ("X. ...") are skipped.
        foreach (var key in _keys.ToList())
        {
            // A key needs a space. A key like "J. Smith" has '.' at index 1 and ' ' at index 2 and
            // is skipped.
            if (key.Contains(' ') && !(key.Length > 2 && key[1] == '.' && key[2] == ' '))
            {
                yield return new List<string> { PageMemory.Short(key), key };
            }
        }
    }

    public static bool Has(List<string> keys) =>
        keys != null && Load() && keys.Any(k => !string.IsNullOrEmpty(k) && _keys.Contains(k));

    public static void Add(List<string> keys)
    {
        if (keys == null || !Load())
        {
            return;
        }
        foreach (var key in keys)
        {
            // Empty keys and keys already held do not mark the list as changed, so the file is
            // written only when something new arrives.
            if (!string.IsNullOrEmpty(key) && _keys.Add(key))
            {
                _dirty = true;
            }
        }
        if (!_dirty)
        {
            return;
        }
        _dirty = false;
        try
        {
            Directory.CreateDirectory(Folder);
            // The whole file is rewritten, sorted; the keys stay in memory even if writing fails.
            File.WriteAllLines(FileOf(_save), _keys.OrderBy(k => k));
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Own players: not saved - " + e.Message);
        }
    }
}
