using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace IxveVia;

/// <summary>
/// Server seal for the two things a player can claim and we can't just honor: the card design
/// and the silver cheat. Both are a name - "holo shards + sapphire caps" - and holo shards
/// don't exist without ours, so anyone who takes the text and shouts loudest looks the same as
/// everybody else. The seal is the proof this program built that design at this Career tier and
/// handed it to that player. Paid parts only - just as far as anyone could mimic.
/// </summary>
static class CardSeal
{
    /// <summary>The exact text the server signed, byte for byte. Written out by hand so that
    /// nothing in a serializer's idea of normal get between us and the signature.</summary>
    static string Esc(string s)
    {
        var sb = new StringBuilder(s.Length + 2);
        foreach (var c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b");  break;
                case '\f': sb.Append("\\f");  break;
                case '\n': sb.Append("\\n");  break;
                case '\r': sb.Append("\\r");  break;
                case '\t': sb.Append("\\t");  break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>JSON in one agreed form: objects keyed in order (ordinal), no spaces, nothing
    /// added by the serializer, whole numbers only.</summary>
    public static string Canon(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Null: return "null";
            case JsonValueKind.True: return "true";
            case JsonValueKind.False: return "false";
            case JsonValueKind.String: return "\"" + Esc(e.GetString() ?? "") + "\"";
            case JsonValueKind.Number:
                // Any number that is not a 64-bit whole number, such as 1.5, throws. Read then
                // marks the seal invalid instead of re-encoding it in a form the server never
                // signed.
                if (!e.TryGetInt64(out var i)) throw new FormatException("seal: only whole numbers");
                return i.ToString(CultureInfo.InvariantCulture);
            case JsonValueKind.Array:
                return "[" + string.Join(",", e.EnumerateArray().Select(Canon)) + "]";
            case JsonValueKind.Object:
                // Keys are sorted by UTF-16 code unit, so "Z" comes before "a". A culture-aware
                // sort would produce a different text for the same object.
                return "{" + string.Join(",", e.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)
                    .Select(p => "\"" + Esc(p.Name) + "\":" + Canon(p.Value))) + "}";
            default: throw new FormatException("seal: " + e.ValueKind);
        }
    }

