// Stand-in for the game's services the plug-in reaches (SI.Core, FM.UI, FM.Lattice, FM.GamePlugin): template
// loading by name, subsystems, the newgen portrait store, picture addresses and the binding references.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using SI.Bindable.Reference.Core;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace SI.Core
{
    public struct ResourceHandle<T>
    {
        public T Result;
        public bool IsValid;
    }

    public static class ResourceLoading
    {
        // Loads a layout template by key: a VisualTreeAsset the host has made with that name (or the key's last part).
        public static VisualTreeAsset LoadVisualTreeAsset(this string key, out ResourceHandle<VisualTreeAsset> handle)
        {
            var name = key.Substring(key.LastIndexOf('/') + 1);
            VisualTreeAsset found = null;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<VisualTreeAsset>()))
                if (o.name == key || o.name == name) found = o.TryCast<VisualTreeAsset>();
            handle = new ResourceHandle<VisualTreeAsset> { Result = found, IsValid = found != null };
            return found;
        }
    }

    public class GameSubsystem : Il2CppSystem.Object { }

    public static class GameSubsystems
    {
        public static Il2CppSystem.Collections.Generic.List<GameSubsystem> s_subsystems = new();
    }

    public static class ManualSingleton<T> where T : class
    {
        public static T s_instance;
    }
}

namespace SI.Bindable.Reference.Core
{
    public struct ContextID
    {
        public string Name;
        public ContextID(string name) { Name = name; }
        public override string ToString() => Name;
    }

    public struct ReferenceID
    {
        public uint m_id;
        public ReferenceID(uint id) { m_id = id; }
    }
}

namespace FM.Lattice
{
    public class LatticeSubsystem : GameSubsystem
    {
        public class SkinSystem : Il2CppSystem.Object { public string m_skinsRoot; }
        public SkinSystem Skins = new();
    }
}

namespace FM.UI
{
    public enum DatabaseTableType { Person, Team, National, Competition }

    public static class DatabaseObjectImageHelpers
    {
        public static string ConvertObjectIDToAddressableID(int id, DatabaseTableType type) =>
            $"{type.ToString().ToLowerInvariant()}/{id}";

        // A newgen's appearance description record as the portrait generator takes it: "key=value;…".
        public static string EncodeNewgenAppearanceDescription(Record description)
        {
            var parts = new List<string>();
            if (description != null)
                foreach (var kv in description.Json) parts.Add(kv.Key + "=" + kv.Value);
            return string.Join(";", parts);
        }
    }

    // Which contexts a reference's properties need: the host fills Contexts (property id → context names).
    public abstract class ReferenceContexts<TSelf>
    {
        public static readonly Dictionary<uint, string[]> Contexts = new();

        public static bool AcceptsPropertyInternal(uint prop) => Contexts.ContainsKey(prop);

        public static void GetContextsInternal(uint prop, Il2CppSystem.Collections.Generic.List<ContextID> into)
        {
            if (Contexts.TryGetValue(prop, out var names))
                foreach (var n in names) into.Add(new ContextID(n));
        }
    }

    public sealed class PersonReference : ReferenceContexts<PersonReference> { }
    public sealed class CareerMilestonesReference : ReferenceContexts<CareerMilestonesReference> { }
    public sealed class CareerMilestoneSummaryReference : ReferenceContexts<CareerMilestoneSummaryReference> { }
}

namespace FM.GamePlugin
{
    public struct GameDate
    {
        public Il2CppSystem.DateTime Date;
        public GameDate(Il2CppSystem.DateTime date) { Date = date; }
    }

    public class NewgenResourceGenerationData : Il2CppSystem.Object
    {
        public string Description;
        public GameDate Date;
        public NewgenResourceGenerationData(string description, GameDate date) { Description = description; Date = date; }
    }

    public class NewGenPortraitCacheEntry : Il2CppSystem.Object
    {
        public enum Phase { Pending, MediaAvailable, Failed }
        public Phase _GenerationPhase_k__BackingField;
        public Texture _PortraitTexture_k__BackingField;
        public Il2CppSystem.DateTime _GenerationDate_k__BackingField;
        public string _NewgenAppearanceDescription_k__BackingField;
    }

    // The store of generated portraits by resource id ("…/r-<person id>/…"); the host adds finished entries. The
    // portrait generator is not there: a request is answered with no texture.
    public class NewGenPortraitManager : Il2CppSystem.Object
    {
        public bool m_systemIsActive, m_configAllows, m_gameStateAllows;
        public Il2CppSystem.Collections.Generic.Dictionary<string, NewGenPortraitCacheEntry> m_entries = new();

        public string GetIDFromResourceID(string resourceId) =>
            Regex.Match(resourceId ?? "", @"(?:^|/)r-(\d+)(?:/|$)") is { Success: true } m ? m.Groups[1].Value : "";

        public void GetNewgenFromResourceIDAsync(string resourceId, NewgenResourceGenerationData data, Il2CppSystem.Action<Texture> done) =>
            done?.Invoke(null);
    }
}
