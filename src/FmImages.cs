/*
 * Builds image elements for clubs, nations and competitions by asking the game's image helper for
 * an addressable name and handing that name to a new image element styled with the caller's class.
 * The three public entry points differ only in the table type they pass to Load, and one failure
 * disables all three from then on.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using FM.UI;

namespace IxveVia
{
    /// <summary>
    /// Pictures from the game's own image system: Football Manager's
    /// DatabaseObjectImageHelpers.ConvertObjectIDToAddressableID turns an id
    /// and a category into an addressable name the game's loader uses.
    /// </summary>
    internal static class FmImages
    {
        /// <summary>
        /// Set by the first exception and never cleared, so every later call returns null without
        /// trying the loader again.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Keyed by uid alone, so the same number under two table types is logged only once.
        /// </summary>
        private static readonly HashSet<int> Logged = [];

        public static UnityEngine.UIElements.VisualElement? Club(int uid, string cls)
            => Load(uid, cls, DatabaseTableType.Team);

        public static UnityEngine.UIElements.VisualElement? Nation(int uid, string cls)
            => Load(uid, cls, DatabaseTableType.National);

        public static UnityEngine.UIElements.VisualElement? Comp(int uid, string cls)
            => Load(uid, cls, DatabaseTableType.Competition);

        private static UnityEngine.UIElements.VisualElement? Load(int uid, string cls, DatabaseTableType type)
        {
            // Non-positive ids get no picture, and callers must handle null.
            if (uid <= 0 || _broken) return null;
            try
            {
                string name = DatabaseObjectImageHelpers.ConvertObjectIDToAddressableID(uid, type);
                if (string.IsNullOrEmpty(name)) return null;
                var img = new SI.UI.Image
                {
                    pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
                    scaleMode = UnityEngine.ScaleMode.ScaleToFit,
                };
                img.AddToClassList(cls);
                img.SetImage(name, null);
                // Add returns false for a repeat uid, which keeps that uid quiet. The set keeps
                // growing, but once it holds more than 30 ids no more info lines are written.
                if (Logged.Add(uid) && Logged.Count <= 30)
                    Plugin.Logger.LogInfo($"Picture via FM's image loader: {type} {uid} ({name}).");
                return img;
            }
            catch (Exception ex)
            {
                _broken = true;
                Plugin.Logger.LogWarning("Crest via FM's image loader failed: " + ex.Message);
                return null;
            }
        }
    }
}
