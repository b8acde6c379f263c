// Stand-in for the game's typed values (SI.Core: TypedValue, Record) and the host's entry point for the
// values a screen carries (ScreenValues: a JSON tree that bound texts, remappers and lists read).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using SI.Bindable;
using UnityEngine.UIElements;

namespace SI.Core
{
    public class TypedValue : Il2CppSystem.Object
    {
        internal readonly JsonNode Json;
        internal TypedValue(JsonNode json) { Json = json; }

        public static TypedValue Create(int v) => new TypedValue(JsonValue.Create(v));
        public static TypedValue Create(bool v) => new TypedValue(JsonValue.Create(v));

        public bool IsNull => Json == null;

        // An object names its type in "$type" (e.g. "PersonReference"); other values by their JSON kind.
        public DataTypeInfo DataType => Json == null ? null : new DataTypeInfo(Json switch
        {
            JsonObject o => o["$type"]?.GetValue<string>() ?? "Record",
            JsonArray => "List",
            _ => Json.GetValueKind() switch
            {
                JsonValueKind.String => "String",
                JsonValueKind.Number => "Int32",
                _ => "Boolean",
            },
        });

        // A list gives an Il2Cpp list of its items, an object a Record; plain values have no object.
        public Il2CppSystem.Object Get()
        {
            if (Json is JsonArray a)
            {
                var l = new Il2CppSystem.Collections.Generic.List<TypedValue>();
                foreach (var item in a) l.Add(new TypedValue(item));
                return l;
            }
            return Json is JsonObject o ? new Record(o) : null;
        }

        // The text a bound label shows for this value.
        internal string Text => Json switch
        {
            null => "",
            JsonObject o => o["text"]?.GetValue<string>() ?? "",
            JsonArray => "",
            _ => Json.GetValueKind() switch
            {
                JsonValueKind.String => Json.GetValue<string>(),
                JsonValueKind.True => "True",
                JsonValueKind.False => "False",
                _ => Json.ToJsonString(),
            },
        };
    }

    public sealed class DataTypeInfo
    {
        public string Name { get; }
        internal DataTypeInfo(string name) { Name = name; }
    }

    public class Record : Il2CppSystem.Object, IEnumerable<KeyValuePair<string, TypedValue>>
    {
        internal readonly JsonObject Json;
        internal Record(JsonObject json) { Json = json; }

        public IEnumerator<KeyValuePair<string, TypedValue>> GetEnumerator()
        {
            foreach (var kv in Json) yield return new KeyValuePair<string, TypedValue>(kv.Key, new TypedValue(kv.Value));
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace SI.Bindable
{
    using SI.Core;

    // Host entry point: the values the screen carries, as one JSON tree. Bound paths ("person.Name")
    // are read from it after the remappers above a text have turned aliases into real paths.
    public static class ScreenValues
    {
        public static JsonNode Root { get; private set; } = new JsonObject();

        public static void Load(string jsonFile) => Set(JsonNode.Parse(File.ReadAllText(jsonFile)));

        // Replaces the values; every bound text and list watch still on a panel is refreshed.
        public static void Set(JsonNode root)
        {
            Root = root ?? new JsonObject();
            Bindings.Global.Changed();
        }

        // Binds every bindable element under root (FM binds its screens as they are built).
        public static void BindAll(VisualElement root)
        {
            if (root == null) return;
            (root as IBinds)?.BindToData();
            for (int i = 0; i < root.hierarchy.childCount; i++) BindAll(root.hierarchy[i]);
        }

        internal static JsonNode Walk(JsonNode at, IEnumerable<string> segs)
        {
            foreach (var s in segs)
            {
                if (at is JsonObject o) at = o[s];
                else if (at is JsonArray a && int.TryParse(s, out var i) && i >= 0 && i < a.Count) at = a[i];
                else return null;
            }
            return at;
        }
    }
}
