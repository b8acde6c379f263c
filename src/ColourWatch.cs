/*
 * Polls the visible UI panels outside matches once a second. When the same set of panels has
 * stayed on screen for two seconds, it sweeps each panel once and records fills, top borders,
 * image tints and gradient ends whose colour reads as black, purple or dark blue, along with large
 * named pictures. Tick builds the panel key, Survey walks the elements and passes each colour to
 * Note, and Write appends that sweep's new lines to farben.txt under the key. Surveyed, Seen and
 * Pictures last for the session, so a repeated screen, spot or picture adds nothing more to the
 * file.
 */
using BepInEx;
using BepInEx.Logging;
using FM.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

// <summary>
// Once per appearance of a panel, looks at every element and notes what it is painted in
// that is NOT taken from the club colours, with the context it sits in. Writes
// BepInEx/IxveVia/farben.txt. Nothing changes on screen.
// </summary>
internal static class ColourWatch
{
    /// <summary>
    /// Surveyed holds panel keys that have already been swept. Seen holds part, description and
    /// RGBA strings that have already been written, so repeats still count in the log summary but
    /// are not written to the file again.
    /// </summary>
    private static readonly HashSet<string> Surveyed = new(), Seen = new();
    private static string _key = "";

    public static void Tick()
    {
        // Unscaled time keeps the one-second throttle running even when the game's time scale is
        // paused.
        if (ClubColours.InMatch || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;

        var key = Key(out var panels);
        if (key.Length == 0) return;
        // A new key only restarts the settle clock, and the sweep waits for a later tick. For
        // example, a change seen at 10.0 skips the tick at 11.0 (1 < 2) and is surveyed at 12.0.
        if (key != _key) { _key = key; _since = Time.unscaledTime; return; }
        if (Time.unscaledTime - _since < 2 || Surveyed.Contains(key)) return;        // settle first
        Surveyed.Add(key);
        Survey(key, panels);
    }

    private static string Key(out List<VisualElement> panels)
    {
        panels = new();
        var keys = new List<string>();
        foreach (var p in Panels.Shown())
        {
            // Panels that are hidden or narrower than 2 px are left out of both the key and the
            // sweep.
            if (p.resolvedStyle.display == DisplayStyle.None || p.worldBound.width < 2) continue;
            if (p.name is "Watermark" or "GameVersion") continue;                   // version stamps
            panels.Add(p);                                                          // the sweep reads the panel itself
            keys.Add(p.name);
        }
        // Names are joined in Panels.Shown() order, so the same panels in a different order give a
        // new key. When no panel is shown the key is empty, and Tick does nothing.
        return string.Join("+", keys);
    }

    private static void Survey(string key, List<VisualElement> panels)
    {
        var sw = Stopwatch.StartNew();
        int n = 0, hits = 0, fresh = 0;
        var counts = new Dictionary<string, int>();
        var lines = new List<string>();

        foreach (var panel in panels)
        {
            var all = panel.Query().Build().ToList();
            n += all.Count;
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                if ((e.name ?? "").StartsWith("jm-")) continue;                     // our own work
                var r = e.layout;
                // Only sizeable, laid-out elements are checked. A 100x120 element passes, while
                // 400x24 fails the area test (9600 < 12000). A NaN width means layout has not run
                // yet.
                if (float.IsNaN(r.width) || r.width < 100 || r.height < 24 || r.width * r.height < 12000) continue;
                var s = e.resolvedStyle;
                if (s.display == DisplayStyle.None || s.visibility == Visibility.Hidden || s.opacity < 0.05f) continue;

                var bg = s.backgroundColor;
                // Only the top border is read, and it must be at least 1 px wide with alpha of at
                // least 0.4.
                if (bg.a >= 0.25f) Note(Kind(bg), bg, "", e, r, panel, counts, lines, ref hits, ref fresh);
                if (s.borderTopWidth >= 1 && s.borderTopColor.a >= 0.4f)
                    Note(Kind(s.borderTopColor), s.borderTopColor, "Rand ", e, r, panel, counts, lines, ref hits, ref fresh);

                var bi = s.backgroundImage;
                bool art = bi.texture != null || bi.sprite != null;                 // a tint only shows on a picture
                var tint = s.unityBackgroundImageTintColor;
                if (art && tint.a >= 0.25f)
                    Note(Kind(tint), tint, "Tönung ", e, r, panel, counts, lines, ref hits, ref fresh);

                // Crests and other pictures sitting on the dashboard. The name of the picture
                // says where it came from, so it is worth the line even without a colour.
                if (r.width >= 300 && r.height >= 100 && s.opacity >= 0.3f)
                {
                    // The background image's name is used first. An Image element's name is used
                    // only when its tint is visible, and only that path also notes the tint.
                    var pic = bi.texture != null ? bi.texture.name : bi.sprite != null ? bi.sprite.name : null;
                    if (pic == null && e.TryCast<Image>() is { } img && img.tintColor.a >= 0.3f)
                    {
                        pic = img.image != null ? img.image.name : img.sprite != null ? img.sprite.name : null;
                        if (pic != null) Note(Kind(img.tintColor), img.tintColor, "Bildtönung ", e, r, panel, counts, lines, ref hits, ref fresh);
                    }
                    // Pictures.Add returns false for a name already written in any earlier sweep,
                    // so each picture appears once per session and is never counted in hits.
                    if (!string.IsNullOrEmpty(pic) && Pictures.Add(pic))
                    {
                        fresh++;
                        counts["image"] = counts.TryGetValue("image", out var v) ? v + 1 : 1;
                        lines.Add($"  {"Bild",-7} „{pic}“  {(int)r.width}x{(int)r.height}  {Tree.TypeName(e)} #{e.name} .{string.Join(" .", Classes(e))}  (in #{Parent(e)}, Panel {panel.name})");
                    }
                }
            }

            // gradients live on the SIGradient control itself and never show up as a background
            var grads = panel.Query(null, "sigradient").Build().ToList();
            for (int i = 0; i < grads.Count; i++)
            {
                if (grads[i].TryCast<SIGradient>() is not { } g) continue;
                // Gradients listed by pointer in ClubColours.Handled are skipped.
                if (g.resolvedStyle.display == DisplayStyle.None || ClubColours.Handled.Contains(g.Pointer)) continue;
                var r = g.layout;
                if (float.IsNaN(r.width) || r.width < 60 || r.height < 16) continue;
                foreach (var c in new[] { g.m_startColour, g.m_endColour })
                {
                    if (c.a < 0.25f) continue;
                    // a club gradient already mapped to the player's colours changed nothing; anything
                    // left that is saturated and mid-dark is a colour the theme did not cover (Hull's purple)
                    if (Close(ClubColours.GradTone(c), c)) continue;
                    Color.RGBToHSV(c, out var ch, out var cs, out var cv);
                    // Otherwise any colour with saturation of at least 0.22 whose hue lies outside
                    // 30–60° is labelled "Verein". Pure red (hue 0) qualifies, while a yellow at
                    // 50° yields null.
                    var kind = Kind(c) ?? (cs >= 0.22f && (ch * 360 is < 30 or > 60) ? "Verein" : null);
                    if (kind == null) continue;
                    Note(kind, c, "Verlauf ", g, r, panel, counts, lines, ref hits, ref fresh);
                    // A gradient gives at most one line, and the start colour is checked before
                    // the end colour.
                    break;
                }
            }
        }

        Write(key, lines);
        // hits counts every Note that has a kind, repeats included, while fresh counts only the
        // lines added to the file this time.
        Plugin.Logger.LogInfo($"Colour check '{Short(key)}': {n} elements, {hits} spots in FM colours " +
                         $"({string.Join(", ", counts.Select(kv => kv.Value + " " + kv.Key))}), {fresh} new in farben.txt, {sw.Elapsed.TotalMilliseconds:0} ms.");
    }

