/*
 * Shows a card archive page over a Unity UI Toolkit screen, laid out as three panels. The left
 * panel holds filter and sort chips, tier counts and era stats. The middle holds a scrolling wall
 * of small player cards, and the right shows one selected player in detail. Open places a veil
 * over the largest visible page and calls Draw, which rebuilds all three panels and resets the
 * per-draw collections. Frame must run every frame: it builds queued wall cards and writes queued
 * card files within a shared time budget, and fits card holders once measured. The filter, sort
 * and selection live in static fields, so they survive redraws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP;
using Il2CppFM;
using Il2CppScrollRectPlus;
using Il2CppSI.Bindable;
using Il2CppSI.Bindable.Reference;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppObj = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
using Object = UnityEngine.Object;
using Player = IxveVia.CardArchive.Player;
using ArchiveFile = IxveVia.CardArchive.ArchiveFile;

namespace IxveVia;

internal static class CardArchiveView
{
    /// <summary>
    /// Unscaled gap above each card; it is multiplied by the card's scale both for the card's top
    /// offset and for the extra holder height, e.g. 14 × 0.62 = 8.68 on the wall.
    /// </summary>
    const float Crown = 14f;

    /// <summary>
    /// Ids matched by Listed and the chips; Close does not reset them, so a reopened page keeps the
    /// last filter and sort.
    /// </summary>
    static string _filter = "all";
    static string _sort = "tier";
    /// <summary>
    /// All four are null while the page is closed; several methods use that as their guard.
    /// </summary>
    static VisualElement _veil, _left, _wall, _detail;
    static ScrollView _scroll;
    /// <summary>
    /// Screen key captured on Open; Frame compares it every half second and closes the page when it
    /// changes.
    /// </summary>
    static string _screen = "";
    static Player _open;
    static string _note = "";
    /// <summary>
    /// _screenAt is the next time the screen key is checked; _redrawAt is the earliest time an
    /// archive version change may redraw the page.
    /// </summary>
    static float _screenAt, _redrawAt;
    /// <summary>
    /// _version holds the archive version of the last draw; _written counts card files that
    /// WriteAll's queue wrote successfully.
    /// </summary>
    static int _version = -1, _written;
    /// <summary>
    /// Set while the archive editor was open on a recent frame, so exactly one redraw follows its
    /// closing.
    /// </summary>
    static bool _editing;

    /// <summary>
    /// Small and Big are the wall and detail card scales; CardW and CardH size holders before
    /// measurement, e.g. 210 × 0.62 = 130.2 by 385 × 0.62 = 238.7 on the wall.
    /// </summary>
    const float Small = 0.62f, Big = 0.92f, CardW = 210f, CardH = 385f;

    /// <summary>
    /// Wall cells whose card still has to be built by Frame, paired with the holder it goes into.
    /// </summary>
    static readonly Queue<(Player, VisualElement)> ToBuild = new();
    static readonly Queue<VisualElement> ToWrite = new();
    /// <summary>
    /// Maps a card element's native pointer to its player; CardOf fills it and Frame uses it to
    /// name written files.
    /// </summary>
    static readonly Dictionary<nint, Player> CellOf = new();
    /// <summary>
    /// Wall cards already built, in build order; WriteAll takes its snapshot from here, so unbuilt
    /// cards are not written.
    /// </summary>
    static readonly List<VisualElement> WallCards = new();
    /// <summary>
    /// Player to wall cell, so Select can move the highlight class without a full redraw.
    /// </summary>
    static readonly Dictionary<Player, VisualElement> Cells = new();

    /// <summary>Cards whose holder height waits until their layout has been measured.</summary>
    static readonly List<(VisualElement Card, VisualElement Holder, float Scale)> Fits = new();

    /// <summary>
    /// N is matched against each player's tier clamped to 0..4; Cls styles the count label, and
    /// null adds no class.
    /// </summary>
    static readonly (int N, string De, string En, string Cls)[] Tiers =
    {
        (4, "ELITE", "ELITE", "jm-arc--elite"),
        (3, "GOLD", "GOLD", "jm-arc--gold"),
        (2, "SILBER", "SILVER", "jm-arc--silver"),
        (1, "BRONZE", "BRONZE", "jm-arc--bronze"),
        (0, "OHNE", "NONE", null),
    };

    /// <summary>
    /// A veil that the host page detached counts as closed even before Frame clears the fields.
    /// </summary>
    public static bool IsOpen => _veil != null && _veil.panel != null;

    public static System.Collections.Generic.IEnumerable<VisualElement> HoverRoots
    {
        get
        {
            // Yields the veil only while it is attached to a panel, otherwise nothing.
            if (_veil?.panel != null) yield return _veil;
        }
    }

    public static void Toggle()
    {
        if (IsOpen) Close(); else Open();
    }

    public static void Open()
    {
        try
        {
            // Closing first means a reopen never leaves a second veil behind.
            Close();
            VisualElement page = null;
            // Picks the visible safe area wider than 200 with the largest area; with >= a later
            // equal-area one wins. E.g. 800×600 (480000) beats 1000×400 (400000).
            foreach (var el in Panels.FindAll("GridSafeArea"))
                if (Shown.Visible(el) && !(el.worldBound.width <= 200f)
                    && (page == null || el.worldBound.width * el.worldBound.height >= page.worldBound.width * page.worldBound.height))
                    page = el;
            var root = page?.panel?.visualTree;
            if (root == null) { Plugin.Logger.LogInfo("Card archive: no page found to open it on."); return; }

            // When the main container has an Overlay child, the veil is inserted just before it,
            // so the Overlay still draws above the veil; otherwise the veil is appended to the
            // root.
            VisualElement parent = null, under = null;
            var chrome = Tree.ByName(root, "MainUIDocument-container");
            if (chrome != null)
                for (var i = 0; i < chrome.hierarchy.childCount; i++)
                    if (chrome.hierarchy[i].name == "Overlay") { parent = chrome; under = chrome.hierarchy[i]; break; }

            /// The veil sits over the page, below its title.
            var head = Tree.ByName(root, "MenuTitle");
            // The veil starts below the menu title when that title is laid out, else at the page's
            // top edge.
            var top = head != null && head.worldBound.height > 0 ? head.worldBound.yMax : page.worldBound.y;
            var c = root.worldBound;
            // Spans the full root width, from that top edge down to the root's bottom.
            var area = new Rect(c.x, top, c.width, c.yMax - top);

            _veil = new VisualElement { name = "jm-arc", pickingMode = PickingMode.Position };
            _veil.AddToClassList("jm-arc");
            // Borrows the background texture of the first visible card frame that has one.
            foreach (var frame in Panels.FindAll("Card-frame"))
                if (Shown.Visible(frame) && frame.resolvedStyle.backgroundImage.texture != null)
                { _veil.style.backgroundImage = new StyleBackground(frame.resolvedStyle.backgroundImage.texture); break; }
            if (parent != null) parent.hierarchy.Insert(parent.hierarchy.IndexOf(under), _veil);
            else root.Add(_veil);
            // Style offsets are relative to the parent, so the parent's world origin is
            // subtracted; e.g. area.y 120 under a parent at y 40 gives top 80.
            _veil.style.left = area.x - (_veil.hierarchy.parent?.worldBound.x ?? 0);
            _veil.style.top = area.y - (_veil.hierarchy.parent?.worldBound.y ?? 0);
            _veil.style.width = area.width;
            _veil.style.height = area.height;
            // Registered here and removed again in Close.
            Hover.Modal.Add(_veil);

            _screen = MouseBack.ScreenKey();
            // The first screen-key comparison waits half a second after opening.
            _screenAt = Time.unscaledTime + 0.5f;
            // Every open starts with no player selected and no note.
            _open = null;
            _note = "";
            Draw(keepScroll: false);
            var file = CardArchive.Current;
            Plugin.Logger.LogInfo($"Card archive opened ({(file == null ? 0 : file.Players.Count(p => CardArchive.Shown(file, p)))} cards).");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning("Card archive: page not opened - " + ex);
            // Removes a veil that may have been inserted before the failure.
            Close();
        }
    }

    public static void Close()
    {
        // Returns at once when already closed, so repeated calls do nothing.
        if (_veil == null) return;
        if (CardEditor.IsArchive) CardEditor.Close();
        // Removal errors are swallowed so the fields and queues below are still reset.
        try { _veil.RemoveFromHierarchy(); } catch (Exception) { }
        Hover.Modal.Remove(_veil);
        _detail = null; _wall = null; _left = null; _veil = null; _scroll = null;
        // Emptying the queues stops Frame from building or writing cards for a page that is gone.
        ToBuild.Clear(); ToWrite.Clear(); CellOf.Clear(); WallCards.Clear(); Cells.Clear(); Fits.Clear();
    }

    /// <summary>Builds a few cards a frame, fits their holders once they are measured, and writes queued card files.</summary>
    public static void Frame()
    {
        if (_veil == null) return;
        if (_veil.panel == null) { Close(); return; }
        try
        {
            var now = Time.unscaledTime;
            // At most every half second; any change of the screen key closes the page.
            if (now >= _screenAt) { _screenAt = now + 0.5f; if (MouseBack.ScreenKey() != _screen) { Close(); return; } }

            /// While the card editor is open over the page, nothing else runs; the page redraws once it is gone.
            if (CardEditor.IsArchive) { _editing = true; return; }
            if (_editing) { _editing = false; Draw(true); }

            /// A changed archive version redraws the page, at most every five seconds.
            if (CardArchive.Version != _version && now >= _redrawAt) Draw(keepScroll: true);

            // Walks backwards so RemoveAt does not skip entries. Detached cards are dropped, and
            // NaN or heights under 50 count as not yet measured and are retried next frame. E.g.
            // height 400 at Small gives ceil(400 × 0.62 + 14 × 0.62) = ceil(256.68) = 257.
            for (var i = Fits.Count - 1; i >= 0; i--)
            {
                var (card, holder, scale) = Fits[i];
                if (card.panel == null) { Fits.RemoveAt(i); continue; }
                var h = card.layout.height;
                if (float.IsNaN(h) || h < 50f) continue;
                holder.style.height = (float)Math.Ceiling(h * scale + Crown * scale);
                Fits.RemoveAt(i);
            }

            // One 6 ms budget per frame covers building and then writing; writing only gets what
            // building left over.
            var built = Stopwatch.StartNew();
            while (ToBuild.Count > 0 && built.Elapsed.TotalMilliseconds < 6)
            {
                var (p, holder) = ToBuild.Dequeue();
                // Holders from an earlier draw are detached and skipped.
                if (holder.panel == null) continue;
                var card = CardOf(p, "jm-arc-card", Small);
                // CardOf returns null when no archive is loaded.
                if (card == null) continue;
                holder.Add(card);
                WallCards.Add(card);
                Fits.Add((card, holder, Small));
            }
            while (ToWrite.Count > 0 && built.Elapsed.TotalMilliseconds < 6)
            {
                var card = ToWrite.Dequeue();
                // Cards no longer attached or no longer in CellOf (Draw clears it) are skipped
                // uncounted. Each file goes to the current save's card folder and replaces one of
                // the same name.
                if (card.panel != null && CellOf.TryGetValue(card.Pointer, out var p))
                {
                    if (CardExport.Write(card, CardArchive.CardFolderOf(CardArchive.Current?.Save), p.Name, replace: true) != null) _written++;
                    // The summary note appears once the queue has drained, right after a card was
                    // processed.
                    if (ToWrite.Count == 0)
                    {
                        _note = Loc.T($"{_written} Kartendateien geschrieben.", $"{_written} card files written.");
                        DrawLeft();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any error during a frame closes the page.
            Plugin.Logger.LogWarning("Card archive: " + ex.Message);
            Close();
        }
    }

    /// <summary>Builds a player's card from the archive, scaled and not pickable.</summary>
    static VisualElement CardOf(Player p, string name, float scale)
    {
        var file = CardArchive.Current;
        if (file == null) return null;
        // Built from the player's archive entry, with the player's club passed along.
        var card = CardArchive.Build(CardArchive.EntryOf(file, p), name, p.Club);
        card.AddToClassList("jm-arc__card");
        card.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1)));
        // Shifts the card down by the scaled crown; the holder height in Frame adds the same
        // amount.
        card.style.top = Crown * scale;
        Mk.NoPicking(card);
        // Every card, wall or detail, is registered here.
        CellOf[card.Pointer] = p;
        return card;
    }

    // ---------------------------------------------------------- the page

    static void Draw(bool keepScroll)
    {
        if (_veil == null) return;
        // The scroll offset is kept only when asked and only when a scroll view already exists.
        var top = keepScroll && _scroll != null ? _scroll.scrollOffset.y : 0f;
        _version = CardArchive.Version;
        // Records the drawn version and delays the next version-driven redraw by five seconds.
        _redrawAt = Time.unscaledTime + 5f;

        // Everything is cleared, but _open is kept, so the detail panel reappears for the same
        // player.
        _veil.Clear();
        ToBuild.Clear();
        CellOf.Clear();
        WallCards.Clear();
        Cells.Clear();
        Fits.Clear();

        _left = Mk.El("jm-arc__pn", "jm-arc__left");
        _veil.Add(_left);
        var mid = Mk.El("jm-arc__pn", "jm-arc__mid");
        _veil.Add(mid);
        _detail = Mk.El("jm-arc__pn", "jm-arc__detail");
        _veil.Add(_detail);

        DrawLeft();
        DrawWall(mid);
        DrawDetail();

        // Restored only after the wall is rebuilt; an offset of 0 needs no restore, because a new
        // scroll view starts there.
        if (top > 0 && _scroll != null) _scroll.scrollOffset = new Vector2(0f, top);
    }

    /// <summary>
    /// Adds the shared text class plus a font class; the font defaults to "jm-co--r", and null adds
    /// none.
    /// </summary>
    static Label L(string text, string cls, string font = "jm-co--r")
    {
        var t = Mk.Lbl(text, cls);
        t.AddToClassList("jm-co__t");
        if (font != null) t.AddToClassList(font);
        return t;
    }

    static VisualElement Head(string text) => L(text.ToUpperInvariant(), "jm-arc__h", "jm-co--bc");

    static VisualElement Kv(string key, string value)
    {
        var row = Mk.El("jm-arc__kv");
        row.Add(L(key, "jm-arc__kv-k", "jm-co--r"));
        row.Add(L(value, "jm-arc__kv-v", "jm-co--sb"));
        return row;
    }

    /// <summary>
    /// A null count leaves out the number label; a count is printed in invariant culture.
    /// </summary>
    static VisualElement Chip(string text, int? count, bool on, Action click)
    {
        var c = Mk.El("jm-arc__chip", on ? "jm-arc__chip--on" : null);
        c.pickingMode = PickingMode.Position;
        c.Add(L(text, "jm-arc__chip-t", "jm-co--sb"));
        if (count.HasValue) c.Add(L(count.Value.ToString(CultureInfo.InvariantCulture), "jm-arc__chip-n", "jm-co--bc"));
        Hover.OnClick(c, click);
        return c;
    }

    static VisualElement Btn(string icon, string text, bool gold, Action click)
    {
        var b = Mk.El("jm-arc__btn", gold ? "jm-arc__btn--gold" : null);
        b.pickingMode = PickingMode.Position;
        if (icon != null) { var glyph = Mk.El(icon, "jm-arc__btn-icon"); b.Add(glyph); }
        b.Add(L(text, "jm-arc__btn-t", "jm-co--sb"));
        Hover.OnClick(b, click);
        return b;
    }

    // -------------------------------------------------------- what belongs up

    /// <summary>In the squad: not marked as left, and flagged as a squad member or at your club.</summary>
    static bool InSquad(ArchiveFile f, Player p)
    {
        // A non-empty Left mark excludes a player even when his squad flag is set. Otherwise his
        // club must match the archive's club or the manager's club.
        if (p.Left.Length > 0) return false;
        return p.InSquad || p.Club.Length > 0 && (Same(p.Club, f.Club) || Same(p.Club, Career.ManagerClubName));
    }

    /// <summary>
    /// Trims both sides and ignores case; an empty a never matches and a null b counts as empty.
    /// E.g. " Ajax" and "ajax " match.
    /// </summary>
    static bool Same(string a, string b) => a.Length > 0 && string.Equals(a.Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null file gives an empty list; otherwise only players CardArchive.Shown accepts, in
    /// archive order.
    /// </summary>
    static List<Player> All(ArchiveFile f) => f == null ? new List<Player>() : f.Players.Where(p => CardArchive.Shown(f, p)).ToList();

    static List<Player> Listed(ArchiveFile f)
    {
        var all = All(f);
        // Unknown filter ids fall back to all players, and unknown sort ids fall back to the tier
        // order.
        IEnumerable<Player> pick = _filter switch
        {
            "squad" => all.Where(p => InSquad(f, p)),
            "former" => all.Where(p => !InSquad(f, p)),
            "marked" => all.Where(p => CardArchive.IsMarked(p.Id, p.Keys)),
            _ => all,
        };
        // LINQ ordering is stable, so players tied on every key keep their archive order; the name
        // sort uses the current culture and ignores case.
        IOrderedEnumerable<Player> order = _sort switch
        {
            "seasons" => pick.OrderByDescending(p => p.Data.MineSeasons).ThenByDescending(p => p.Data.MineApps),
            "apps" => pick.OrderByDescending(p => p.Data.MineApps).ThenByDescending(p => p.Tier),
            "name" => pick.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => pick.OrderByDescending(p => p.Tier).ThenByDescending(p => p.Data.MineSeasons).ThenByDescending(p => p.Data.MineApps),
        };
        return order.ToList();
    }

    // ------------------------------------------------------------- left

    static void DrawLeft()
    {
        if (_left == null) return;
        _left.Clear();
        var file = CardArchive.Current;
        var all = All(file);

        _left.Add(L(Loc.T("KARTENARCHIV", "CARD ARCHIVE"), "jm-arc__title", "jm-co--bc"));
        _left.Add(L(Loc.T("Jeder Spieler, der für dich gespielt hat, und jeder, den du markiert hast. Die Karte bleibt, auch wenn er geht oder aufhört.", "Every player who played for you, and everyone you marked. The card stays, even when he leaves or retires."), "jm-arc__text", "jm-co--r"));
        // Without a loaded file the panel holds only the title and the two texts.
        if (file == null) { _left.Add(L(Loc.T("Kein Spielstand geladen.", "No save loaded."), "jm-arc__text", "jm-co--r")); return; }

        _left.Add(Head(Loc.T("Zeigen", "Show")));
        var chips = Mk.El("jm-arc__chips");
        // Changing the filter also clears the selection and redraws from the top; a sort change
        // below keeps the selection.
        void Add(string id, string de, string en, int n) => chips.Add(Chip(Loc.T(de, en), n, _filter == id, () => { _filter = id; _open = null; Draw(false); }));
        Add("all", "Alle", "All", all.Count);
        Add("squad", "Im Kader", "In squad", all.Count(p => InSquad(file, p)));
        Add("former", "Ehemalige", "Former", all.Count(p => !InSquad(file, p)));
        Add("marked", "Markiert", "Marked", all.Count(p => CardArchive.IsMarked(p.Id, p.Keys)));
        _left.Add(chips);

        _left.Add(Head(Loc.T("Ordnen nach", "Sort by")));
        var sorts = Mk.El("jm-arc__chips");
        void Sort(string id, string de, string en) => sorts.Add(Chip(Loc.T(de, en), null, _sort == id, () => { _sort = id; Draw(false); }));
        Sort("tier", "Stufe", "Tier");
        Sort("seasons", "Saisons unter dir", "Seasons under you");
        Sort("apps", "Spiele für dich", "Apps for you");
        Sort("name", "Name", "Name");
        _left.Add(sorts);

        _left.Add(Head(Loc.T("Stufen", "Tiers")));
        var rows = Mk.El("jm-arc__tiers");
        foreach (var (n, de, en, cls) in Tiers)
        {
            var row = Mk.El("jm-arc__tier");
            // Tiers are clamped first, so a tier of 7 counts as ELITE and -1 as NONE.
            var count = L(all.Count(p => Math.Clamp(p.Tier, 0, 4) == n).ToString(CultureInfo.InvariantCulture), "jm-arc__tier-n", "jm-co--bc");
            if (cls != null) count.AddToClassList(cls);
            row.Add(count);
            row.Add(L(Loc.T(de, en), "jm-arc__tier-t"));
            rows.Add(row);
        }
        _left.Add(rows);

        _left.Add(Head(Loc.T("Deine Ära", "Your era")));
        _left.Add(Kv(Loc.T("Spielstand", "Save"), file.Save));
        if (file.Club.Length > 0) _left.Add(Kv(Loc.T("Verein", "Club"), file.Club));
        // On equal apps the earliest player in archive order wins; the row is shown only for more
        // than zero apps.
        var top = all.OrderByDescending(p => p.Data.MineApps).FirstOrDefault();
        if (top != null && top.Data.MineApps > 0) _left.Add(Kv(Loc.T("Meiste Spiele für dich", "Most apps for you"), $"{Short(top.Name)} · {top.Data.MineApps}"));
        var goals = all.OrderByDescending(p => p.Data.MineGoals).FirstOrDefault();
        if (goals != null && goals.Data.MineGoals > 0) _left.Add(Kv(Loc.T("Meiste Tore für dich", "Most goals for you"), $"{Short(goals.Name)} · {goals.Data.MineGoals}"));
        // The last player in archive order, with his First value appended when it is set.
        var last = all.LastOrDefault();
        if (last != null) _left.Add(Kv(Loc.T("Neueste Karte", "Newest card"), Short(last.Name) + (last.First.Length > 0 ? " · " + last.First : "")));
        _left.Add(L(Loc.T("Kommt von selbst dazu: wer für dich spielt, sobald sein Profil oder deine Vereinsseite einmal offen war. Den Stern an der Profilkarte setzt du für jeden anderen.", "Comes in by itself: whoever plays for you, once his profile or your club page was open. The star at the profile card adds anyone else."), "jm-arc__small", "jm-co--r"));

        _left.Add(Mk.El("jm-arc__grow"));
        if (_note.Length > 0) _left.Add(L(_note, "jm-arc__small", "jm-co--r"));
        _left.Add(Btn("ui-concepts-folder_small", Loc.T("Ordner öffnen", "Open folder"), false, () => OpenFolder(CardArchive.CardFolderOf(file.Save))));
        _left.Add(Btn("ui-concepts-star_small", Loc.T("Alle als Kartendateien", "All as card files"), true, WriteAll));
    }

    /// <summary>
    /// Returns the last space-separated word, e.g. "Jan de Boer" gives "Boer"; a single word or an
    /// empty name comes back whole, and null gives "".
    /// </summary>
    static string Short(string name)
    {
        var w = (name ?? "").Trim().Split(' ');
        return w.Length <= 1 ? name ?? "" : w[^1];
    }

    // ------------------------------------------------------------- middle

    static void DrawWall(VisualElement mid)
    {
        var file = CardArchive.Current;
        var list = Listed(file);

        var row = Mk.El("jm-arc__row");
        row.Add(Head(_filter switch { "squad" => Loc.T("Im Kader", "In squad"), "former" => Loc.T("Ehemalige", "Former"), "marked" => Loc.T("Markiert", "Marked"), _ => Loc.T("Alle Karten", "All cards") }));
        row.Add(Mk.El("jm-arc__grow"));
        row.Add(L(Loc.T($"{list.Count} Karten", $"{list.Count} cards"), "jm-arc__small", "jm-co--r"));
        mid.Add(row);

        _scroll = new ScrollView(ScrollViewMode.Vertical) { pickingMode = PickingMode.Position };
        _scroll.AddToClassList("jm-arc__scroll");
        _wall = _scroll.contentContainer;
        _wall.AddToClassList("jm-arc__wall");
        mid.Add(_scroll);

        // The help text appears only with a loaded file; without one the wall holds an empty
        // label.
        if (list.Count == 0)
        {
            _wall.Add(L(file == null ? "" : Loc.T("Noch keine Karten. Öffne das Profil eines Spielers, der für dich gespielt hat, oder setze den Stern an seiner Karte.", "No cards yet. Open the profile of a player who played for you, or set the star at his card."), "jm-arc__text", "jm-co--r"));
            return;
        }

        foreach (var p in list)
        {
            // The selected player's cell starts highlighted, because the selection survives
            // redraws.
            var cell = Mk.El("jm-arc__cell", _open == p ? "jm-arc__cell--on" : null);
            cell.pickingMode = PickingMode.Position;
            var holder = Mk.El("jm-arc__holder");
            /// Sized ahead, so the wall keeps its layout while the cards build.
            holder.style.width = CardW * Small;
            // The height is only a first guess; Frame replaces it once the card's layout is
            // measured.
            holder.style.height = CardH * Small;
            cell.Add(holder);
            cell.Add(L(p.Name, "jm-arc__cap", "jm-co--sb"));
            cell.Add(Status(file, p));
            var me = p;
            // Clicking the open player again closes the detail panel.
            Hover.OnClick(cell, () => Select(_open == me ? null : me));
            _wall.Add(cell);
            Cells[p] = cell;
            // The card itself is built later by Frame, a few per frame.
            ToBuild.Enqueue((p, holder));
        }
    }

    static VisualElement Status(ArchiveFile f, Player p)
    {
        var sq = InSquad(f, p);
        // IN SQUAD first; else a set club that is neither the archive's nor the manager's shows as
        // NOW plus that club in upper case; anything else is FORMER.
        var text = sq ? Loc.T("IM KADER", "IN SQUAD") : p.Club.Length > 0 && !Same(p.Club, f.Club) && !Same(p.Club, Career.ManagerClubName) ? Loc.T("JETZT ", "NOW ") + p.Club.ToUpperInvariant() : Loc.T("EHEMALIG", "FORMER");
        var l = L(text, "jm-arc__st", "jm-co--bc");
        l.AddToClassList(sq ? "jm-arc__st--sq" : "jm-arc__st--ex");
        return l;
    }

    // -------------------------------------------------------------- right

    static void Select(Player p)
    {
        // Only moves the highlight and rebuilds the detail panel; the wall and left panel stay as
        // they are.
        if (_open != null && Cells.TryGetValue(_open, out var was)) was.RemoveFromClassList("jm-arc__cell--on");
        _open = p;
        if (p != null && Cells.TryGetValue(p, out var now)) now.AddToClassList("jm-arc__cell--on");
        if (_detail == null) return;
        _detail.Clear();
        DrawDetail();
    }

    static void DrawDetail()
    {
        var f = CardArchive.Current;
        // The detail panel is hidden whenever nothing is selected or no archive is loaded.
        VisualElementDisplay.SetDisplay(_detail, _open != null && f != null);
        if (_open == null || f == null) return;
        var p = _open;

        var head = Mk.El("jm-arc__row");
        head.Add(Head(Loc.T("Karte", "Card")));
        head.Add(Mk.El("jm-arc__grow"));
        var x = L("×", "jm-arc__x", "jm-co--sb");
        x.pickingMode = PickingMode.Position;
        x.tooltip = Loc.T("Karte schließen", "Close the card");
        Hover.OnClick(x, () => Select(null));
        head.Add(x);
        _detail.Add(head);

        var top = Mk.El("jm-arc__row", "jm-arc__top");
        var holder = Mk.El("jm-arc__holder");
        holder.style.width = CardW * Big;
        holder.style.height = CardH * Big;
        var big = CardOf(p, "jm-arc-big", Big);
        // The big card is queued in Fits too, so its holder is fitted like a wall holder.
        if (big != null) { holder.Add(big); Fits.Add((big, holder, Big)); }
        top.Add(holder);

        var side = Mk.El("jm-arc__side");
        side.Add(L(p.Name.ToUpperInvariant(), "jm-arc__name", "jm-co--bc"));
        // Falls back to the single stored position when the list is empty; empty position or
        // nation strings are left out of the joined line.
        var pos = string.Join(", ", p.Positions.Count > 0 ? p.Positions : new List<string> { p.Data.Position });
        side.Add(L(string.Join(" · ", new[] { pos, p.Nation }.Where(s => !string.IsNullOrWhiteSpace(s))), "jm-arc__kv-k"));
        side.Add(Status(f, p));

        side.Add(Head(Loc.T("Unter dir", "Under you")));
        side.Add(Kv(Loc.T("Saisons", "Seasons"), p.Data.MineSeasons.ToString(CultureInfo.InvariantCulture)));
        side.Add(Kv(Loc.T("Spiele", "Apps"), p.Data.MineApps.ToString(CultureInfo.InvariantCulture)));
        // For keepers the same MineGoals value is labelled as clean sheets.
        side.Add(Kv(p.Data.Keeper ? Loc.T("Zu null", "Clean sheets") : Loc.T("Tore", "Goals"), p.Data.MineGoals.ToString(CultureInfo.InvariantCulture)));
        side.Add(Head(Loc.T("Ganze Karriere", "Whole career")));
        side.Add(Kv(Loc.T("Spiele · Tore", "Apps · goals"), $"{p.Data.Apps} · {p.Data.Goals}"));
        side.Add(Kv(Loc.T("Vereine", "Clubs"), p.Data.Clubs.Count.ToString(CultureInfo.InvariantCulture)));
        top.Add(side);
        _detail.Add(top);

        /// His career rows with the seasons under you marked; only his clubs when no rows were kept.
        var legend = Mk.El("jm-arc__row");
        legend.Add(Head(Loc.T("Karriere", "Career")));
        legend.Add(Mk.El("jm-arc__grow"));
        legend.Add(Mk.El("jm-arc__swatch"));
        legend.Add(L(Loc.T("Saison bei dir", "Season with you"), "jm-arc__legend"));
        _detail.Add(legend);
        var lineHead = Line(Loc.T("SAISON", "SEASON"), Loc.T("VEREIN", "CLUB"), Loc.T("SPIELE", "APPS"), p.Data.Keeper ? Loc.T("ZU NULL", "CLEAN") : Loc.T("TORE", "GOALS"), false);
        lineHead.AddToClassList("jm-arc__line--head");
        _detail.Add(lineHead);

        // Career rows come from PageMemory by the player's keys; a null result uses the club
        // fallback below.
        var rows = PageMemory.CareerOf(p.Keys)?.Rows;
        var shown = 0;
        if (rows != null && rows.Count > 0)
        {
            /// Club seasons only.
            var clubs = rows.Where(r => r.Cells.Count > 6 && r.Cells[1].Trim().Length > 0).ToList();
            foreach (var r in clubs.Take(10))
            {
                var mine = false;
                // A failure in UnderYou leaves the row unmarked instead of stopping the panel.
                try { mine = Career.UnderYou(r); } catch (Exception) { }
                _detail.Add(Line(r.Cells[0], r.Cells[1], r.Cells[5], r.Cells[6], mine));
                shown++;
            }
            var more = clubs.Count - shown;
            if (more > 0) _detail.Add(L(Loc.T($"+ {more} weitere Zeilen", $"+ {more} more rows"), "jm-arc__small", "jm-co--r"));
        }
        else
        {
            // The fallback shows up to ten stored clubs in reversed list order, with only the name
            // and the mine flag.
            foreach (var c in Enumerable.Reverse(p.Data.Clubs).Take(10))
            {
                _detail.Add(Line("", c.Name, "", "", c.Mine));
                shown++;
            }
            if (shown == 0) _detail.Add(L(Loc.T("Keine Karriere gespeichert.", "No career kept."), "jm-arc__small", "jm-co--r"));
        }

        _detail.Add(Head(Loc.T("Was das Archiv sicher hat", "What the archive keeps")));
        var since = p.First.Length > 0 ? Loc.T("Im Archiv seit " + p.First, "In the archive since " + p.First) : "";
        var lastSeen = p.Last.Length > 0 ? Loc.T("zuletzt gesehen " + p.Last, "last seen " + p.Last) : "";
        var seen = string.Join(", ", new[] { since, lastSeen }.Where(s => s.Length > 0));
        _detail.Add(L(seen + ". " + Loc.T("Karte, Gesicht und Zahlen bleiben auch, wenn FM ihn nach dem Karriereende löscht.", "Card, face and numbers stay, even when FM deletes him after he retires."), "jm-arc__small", "jm-co--r"));

        _detail.Add(Mk.El("jm-arc__grow"));
        var seal = Mk.El("jm-arc__row", "jm-arc__buttons");
        seal.Add(Btn("ui-concepts-folder_small", Loc.T("Als Datei", "As file"), false, () =>
        {
            // Writes the detail card itself; with no card built the path stays null and the
            // failure note is shown.
            var path = big == null ? null : CardExport.Write(big, CardArchive.CardFolderOf(f.Save), p.Name, replace: true);
            _note = path != null ? Loc.T("Gespeichert: ", "Saved: ") + Path.GetFileName(path) : Loc.T("Nicht gespeichert, siehe Protokoll.", "Not saved, see the log.");
            DrawLeft();
        }));
        // While the editor is open Frame pauses; after it closes the page redraws once.
        seal.Add(Btn("ui-concepts-edit_small", Loc.T("Karten-Editor", "Card editor"), false, () => CardEditor.OpenArchive(_veil, CardArchive.EntryOf(f, p), p.Club)));
        var marked = CardArchive.IsMarked(p.Id, p.Keys);
        // Taking the new version here stops Frame from redrawing the whole page for this mark;
        // only the left counts and the detail are refreshed.
        seal.Add(Btn(marked ? "ui-concepts-star_small" : "ui-concepts-star_outline_small", marked ? Loc.T("Markierung weg", "Unmark") : Loc.T("Markieren", "Mark"), false, () => { CardArchive.ToggleMark(p.Id, p.Keys); _version = CardArchive.Version; DrawLeft(); Select(p); }));
        _detail.Add(seal);
    }

    static VisualElement Line(string season, string club, string apps, string goals, bool mine)
    {
        // The mine flag adds the class that highlights seasons under you.
        var row = Mk.El("jm-arc__line", mine ? "jm-arc__line--mine" : null);
        row.Add(L(season, "jm-arc__line-y", "jm-co--sb"));
        row.Add(L(club, "jm-arc__line-c"));
        row.Add(L(apps, "jm-arc__line-n", "jm-co--sb"));
        row.Add(L(goals, "jm-arc__line-n", "jm-co--sb"));
        return row;
    }

    // ---------------------------------------------------------- actions

    static void WriteAll()
    {
        // Resets the counter and queues a snapshot of the wall cards built so far; cards still
        // waiting in ToBuild are not included.
        _written = 0;
        ToWrite.Clear();
        foreach (var card in WallCards) ToWrite.Enqueue(card);
        _note = ToWrite.Count == 0 ? Loc.T("Die Karten bauen sich noch auf.", "The cards are still being built.") : Loc.T("Schreibe Kartendateien …", "Writing card files …");
        DrawLeft();
    }

    static void OpenFolder(string folder)
    {
        try
        {
            // Creates the folder first so it exists, then opens it through its file URI; errors
            // are only logged.
            Directory.CreateDirectory(folder);
            Application.OpenURL(new Uri(folder).AbsoluteUri);
        }
        catch (Exception ex) { Plugin.Logger.LogWarning("Card archive: folder not opened - " + ex.Message); }
    }
}
