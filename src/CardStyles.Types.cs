using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;

namespace IxveVia;

/// <summary>
/// The card-style types the other card files share: one card style or background,
/// paper, metal, coin rim, and the resolved look of a card.
/// </summary>
internal static partial class CardStyles
{
    /// <summary>A card style or background: padding per tier, ornaments and corners, photo
    /// rings and their colours, photo radius, and for backgrounds the overlay and picture settings.</summary>
    public sealed class Def
    {
        public string Id = "", De = "", En = "";
        public bool Paid;
        public string Name => Loc.T(De, En);
        /// <summary>
        /// One entry per tier 0..4. A shorter list falls back to the tier's default pad.
        /// </summary>
        public int[] Pad = { 3, 3, 4, 5, 6 };
        public bool Ornaments = true, Corners = true;
        /// <summary>
        /// Ring widths from the inside out. With the default sum of 5, the outer ring moves up by
        /// 3.
        /// </summary>
        public int[] Rings = { 2, 2, 1 };
        /// <summary>
        /// When null, ring 1 takes the tier metal and ring 2 the paper mat or tone rim. "metal"
        /// also means the tier metal.
        /// </summary>
        public string? Ring1, Ring2;
        public float PhotoRadius = 4;
        public bool Crown = true, Overlay;
        public string Channels = "one";
        /// <summary>Glints over the background pattern; only with an overlay.</summary>
        public bool Twinkle;
        /// <summary>Name colour: a colour, "tone" (the text colour) or "metal-light".</summary>
        public string? BandInk;
        /// <summary>Colour of the flourishes.</summary>
        public string? OrnColor;
        /// <summary>A colour laid over the photo.</summary>
        public string? PhotoTint;
        /// <summary>This background's picture is the whole card face.</summary>
        public bool Image;
        /// <summary>That picture's ground colour, used when no tint applies.</summary>
        public Color Floor = Color.black;
        public string? Stone, Tone;
    }

    /// <summary>A paper: the card's ground and its tone.</summary>
    public sealed class PaperDef
    {
        public string Id = "", De = "", En = "";
        public string Name => Loc.T(De, En);
        public bool Paid;
        public string Tone = "slate";
        /// <summary>Tints a picture background: a colour or a card variable such as var(--c1), var(--c2), var(--m) or var(--mh).</summary>
        public string? Tint;
        /// <summary>Only offered over a picture background.</summary>
        public bool PictureOnly;
    }

    public sealed class MetalDef
    {
        public string Id = "", De = "", En = "";
        public string Name => Loc.T(De, En);
        public bool Paid;
        public string? Tint;
    }

    /// <summary>A coin rim.</summary>
    public sealed class RimDef
    {
        public string Id = "", De = "", En = "";
        public string Name => Loc.T(De, En);
    }

    public sealed class Look
    {
        public string Style = Classic, Bg = Guilloche;
        public string? Paper, Rim, Metal, Ink;
        /// <summary>
        /// Grey until Resolve fills in club colours.
        /// </summary>
        public Color C1 = new(0.3529412f, 0.3529412f, 0.3529412f), C2 = new(0.16470589f, 0.16470589f, 0.16470589f);
        /// <summary>Whether the look uses the club colours.</summary>
        public bool ClubUsed => Paper == "club" || (Ink?.Contains("club") ?? false) || CardAdvanced.UsesClub(this);
        public string Shape = "card", Photo = "rect", Deco = "none", Badges = "right";
        public string Back = Classic;
        public string? Symbol;
        /// <summary>The parts the card is made of; null reads as the defaults.</summary>
        public Dictionary<string, bool>? Parts;
        public string? Zones, Band, BandMetal, Font, FontScope, Case, NameText;

        /// <summary>
        /// Club colours enter the key only when the look uses them, so looks that ignore them share
        /// a key across clubs.
        /// </summary>
        public string Key => $"{Zones}|{Band}|{BandMetal}|{Font}|{FontScope}|{Case}|{Style}|{Bg}|{Paper}|{Rim}|{(ClubUsed ? ColorUtility.ToHtmlStringRGB(C1) + ColorUtility.ToHtmlStringRGB(C2) : "")}|{Photo}|{Deco}|{Badges}|{CardDesigns.PartsKey(Parts)}|{Metal}|{Ink}";
    }
}