    private static void Note(string? kind, Color c, string part, VisualElement e, Rect r, VisualElement panel,
        Dictionary<string, int> counts, List<string> lines, ref int hits, ref int fresh)
    {
        if (kind == null) return;
        hits++;
        var cat = part + kind;
        counts[cat] = counts.TryGetValue(cat, out var v) ? v + 1 : 1;
        var desc = $"{Tree.TypeName(e)} #{e.name} .{string.Join(" .", Classes(e))}";
        // The part prefix keeps an element's background, border and tint as separate spots, even
        // when they share a colour.
        if (!Seen.Add(part + desc + ColorUtility.ToHtmlStringRGBA(c))) return;   // once per spot
        fresh++;
        lines.Add($"  {cat,-7} #{ColorUtility.ToHtmlStringRGBA(c)}  {(int)r.width}x{(int)r.height}  {desc}  (in #{Parent(e)}, Panel {panel.name})");
    }

    /// <summary>
    /// Sums the absolute differences of all four channels. For example, r off by 0.01 and g off by
    /// 0.005 gives 0.015, which counts as close.
    /// </summary>
    private static bool Close(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) < 0.02f;

    private static string? Kind(Color c)
    {
        Color.RGBToHSV(c, out var h, out var s, out var v);
        // Near black (value below 0.05) with alpha of at least 0.6 counts whatever its saturation.
        // As an example, (0.2, 0.1, 0.5) has s = 0.8, hue 240 + 60·0.1/0.4 = 255° and v = 0.5, so
        // it is Lila.
        if (v < 0.05f && c.a >= 0.6f) return "Schwarz";
        if (s < 0.18f) return null;
        var deg = h * 360;
        if (deg is >= 255 and <= 320) return "Lila";                            // purple / violet
        if (deg is >= 195 and < 255 && v < 0.55f) return "Navy";                // a dark blue
        return null;
    }