    /// <summary>Written the same way as the server's data, by hand: sorted keys, no spaces,
    /// strings as text and numbers as numbers. A seal is signed over this text, so what we
    /// build and what the server built have to be the same text and not merely JSON that reads
    /// the same - and a serializer's idea of "the same" is not that.</summary>
    static string Canon(SortedDictionary<string, object> data) => "{" + string.Join(",",
        data.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x =>
        {
            // Only strings, ints and string lists are allowed, and anything else throws. The keys
            // are sorted again here whatever comparer the dictionary has.
            string value = x.Value switch
            {
                string s => "\"" + Esc(s) + "\"",
                int n => n.ToString(CultureInfo.InvariantCulture),
                IEnumerable<string> list => "[" + string.Join(",", list.Select(v => "\"" + Esc(v) + "\"")) + "]",
                _ => throw new FormatException("seal data"),
            };
            return "\"" + Esc(x.Key) + "\":" + value;
        })) + "}";

    sealed class Parsed
    {
        public string Kind;
        /// <summary>Text in it, and the lists by name - a visit can win two symbols one after the
        /// other, and holding the first one is exactly as much proof as the third.</summary>
        public Dictionary<string, string> Text = new Dictionary<string, string>();
        public Dictionary<string, HashSet<string>> Lists = new Dictionary<string, HashSet<string>>();
        /// <summary>The tier the seal was granted for.</summary>
        public int Tier;
        public bool Valid;
    }

    static readonly Dictionary<string, Parsed> Checked = new();
    static readonly Dictionary<string, string> Empty = new();

    /// <summary>Reads a seal and only a seal that verifies. The license's public key, nothing else
    /// - the program holds no secret. When it fails, what it says is not announced.</summary>
    static Parsed Read(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        // Results are cached by the exact seal text, failures included, so a bad seal is verified
        // and warned about only once per cache lifetime.
        if (Checked.TryGetValue(json, out var done)) return done;
        var p = new Parsed();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var s = doc.RootElement;
            // Only version 1 is handled. Any other version leaves Valid false.
            if (s.GetProperty("v").GetInt32() == 1)
            {
                p.Kind = s.GetProperty("kind").GetString();
                var k = s.GetProperty("kid");
                // A numeric kid is turned into its decimal digits, so a kid sent as 7 or as "7"
                // yields the same signed text.
                var kid = k.ValueKind == JsonValueKind.Number ? k.GetInt64().ToString(CultureInfo.InvariantCulture) : k.GetString();
                var data = s.GetProperty("data");
                // The signed text is "LSEAL1", kind, kid, day and the canonical data, joined by
                // newlines in exactly this order. Changing any part of this layout makes every
                // existing seal fail to verify.
                var canon = "LSEAL1\n" + p.Kind + "\n" + kid + "\n" + s.GetProperty("day").GetString() + "\n" + Canon(data);
                using var ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
                // The signature is taken as fixed-width r and s concatenated, not DER. Reading it
                // in the other format would reject every seal.
                p.Valid = ec.VerifyData(Encoding.UTF8.GetBytes(canon), FromBase64Url(s.GetProperty("sig").GetString()),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                // Fields are collected even when the signature failed. Every caller checks Valid
                // and Kind before using them.
                foreach (var f in data.EnumerateObject())
                    if (f.Value.ValueKind == JsonValueKind.String) p.Text[f.Name] = f.Value.GetString();
                    else if (f.Value.ValueKind == JsonValueKind.Array)
                        p.Lists[f.Name] = f.Value.EnumerateArray().Select(x => x.GetString()).ToHashSet();
                    else if (f.Name == "tier" && f.Value.TryGetInt32(out var t)) p.Tier = t;
            }
        }
        catch { p.Valid = false; }
        if (!p.Valid) Plugin.Logger.LogWarning("Card seal invalid - not used.");
        // The cache is emptied whole once it passes 500 entries. Later reads simply verify again.
        if (Checked.Count > 500) Checked.Clear();
        Checked[json] = p;
        return p;
    }

    static byte[] FromBase64Url(string s)
    {
        // A null signature becomes empty bytes, which cannot verify.
        s = (s ?? "").Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding. For example, 43 characters get one "=" and 44 get none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Everything about the design that is not a default. Empty when every part is a
    /// default.</summary>
    public static SortedDictionary<string, object> DesignData(string style, string background, string paper,
        string metal, string ink, string shape, string photo, string deco, string back, string rim, string symbol, IEnumerable<string> coinSymbols,
        string zones = null, string band = null, string bandMetal = null, string font = null, string kase = null)
    {
        var d = new SortedDictionary<string, object>(StringComparer.Ordinal);
        // A seal is proof of a design's value, so only what can be had against money is sealed -
        // the same bar the ownership itself is held to.
        void F(string field, string v, bool paid) { if (!string.IsNullOrEmpty(v) && paid) d[field] = v; }
        F("style", style, CardStyles.Styles.Any(x => x.Id == style && x.Paid));
        F("background", background, CardStyles.Backgrounds.Any(x => x.Id == background && x.Paid));
        F("paper", paper, CardStyles.Papers.Any(x => x.Id == paper && x.Paid));
        F("metal", metal, CardStyles.Metals.Any(x => x.Id == metal && x.Paid));
        F("ink", ink, InkPaid(ink));
        F("shape", shape, CardStyles.Shapes.Any(x => x.Id == shape && x.Paid));
        F("photo", photo, CardStyles.PhotoShapes.Any(x => x.Id == photo && x.Paid));
        F("deco", deco, CardStyles.PhotoDecos.Any(x => x.Id == deco && x.Paid));
        F("back", back, CardStyles.Backs.Any(x => x.Id == back && x.Paid));
        // Rim has no catalog: every rim except "metal" counts as paid.
        F("rim", rim, rim != "metal");
        F("symbol", symbol, TrophyPaid(symbol));
        // Zones are judged by their split id, not by the full zones text.
        F("zones", zones, CardStyles.ZoneSplits.Any(x => x.Id == CardAdvanced.SplitOf(zones) && x.Paid));
        F("band", band, CardStyles.BandStyles.Any(x => x.Id == band && x.Paid));
        F("bandMetal", bandMetal, CardStyles.Metals.Any(x => x.Id == bandMetal && x.Paid));
        F("font", font, CardStyles.Fonts.Any(x => x.Id == font && x.Paid));
        F("case", kase, CardStyles.NameCases.Any(x => x.Id == kase && x.Paid));
        // A card can hold several symbols - one for every session it has earned - and the seal has
        // to cover exactly that set: a seal that sealed the first one would be a proof of nothing.
        var symbols = (coinSymbols ?? Enumerable.Empty<string>()).Where(TrophyPaid).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        // The symbols are de-duplicated and sorted before joining, so the same set always gives
        // the same string, e.g. b, a, b gives "a,b".
        if (symbols.Count > 0) d["symbols"] = string.Join(",", symbols);
        return d;
    }

    /// <summary>A symbol with a seal behind it: one of the trophies, not the flat OFFICIAL.</summary>
    static bool TrophyPaid(string look) => look != null && look != "flat" && CardParts.TrophyLooks.Contains(look);

    static bool InkPaid(string ink)
    {
        bool Paid(string id) { return CardStyles.Inks.Any(x => x.Id == id && x.Paid); }
        // Empty and "auto" inks are never sealed.
        if (string.IsNullOrEmpty(ink) || ink == "auto") return false;
        // A "+" ink is two inks - a design that paid for "holo" has paid for both. Each half is
        // held to its own bar, exactly as if it had been asked for on its own.
        return Paid(CardStyles.InkBase(ink)) || CardStyles.InkParts(ink).Values.Any(Paid);
    }
    public static SortedDictionary<string, object> DesignData(PageMemory.CardPref p)
        => p == null ? new(StringComparer.Ordinal) : DesignData(p.Style, p.Background, p.Paper, p.Metal, p.Ink, p.Shape, p.Photo, p.Deco, p.Back, p.Rim, p.Symbol, p.Symbols?.Values, p.Zones, p.Band, p.BandMetal, p.Font, p.Case);

    /// <summary>The same identification for a design stored in a designs file - the Reward's
    /// favorites, their "all" draw and what each team gets. The card page and the rewards are two
    /// sets of files; before this, a reward's design sealed nothing.</summary>
    public static SortedDictionary<string, object> DesignData(CardDesigns.Design d)
        => d == null ? new(StringComparer.Ordinal) : DesignData(d.Style, d.Background, d.Paper is "slate" or "sand" ? null : d.Paper, d.Metal, d.Ink, d.Shape, d.Photo, d.Deco, d.Back, d.Rim, d.Symbol, null, d.Zones, d.Band, d.BandMetal, d.Font, d.Case);

    /// <summary>The sealed claims and what they say - e.g. "office" by name or by id.</summary>
    public static IReadOnlyDictionary<string, string> Sealed(string sealJson)
    {
        var p = Read(sealJson);
        // Anything that is not a valid design seal yields the shared empty map.
        return p != null && p.Valid && p.Kind == "design" ? p.Text : Empty;
    }

    /// <summary>True when the seal covers this trophy - symbol, or one of the symbols a card holds,
    /// because a card that holds a silver trophy holds all the smaller ones too. Before that rule,
    /// a seal sealed the one trophy the card showed, and a held one the card no longer showed
    /// threw it away, card by card, where the right answer is to keep it.</summary>
    public static bool TrophySealed(IReadOnlyDictionary<string, string> seal, string look)
        => look != null && ((seal.TryGetValue("symbol", out var s) && s == look)
            || (seal.TryGetValue("symbols", out var all) && all.Split(',').Contains(look)));

    /// <summary>Does the seal cover what the design now holds?</summary>
    static bool Covers(string sealJson, SortedDictionary<string, object> data)
    {
        var s = Sealed(sealJson);
        // A symbol is the one claim a card can hold several of at once, so the seal has to cover
        // every one of them - otherwise a card that has won two could never seal its newest one.
        return data.All(x => x.Key == "symbols"
            ? ((string)x.Value).Split(',').All(v => TrophySealed(s, v))
            : s.TryGetValue(x.Key, out var v) && v == (string)x.Value);
    }

    /// <summary>The seal of the card's current design, if one covers it.</summary>
    public static string DesignSealFor(CardStyles.Look look, PageMemory.CardPref pref)
    {
        var data = DesignData(look.Style, look.Bg, look.Paper, look.Metal, look.Ink, look.Shape, look.Photo, look.Deco, look.Back, look.Rim, look.Symbol, null, look.Zones, look.Band, look.BandMetal, look.Font, look.Case);
        if (data.Count == 0) return null;
        var files = CardDesigns.Data;
        // The candidates are tried in order: the card's own seal, then the "all" design's seal,
        // then each team's. The first valid design seal that covers the design wins.
        return new[] { pref?.DesignSeal, files.All?.Look?.Seal }
            .Concat(files.Teams.Values.Select(t => t?.Look?.Seal))
            .FirstOrDefault(s => s != null && Read(s) is { Valid: true, Kind: "design" } m && Covers(s, data));
    }

    /// <summary>Everything about a card's cheat that is not a default - how the silver looks, the
    /// badges on it, and the Career it belongs to. Empty when there is no cheat at all.</summary>
    public static SortedDictionary<string, object> CheatData(PageMemory.CardPref p, string uid, string career)
    {
        var d = new SortedDictionary<string, object>(StringComparer.Ordinal);
        if (p?.Cheat != true || string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(career)) return d;

        var coins = (p.CheatCoins ?? new List<string>()).Select(CardCheat.Parse).Where(c => c.Item1.Length > 0).ToList();
        // A CheatTier of 1 to 4 wins. Otherwise the highest coin tier is used, and with no coins
        // the tier is 0 and no tier key is written. For example, coins at tiers 1 and 3 give tier
        // 3.
        var tier = p.CheatTier is >= 1 and <= 4 ? p.CheatTier.Value : coins.Count > 0 ? coins.Max(c => c.Item2) : 0;
        // Coin tiers above 4 are held to 4, e.g. 6 becomes 4.
        if (tier >= 1) d["tier"] = Math.Clamp(tier, 1, 4);
        if (coins.Count > 0) d["coins"] = coins.Select(c => c.Item1 + "@" + c.Item2).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        var foils = (p.CheatFoils ?? new List<string>()).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (foils.Count > 0) d["foils"] = foils;
        var badges = (p.CheatBadges ?? new List<string>()).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (badges.Count > 0) d["badges"] = badges;
        // An empty cheat owes nothing. (It is not worth a seal - it is rebuilt from a design.)
        if (d.Count == 0) return d;

        // The uid and career are added only after the emptiness check, so a cheat with nothing in
        // it stays empty and Note asks for nothing.
        d["uid"] = uid;
        d["career"] = career;   // what the seal has to name for it to count here
        return d;
    }

    /// <summary>Does a valid cheat seal cover every coin, foil and badge this card owns?</summary>
    public static bool CheatSealed(PageMemory.CardPref p)
    {
        var m = Read(p?.CheatSeal);
        if (m == null || !m.Valid || m.Kind != "cheat") return false;

        var career = Career.SaveName.Trim();
        // The career is compared only when both the current save and the seal name one.
        if (career.Length > 0 && m.Text.TryGetValue("career", out var saved) && saved != career) return false;

        bool In(string k, IEnumerable<string> list)
        {
            // A null list counts as covered, and so does an empty one.
            if (list == null) return true;
            foreach (var x in list)
                if (!(m.Lists.TryGetValue(k, out var s) && s.Contains(x))) return false;
            return true;
        }

        var coins = (p.CheatCoins ?? new List<string>()).Select(CardCheat.Parse).Where(x => x.Item1.Length > 0).Select(x => x.Item1 + "@" + x.Item2);
        // A tier above the one the seal was granted for is not covered by it.
        if (p.CheatTier is >= 1 && p.CheatTier.Value > m.Tier) return false;
        return In("coins", coins) && In("foils", p.CheatFoils) && In("badges", p.CheatBadges);
    }

    /// <summary>
    /// Unscaled time keeps running while the game's time scale is 0, so the retry windows still
    /// expire.
    /// </summary>
    static float Now => UnityEngine.Time.unscaledTime;

    static void Ask(string kind, SortedDictionary<string, object> data, Action<string> done, string what)
    {
        if (data.Count == 0) return;
        // The canonical text is sent as the request's data and also forms the dedupe key, e.g.
        // design|{"ink":"holo"}.
        var data_ = Canon(data);
        var key = kind + "|" + data_;
        // A seal that could not be had is not asked for every five seconds - that is one license
        // call a second for the life of the page, which is both noise and the way to get the
        // program - and this account - rate limited.
        if (Queued.Contains(key) || (FailedAt.TryGetValue(key, out var failed) && Now - failed < PostponeSecs)) return;
        Queued.Add(key);
        Waiting.Enqueue(new Job(kind, data_, done, what));
    }

    /// <summary>A rejected request is kept longer than one that simply could not be made.</summary>
    const float PostponeSecs = 600f;

    /// <summary>Remembers which cheat and design were earned this visit, and asks for the seals
    /// that cover exactly those. Cheap when there is nothing to seal.</summary>
    public static void Note(IEnumerable<string> keys, PageMemory.CardPref pref, string uid)
    {
        if (pref == null || keys == null || !CardLicense.Paid) return;
        var keys_ = keys.ToList();

        var design = DesignData(pref);
        if (design.Count > 0 && !Covers(pref.DesignSeal, design))
        {
            var want = Canon(design);
            Ask("design", design, s =>
            {
                var q = PageMemory.CardPrefOf(keys_);
                // The pref is read again when the answer arrives. If the design changed while the
                // request was out, the seal is dropped rather than stored against a design it does
                // not cover.
                if (q == null || Canon(DesignData(q)) != want) return;
                q.DesignSeal = s;
                PageMemory.SetCardPref(keys_, q);
            }, "Design " + keys_.LastOrDefault());
        }

        var cheat = CheatData(pref, uid, Career.SaveName.Trim());
        if (cheat.Count > 0 && !CheatSealed(pref))
        {
            var want = Canon(cheat);
            Ask("cheat", cheat, s =>
            {
                var q = PageMemory.CardPrefOf(keys_);
                if (q == null || Canon(CheatData(q, uid, Career.SaveName.Trim())) != want) return;
                q.CheatSeal = s;
                PageMemory.SetCardPref(keys_, q);
            }, "Cheat " + keys_.LastOrDefault());
        }
    }

    static readonly Queue<Job> Waiting = new();
    static readonly ConcurrentQueue<Action> Arrived = new();
    static readonly HashSet<string> Queued = new();
    static readonly Dictionary<string, float> FailedAt = new();
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    static bool _running;
    /// <summary>Until this moment the server is not asked - seals came back empty and the
    /// license call was answered without a seal because it could not connect. Retrying every
    /// few seconds would be one wasted license request per second for as long as this is
    /// open.</summary>
    static float _offlineUntil;
    static float _nextDesigns;

    static void Want(CardDesigns.Design d, string what)
    {
        if (d == null) return;
        var data = DesignData(d);
        if (data.Count == 0 || Covers(d.Seal, data)) return;
        var want = Canon(data);
        Ask("design", data, s =>
        {
            // The same check for a designs-file entry, which is held by reference until the reply.
            if (Canon(DesignData(d)) != want) return;
            d.Seal = s;
            CardDesigns.Save();
        }, what);
    }

    public static void Tick()
    {
        // Replies from the background task are run here, on the thread that calls Tick, so Queued,
        // FailedAt and saved prefs are changed only from this point. A throwing callback is logged
        // and the remaining ones still run.
        while (Arrived.TryDequeue(out var act)) try { act(); } catch (Exception e) { Plugin.Logger.LogWarning("Card seal: " + e.Message); }
        if (!CardLicense.Paid) return;
        // A reward's design is not the card's design, and a seal only ever covered the card's: a
        // favorite, "the all one" and what a team earns sold nothing either. Ask for those of this
        // computer's designs that have not been sealed yet - over a request of their own, so the
        // card's queue still goes first.
        if (Now >= _nextDesigns)
        {
            // The designs files are scanned at most every 5 seconds.
            _nextDesigns = Now + 5f;
            var files = CardDesigns.Data;
            foreach (var f in files.Favorites) Want(f.Look, "Favorit " + f.Name);
            Want(files.All?.Look, "alle Karten");
            foreach (var (team, t) in files.Teams) Want(t?.Look, "Team " + team);
        }
        // Only one request is in flight at a time.
        if (_running || Waiting.Count == 0 || Now < _offlineUntil) return;
        var token = CardLicense.SealToken();
        // The job is dequeued only once there is a token, so nothing is lost while signed out.
        if (token == null) return;                      // not signed in yet - try again later

        var job = Waiting.Dequeue();
        _running = true;
        // job.Data is already canonical JSON and goes in unquoted. Kind is inserted without
        // escaping; the shown callers pass only "design" or "cheat".
        var body = "{\"token\":\"" + Esc(token) + "\",\"kind\":\"" + job.Kind + "\",\"data\":" + job.Data + "}";
        var url = CardLicense.Url + "/v1/card/seal";
        _ = Task.Run(async () =>
        {
            string seal = null, error = null;
            try
            {
                using var resp = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
                using var j = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // GetRawText keeps the seal exactly as the server wrote it. Read verifies that
                // same text, and the stored string matches it byte for byte.
                if (j.RootElement.TryGetProperty("seal", out var s)) seal = s.GetRawText();
                else error = j.RootElement.TryGetProperty("error", out var er) ? er.GetString() : "server " + (int)resp.StatusCode;
            }
            catch (HttpRequestException) { error = "network"; }
            catch (TaskCanceledException) { error = "network"; }
            catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
            Arrived.Enqueue(() =>
            {
                // This is cleared on the Tick thread, so the next Tick may start the next job.
                _running = false;
                var queued = job.Kind + "|" + job.Data;
                // The key is freed so it can be asked for again, subject to FailedAt.
                Queued.Remove(queued);
                // The seal must verify and be of the kind that was asked for. A seal of another
                // kind is ignored.
                if (seal != null && Read(seal) is { Valid: true } ok && ok.Kind == job.Kind)
                {
                    Plugin.Logger.LogInfo($"Card seal received: {job.What} ({job.Kind}).");
                    job.Done(seal);
                    return;
                }
                // When the server cannot be reached at all, every seal comes back as a network
                // error. Once the connection has failed there is no point asking again for five
                // minutes - the design is sealed the next time the player is online. (Any answer
                // from the server, even a refusal, is kept back per request instead.)
                if (error == "network")
                {
                    // This pauses the whole queue for 300 seconds without marking the key as
                    // failed, so it is asked again right after the pause.
                    _offlineUntil = Now + 300f;
                    Plugin.Logger.LogInfo("Card seal: syralin.com not reachable - trying again in 5 minutes.");
                }
                else
                {
                    // A refusal holds back only this one request.
                    FailedAt[queued] = Now;
                }
                Plugin.Logger.LogWarning($"Card seal for {job.What} not received: {error ?? "invalid response"}.");
            });
        });
    }

    sealed record Job(string Kind, string Data, Action<string> Done, string What);

    const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZ8CiI+JnXflxHnNPKcg9nBA2nVjmkmmGw49KQjq0pAJhIEHiQsd6EDKzBNmRka/YgZO/wFwfoxqeYVQjG/Bv5w==";
}
