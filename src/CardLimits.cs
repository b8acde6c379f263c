using BepInEx.Configuration;

namespace IxveVia;

/// How many of a card kind make it onto the page. Each kind takes a limit; with manual picking
/// only the picked ones stay, and past the limit the memory set decides what is kept.
internal static class CardLimits
{
    /// <param name="keepAll">Skip the manual filter for this call; the limit still applies.</param>
    public static List<T> Apply<T>(Kind kind, IEnumerable<T> items, Func<T, string> id, IEnumerable<string> picked,
        bool keepAll = false, Func<T, int>? tier = null)
    {
        // A null item list counts as empty.
        var pool = (items ?? Enumerable.Empty<T>()).ToList();
        // Null picks are dropped and a repeated id keeps its first position, which sets its rank
        // below.
        var order = (picked ?? Enumerable.Empty<string>()).Where(x => x != null).Distinct().ToList();
        // With manual picking on and nothing picked, the pool comes out empty.
        if ((kind.Manual?.Value ?? false) && !keepAll)
            pool = pool.Where(x => order.Contains(id(x))).ToList();
        if (pool.Count > kind.Limit)
        {
            // Over the limit: the rest gets left out, the picks in order of the Latest setting
            var unpicked = Enumerable.Range(0, pool.Count).Where(i => !order.Contains(id(pool[i]))).ToList();
            var picks    = Enumerable.Range(0, pool.Count).Where(i => order.Contains(id(pool[i])))
                                     .OrderBy(i => order.IndexOf(id(pool[i]))).ToList();
            // Example with limit 2, pool [a,b,c] and picks [c,a]. With Latest on (the default),
            // the reversed picks come before the unpicked, giving keep [a,c,b], so a and c stay.
            // With Latest off, the unpicked come first, giving [b,c,a], so b and c stay.
            var keep     = (kind.Latest?.Value ?? true)
                ? picks.AsEnumerable().Reverse().Concat(unpicked) : unpicked.Concat(picks);
            // Higher tiers first, only when a tier is given and the kind sorts by tier.
            if (tier != null && kind.Tiered) keep = keep.OrderByDescending(i => tier(pool[i]));
            var taken = keep.Take(kind.Limit).ToHashSet();
            // The survivors keep their page order; the keep order only decides who is cut.
            pool = Enumerable.Range(0, pool.Count).Where(taken.Contains).Select(i => pool[i]).ToList();
        }
        if (!(tier != null && kind.Tiered)) return pool;
        // OrderByDescending is stable, so equal tiers stay in page order.
        return pool.OrderByDescending(tier).ToList(); // stable: the page order keeps its own run
    }

    /// The coins' loss-tier number. Plain stays out.
    public static int TierOf(string? coin) => coin switch
    {
        "b" => 1,
        "s" => 2,
        "g" => 3,
        "e" => 4,
        _ => 0,
    };

    /// Picks one item: off it comes out, on it goes to the end -- the newest pick leaves first
    /// when there are too many.
    public static List<string> Pick(List<string>? picked, string id, bool on)
    {
        // The given list is changed in place and returned; a null gets a new list.
        picked ??= new List<string>();
        picked.Remove(id); // end of the list reads as most recent
        if (on) picked.Add(id);
        return picked;
    }

    /// <summary>
    /// Any id other than foils or coins gets the badges label.
    /// </summary>
    public static string Name(Kind k) => k.Id switch
    {
        "foils" => "Foils",                                // foil names are never translated
        "coins" => Loc.T("Münzen", "Coins"),
        _       => Loc.T("Abzeichen am Bild", "Badges beside the photo"),
    };

    /// Foils up to 99, coins up to 5, badges up to 4.
    public static readonly Kind Foils  = new() { Id = "foils",  Most = 99 };
    public static readonly Kind Coins  = new() { Id = "coins",  Most = 5 };
    public static readonly Kind Badges = new() { Id = "badges", Most = 4 };

    public sealed class Kind
    {
        public string Id = null!;
        /// You cannot configure more than there are -- Limit clamps to Most.
        public ConfigEntry<int> Max = null!;
        public ConfigEntry<bool> Latest = null!;
        public ConfigEntry<bool> Manual = null!;
        /// Sort by tier: which ones are still there when the limit cuts.
        public ConfigEntry<bool> ByTier = null!;
        /// How many a run can carry -- and therefore the ceiling the pickers configure to.
        public int Most;
        /// <summary>
        /// False while ByTier is unbound.
        /// </summary>
        public bool Tiered => ByTier != null && ByTier.Value;
        /// <summary>
        /// A Max of zero or less, or above Most, falls back to Most. With Most 5: Max 3 gives 3,
        /// while Max 0 or 7 gives 5.
        /// </summary>
        public int Limit => Max != null && Max.Value > 0 && Max.Value <= Most ? Max.Value : Most;
    }
}
