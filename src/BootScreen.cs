using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// While the game starts up, lays a charcoal background with the stadium picture under each
/// full-screen picture element of the UI panels, until the start screen has been drawn.
/// </summary>
internal static class BootScreen
{
    /// <summary>Root of the overlay on the boot screen (name = CSS selector).</summary>
    private const string Own = "jm-boot-bg";
    private static bool _over;
    private static int _dumps;
    private static float _next;
    private static int _told;
    private static Texture2D? _tex;
    private static bool _texTried;

    /// <summary>
    /// The UI has taken over the screen, so that <see cref="BootVideo"/> cuts off immediately
    /// (otherwise its picture would still be drawn later for a moment).
    /// </summary>
    internal static bool UiSeen => _told > 0 || _over;

    /// <summary>Replaces the pictures in full-screen boot elements and keeps checking briefly.</summary>
    public static void Tick()
    {
        if (_over) return;
        // Checked at most every 0.4 s – the panel probe is too slow to run every frame.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.4f;
        // Over as soon as the start screen has been drawn (a panel wider than 200 counts as shown).
        foreach (var e in Panels.FindAll("intro-panel"))
        {
            // Only an intro panel still attached to a panel and wider than 200 px ends the phase.
            if (e.panel != null && e.worldBound.width > 200)
            {
                _over = true;
                // Overlays are removed before returning, since Tick does nothing once _over is
                // set.
                RemoveAll();
                Plugin.Logger.LogInfo($"Boot screen: over (start screen is up), {_told} picture(s) replaced.");
                return;
            }
        }

        // Forget placed pictures whose panel is gone.
        Placed.RemoveAll(p => p.panel == null);
        foreach (var root in Panels.Roots())
        {
            var rb = root.worldBound;
            if (rb.width < 200 || rb.height < 200) continue;
            var list = root.Query().Build().ToList();
            for (var i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e.name is not null && e.name!.StartsWith("jm-")) continue;  // skip our own elements
                var b = e.worldBound;
                // Must cover at least 90% of the root both ways; for a 1920×1080 root that is
                // 1728×972 or more.
                if (b.width < rb.width * 0.9f || b.height < rb.height * 0.9f) continue;
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden || e.resolvedStyle.opacity < 0.05f) continue;
                var kind = Drawn(e);
                if (kind is null) continue;
                // Skips elements whose first child is already our overlay, so repeated passes
                // never stack a second one.
                if (e.hierarchy.childCount > 0 && e.hierarchy[0].name == Own) continue;
                // Ignoring picking lets pointer events pass through to the UI below.
                var bg = new VisualElement { name = Own, pickingMode = PickingMode.Ignore };
                bg.AddToClassList(Own);
                bg.style.position = Position.Absolute;
                bg.style.left = 0; bg.style.top = 0; bg.style.right = 0; bg.style.bottom = 0;
                bg.style.backgroundColor = new Color(0.114f, 0.106f, 0.098f, 1f);
                var tex = Picture();
                if (tex is not null) bg.style.backgroundImage = new StyleBackground(tex);
                bg.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
                bg.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
                bg.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
                // Index 0 puts the overlay beneath the element's other children and is where the
                // check above looks for it.
                e.hierarchy.Insert(0, bg);
                Placed.Add(bg);
                // Post-increment: only the first five placements are logged, but _told counts
                // every one and so drives UiSeen.
                if (_told++ < 5)
                    Plugin.Logger.LogInfo($"Boot screen: {Tree.TypeName(e)}{(string.IsNullOrEmpty(e.name) ? "" : " #" + e.name)} ({kind}, {b.width:0}×{b.height:0}, {e.hierarchy.childCount - 1} children) gets the skin's stadium picture.");
                // The layout dump is attempted at most twice; a failure is only logged.
                if (_dumps++ < 2)
                    try { TreeDump.Write(); } catch (System.Exception ex) { Plugin.Logger.LogInfo("Boot screen: layout not saved - " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Loads at most once; the result, null included, is cached, so a missing or unreadable file is
    /// not retried.
    /// </summary>
    private static Texture2D? Picture()
    {
        if (_texTried) return _tex;
        _texTried = true;
        try
        {
            var dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".";
            var file = Path.Combine(dir, "data", "start-stadium.jpg");
            if (!File.Exists(file)) { Plugin.Logger.LogInfo("Boot screen: data/start-stadium.jpg missing - plain charcoal only."); return null; }
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(file), true)) return null;
            // HideAndDontSave keeps the texture from being unloaded with scenes or by
            // UnloadUnusedAssets.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            _tex = t;
        }
        catch (System.Exception e) { Plugin.Logger.LogInfo("Boot screen: picture not readable - " + e.Message); }
        return _tex;
    }

    /// <summary>Kind of the picture drawn for the element, for the log (null = none).</summary>
    private static string? Drawn(VisualElement e)
    {
        var img = e.TryCast<Image>();
        if (img is not null && (img.image is not null || img.sprite is not null || img.vectorImage is not null)) return "picture";
        var bg = e.resolvedStyle.backgroundImage;
        if (bg.texture is not null || bg.sprite is not null || bg.renderTexture is not null || bg.vectorImage is not null) return "background picture";
        return null;
    }

    /// <summary>Removes all pictures placed so far.</summary>
    public static void RemoveAll()
    {
        foreach (var e in Placed)
        {
            try { e.RemoveFromHierarchy(); }
            catch (System.Exception) { /* already away */ }
        }
        Placed.Clear();
    }

    private static readonly System.Collections.Generic.List<VisualElement> Placed = [];
}
