using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// The start window (main menu). The mod column is added under the <c>intro-panel</c>.
/// The background of the FM element <c>startScreen_background_texuture</c> is made transparent and the mod background
/// is placed behind it; the FM picture tiles get an anthracite backing. The column sits at the right edge; where there
/// is room, the FM tile grid is widened up to it.
/// </summary>
internal static class StartScreen
{
    private const string FmClass = "startScreen_background_texuture";
    private const string Own = "jm-start-bg";
    private static readonly List<VisualElement> Placed = new();

    private static VisualElement? _col;
    private static VisualElement? _intro;
    private static VisualElement? _switch;
    private static VisualElement? _ad;
    private static VisualElement? _dots;
    private static VisualElement? _cards;
    private static VisualElement? _cardsIn;
    private static VisualElement? _lic;
    private static VisualElement? _crest;
    private static VisualElement? _edLock;
    private static VisualElement? _upd;
    private static string? _updFor;

    private static float _margin;
    private static float _nextRotate;
    private static int _tries;
    private static int _rotate;
    /// <summary>
    /// Starting card count. Only Fit lowers it, one card at a time, and nothing in this class
    /// raises it again.
    /// </summary>
    private static int _cardsN = 5;
    private static bool _scaled;
    private static bool _toldBg;
    private static bool _toldLayout;
    private static bool _toldCards;
    private static string? _cardsFor;

    private static int _adAt;
    private static string _adUrl = "";

    /// <summary>
    /// Widening state: 0 not tried, 1 widened and waiting to be measured, 2 kept, 3 given up. Only
    /// Forget sets it back to 0, so a failed try is not repeated on the same intro panel.
    /// </summary>
    private static int _widen;
    private static float _widenAt;
    private static float _widenRight;
    private static float _widenBottom;
    private static VisualElement? _widenGrid;
    private static readonly List<VisualElement> Widened = new();

    /// <summary>
    /// Matching ignores case. The USS class is built in lower case, so any spelling of a name maps
    /// to one class.
    /// </summary>
    private static readonly HashSet<string> AdImages =
        new(System.StringComparer.OrdinalIgnoreCase)
        { "blue-lock", "ao-ashi", "journeybook", "editor", "associations" };

    private static bool _toldTiles;

    /// <summary>Roots for the cursor hover – hover only over the own column (the FM buttons stay unchanged).</summary>
    public static IEnumerable<VisualElement> HoverRoots
    {
        get
        {
            // Yields nothing while the column is not attached to a panel.
            if (_col?.panel != null)
            {
                yield return _col;
            }
        }
    }

    /// <summary>
    /// Regular update of the start screen: makes the FM background image transparent, places the mod background
    /// and keeps the column, the cards and the tile backings up to date.
    /// </summary>
    public static void Tick()
    {
        foreach (var root in Panels.Roots())
        {
            foreach (var fm in root.Query(null, FmClass).Build().ToList())
            {
                Background(fm);
            }
        }

        // Backgrounds whose panel is gone are dropped here, so RemoveAll only touches ones still
        // in a tree.
        Placed.RemoveAll(e => e.panel == null);
        Feed.Start();
        SkinUpdate.Start();
        // Each part has its own try, so an error in one still lets the others run this tick.
        try
        {
            Column();
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"Start screen: column – {ex.Message}");
        }