    private static string Parent(VisualElement e)
    {
        var p = e.hierarchy.parent;
        // Walks up at most six ancestors to find the first one with a name.
        for (int i = 0; p != null && i < 6; i++, p = p.hierarchy.parent)
            if (!string.IsNullOrEmpty(p.name)) return p.name;
        return "?";
    }

    /// <summary>
    /// Keeps the log line short by cutting long keys to 90 characters plus an ellipsis.
    /// </summary>
    private static string Short(string key) => key.Length <= 90 ? key : key[..90] + "…";

    private static string? _file;
    private static float _since, _next;                                          // when the screen changed; next look
    private static int _lines;

    private static void Write(string key, List<string> lines)
    {
        // The limit is checked before appending, so the batch that crosses 3000 lines is still
        // written in full, and nothing more is written after that.
        if (lines.Count == 0 || _lines > 3000) return;
        try
        {
            // The first write of the session creates or overwrites the file with a header line.
            // Every write adds a "== key" section.
            if (_file == null)
            {
                var dir = Path.Combine(Paths.BepInExRootPath, "IxveVia");
                Directory.CreateDirectory(dir);
                _file = Path.Combine(dir, "farben.txt");
                File.WriteAllText(_file,
                    $"Farbprüfung {DateTime.Now:yyyy-MM-dd HH:mm} – IxveVia 1.31.0{Environment.NewLine}");
            }
            File.AppendAllText(_file, $"{Environment.NewLine}== {key}{Environment.NewLine}{string.Join(Environment.NewLine, lines)}{Environment.NewLine}");
            _lines += lines.Count;
        }
        catch (Exception ex) { Plugin.Logger.LogWarning("Colour check: " + ex.Message); }
    }

    private static List<string> Classes(VisualElement e)
    {
        var list = new List<string>();
        // At most six class names are taken. If the Il2Cpp cast or the iteration throws, the names
        // gathered so far are returned.
        try { foreach (var c in e.GetClasses()?.TryCast<Il2CppSystem.Collections.Generic.List<string>>() ?? new()) { list.Add(c); if (list.Count == 6) break; } }
        catch { /* best effort */ }
        return list;
    }

    // pictures already announced, so the log names each crest once
    private static readonly HashSet<string> Pictures = new();
}
