/*
 * Turns a card element on screen into a JSON ".lcard" file. Write collects the card's values from
 * the player data, the saved per-row preference, the resolved look and the back, and streams them
 * through a Utf8JsonWriter into memory. It writes the file only after the whole object is
 * finished. Pictures go through Png → PngBytes → EncodePng → Chunk: a GPU render texture is read
 * back into a temporary CPU texture and encoded by hand as a PNG data URI. The only shared state
 * is the CRC table, which the first Chunk call builds and every later call reuses.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace IxveVia;

/// <summary>
///     "Export card" — writes the card to a <c>.lcard</c> file: a single JSON object holding the savable
///     <i>values</i>, not the rendered image (the importing app redraws the card from them).
///     <para>
///         <b>format 1 ("syralin-card", scope "career"):</b> source, player, stats, look, the first five coins,
///         the form badges, the seals, what the career has earned, and the images as base64 PNG (photo, flag,
///         crest, the back's club crest and, for a stadium back, the stadium picture).
///     </para>
/// </summary>
internal static class CardExport
{
    /// <summary>
    /// Write creates this folder on demand with Directory.CreateDirectory.
    /// </summary>
    public static string Folder => Path.Combine(Platform.Syralin, "Cards");


    /// <summary> Writes the card into <see cref="Folder"/>; the file name is the player's plus a timestamp (unless
    /// <paramref name="replace"/> overwrites it). Returns the full path, or null when the card had no data or the
    /// file could not be written.
    /// <para>
    ///     The two last arguments are for the squad → card hand-over (<see cref="CardSwap"/>): <c>folder</c> puts the
    ///     file where the importer looks instead of in <see cref="Folder"/>, and <c>replace</c> drops the timestamp
    ///     so it always lands on the fixed name.
    /// </para></summary>
    public static string? Write(VisualElement card) => Write(card, null, null, false);

    /// <summary>
    /// The whole body sits in one try, so any exception, including invalid seal JSON, is logged and
    /// returns null. Because the file is written only after the JSON is complete, a failure never
    /// leaves a half-written card on disk.
    /// </summary>
    public static string? Write(VisualElement card, string? folder, string? baseName, bool replace)
    {
        try
        {
            // Both parts are required: data supplies the values, and row is the key for the saved
            // preference and the first source for the name.
            var (data, row) = PlayerCard.DataOf(card);
            if (data == null || row == null) { Plugin.Logger.LogWarning("Card export: no card data."); return null; }

            var pref = PageMemory.CardPrefOf(row);
            var look = CardStyles.Of(card);
            var style = look.Style;
            var bg = look.Bg;
            // Name fallback runs last row entry, then the text of the jm-name element, then empty;
            // an empty name later becomes the file name "Card".
            var name = row.LastOrDefault()
                       ?? Tree.Text(Tree.ByName(card, "jm-name"))
                       ?? "";
            // The earned tier is computed from all the career's coins, not from the five shown on
            // the card.
            var earnedTier = Career.EarnedTier(data.AllCoins);
            // This flag is written as "cheat" and also decides whether a cheat seal is exported.
            var cheat = CardCheat.Differs(data, pref);
            var back = CardBack.Of(card, pref);
            // The back's style follows the card's look, while its club, colours and ClubId still
            // come from CardBack.Of.
            back.Back = look.Back;

            using var mem = new MemoryStream();
            // The writer has its own using block so it is disposed, and its buffer flushed, before
            // mem.ToArray() runs below; reading mem inside this block could miss bytes.
            using (var w = new System.Text.Json.Utf8JsonWriter(mem, new System.Text.Json.JsonWriterOptions
            {
                Indented = true
            }))
            {
                w.WriteStartObject();
                w.WriteString("format", "syralin-card");
                w.WriteNumber("version", 1);
                w.WriteString("scope", "career");

                w.WriteStartObject("source");
                w.WriteString("app", "journeyman-skin");
                w.WriteString("appVersion", "1.31.0");
                w.WriteString("fm", "FM27");
                // UTC with a literal Z and the invariant culture, so the stamp does not depend on
                // the user's locale; the file name below uses local time instead.
                w.WriteString("exported", System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",
                    System.Globalization.CultureInfo.InvariantCulture));
                w.WriteString("lang", Plugin.German ? "de" : "en");
                // "career" keeps the trimmed raw save name, and "careerName" also strips
                // surrounding quotes, e.g. "\"Leeds\" " gives "\"Leeds\"" and "Leeds". Both keys
                // are left out when the name is blank.
                var saveName = Career.SaveName.Trim();
                if (saveName.Length > 0)
                {
                    w.WriteString("career", saveName);
                    w.WriteString("careerName", saveName.Trim('"').Trim());
                }

                var game = PageMemory.TodayIso();
                // gameDate is left out when TodayIso returns an empty string.
                if (game.Length > 0) w.WriteString("gameDate", game);
                w.WriteEndObject();

                w.WriteStartObject("player");
                // uid is written only when the card's person id parses as a positive long;
                // otherwise the key is absent.
                if (long.TryParse(PlayerCard.CardPersonId(card), out var uid) && uid > 0) w.WriteNumber("uid", uid);
                w.WriteString("name", name);
                var displayName = CardStyles.Of(card)?.NameText;
                if (displayName != null) w.WriteString("displayName", displayName);
                w.WriteString("nick", "");
                w.WriteString("position", data.Position ?? "");
                w.WriteStartArray("positions");
                foreach (var pos in data.Positions ?? []) w.WriteStringValue(pos);
                w.WriteEndArray();
                w.WriteStartObject("nation");
                w.WriteString("code", Tree.Text(Tree.ByName(card, "jm-nation")) ?? "");
                w.WriteString("name", Tree.ByName(card, "jm-flag")?.tooltip ?? "");
                w.WriteEndObject();
                w.WriteBoolean("keeper", data.Keeper);
                w.WriteEndObject();

                w.WriteStartObject("stats");
                w.WriteNumber("apps", data.Apps);
                // The same Goals value is stored under "cleanSheets" for keepers and under "goals"
                // for everyone else.
                w.WriteNumber(data.Keeper ? "cleanSheets" : "goals", data.Goals);
                w.WriteNumber("assists", data.Assists);
                // A missing average becomes an en dash rather than null.
                w.WriteString("avg", data.Avg ?? "–");
                w.WriteBoolean("goalsKnown", data.GoalsKnown);
                w.WriteBoolean("assistsKnown", data.AssistsKnown);
                w.WriteEndObject();

                w.WriteStartObject("look");
                // Clamped to 0..4, so 7 is written as 4 and -1 as 0.
                w.WriteNumber("tier", System.Math.Clamp(data.Tier, 0, 4));
                // Only "sand" or "slate" pass through; any other tone, including null, is written
                // as "slate". Paper falls back the same way when the look has none.
                w.WriteString("tone", data.Tone is "sand" or "slate" ? data.Tone! : "slate");
                w.WriteString("style", style);
                w.WriteString("background", bg);
                w.WriteString("paper", look.Paper ?? (data.Tone == "sand" ? "sand" : "slate"));
                // Club colours appear only when the look uses them, as lowercase "#rrggbb", so
                // pure red becomes "#ff0000".
                if (look.ClubUsed)
                {
                    w.WriteStartArray("clubColours");
                    w.WriteStringValue("#" + ColorUtility.ToHtmlStringRGB(look.C1).ToLowerInvariant());
                    w.WriteStringValue("#" + ColorUtility.ToHtmlStringRGB(look.C2).ToLowerInvariant());
                    w.WriteEndArray();
                }

                if (look.Metal != null) w.WriteString("metal", look.Metal);
                if (look.Ink != null) w.WriteString("ink", look.Ink);
                // Each of these optional strings is written only when set, so unset look fields
                // are absent instead of null.
                foreach (var (key, val) in new[]
                         {
                             ("zones", look.Zones), ("band", look.Band), ("bandMetal", look.BandMetal),
                             ("font", look.Font), ("fontScope", look.FontScope), ("case", look.Case)
                         })
                    if (val != null) w.WriteString(key, val);
                // Rim and symbol are always present, with "metal" and the default trophy look as
                // fallbacks.
                w.WriteString("rim", look.Rim ?? "metal");
                w.WriteString("symbol", look.Symbol ?? CardParts.TrophyLook);
                // Only what differs from the defaults
                if (look.Shape != "card") w.WriteString("shape", look.Shape);
                if (look.Photo != "rect") w.WriteString("photo", look.Photo);
                if (look.Deco != "none") w.WriteString("deco", look.Deco);
                if (look.Badges != "right") w.WriteString("badges", look.Badges);

                // The back is omitted when it is "classic", and backClub is written only when the
                // back names a club.
                if (back.Back != "classic") w.WriteString("back", back.Back);
                if (back.Club.Length > 0)
                {
                    w.WriteStartObject("backClub");
                    w.WriteString("name", back.Club);
                    w.WriteStartArray("colours");
                    w.WriteStringValue("#" + ColorUtility.ToHtmlStringRGB(back.C1).ToLowerInvariant());
                    w.WriteStringValue("#" + ColorUtility.ToHtmlStringRGB(back.C2).ToLowerInvariant());
                    w.WriteEndArray();
                    w.WriteEndObject();
                }

                if (look.Parts != null)
                {
                    w.WriteStartObject("parts");
                    foreach (var kv in look.Parts) w.WriteBoolean(kv.Key, kv.Value);
                    w.WriteEndObject();
                }

                w.WriteStartArray("foils");
                foreach (var f in data.Foils) w.WriteStringValue(f);
                w.WriteEndArray();
                // Forced foils are the shown foils that the preference also lists as forced, in
                // data.Foils order. With no preference or no list, this is empty and the array is
                // omitted.
                var forcedFoils = data.Foils.Where(f => pref?.FoilsForced?.Contains(f) ?? false).ToList();
                if (forcedFoils.Count > 0)
                {
                    w.WriteStartArray("foilsForced");
                    foreach (var f in forcedFoils) w.WriteStringValue(f);
                    w.WriteEndArray();
                }

                if (pref?.FoilColour != null) w.WriteString("foilColour", pref.FoilColour);
                w.WriteEndObject();

                // The first five coins of the left nub, in order
                w.WriteStartArray("coins");
                // Each coin goes through Coin, so the shared key and the clamped tier apply here
                // too. A card with fewer than five coins simply gives a shorter array.
                foreach (var c in data.Coins.Take(5)) Coin(w, c);
                w.WriteEndArray();
                // The form badges on the card, in the holders' own order
                w.WriteStartArray("formBadges");
                // These keys come from the badge elements' class names, not from the data, so they
                // match what is actually drawn.
                foreach (var f in FormBadges(card)) w.WriteStringValue(f);
                w.WriteEndArray();
                w.WriteBoolean("cheat", cheat);
                // Seals are inserted as raw JSON text. Because skipInputValidation is false, the
                // writer checks that text, and invalid JSON throws, which the outer catch turns
                // into a null result.
                var designSeal = CardSeal.DesignSealFor(look, pref);
                // A cheat seal is exported only when the card's values differ from the preference.
                var cheatSeal = cheat ? pref?.CheatSeal : null;
                if (designSeal != null || cheatSeal != null)
                {
                    w.WriteStartObject("seals");
                    if (designSeal != null)
                    {
                        w.WritePropertyName("design");
                        w.WriteRawValue(designSeal, false);
                    }

                    if (cheatSeal != null)
                    {
                        w.WritePropertyName("cheat");
                        w.WriteRawValue(cheatSeal, false);
                    }

                    w.WriteEndObject();
                }

                // Everything the career had granted by this export.
                w.WriteStartObject("earned");
                w.WriteNumber("tier", earnedTier);
                w.WriteStartArray("coins");
                foreach (var c in data.AllCoins) Coin(w, c);
                w.WriteEndArray();
                w.WriteStartArray("foils");
                foreach (var f in data.EarnedFoils) w.WriteStringValue(f);
                w.WriteEndArray();
                w.WriteStartArray("formBadges");
                // Earned badges come from PlayerCard.FormOf, using the first tuple item and
                // removing duplicates. Unlike formBadges above, this list does not depend on what
                // the holders currently show.
                foreach (var f in PlayerCard.FormOf(card).Select(b => b.Item1).Distinct()) w.WriteStringValue(f);
                w.WriteEndArray();
                w.WriteEndObject();

                w.WriteStartObject("images");
                // Image writes an explicit null when the picture is missing or unreadable, so the
                // photo and flag keys are always present.
                Image(w, "photo", Shown.Pic(Tree.ByName(card, "jm-photo")), 256);
                Image(w, "flag", Shown.Pic(Tree.ByName(card, "jm-flag")), 64);
                w.WriteStartArray("crests");
                // The crests array holds at most one entry and stays empty when the crest cannot
                // be read.
                var crest = Png(Shown.Pic(Tree.ByName(card, "jm-clubs")), 96);
                if (crest != null) w.WriteStringValue(crest);
                w.WriteEndArray();
                // The back's club crest; the main crest stands in when there is none
                var backCrest = Png(PageMemory.CrestOf(back.Club), 256) ?? crest;
                if (backCrest != null) w.WriteString("backCrest", backCrest);
                // The stadium picture is exported only for a stadium back and only when
                // CardBack.Stadium returns a texture. If the wrapping Pic is not Own, PngBytes
                // works from a copy.
                if (back.Back == "stadium")
                {
                    var st = CardBack.Stadium(back.ClubId);
                    if (st != null) { var png = Png(new Pic { Texture = st }, 480); if (png != null) w.WriteString("stadium", png); }
                }
                w.WriteEndObject();

                w.WriteEndObject();
            }

            // A caller-given folder replaces the default; CreateDirectory does nothing if the
            // folder already exists.
            var dir = folder ?? Folder;
            Directory.CreateDirectory(dir);
            // The base name is baseName if it is not blank, else the player name, else "Card", and
            // it is always passed through Safe.
            var safe = Safe(!string.IsNullOrWhiteSpace(baseName) ? baseName!
                                        : name.Length > 0         ? name : "Card");
            // With replace, the same name is overwritten on each export. Otherwise a local
            // "yyyy-MM-dd HHmmss" stamp is appended; it has no colons, which Windows file names
            // reject.
            var fileName = replace ? safe + ".lcard"
                                   : $"{safe} {System.DateTime.Now.ToString("yyyy-MM-dd HHmmss", System.Globalization.CultureInfo.InvariantCulture)}.lcard";
            var path = Path.Combine(dir, fileName);
            File.WriteAllBytes(path, mem.ToArray());
            // The size uses integer division, so 1500 bytes is logged as 1 KB.
            Plugin.Logger.LogInfo($"Card export: {path} ({mem.Length / 1024} KB, style {style}, background {bg}, paper {look.Paper ?? data.Tone}, coin rim {look.Rim ?? "metal"}, back {back.Back}, cheat {cheat}).");
            return path;
        }
        catch (System.Exception e) { Plugin.Logger.LogWarning("Card export failed: " + e); return null; }
    }

    /// <summary>
    /// Coin tiers are clamped to 1..4, unlike the card tier's 0..4, so a coin tier of 0 is written
    /// as 1.
    /// </summary>
    private static void Coin(System.Text.Json.Utf8JsonWriter w, CardCoin c)
    {
        w.WriteStartObject();
        // The import keys the grant by this exact (level-shared) string
        w.WriteString("key", CardCheat.SharedKey(c.Key));
        w.WriteString("icon", c.Icon);
        w.WriteNumber("tier", System.Math.Clamp(c.Tier, 1, 4));
        w.WriteNumber("n", c.N);
        w.WriteString("label", c.Label ?? "");
        w.WriteString("name", c.Name ?? "");
        w.WriteNumber("value", c.Value);
        // The glyph set at the source, so the importing app draws what this save drew
        if (c.Trophy != null) w.WriteString("symbol", c.Trophy);
        w.WriteEndObject();
    }

    /// <summary>The KEYS of the form badges currently on a card, left holder first, each holder in its own
    /// order, without duplicates.</summary>
    private static IEnumerable<string> FormBadges(VisualElement card)
    {
        // Distinct keeps the first occurrence, so a key found in both holders stays in its
        // left-holder position.
        var keys = new List<string>();
        foreach (var name in new[] { "jm-badges-l", "jm-badges-r" })
        {
            var holder = Tree.ByName(card, name);
            if (holder == null) continue;
            for (var i = 0; i < holder.hierarchy.childCount; i++)
                foreach (var cls in Classes(holder.hierarchy[i]))
                    // The badge's own class (jm-fb--…) carries its key
                    if (cls.StartsWith("jm-fb--")) keys.Add(cls.Substring(7));
        }
        return keys.Distinct();
    }

    /// <summary>
    /// Copies the element's IL2CPP class list into a managed list. A failed cast or any exception
    /// yields an empty list, so that element contributes no badge.
    /// </summary>
    private static List<string> Classes(VisualElement e)
    {
        var list = new List<string>();
        try
        {
            var src = e.GetClasses()?.TryCast<Il2CppSystem.Collections.Generic.List<string>>();
            if (src != null)
                for (var i = 0; i < src.Count; i++) list.Add(src[i]);
        }
        catch (System.Exception) { }
        return list;
    }

    private static void Image(System.Text.Json.Utf8JsonWriter w, string name, Pic? pic, int size)
    {
        var data = Png(pic, size);
        if (data != null) w.WriteString(name, data);
        else w.WriteNull(name);
    }

    /// <summary>The picture as a small PNG data URI (the size cap keeps the file small; null when there is no
    /// picture or it cannot be read).</summary>
    internal static string? Png(Pic? pic, int size = 160)
    {
        // The prefix makes the result a data URI that the importer can use directly.
        var bytes = PngBytes(pic, size);
        return bytes == null ? null : "data:image/png;base64," + System.Convert.ToBase64String(bytes);
    }

    internal static byte[]? PngBytes(Pic? pic, int size = 160)
    {
        // Missing, dead or vector pictures produce null.
        if (pic == null || !pic.Alive || pic.Vector != null) return null; // vector art is not rasterised here
        // An Own picture is read directly; any other is copied at the size cap, and the copy must
        // itself be Own.
        var own = pic.Own ? pic : pic.Copy(size);
        if (own == null || !own.Own) return null;
        // copied marks a temporary texture that must be released and destroyed after it is read.
        var copied = !pic.Own && own != pic;
        // Only a RenderTexture can be read back here; any other texture gives null.
        if (own.Texture?.TryCast<RenderTexture>() is not { } rt) return null;
        // ReadPixels reads from RenderTexture.active, so rt is made active. The finally block
        // restores the previous target even when reading throws.
        var prev = RenderTexture.active;
        try
        {
            RenderTexture.active = rt;
            // The CPU-side texture is RGBA32 without mipmaps and hidden from saving. It is
            // destroyed as soon as the pixels are encoded.
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            var bytes = EncodePng(tex.GetPixels32(), tex.width, tex.height);
            Object.Destroy(tex);
            RenderTexture.active = prev;
            if (copied) { rt.Release(); Object.Destroy(rt); }
            return bytes;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning("Card export: picture not readable: " + e.Message);
            return null;
        }
        finally { RenderTexture.active = prev; }
    }

    // Minimal PNG encoder: 8-bit RGBA, no row filter, zlib-compressed
    internal static byte[] EncodePng(IList<Color32> px, int w, int h)
    {
        // Each row holds one filter byte plus four bytes per pixel, so a 256×256 picture needs
        // 1025 × 256 = 262400 bytes.
        var raw = new byte[(w * 4 + 1) * h];
        var o = 0;
        for (var y = h - 1; y >= 0; y--) // texture rows are bottom-up: flip for PNG
        {
            raw[o++] = 0; // filter: none
            // Pixels are row-major starting from the bottom row, so y * w is the index of row y's
            // first pixel.
            var row = y * w;
            for (var x = 0; x < w; x++) { var c = px[row + x]; raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a; }
        }
        byte[] z;
        using (var zm = new MemoryStream())
        {
            // leaveOpen keeps zm usable after zs is disposed; disposing zs first writes the zlib
            // trailer that ToArray must include.
            using (var zs = new System.IO.Compression.ZLibStream(zm, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                zs.Write(raw, 0, raw.Length);
            z = zm.ToArray();
        }
        using var ms = new MemoryStream();
        // This is the fixed eight-byte PNG file signature.
        ms.Write([137, 80, 78, 71, 13, 10, 26, 10], 0, 8);
        // IHDR holds width, height, bit depth and colour type; its last three bytes (compression,
        // filter, interlace) stay 0.
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, w);
        BigEndian(ihdr, 4, h);
        ihdr[8] = 8; ihdr[9] = 6; // 8-bit, RGBA
        Chunk(ms, "IHDR", ihdr);
        Chunk(ms, "IDAT", z);
        // An empty IEND chunk closes the PNG.
        Chunk(ms, "IEND", []);
        return ms.ToArray();
    }

    /// <summary>
    /// The CRC table is built on the first Chunk call and reused by every later call.
    /// </summary>
    private static uint[]? _crc;

    private static void BigEndian(byte[] b, int at, int v)
    { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    /// <summary>
    /// A chunk is a length (of the data only), the four-byte type, the data, then a CRC over the
    /// type and data.
    /// </summary>
    private static void Chunk(Stream s, string type, byte[] data)
    {
        if (_crc == null)
        {
            _crc = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                // This builds the reflected CRC-32 table with polynomial 0xEDB88320, the checksum
                // PNG chunks use.
                for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                _crc[n] = c;
            }
        }
        var len = new byte[4];
        BigEndian(len, 0, data.Length);
        s.Write(len, 0, 4);
        var t = System.Text.Encoding.ASCII.GetBytes(type);
        s.Write(t, 0, 4);
        s.Write(data, 0, data.Length);
        // CRC-32 starts from all ones and is inverted at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in t) crc = _crc[(crc ^ b) & 255] ^ (crc >> 8);
        foreach (var b in data) crc = _crc[(crc ^ b) & 255] ^ (crc >> 8);
        crc ^= 0xFFFFFFFFu;
        var chunkCrc = new byte[4];
        // The cast to int keeps all 32 bits, and BigEndian writes them high byte first.
        BigEndian(chunkCrc, 0, (int)crc);
        s.Write(chunkCrc, 0, 4);
    }

    private static string Safe(string s)
    {
        // Every invalid file-name character becomes an underscore and the ends are trimmed, so
        // "A/B " becomes "A_B".
        var bad = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder();
        foreach (var ch in s) sb.Append(bad.Contains(ch) ? '_' : ch);
        return sb.ToString().Trim();
    }
}
