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
