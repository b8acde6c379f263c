using System;
using System.Linq;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>Edit mode: a card's own coins and foils, kept as editable copies in the card's
/// preferences and compared against what was earned.</summary>
internal static class CardCheat
{
    public const string Mark = "✎";

    /// <summary>The shared key for a skin key: "cs" is the clean model, keys with a colon
    /// or a capital stay as they are, the rest get "m:".</summary>
    public static string SharedKey(string skinKey) => skinKey switch
    {
        null or "" => "",
        "cs" => "m:clean",
        _ => skinKey.Contains(':') || char.IsUpper(skinKey[0]) ? skinKey : $"m:{skinKey}",
    };
    /// <summary>True when edit mode is on and allowed (paid, or sealed for this card).</summary>
    public static bool On(PageMemory.CardPref pref)
        => pref is { Cheat: true } && (CardLicense.Paid || CardSeal.CheatSealed(pref));

    /// <summary>A shared entry "h:rare=2" - key, its grade (1-4, none = silver 3).</summary>
    public static (string, int) Parse(string entry)
    {
        int i = entry?.LastIndexOf('=') ?? -1;
        // "x=9" gives ("x", 4). "x", "=2" and "x=a" come back whole with grade 3, and null gives
        // ("", 3).
        return i > 0 && int.TryParse(entry[(i + 1)..], out int t)
            ? (entry[..i], Math.Clamp(t, 1, 4)) : (entry ?? "", 3);
    }

    /// <summary>Starts edit mode: the card's current coins and foils become the editable
    /// copies - only where no copy exists yet.</summary>
    public static void Start(PageMemory.CardPref pref, CardData data)
    {
        pref.Cheat = true;
        // ??= keeps copies from an earlier start, so restarting edit mode never loses edits. Coins
        // are stored as "key=tier", the form Parse reads.
        pref.CheatCoins ??= (data?.Coins ?? new()).Select(c =>
            SharedKey(c.Key) + "=" + c.Tier).ToList();
        pref.CheatFoils ??= (data?.Foils ?? new()).ToList();
        pref.CheatBadges ??= new();
    }

    /// <summary>True when a card shows more than was earned.</summary>
    public static bool Differs(CardData jb, PageMemory.CardPref pref)
    {
        if (jb is null || !On(pref)) return false;
        int earned = Career.EarnedTier(jb.AllCoins);
        if (jb.Tier > earned) return true;
        // A shown coin counts as earned when an earned coin matches by shared key or rule key at
        // the same or a higher tier.
        if (jb.Coins.Any(c => !jb.AllCoins.Any(e =>
            (SharedKey(e.Key) == c.Key || Career.RuleKey(SharedKey(e.Key)) == c.Key)
            && e.Tier >= c.Tier))) return true;
        return jb.Foils.Any(f => !jb.EarnedFoils.Contains(f));
    }
}
