using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using FM.GamePlugin;
using FM.Lattice;
using FM.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// The profile page laid out like a player card.
/// </summary>
internal static partial class ProfileLayout
{
    /// <summary>
    /// The layout pass, every frame for the watched header. On a sub-page: the sub-page tiles. On the profile: our layer
    /// over FM's page - the band beside the card, then three columns (card and positions; attributes with tiles and
    /// career; info and season) - with FM's positions box and roles panel fitted in and FM's redrawn parts unseen.
    /// </summary>
    private static void Apply(VisualElement header)
    {
        // A new header starts the found-it-once cache afresh.
        if (header.Pointer != _cacheFor) { Found.Clear(); Missed.Clear(); _cacheFor = header.Pointer; }
        Purge();
        var safeArea = Get("safe", () => Ancestor(header, "GridSafeArea"));
        var grid = safeArea == null ? null : Get("grid", () => Tree.ByName(safeArea, "GridLayoutElementContent"));
        if (grid == null) return;
        var card = Tree.ByName(header, "jm-card");
        _card = card;
        // Sub-page: FM's grid without the profile's content container (as PlayerCard tells it).
        _subPage = Get("content", () => Tree.ByName(safeArea, "content-container")) == null;
        if (_layer != null && _layer.panel != null)
        {
            var show = _subPage ? DisplayStyle.None : DisplayStyle.Flex;
            if (_layer.style.display.value != show) _layer.style.display = show;
        }
        if (_subPage)
        {
            SubPages.Draw(safeArea, grid, header, card);
            if (card != null) SubPageLog($"{SubPages.Page}, tiles {(SubPages.Drawn ? "drawn" : "waiting")}");
            return;
        }
        if (SubPages.Active) SubPages.RemoveAll();
        if (card == null || card.worldBound.width <= 0 || safeArea.worldBound.width <= 0) return;

        var layer = Layer(safeArea);
        var identity = VisibleBanner(header) ?? header;
        string who = Bind.Plain(Tree.Text(Tree.ByName(identity, "text"))) ?? "";
        var keys = PageMemory.KeysOf(who);
        float now = Time.unscaledTime;
        bool fresh = who != _readWho;
        if (fresh)
        {
            // Another man on the same header: FM's page goes unseen for a few frames while it is redrawn.
            _readWho = who;
            if (Plugin.HideWhileBuilding.Value) HideBriefly(safeArea, 3);
        }
        FillProbes(card, fresh);

        // FM's parts, found once per header.
        var attributes = Get("attributes", () => Tree.ByName(grid, "PlayerAttributesBlock"));
        var block = Get("block", () => TopChild(grid, attributes));
        var info = Get("info", () => Tree.ByName(grid, "PlayerInfo") ?? TopChild(grid, Tree.ByName(grid, "PlayerPersonalityTitleText")));
        var posPart = Get("pos", () => Tree.Find(grid, x => x.name == "main-frame"
            && Tree.Classes(x).Any(c => c.StartsWith("player-report-role-selector", StringComparison.Ordinal)))?.hierarchy.parent);
        var roles = posPart == null ? null : Get("pos-tabs", () => Tree.ByName(posPart, "RoleTable"));
        var actions = Get("actions", () => Tree.ByClass(header, "buttons-button-primary-default")?.hierarchy.parent);
        var form = Get("form", () => Tree.ByName(grid, "PlayerForm"));
        var season = Get("season", () => TopChild(grid, Tree.Find(grid, x => x.ClassListContains("table-header-xs")
            && Bind.Plain(Tree.Text(x)) == "Apps")));
        var bans = Get("bans", () => TopChild(grid, Tree.Find(grid, x => x.name == "CompImage" && (season == null || !Within(x, season)))));

        // The geometry: the card's column (with FM's positions box under it), then attributes, then the side column.
        var cb = card.worldBound;
        var sb = safeArea.worldBound;
        float x1 = Math.Max(cb.xMax, posPart == null ? 0f : PosRight(posPart)) + Gap;
        float right = sb.xMax - Gap;
        float attrW = Math.Max(AttrMinWidth, Math.Min(AttrW, right - x1 - ReportW - Gap));
        float x2 = x1 + attrW + Gap;
        float y1 = cb.yMin + BandH + Gap, y2 = y1 + MidH + Gap, y3 = y2 + BandH + Gap;

        var band = Child(layer, "jm-band", "jm-band");
        band.AddToClassList("jm-band__fade");
        if (band.style.flexDirection.value != FlexDirection.Row) band.style.flexDirection = FlexDirection.Row;
        var nameBox = Child(band, "jm-band-name", "jm-band__name");
        var starsBox = Child(band, "jm-band-stars", "jm-band__stars");
        var contractBox = Child(band, "jm-band-contract", "jm-band__contract");
        var attrs = Child(layer, "jm-attrs", "jm-attrs");
        if (attrs.style.flexDirection.value != FlexDirection.Row) attrs.style.flexDirection = FlexDirection.Row;
        var side = Child(layer, "jm-side", "jm-side");
        var infoBox = Child(side, "jm-info", "jm-info");
        var pros = Child(side, "jm-report", "jm-report");
        var seasonTile = Child(side, "jm-tile-season", "jm-tile");
        var bansTile = Child(side, "jm-tile-bans", "jm-tile");
        var fmBox = Child(side, "jm-fm", "jm-tile");
        var promises = Child(side, "jm-promises", "jm-tile");
        var tiles = Child(layer, "jm-tiles", "jm-tiles");
        if (tiles.style.flexDirection.value != FlexDirection.Row) tiles.style.flexDirection = FlexDirection.Row;
        var careerBox = Child(layer, "jm-careerbox", "jm-careerbox");
        var careerHead = Child(careerBox, "jm-career-head", "jm-careerbox__head");
        var careerRows = Child(careerBox, "jm-career-rows", "jm-careerbox__rows");
        Place(band, layer, x1, cb.yMin, right - x1, BandH);
        Place(attrs, layer, x1, y1, attrW, MidH);
        Place(side, layer, x2, y1, right - x2, sb.yMax - Gap - y1);
        Place(tiles, layer, x1, y2, attrW, BandH);
        Place(careerBox, layer, x1, y3, attrW, sb.yMax - Gap - y3);
        EditButton(layer, card);
        Actions(actions, card);

        // The drawing itself at most four times a second, at once for another man.
        if (fresh || now - _readAt > 0.25f)
        {
            _readAt = now;
            string reputation = DrawInfo(infoBox, info);
            DrawBand(nameBox, starsBox, contractBox, careerHead, header, identity, keys, reputation);
            DrawAttributes(attrs, pros, attributes);
            var last = LastFive.Read(form, who);
            if (Plugin.OwnTiles.Value)
            {
                var happiness = Tree.ByName(grid, "Happiness");
                var fitness = Tree.ByName(grid, "Fitness");
                StateTiles.DrawState(Child(tiles, "jm-tile-state", "jm-tile"), happiness, fitness, PageMemory.SharpnessOf(keys),
                    PageMemory.SquadRead, Bind.Plain(Tree.Text(Tree.ByName(fitness, "MatchLoadValueText"))) ?? "");
                StateTiles.DrawForm(Child(tiles, "jm-tile-form", "jm-tile"), form, last, BandClub, PlayerCard.DataOf(card).Data?.Keeper ?? false);
                var training = Tree.ByName(grid, "PlayerTrainingOverview");
                var trainingTile = Child(tiles, "jm-tile-training", "jm-tile");
                var shown = TrainingShown(training) ? DisplayStyle.Flex : DisplayStyle.None;
                if (trainingTile.style.display.value != shown) trainingTile.style.display = shown;
                if (shown == DisplayStyle.Flex) StateTiles.DrawTraining(trainingTile, training, Merge(PlanFromProbes(), PageMemory.TrainingOf(keys)));
            }
            else foreach (string small in SmallTiles) Flow(Tree.ByName(grid, small), tiles);
            ProfileExtras.DrawTactic(Child(tiles, "jm-tile-tactic", "jm-tile"), keys);
            StateTiles.DrawSeason(seasonTile, season, Probe);
            StateTiles.DrawBans(bansTile, bans);
            ProfileExtras.DrawFmReport(fmBox, keys);
            ProfileExtras.DrawPromises(promises, keys);
            ProfileExtras.DrawCareer(careerRows, keys, careerBox.layout.height);
        }

        // FM's positions box stays FM's (its clicks pick the role), fitted under the card; the rest of FM's page and
        // header goes unseen but stays laid out, so it can still be read.
        if (posPart != null)
        {
            FitPositions(posPart, card, sb.yMax - Gap);
            if (roles != null) { FitPitch(posPart, roles); FitRoles(roles); }
            try { PositionsPart.Draw(posPart); }
            catch (Exception e) { if (++_ppErrors <= 3) Plugin.Logger.LogWarning("Positions part: " + e.Message); }
        }
        for (int i = 0; i < grid.hierarchy.childCount; i++)
            if (posPart == null || !Within(posPart, grid.hierarchy[i])) Invisible(grid.hierarchy[i]);
        Invisible(attributes);
        for (int i = 0; i < header.hierarchy.childCount; i++)
            if (!Within(card, header.hierarchy[i])) Invisible(header.hierarchy[i]);
        // The header's gradient is found once (not a walk of the whole panel every frame); ProfileAccent looks it up under its parent.
        var accent = ClubColours.ProfileAccent(Get("gradient", () => Tree.ByName(safeArea.panel?.visualTree ?? safeArea, "PlayerReportHeaderGradient"))?.hierarchy.parent);
        Flatten(block, posPart, Surface(accent));
        NoScroll(safeArea);
        Paint(layer, accent);
        if (_logged) return;
        _logged = true;
        Plugin.Logger.LogInfo($"Profile laid out for '{who}': band and columns from x {x1:0} to {right:0}, attributes {attrW:0} wide, "
            + $"positions part {(posPart == null ? "missing" : "fitted")}, {(Plugin.OwnTiles.Value ? "own tiles" : "FM's tiles")}.");
    }

    /// <summary>FM's values for <see cref="ProbeFirst"/>: one probe per path asked for, in a hidden box on the card, so
    /// they bind against the man the card shows; bound again for another man and once a second.</summary>
    private static void FillProbes(VisualElement card, bool fresh)
    {
        var box = Tree.ByName(card, "jm-probes");
        if (box == null)
        {
            box = new VisualElement { name = "jm-probes", pickingMode = PickingMode.Ignore };
            box.style.position = Position.Absolute;
            box.style.width = box.style.height = 0f;
            box.style.overflow = Overflow.Hidden;
            box.style.visibility = Visibility.Hidden;
            card.Add(box);
            fresh = true;
        }
        var have = new HashSet<string>();
        for (int i = 0; i < box.childCount; i++) have.Add(Bind.PathOf(box[i]) ?? "");
        foreach (string path in _probes.Keys.Where(p => !have.Contains(p)).ToList()) { box.Add(Bind.Probe(path)); fresh = true; }
        if (fresh || Time.unscaledTime - _whoAt > 1f)
        {
            _whoAt = Time.unscaledTime;
            Bind.Now(box);
        }
        for (int i = 0; i < box.childCount; i++) _probes[Bind.PathOf(box[i]) ?? ""] = Bind.Value(box[i]);
    }

    /// <summary>A container parked in its own card, keeping where it was taken from.</summary>
    private sealed class Tile
    {
        public VisualElement E;
        /// <summary>
        /// Parent and Index record where E sat among its parent's children before it was moved.
        /// </summary>
        public VisualElement Parent;
        public int Index;
        /// <summary>
        /// These keep the position and size styles E had before it was parked.
        /// </summary>
        public StyleEnum<Position> Position;
        public StyleLength Left, Top, Right, Bottom, Width, Height, Basis;
        public StyleFloat Grow, Shrink;
    }

    private sealed class AttrRow
    {
        public string Name = "", Value = "";
        public int Mark, Dots = -1;
        public string Side = "";
        public bool Oop;
        public int Of;
    }

    private sealed class RoleTable
    {
        /// <summary>
        /// System.Text.Json leaves a property null when its key is missing, so either map may be
        /// null.
        /// </summary>
        [JsonPropertyName("fm")]
        public Dictionary<string, Dictionary<string, int>> Fm { get; set; }
        [JsonPropertyName("approx")]
        public Dictionary<string, Dictionary<string, int>> Approx { get; set; }
    }
}
