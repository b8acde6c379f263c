/*
 * shared static state for the card editor, plus small helper classes whose methods become UI
 * callbacks and read or write that state. The fold helpers flip a key in the shared Folded set,
 * save the whole set as a pipe-joined string in Plugin.EditorFolded, and then show or hide their
 * body. The badge and foil helpers filter keys against the player's CardPref. Undo keeps Snap
 * records, which are serialized with SnapOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static partial class CardEditor
{
    private static string _for = "";
    private static string _note = "";
    private static string _tab = "badges";
    private static string _ruleKey = "m:apps", _backKey = "";
    private static int _ruleTier = 3;
    private static string _startScope = "all";
    private static List<Showcase.Entry> _startCards = new();
    private static string _archiveClub = "";
    // a text field that remembers when it last saw its text; it commits once the text has been still for a beat
    private sealed class Field
    {
        public TextField F;
        public string Last;
        public float At;
        public bool Pending;
        public Action<string> Commit;
    }
    private static readonly List<Field> Fields = new();
    private static string _startName = "";
    private static float _nameCheckAt = -1;
    private static int _licenseVersion = -1;
    private static float _frontK = 1;

    /// <summary>
    /// each entry is key, icon name, German label and English label; BadgeOrder.IsShownAward checks
    /// visibility by the key alone
    /// </summary>
    private static readonly (string k, string icon, string de, string en)[] AwardKinds = {
        ("a:scorer", "boot", "Torschützenkönig", "Top scorer"),
        ("a:assists", "bootpass", "Vorlagenkönig", "Top assister"),
        ("a:ballon", "world", "Weltfußballer", "Ballon d'Or"),
        ("a:player", "medal", "Spieler des Jahres", "Player of the year"),
        ("a:team", "users", "Elf der Saison", "Team of the season"),
        ("a:talent", "sparkles", "Talent des Jahres", "Young player"),
        ("a:leagues", "flag", "Meister in mehreren Ligen", "Champion in several leagues"),
        ("a:triple", "crown", "Triple", "Treble"),
        ("a:double", "cups", "Double", "Double"),
        ("a:torjaeger", "target", "Torj\u00e4ger", "Goal machine"),
        ("a:vorlagengeber", "key", "Vorlagengeber", "Playmaker"),
        ("a:notengarant", "chart", "Notengarant", "Mr Reliable"),
        ("a:goal500", "ballstar", "500. Tor", "500th goal"),
        ("a:goal1000", "ballstar", "1000. Tor", "1000th goal"),
        ("a:game500", "shirtstar", "500. Spiel", "500th game"),
        ("a:game1000", "shirtstar", "1000. Spiel", "1000th game"),
    };
    /// <summary>
    /// each group is a German heading, an English heading and the icon names listed under it
    /// </summary>
    private static readonly (string, string, string[])[] IconGroups = {
        ("Spiel", "Match", new[] { "shirt", "ball", "pass", "wall", "bolt", "target", "key", "boot", "bootpass", "pitch", "ballstar", "shirtstar" }),
        ("Karriere", "Career", new[] { "calstar", "calendar", "route", "chart", "seedling", "cash", "briefcase", "home", "book" }),
        ("Ehre", "Honour", new[] { "trophy", "cups", "crown", "medal", "users", "sparkles", "star", "rosette", "flag", "world", "shield", "armband", "swords" }),
    };
    private static readonly int[] TitleSteps = { 1, 2, 3, 5 };
    private static readonly List<Snap> Undo = new();
    private static float _snapAt = -10;
    private static string _snapKind = "";
    /// <summary>
    /// Snap keeps its data in public fields, and System.Text.Json skips fields unless IncludeFields
    /// is set, so without this the snapshots would serialize empty
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions SnapOptions = new() { IncludeFields = true };
    private sealed class Snap
    {
        public List<string> Keys;
        public string Pref;
        public string All, Teams, AllPrefs;
        public bool? FoilsManual;
    }

    private struct LayerHost { public VisualElement box; }
    private struct ChipRow { public VisualElement to; }

    // a picture laid over the box: l/r/t/b are the edges in percent of it
    private static VisualElement AddLayer(Texture2D tex, float l, float t, float r, float b,
        Color? tint, Color? fill, ref LayerHost host)
    {
        // ignoring picking lets pointer events pass through the layer to whatever sits beneath it
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.style.position = Position.Absolute;
        // each edge is an inset from that side; l=10, t=0, r=10, b=50 covers the middle 80% of the
        // width and the top half of the box
        e.style.left = Length.Percent(l);
        e.style.top = Length.Percent(t);
        e.style.right = Length.Percent(r);
        e.style.bottom = Length.Percent(b);
        if (tex != null)
        {
            e.style.backgroundImage = new StyleBackground(tex);
            // the image is stretched to 100% of the layer on both axes, so it fills the rectangle
            // without keeping its aspect ratio
            e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
        }
        // a null tint or fill leaves that style unset, and the two can be combined with or without
        // a texture
        if (tint != null) e.style.unityBackgroundImageTintColor = tint.Value;
        if (fill != null) e.style.backgroundColor = fill.Value;
        host.box.Add(e);
        return e;
    }

    private sealed class PanelFold
    {
        public VisualElement body, p, arrow;
        public string key;
        internal void SetFolded(bool folded)
        {
            body.style.display = folded ? DisplayStyle.None : DisplayStyle.Flex;
            p.EnableInClassList("jm-ed__panel--shut", folded);
            arrow.EnableInClassList("jm-ed__ph-arrow--shut", folded);
        }
        internal void Toggle()
        {
            // folded state comes from Folded membership, not from what is on screen, so a key
            // present in the set means shut; toggling twice restores the set, and the saved value
            // looks like "a|b"
            var shut = !CardEditor.Folded.Contains(key);
            if (shut) CardEditor.Folded.Add(key); else CardEditor.Folded.Remove(key);
            Plugin.EditorFolded.Value = string.Join("|", CardEditor.Folded);
            SetFolded(shut);
        }
    }

    private sealed class SectionFold
    {
        public VisualElement body, arrow;
        public string key;
        internal void SetShut(bool shut) { body.style.display = shut ? DisplayStyle.None : DisplayStyle.Flex; arrow.EnableInClassList("jm-ed__ph-arrow--shut", shut); }
        /// <summary>
        /// the same toggle-and-persist as PanelFold, but it only hides the body and turns the
        /// arrow, with no panel class
        /// </summary>
        internal void Toggle() { var shut = !CardEditor.Folded.Contains(key); if (shut) CardEditor.Folded.Add(key); else CardEditor.Folded.Remove(key); Plugin.EditorFolded.Value = string.Join("|", CardEditor.Folded); SetShut(shut); }
    }

    private sealed class LookChips
    {
        public CardDesigns.Design look;
        internal void AddChip(string label, string scope, string tip, ref ChipRow row)
        {
            // the lambda reads the look field when the chip is clicked, not when it is built, so
            // reassigning look later changes what Give receives
            var chip = CardEditor.Chip(label, false, new Action(() => CardEditor.Give(scope, look)));
            chip.AddToClassList("jm-ed__chip--mini"); chip.tooltip = tip;
            row.to.Add(chip);
        }
    }

    private sealed class BandPick
    {
        public string metalShown; public CardStyles.Look chosen;
        // "band-bs-<style>-gold" for the default colour, else the chosen metal
        internal string BandIcon(string style) => metalShown == null ? "band-bs-" + style + "-gold" : "band-bs-" + style + "-c-" + metalShown;
        internal bool IsChosen(CardStyles.Opt b) => b.Id == chosen.Style;
    }

    private sealed class BadgeOrder
    {
        public List<CardCoin> all;
        public List<string> chosen;
        public bool tiered;
        public List<string> off;
        public bool badgeHand;
        public PageMemory.CardPref pref;
        internal bool IsKnown(string k) => all.Any(c => c.Key == k);
        // the tier of the badge on a slot
        internal int TierAt(int i) => all.First(x => x.Key == chosen[i]).Tier;
        internal int TierOf(string k) => all.First(x => x.Key == k).Tier;
        /// <summary>
        /// when tiered is false, any two slots count as the same tier, and no tier lookup happens
        /// </summary>
        internal bool SameTier(int first, int second) => !tiered || TierAt(first) == TierAt(second);
        /// <summary>
        /// with badgeHand on, a null pref or a null BadgesPicked hides every badge, and a key in
        /// off is hidden in both modes
        /// </summary>
        internal bool IsShown(string k) => !off.Contains(k) && (!badgeHand || (pref?.BadgesPicked?.Contains(k) ?? false));
        internal bool IsShownAward((string, string, string, string) award) => IsShown(award.Item1);
    }

    private sealed class SlotMatch
    {
        public int i;
        public BadgeOrder order;
        /// <summary>
        /// chosen[i] is read at call time, so after a Move the match follows whatever key now sits
        /// in slot i
        /// </summary>
        internal bool Matches(CardCoin x) => x.Key == order.chosen[i];
    }

    private sealed class SlotActions
    {
        public string key;
        public int at;
        public SlotMatch slot;
        /// <summary>
        /// clicking the open key again sets _editKey back to null and closes it, while another key
        /// switches to that one; Redraw rebuilds the view either way
        /// </summary>
        internal void ToggleEdit() { CardEditor._editKey = CardEditor._editKey == key ? null : key; CardEditor.Redraw(); }
        internal void MoveUp() => CardEditor.Move(slot.order.chosen, at, -1);
        internal void MoveDown() => CardEditor.Move(slot.order.chosen, at, 1);
    }

    private sealed class FoilFilter
    {
        public List<string> earned;
        public PageMemory.CardPref pref;
        public bool manual;
        public string loser;
        /// <summary>
        /// a foil must be earned, not listed in FoilsOff, and, when manual, listed in FoilsPicked;
        /// with earned {gold, holo}, FoilsOff {holo} and manual false, only gold is on, and with
        /// manual true and no FoilsPicked none are
        /// </summary>
        internal bool IsOn(string f) => earned.Contains(f) && !(pref?.FoilsOff?.Contains(f) ?? false) && (!manual || (pref?.FoilsPicked?.Contains(f) ?? false));
        /// <summary>
        /// the same test as IsOn, but the loser foil is never kept even when it is on
        /// </summary>
        internal bool IsKept(string f) => IsOn(f) && f != loser;
    }
}
