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
    public static (string key, int tier) Parse(string entry)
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

    /// <summary>Puts the edit mode's tier, coins and foils onto the card's data - only while edit
    /// mode is on and allowed (see <see cref="On"/>).</summary>
    public static void Apply(CardData data, PageMemory.CardPref pref)
    {
        if (data == null || !On(pref)) return;
        var coins = (pref.CheatCoins ?? new()).Select(Parse).Where(c => c.key.Length > 0).ToList();
        // A coin that was earned keeps its own look at the chosen grade; any other is drawn from
        // the skin's coin list.
        data.Coins = coins.Select(c => data.AllCoins.FirstOrDefault(e => SharedKey(e.Key) == c.key) is { } e
            ? new CardCoin { Key = c.key, Tier = c.tier, Icon = e.Icon, Name = e.Name, Label = e.Label, Detail = e.Detail,
                             Cup = e.Cup, CompId = e.CompId, Plaque = e.Plaque, N = e.N, Value = e.Value }
            : new CardCoin { Key = c.key, Tier = c.tier, Icon = CardStyles.Coins.FirstOrDefault(d => d.Key == c.key)?.Icon ?? "star",
                             Name = CardStyles.Word(c.key, Plugin.German) ?? c.key, Label = CardStyles.Word(c.key, Plugin.German) ?? c.key }).ToList();
        // A chosen tier (1-4) wins, else the highest coin's, as the seal counts it.
        data.Tier = pref.CheatTier is >= 1 and <= 4 ? pref.CheatTier.Value : coins.Count > 0 ? Math.Clamp(coins.Max(c => c.tier), 1, 4) : data.Tier;
        if (pref.CheatFoils != null) data.Foils = pref.CheatFoils.ToList();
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
