using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace IxveVia;

// EDITABLE CARD RULES. card-rules.json in the app's folder gives a kind its own steps,
// its own icons and its own labels. Without the file, nothing changes.
internal static class CardRules
{
    /// <summary>
    /// Index 0 is a blank, so tiers 1 to 4 map directly to names.
    /// </summary>
    public static readonly string[] TierKeys = { "", "bronze", "silver", "gold", "elite" };

    // answers only while the card's license is paid - an unpaid card reads NO rules:
    // its kinds keep their standard steps, icons and texts; the file is checked at
    // most every 3 seconds
    private static Dictionary<string, Rule> Rules
    {
        get
        {
            // While unpaid, the file is not read at all and the last rules stay in memory.
            if (!CardLicense.Paid)
            {
                return null;
            }
            var now = Time.unscaledTime;
            // Load(false) re-parses only when the file's write time changed.
            if (_rules == null || now >= _nextCheck)
            {
                _nextCheck = now + 3f;
                Load(false);
            }
            return _rules;
        }
    }
    private static Dictionary<string, Rule> _rules;
    private static DateTime _stamp;
    private static float _nextCheck;
    private static bool _unreadable;

    public static string Folder => Platform.Syralin;
    public static string FilePath => Path.Combine(Folder, "card-rules.json");