        try
        {
            Cards();
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"Start screen: cards – {ex.Message}");
        }

        try
        {
            TileBacks();
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"Start screen: tiles – {ex.Message}");
        }
    }

    /// <summary>Makes the FM background picture transparent and places the mod background immediately before it in the hierarchy – at the back.</summary>
    private static void Background(VisualElement fm)
    {
        var parent = fm.hierarchy.parent;
        if (parent == null)
        {
            return;
        }

        // Opacity is only written when it differs, so an unchanged value is not set again every
        // tick.
        if (fm.resolvedStyle.opacity != 0f)
        {
            fm.style.opacity = 0f; // The FM picture is transparent – the mod background shows through.
        }

        var i = parent.hierarchy.IndexOf(fm);
        // The mod background sits directly before the FM picture. If it is already there, nothing
        // is added, so each tick does not insert another one.
        if (i > 0 && parent.hierarchy[i - 1].name == Own)
        {
            return;
        }

        var mod = new VisualElement { name = Own, pickingMode = PickingMode.Ignore };
        mod.AddToClassList(Own);
        parent.hierarchy.Insert(i, mod);
        Placed.Add(mod);
        if (!_toldBg)
        {
            _toldBg = true;
            var fmBound = parent.layout;
            Plugin.Logger.LogInfo(
                $"Start screen: skin stadium picture set (FM picture transparent, area {fmBound.width:0}×{fmBound.height:0}).");
        }
    }

    private static VisualElement? Visible(VisualElement scope, string name)
    {
        if (scope == null)
        {
            return null;
        }

        foreach (var e in scope.Query(name).Build().ToList())
        {
            //* Hidden screens are also still in the hierarchy with size – only displayed ones count.
            if (e.worldBound.width > 4f && e.worldBound.height > 4f
                && e.resolvedStyle.display != DisplayStyle.None)
            {
                return e;
            }
        }

        return null;
    }

    /// <summary>Builds the mod column on the visible intro panel and keeps it placed and up to date.</summary>
    private static void Column()
    {
        VisualElement? intro = null;
        foreach (var e in Panels.FindAll("intro-panel"))
        {
            // Panels under 200 px wide are treated as hidden copies and ignored.
            if (e.panel != null && e.worldBound.width > 200f)
            {
                intro = e;
                break;
            }
        }

        if (intro == null)
        {
            if (_col != null && _col.panel == null)
            {
                Forget();
            }

            return;
        }

        // The column is rebuilt when it left its panel or a different intro panel became the
        // visible one.
        if (_col == null || _col.panel == null || !ReferenceEquals(_intro, intro))
        {
            Forget();
            _intro = intro;
            _col = BuildColumn();
            intro.hierarchy.Add(_col); // As the last element – in front of the Demo switch.
            // A zero time lets the first ad show on the very next rotation check.
            _nextRotate = 0f;
        }

        Place(intro);
        Mk.UpdateLicense(_lic);
        Update();
        Lab.Tick(intro);
        if (_edLock != null)
        {
            _edLock.style.display = CardLicense.Paid ? DisplayStyle.None : DisplayStyle.Flex;
        }

        if (Time.unscaledTime >= _nextRotate)
        {
            _nextRotate = Time.unscaledTime + 8f;
            ShowAd(_rotate++);
        }
    }

    /// <summary>Update notice box – built again only when the newer version changes or the box left the panel.</summary>
    private static void Update()
    {
        var version = SkinUpdate.Newer;
        // A new box is built only when the newer version changed or the box was detached. A null
        // box with the same version stays null.
        if (version == _updFor && (_upd == null || _upd.panel != null))
        {
            return;
        }

        _upd?.RemoveFromHierarchy();
        _upd = SkinUpdate.Box();
        _updFor = version;
        if (_upd != null && _col != null)
        {
            // Index 1 puts the box right after the brand head; 0 is used while the column is still
            // empty.
            _col.Insert(System.Math.Min(1, _col.childCount), _upd);
        }
    }

    private static VisualElement BuildColumn()
    {
        var col = Mk.El("jm-start-col");
        col.name = "jm-start-col";
        //* Brand line: logo and name.
        var head = Mk.El("jm-start-col__head");
        var brand = Mk.El("jm-start-brand");
        brand.Add(Mk.Logo("jm-start-brand__logo"));
        brand.Add(Mk.Lbl("BRIGHT", "jm-start-brand__a"));
        brand.Add(Mk.Lbl("FIELD", "jm-start-brand__b"));
        brand.Add(Mk.Lbl(" STUDIOS", "jm-start-brand__a"));
        head.Add(brand);
        var site = Mk.Lbl("syralin.example", "jm-start-col__site");
        Hover.OnClick(site, () => Mk.Open("https://syralin.example"));
        head.Add(site);
        col.Add(head);
        //* Tool buttons: card editor and settings.
        var edit = Mk.El("jm-start-tools");
        var ed = Mk.El("jm-start-tool"); //* Left: card editor (lock label while not paid).
        ed.Add(Mk.El("jm-start-tool__icon", "ui-concepts-edit_medium"));
        ed.Add(Mk.Lbl(Loc.T("KARTENEDITOR", "CARD EDITOR"), "jm-start-tool__text"));
        _edLock = Mk.Lbl(Loc.T("Vollversion", "Full version"), "jm-start-tool__lock");
        ed.Add(_edLock);
        Hover.OnClick(ed, () => CardEditor.OpenStart(_intro!));
        edit.Add(ed);
        var cfg = Mk.El("jm-start-tool"); //* The Settings (configuration) window always accessible.
        cfg.Add(Mk.El("jm-start-tool__icon", "ui-concepts-cog_medium"));
        cfg.Add(Mk.Lbl(Loc.T("EINSTELLUNGEN", "SETTINGS"), "jm-start-tool__text"));
        Hover.OnClick(cfg, () => SettingsWindow.Open(_intro!));
        edit.Add(cfg);
        col.Add(edit);
        //* License status as part of the column.
        _lic = Mk.LicenseBox("jm-start-lic");
        col.Add(_lic);
        //* The rotating ad frame with its arrows and dots below.
        _ad = Mk.El("jm-start-ad"); //* height follows the 960×560 picture ratio (AdHeight)
        _ad.name = "jm-start-ad";
        col.Add(_ad);
        Hover.OnClick(_ad, () =>
        {
            if (_adUrl.Length > 0)
            {
                Mk.Open(_adUrl);
            }
        });
        _dots = Mk.El("jm-start-ad__dots");
        col.Add(_dots);
        foreach (var item in Feed.Links)
        {
            var row = Mk.El("jm-start-link");
            row.Add(Mk.Icon(item.Icon, item.Colour, new Color(0.3f, 0.25f, 0.15f), "jm-start-link__icon"));
            var text = Mk.El("jm-start-link__text");
            if (item.Badge.Length > 0)
            {
                var headline = Mk.El("jm-start-link__head");
                headline.Add(Mk.Lbl(item.Title, "jm-start-link__title"));
                headline.Add(Mk.Lbl(item.Badge.ToUpperInvariant(), "jm-start-link__badge"));
                text.Add(headline);
            }
            else
            {
                text.Add(Mk.Lbl(item.Title, "jm-start-link__title"));
            }

            text.Add(Mk.Lbl(item.Text, "jm-start-link__sub"));
            row.Add(text);
            row.Add(Mk.Lbl("›", "jm-start-link__arrow"));
            var url = item.Url;
            Hover.OnClick(row, () => Mk.Open(url));
            col.Add(row);
        }

        return col;
    }

    /// <summary>ONE ad at a time in the frame.</summary>
    private static void ShowAd(int i)
    {
        if (_ad == null)
        {
            return;
        }

        var ads = Feed.Rotate;
        _ad.Clear();
        _dots?.Clear();
        if (ads.Count == 0)
        {
            _ad.style.display = DisplayStyle.None;
            return;
        }

        _ad.style.display = DisplayStyle.Flex;
        // Wraps any index into 0..Count-1, negatives included: with 5 ads, Pick(-1) from the first
        // ad gives ((-1 % 5) + 5) % 5 = 4, the last ad.
        i = ((i % ads.Count) + ads.Count) % ads.Count;
        _adAt = i;
        var ad = ads[i];
        _adUrl = ad.Url;
        //* Known pictures come from USS classes; the colour is only a fallback where there is no picture.
        foreach (var n in AdImages)
        {
            _ad.RemoveFromClassList($"jm-ad-img--{n}");
        }

        if (AdImages.Contains(ad.Image))
        {
            _ad.AddToClassList($"jm-ad-img--{ad.Image.ToLowerInvariant()}");
            _ad.style.backgroundColor = StyleKeyword.Null;
        }
        else
        {
            // Where there is no known picture, the ad colour is darkened to 55 %. The
            // 0.16/0.15/0.14 colour is the fallback when the ad colour cannot be used.
            _ad.style.backgroundColor = Mk.Colour(ad.Colour, new Color(0.16f, 0.15f, 0.14f)) * new Color(0.55f, 0.55f, 0.55f);
        }

        // Top row: tag (or a gap) and icon.
        var top = Mk.El("jm-start-ad__top");
        top.Add(ad.Tag.Length > 0 ? Mk.Lbl(ad.Tag.ToUpperInvariant(), "jm-start-ad__tag") : Mk.El("jm-start-ad__gap"));
        if (ad.Icon.Length > 0)
        {
            top.Add(Mk.Icon(ad.Icon, ad.Colour, new Color(0.16f, 0.15f, 0.14f), "jm-start-ad__icon"));
        }

        _ad.Add(top);
        var txt = Mk.El("jm-start-ad__txt");
        txt.Add(Mk.Lbl(ad.Title, "jm-start-ad__title"));
        txt.Add(Mk.Lbl(ad.Text, "jm-start-ad__text"));
        if (ad.Url.Length > 0)
        {
            var url = ad.Url;
            txt.Add(Mk.Button(ad.Button.Length > 0 ? ad.Button : Loc.T("Ansehen", "View"), true,
                () => Mk.Open(url)));
        }

        _ad.Add(txt);
        if (_dots != null) //* arrows ‹ › and one dot per ad for picking by hand
        {
            var l = Mk.Lbl("‹", "jm-start-ad__arrow");
            Hover.OnClick(l, () => Pick(_adAt - 1));
            _dots.Add(l);
            for (var k = 0; k < ads.Count; k++)
            {
                var hit = Mk.El("jm-start-ad__hit"); //* larger hit area around the dot
                hit.Add(Mk.El("jm-start-ad__dot", k == i ? "jm-start-ad__dot--on" : null));
                // A for-loop variable is shared by all closures, so each dot needs its own copy;
                // without it every dot would pick index ads.Count.
                var to = k;
                Hover.OnClick(hit, () => Pick(to));
                _dots.Add(hit);
            }

            var r = Mk.Lbl("›", "jm-start-ad__arrow");
            Hover.OnClick(r, () => Pick(_adAt + 1));
            _dots.Add(r);
        }
    }

    private static void Pick(int i)
    {
        ShowAd(i);
        // Automatic rotation carries on from the hand-picked ad, and the 20 s pause (instead of 8
        // s) keeps it from jumping away at once.
        _rotate = _adAt + 1; //* Rotate continues by the manually chosen one
        _nextRotate = Time.unscaledTime + 20f;
    }

    /// <summary>Places the column at the right edge below the header and makes room for it next to the FM tiles.</summary>
    private static void Place(VisualElement intro)
    {
        var ib = intro.worldBound;
        var header = Visible(intro, "fm-header") ?? Visible(intro, "fmc-header");
        // The column starts 20 px below the visible header, measured from the top of the intro
        // panel. With no header found, it starts at 96 px.
        var top = header == null ? 96f : header.worldBound.yMax - ib.yMin + 20f;
        // Column width: 24 % of the window, between 360 and 480 px.
        var w = Mathf.Clamp(ib.width * 0.24f, 360f, 480f);
        _col!.style.top = top;
        _col.style.bottom = 28f;
        _col.style.right = 40f;
        _col.style.width = w;
        AdHeight(w);
        _switch ??= Visible(intro, "DemoSwitch") ?? intro.Q("DemoSwitch");
        if (_switch == null)
        {
            return;
        }

        // Left edge of the column plus a 24 px gap: window right − 40 px margin − width − 24.
        var colLeft = ib.xMax - 40f - w - 24f;
        // Tiles under 2 px are hidden ones and are skipped. If none is visible, right stays 0 and
        // the method returns below.
        var left = float.MaxValue;
        float right = 0f;
        var tiles = intro.Query(null, "startScreenTile").Build().ToList();
        foreach (var tile in tiles)
        {
            var tb = tile.worldBound;
            if (tb.width < 2f || tb.height < 2f)
            {
                continue;
            }

            left = System.Math.Min(left, tb.xMin);
            right = System.Math.Max(right, tb.xMax);
        }

        if (right <= 0f)
        {
            return;
        }

        // Free room between the tiles (plus 40 px) and the right margin (40 px).
        var room = ib.xMax - 40f - (right + 40f);
        // Widening is only tried while the tiles have neither been pushed by a margin nor scaled,
        // and first only when the free room already holds the column; a widened grid leaves less
        // room, so a try under way (1) or kept (2) is followed on regardless.
        if (_margin == 0f && !_scaled && (room >= w || _widen is 1 or 2) && Widen(intro, tiles, left, right, ib, top, w))
        {
            return; // FM tile grid is being widened or widened – the column is placed beside it.
        }

        // This is reached when widening is not possible (state 3). The column is then widened up
        // to 560 px and centred in the free room. Example: room 700, w 400 gives w2 = 560 at x =
        // right + 40 + 70.
        if (_margin == 0f && !_scaled && room >= w)
        {
            var w2 = Mathf.Clamp(room * 0.8f, w, 560f);
            var left2 = right + 40f + ((room - w2) / 2f); //* Column in the middle of the entire rest
            AdHeight(w2);
            _col.style.width = w2;
            _col.style.right = ib.xMax - left2 - w2;
            if (!_toldLayout)
            {
                _toldLayout = true;
                Plugin.Logger.LogInfo(
                    $"Start screen: Syralin column {w2:0} px wide, centred in the free space (x={left2:0}) at {ib.width:0}×{ib.height:0}; FM tiles from x={left:0} to {right:0}, unchanged.");
            }

            return;
        }

        //* Otherwise push the tiles left with a right margin on the switch – at most four times, then scale down.
        var gap = right - colLeft;
        if (gap > 2f && !_scaled)
        {
            // The margin grows by the remaining overlap each tick, up to four times and never
            // beyond half the window width. After that the tiles are scaled instead.
            if (_tries < 4 && _margin < ib.width * 0.5f)
            {
                _tries++;
                _margin += gap;
                _switch.style.marginRight = _margin;
                return;
            }

            // Fits the unscaled tile width (right − left) between left and colLeft, clamped to
            // 0.5..1. Example: left 100, right 1500, colLeft 1200 gives 1100 / 1400 ≈ 0.79.
            var scale = Mathf.Clamp((colLeft - left) / System.Math.Max(1f, (right - left) / CurrentScale()), 0.5f, 1f);
            // The margin is removed before scaling so the push and the scale never add up.
            _switch.style.marginRight = StyleKeyword.Null;
            _margin = 0f;
            // Scaling from the top-left corner keeps the tiles' left and top edges in place while
            // the right edge moves in.
            _switch.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(0f), Length.Percent(0f), 0f));
            _switch.style.scale = new Scale(new Vector3(scale, scale, 1f));
            // Once scaled, the margin push and the widening are both skipped until Forget resets
            // the flag.
            _scaled = true;
            Plugin.Logger.LogInfo(
                $"Start screen: FM tiles did not get narrower (margin enlarged {_tries}×) – scaled down to {scale:0.00}.");
            return;
        }

        if (!_toldLayout && gap <= 2f)
        {
            _toldLayout = true;
            Plugin.Logger.LogInfo(
                $"Start screen: Syralin column {w:0} px wide at {ib.width:0}×{ib.height:0}; FM tiles from x={left:0} to {right:0} " +
                $"({(_scaled ? "scaled down" : $"right margin {_margin:0} px")}), column from x={colLeft + 24f:0}.");
        }
    }

    /// <summary>
    /// Tries to widen the FM tile grid up to the column: the grid and its wrappers get the extra width, and after a
    /// short wait the tiles are measured. If they spread out, stay left of the column and do not reach below the
    /// switch, the widening stays; otherwise the FM width is restored.
    /// </summary>
    /// <returns>True while the widening is being measured or is in place.</returns>
    private static bool Widen(
        VisualElement intro,
        Il2CppSystem.Collections.Generic.List<VisualElement> tiles,
        float left,
        float right,
        Rect ib,
        float top,
        float w)
    {
        if (_widen == 3)
        {
            return false;
        }

        var colLeft = ib.xMax - 40f - w; //* Left edge of the column
        if (_widen == 0)
        {
            //* The grid is the nearest FixedAspectGridLayoutElement above a tile.
            VisualElement? grid = null;
            foreach (var tile in tiles)
            {
                for (var parent = tile.hierarchy.parent; parent != null && !ReferenceEquals(parent, intro); parent = parent.hierarchy.parent)
                {
                    if (Tree.TypeName(parent) == "FixedAspectGridLayoutElement")
                    {
                        grid = parent;
                        break;
                    }
                }

                if (grid != null)
                {
                    break;
                }
            }

            if (grid == null)
            {
                _widen = 3;
                Plugin.Logger.LogInfo("Start screen: FM tile grid not found – tiles stay, column centred in the free space.");
                return false;
            }

            //* Target right edge: 32 px left of the column.
            var maxRight = colLeft - 32f;
            // Target grid width up to 32 px left of the column. The grid must gain at least 120
            // px, or the try is not worth it.
            var need = maxRight - grid.worldBound.xMin;
            if (need < grid.worldBound.width + 120f)
            {
                _widen = 3; //* Too little to gain – do not try again.
                return false;
            }

            Widened.Clear();
            // Walks up from the grid itself. The first-boot switch is the last element taken; a
            // wrapper more than 40 px wider than the grid is left out.
            for (var e = grid; e != null && !ReferenceEquals(e, intro); e = e.hierarchy.parent)
            {
                Widened.Add(e);
                if (e.name == "first-boot-switch") //* Stop at the first-boot switch
                {
                    break;
                }

                if (e.worldBound.width > grid.worldBound.width + 40f)
                {
                    Widened.RemoveAt(Widened.Count - 1); //* Much wider wrappers keep their FM width
                    break;
                }
            }

            // Every collected element grows by the same amount. Example: grid at x = 100 and 1000
            // px wide, colLeft 1400 → maxRight 1368, need 1268, inc 268.
            var inc = need - grid.worldBound.width;
            foreach (var e in Widened)
            {
                // Width and minimum width both get the same increase.
                e.style.width = e.worldBound.width + inc;
                e.style.minWidth = e.style.width;
            }

            _widenGrid = grid;
            _widenRight = right;
            // Baselines from before widening, for the check once the wait is over.
            _widenBottom = TilesBottom(tiles);
            _widen = 1;
            _widenAt = Time.unscaledTime + 1.5f; //* Let FM render the bigger frame
            ColumnAt(ib, colLeft, w, top);
            return true;
        }

        if (_widen == 1)
        {
            ColumnAt(ib, colLeft, w, top);
            if (Time.unscaledTime < _widenAt)
            {
                return true;
            }

            var bottom = TilesBottom(tiles);
            var switchTop = _switch == null ? ib.yMax - 20f : _switch.worldBound.yMax;
            // Three checks decide: the tiles must reach more than 100 px further right than
            // before, stay 8 px short of the column, and end no more than 2 px below the switch.
            var good = right > _widenRight + 100f //* FM really spread the slots out
                       && right <= colLeft - 8f //* Grid does not reach over the mod column
                       && bottom <= switchTop + 2f; //* Nothing below the Demo switch (small tolerance)
            if (good)
            {
                _widen = 2;
                Plugin.Logger.LogInfo(
                    $"Start screen: FM tile grid wider ({_widenGrid!.worldBound.width:0} px) – tiles now from x={left:0} to {right:0}, bottom at {bottom:0} (room to {switchTop:0}); column on the right from x={colLeft:0}, {w:0} px.");
                return true;
            }

            UnWiden();
            _widen = 3;
            Plugin.Logger.LogInfo(
                $"Start screen: tried a wider FM tile grid – {(right > _widenRight + 100f ? "" : "tiles not spread, ")}{(right <= colLeft - 8f ? "" : $"right edge at {right:0} over the column (from {colLeft:0}), ")}{(bottom <= switchTop + 2f ? "" : $"bottom at {bottom:0} over the edge ({switchTop:0}), ")}back to FM width.");
            return false;
        }

        //* _widen == 2 – the column stays in place and the tiles are watched.
        ColumnAt(ib, colLeft, w, top);
        // Once kept, the widening is still dropped if the tiles later reach more than 8 px into
        // the column.
        if (right > colLeft + 8f) //* Never over the column
        {
            UnWiden();
            _widen = 3;
            Plugin.Logger.LogInfo($"Start screen: FM tiles now reach x={right:0} (column from {colLeft:0}) – back to FM width.");
            return false;
        }

        return true;
    }

    /// <summary>Lowest boundary of the FM tiles.</summary>
    private static float TilesBottom(Il2CppSystem.Collections.Generic.List<VisualElement> tiles)
    {
        var bottom = 0f;
        foreach (var tile in tiles)
        {
            var b = tile.worldBound;
            if (b.width > 2f && b.height > 2f)
            {
                bottom = System.Math.Max(bottom, b.yMax);
            }
        }

        return bottom;
    }

    /// <summary>Places the column at the right edge with the given width and top.</summary>
    private static void ColumnAt(Rect ib, float colLeft, float w, float top)
    {
        AdHeight(w);
        _col!.style.width = w;
        _col.style.right = 40f; //* Right edge fixed
        _col.style.top = top; //* Top below the header found by Place
    }

    /// <summary>Keeps the ad frame at the 960:560 picture ratio.</summary>
    private static void AdHeight(float w)
    {
        if (_ad == null)
        {
            return;
        }

        // Example: w = 360 gives 210 px, w = 480 gives 280 px. The height is only written when it
        // differs by more than half a pixel.
        var h = Mathf.Round(w * 560f / 960f);
        if (System.Math.Abs(_ad.style.height.value.value - h) > 0.5f)
        {
            _ad.style.height = h;
        }
    }

    /// <summary>Restores the FM widths of the widened elements.</summary>
    private static void UnWiden()
    {
        foreach (var e in Widened)
        {
            try
            {
                e.style.width = StyleKeyword.Null;
                e.style.minWidth = StyleKeyword.Null;
            }
            catch (System.Exception)
            {
            }
        }

        Widened.Clear();
        _widenGrid = null;
    }

    /// <summary>Current visual scaling of the FM tiles (1 if unchanged).</summary>
    private static float CurrentScale()
    {
        // The 0.1 floor keeps the divisor in the scale formula away from zero.
        return !_scaled ? 1f : System.Math.Max(0.1f, _switch!.resolvedStyle.scale.value.x);
    }

    private static void Forget()
    {
        try
        {
            _col?.RemoveFromHierarchy();
        }
        catch (System.Exception)
        {
        }

        // The editor and settings windows were opened on the old intro panel, so they are closed
        // along with the column.
        if (SettingsWindow.IsOpen)
        {
            SettingsWindow.Close();
        }

        if (CardEditor.IsStart)
        {
            CardEditor.Close();
        }

        if (_switch != null)
        {
            _switch.style.marginRight = StyleKeyword.Null;
            _switch.style.scale = StyleKeyword.Null;
        }

        UnWiden();
        // Resetting to 0 allows a new widening try on the next intro panel.
        _widen = 0;
        _intro = null;
        _switch = null;
        _lic = null;
        _dots = null;
        _ad = null;
        _col = null;
        _margin = 0f;
        _tries = 0;
        _scaled = false;
    }

    /// <summary>Puts an anthracite backing behind the FM picture tiles and writes the tile titles in capitals.</summary>
    private static void TileBacks()
    {
        if (_intro == null || _intro.panel == null)
        {
            return;
        }

        var bgs = _intro.Query(null, "startnewcareer_custom_bg_tile").Build().ToList();
        var n = 0;
        foreach (var t in bgs)
        {
            // Only the inner SIImage pane gets a backing, not its outer wrappers.
            if (!Tree.TypeName(t).Contains("SIImage"))
            {
                continue; //* only the inner pane
            }

            // The backing is child 0 once inserted, so finding it there means this tile is already
            // done.
            if (t.hierarchy.childCount > 0 && t.hierarchy[0].name == "jm-start-tileback")
            {
                continue;
            }

            var back = new VisualElement { name = "jm-start-tileback", pickingMode = PickingMode.Ignore };
            back.AddToClassList("jm-start-tileback");
            t.hierarchy.Insert(0, back); //* Behind the FM picture ; the pictures are in front
            n++;
        }

        if (n > 0 && !_toldTiles)
        {
            _toldTiles = true;
            Plugin.Logger.LogInfo($"Start screen: {n} picture tile(s) of FM set to anthracite.");
        }

        //* Tile titles in capitals.
        var texts = _intro.Query("title-text").Build().ToList();
        for (var i = 0; i < texts.Count; i++)
        {
            var te = texts[i].TryCast<TextElement>();
            if (te != null && !string.IsNullOrEmpty(te.text))
            {
                var up = te.text.ToUpperInvariant();
                // Text is only assigned when the capitals differ, so titles already in capitals
                // are not set again every tick.
                if (up != te.text)
                {
                    te.text = up;
                }
            }
        }
    }

    /// <summary>Shows cards of the own squad from the most recent save on the 8×4 load tile, with the club crest.</summary>
    private static void Cards()
    {
        VisualElement? el = null;
        foreach (var e in Panels.FindAll("BindingExpect_MainMenuLoadMostRecentTile_8x4"))
        {
            // Only a displayed tile larger than 100×100 counts. Without one, the cards and crest
            // are removed.
            if (e.panel != null && e.worldBound.width > 100f && e.worldBound.height > 100f)
            {
                el = e;
                break;
            }
        }

        if (el == null)
        {
            DropCards();
            return;
        }

        var text = Tree.Text(Tree.ByName(el, "club_name_data"));
        var club = (Bind.Plain(text) ?? "").Trim(); //* club_name_data may carry surrounding whitespace
        // The key holds the tile instance, the club and the card count. A smaller _cardsN after
        // Fit therefore changes the key and forces a rebuild.
        var key = el.Pointer + "|" + club + "|" + _cardsN;
        if (_cards != null && _cards.panel != null && _cardsFor == key)
        {
            //* still the same tile – only fit the row
            if (Fit(_cards, _cardsIn!, ref _cardsN, () => _cardsFor = ""))
            {
                // A successful fit shows the row, which was hidden when built.
                if (_cardsIn!.style.opacity.value < 1f)
                {
                    _cardsIn.style.opacity = 1f;
                }
            }

            return;
        }

        DropCards();
        _cardsFor = key;
        var file = Showcase.Find(new[] { Tree.Text(Tree.ByName(el, "filename_data")) }, club);
        var own = Showcase.Own(file, _cardsN);
        if (!_toldCards)
        {
            _toldCards = true;
            Plugin.Logger.LogInfo(
                $"Start screen: tile '{club}' – card copies {(file == null ? "none (no profile seen in this save yet)" : $"from '{file.Save}', {file.Cards.Count} cards, showing {own.Count} from your squad")}.");
        }

        //* Cards and crest go into the tile's base container (or the tile itself).
        var canvas = Tree.ByName(el, "layout-tile-base-container") ?? el;
        //* Club crest as decoration on the tile.
        if (_crest == null || _crest.panel == null)
        {
            _crest = null;
            // A crest is only built for a club id that parses to a positive number. The crest
            // stays for as long as it is on a panel.
            if (int.TryParse(file?.ClubId, out var id) && id > 0)
            {
                var box = Mk.El("jm-start-crest");
                try
                {
                    var img = FmImages.Club(id, "jm-start-crest__img");
                    if (img != null)
                    {
                        box.Add(img);
                    }
                }
                catch (System.Exception)
                {
                }

                // Only a box that actually received a club picture is attached.
                if (box.childCount > 0)
                {
                    Mk.NoPicking(box);
                    canvas.hierarchy.Add(box);
                    _crest = box;
                }
            }
        }

        // With no squad cards, the crest alone can still stay on the tile.
        if (own.Count == 0)
        {
            return;
        }

        _cards = Mk.El("jm-start-cards");
        _cards.name = "jm-start-cards";
        _cardsIn = Mk.El("jm-start-cards__in");
        _cardsIn.style.opacity = 0f; //* hidden until the fitting scale is measured (no flash at 100%)
        foreach (var e in own)
        {
            _cardsIn.Add(CardArchive.Build(e, "jm-start-card", file!.Club ?? ""));
        }

        _cards.Add(_cardsIn);
        Mk.NoPicking(_cards);
        canvas.hierarchy.Add(_cards); //* Last element of the 8×4 – in front of the FM picture backgrounds
    }

    /// <summary>Scales a row of cards to fit its box; if the scale gets too small, one card fewer is built.</summary>
    internal static bool Fit(VisualElement box, VisualElement row, ref int count, System.Action rebuild,
        float maxScale = 1f, bool fewer = true)
    {
        if (row.childCount == 0)
        {
            return false;
        }

        var head = row[0];
        var cw = head.layout.width;
        var ch = head.layout.height;
        var w = box.layout.width; // Content width
        var h = box.layout.height; // Content height
        // Before the first layout pass the sizes are still 0. Returning false keeps the row
        // invisible until a real measurement exists.
        if (cw < 10f || ch < 10f || w < 10f || h < 10f)
        {
            return false; // the first layout round has not yet run through
        }

        var n = row.childCount; // The number of cards actually placed
        // The scale is the smallest of maxScale, the height fit and the width fit, with 10 px per
        // card for spacing. Example: box 600×200, cards 150×220, n = 5 gives min(1, 0.91, 600/800
        // = 0.75) = 0.75.
        var scale = System.Math.Min(maxScale, System.Math.Min(h / ch, w / (n * (cw + 10f))));
        // Below 0.42 the cards would be too small, so one is dropped instead. A single card is
        // always kept, however small.
        if (fewer && scale < 0.42f && n > 1)
        {
            count = n - 1;
            rebuild();
            return false; // built again with one card less
        }

        // Scaling above 1 grows from the centre, otherwise the row is anchored at the bottom right.
        row.style.transformOrigin = maxScale > 1f
            ? new StyleTransformOrigin(new TransformOrigin(Length.Percent(50f), Length.Percent(50f), 0f))
            : new StyleTransformOrigin(new TransformOrigin(Length.Percent(100f), Length.Percent(100f), 0f));
        // Only write the value if it really changes – avoids a layout loop.
        if (System.Math.Abs(row.resolvedStyle.scale.value.x - scale) > 0.01f)
        {
            row.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
        }

        return true;
    }

    /// <summary>Removes the own cards and the crest again.</summary>
    private static void DropCards()
    {
        try
        {
            _cards?.RemoveFromHierarchy();
            _crest?.RemoveFromHierarchy();
        }
        catch (System.Exception)
        {
        }

        _crest = null;
        _cardsIn = null;
        _cards = null;
        _cardsFor = null;
    }

    /// <summary>Shutdown: background up again, column away, car switch back.</summary>
    public static void RemoveAll()
    {
        foreach (var bg in Placed)
        {
            try
            {
                var parent = bg.hierarchy.parent;
                if (parent != null)
                {
                    int i = parent.hierarchy.IndexOf(bg);
                    // The mod background was inserted right before the FM picture, so the next
                    // sibling is the picture whose opacity was set to 0.
                    if (i + 1 < parent.hierarchy.childCount)
                    {
                        // The FM picture after it gets its own opacity back.
                        parent.hierarchy[i + 1].style.opacity = StyleKeyword.Null;
                    }
                }

                bg.RemoveFromHierarchy();
            }
            catch (System.Exception)
            {
            }
        }

        Placed.Clear();
        Forget();
        DropCards();
    }
}
