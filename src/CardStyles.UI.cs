using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace IxveVia;

/// <summary>Parts, presets, pitch spots and form badges.</summary>
internal static partial class CardStyles
{
    private static List<PresetDef> _presets = new List<PresetDef>();

    /// <summary>A part of the card you can leave out, by default or by choice.</summary>
    public sealed class PartDef
    {
        public string Id = "", De = "", En = "";
        public string Name => Loc.T(De, En);
        /// <summary>
        /// Load sets this to true when the file gives no "on".
        /// </summary>
        public bool On;
    }

    /// <summary>Field spots per position key, from the styles file.</summary>
    private static Dictionary<string, (float X, float Y)> _spots = new();

    /// <summary>A finished look, chosen in one tap; the styles file lists the keys it covers.</summary>
    public sealed class PresetDef
    {
        public string Id = "", De = "", En = "";
        public string Name => Loc.T(De, En);
        /// <summary>
        /// The file's property names, with string values only.
        /// </summary>
        public Dictionary<string, string> Look = new();
        /// <summary>Only the listed parts change; a preset that doesn't name a part leaves it as set.</summary>
        public Dictionary<string, bool>? Parts;
    }

    /// <summary>The form badges: id, German and English name, icon and coin tier.</summary>
    private static List<(string Id, string De, string En, string Icon, string Coin)> _form = new();
}