    // re-reads the file when its stamp changed or when forced; an unreadable file
    // keeps the rules read before
    public static void Load(bool force)
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                // A missing file keeps any rules already read, so deleting it doesn't clear them
                // this session.
                _rules ??= new Dictionary<string, Rule>();
                _unreadable = false;
                return;
            }
            var stamp = File.GetLastWriteTimeUtc(FilePath);
            if (!force && _rules != null && stamp == _stamp)
            {
                return;
            }
            _stamp = stamp;
            // A JSON "null" yields an empty set rather than null.
            _rules = JsonSerializer.Deserialize<Dictionary<string, Rule>>(File.ReadAllText(FilePath), Options) ?? new Dictionary<string, Rule>();
            _unreadable = false;
            Plugin.Logger.LogInfo($"Card rules read: {_rules.Count} kinds from {FilePath}.");
            PlayerCard.Refresh();
        }
        catch (Exception e)
        {
            // With nothing read yet, the file on disk is kept as it is until it can be read.
            if (_rules == null) { _rules = new Dictionary<string, Rule>(); _unreadable = true; }
            Plugin.Logger.LogWarning($"Card rules not readable ({FilePath}): {e.Message}");
        }
    }

    // FNV-1a hash of the rules, so a change can be noticed by comparing one number
    public static string Signature()
    {
        // Unpaid, empty and missing rules all give "0".
        if (Rules is not { Count: > 0 })
        {
            return "0";
        }
        const uint fnv = 16777619u;
        uint H = 2166136261u;
        // The hash runs over re-serialized text, so it ignores comments and whitespace in the
        // file. uint arithmetic wraps.
        var text = JsonSerializer.Serialize(Rules, Options);
        foreach (var c in text)
        {
            H = (H ^ c) * fnv;
        }
        return H.ToString("x8");
    }

    public static Rule Of(string key)
        => key != null && Rules is { } rules && rules.TryGetValue(key, out var r) ? r : null;

    // the key's rule to edit, created when missing; the file is written only by Save
    public static Rule Edit(string key)
    {
        // Load always leaves _rules non-null, which the next line depends on.
        Load(false);
        if (!_rules.TryGetValue(key, out var r))
        {
            _rules[key] = r = new Rule();
        }
        return r;
    }

    // back to standard: the key's rule is dropped and the file saved
    public static void Remove(string key)
    {
        Load(false);
        _rules.Remove(key);
        Save();
    }

    public static void Save()
    {
        try
        {
            if (_unreadable) throw new IOException("the file on disk could not be read and is kept as it is");
            Directory.CreateDirectory(Folder);
            // Rules with nothing set are dropped before writing. An empty string for Icon or empty
            // step arrays still count as set.
            foreach (var kv in _rules.Where(kv => kv.Value.Steps == null && kv.Value.RoleSteps == null && kv.Value.Icon == null
                && (kv.Value.Icons == null || kv.Value.Icons.Count == 0) && (kv.Value.Label == null || kv.Value.Label.Count == 0)).Select(kv => kv.Key).ToList())
            {
                _rules.Remove(kv);
            }
            var text = JsonSerializer.Serialize(_rules, Options);
            // Writing to .tmp first leaves the old file intact if the write fails.
            File.WriteAllText(FilePath + ".tmp", text);
            File.Copy(FilePath + ".tmp", FilePath, true);
            File.Delete(FilePath + ".tmp");
            // Recording our own write time stops the next Load from re-parsing what was just
            // saved.
            _stamp = File.GetLastWriteTimeUtc(FilePath);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Card rules not saved: {e.Message}");
        }
        // Cards are refreshed even when saving failed.
        PlayerCard.Refresh();
    }

    // exactly ONE key's rule in the file's own shape; picks up from disk first
    public static string Json(string key)
    {
        Load(false);
        var one = new Dictionary<string, Rule>();
        if (_rules.TryGetValue(key, out var r))
        {
            one[key] = r;
        }
        try
        {
            return JsonSerializer.Serialize(one, Options);
        }
        catch (Exception)
        {
            return "{}";
        }
    }

    /// <summary>
    /// Any role other than the first three counts as forward.
    /// </summary>
    public static string RoleKey(Career.Role role)
        => role == Career.Role.Keeper ? "keeper" : role == Career.Role.Defender ? "defender" : role == Career.Role.Midfielder ? "midfielder" : "forward";

    // the key's steps for the player's position, else its own steps, else the standard ones
    public static int[] Steps(string key, Career.Role role, int[] standard)
    {
        var rule = Of(key);
        // Invalid position steps fall back to the kind's steps, and invalid ones of those fall
        // back to the standard. {5,10,10,20} is valid, while {0,5,6,7} or three values are not.
        return rule?.RoleSteps is { } per && per.TryGetValue(RoleKey(role), out var s) && Valid(s) ? s
            : rule?.Steps is { } own && Valid(own) ? own : standard;
    }

    // a counter is FOUR steps ascending, all above zero
    private static bool Valid(int[] s) => s is { Length: 4 } && s.All(v => v > 0) && s[0] <= s[1] && s[1] <= s[2] && s[2] <= s[3];

    // answers the custom icon for this tier, else the kind's own icon, otherwise the standard one
    public static string Icon(string key, int tier, string standard)
    {
        var rule = Of(key);
        if (rule == null)
        {
            return standard;
        }
        // Tiers outside 1 to 4 are clamped, so 0 reads bronze and 7 reads elite.
        return rule.Icons is { } icons && icons.TryGetValue(TierKeys[Math.Clamp(tier, 1, 4)], out var i) && !string.IsNullOrEmpty(i)
            ? i
            : !string.IsNullOrEmpty(rule.Icon) ? rule.Icon : standard;
    }

    // answers the kind's own word for the current language - a bilingual label, else
    // the standard one (an empty entry keeps the standard word)
    public static string Label(string key, bool german, string standard)
        => Of(key) is { Label: { } label } && label.TryGetValue(german ? "de" : "en", out var l) && !string.IsNullOrWhiteSpace(l) ? l.Trim() : standard;

    // THE CARD'S RULE KEY of a coin - prefix "m:" where it has none
    public static string KeyOf(CardCoin c) => c.Key.Contains(':') ? c.Key : "m:" + c.Key;

    // camelCase, every point optional; comments and trailing commas allowed
    private static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public sealed class Rule
    {
        public int[] Steps;
        public Dictionary<string, int[]> RoleSteps;
        public string Icon;
        public Dictionary<string, string> Icons;
        public Dictionary<string, string> Label;
    }
}
