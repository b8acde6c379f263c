// Stand-in for BepInEx.Configuration: ConfigFile.Bind and ConfigEntry<T> over a real .cfg file in BepInEx's
// format. The file is read when the ConfigFile is made; every Bind and every changed Value writes it again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigFile
    {
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new();
        readonly Dictionary<ConfigDefinition, string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            var found = _entries.FirstOrDefault(e => e.Definition == definition);
            if (found != null)
                return found as ConfigEntry<T> ?? throw new ArgumentException("The defined setting already exists with a different setting type - " + found.SettingType.Name);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (_orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            // Bind always rewrites the file here. BepInEx does so only while
            // ConfigFile.SaveOnConfigSet is true.
            Save();
            return entry;
        }

        void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.Split('=', 2);
                if (split.Length != 2) continue;
                var definition = new ConfigDefinition(section, split[0].Trim());
                var entry = _entries.FirstOrDefault(e => e.Definition == definition);
                if (entry != null) entry.SetSerializedValue(split[1].Trim());
                else _orphans[definition] = split[1].Trim();
            }
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }
            var all = _entries.Select(e => (e.Definition, Entry: e, Text: e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var section in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key))
            {
                sb.AppendLine($"[{section.Key}]");
                foreach (var x in section)
                {
                    sb.AppendLine();
                    x.Entry?.WriteDescription(sb);
                    sb.AppendLine($"{x.Definition.Key} = {x.Text}");
                }
                sb.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        // Sets the value as read from the file, without writing the file.
        private protected abstract object Loaded { get; set; }

        internal string GetSerializedValue() => ToText(Loaded);

        internal void SetSerializedValue(string text)
        {
            try { Loaded = FromText(text, SettingType); }
            catch (Exception e)
            {
                new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description)) sb.AppendLine("## " + Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ToText(DefaultValue));
            if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }

        static string ToText(object value) => value switch
        {
            null => "",
            string s => s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\""),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        static object FromText(string text, Type type) =>
            type == typeof(string) ? Regex.Replace(text, @"\\([\\nrt""])", m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", "t" => "\t", var c => c })
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Every changed value rewrites the file at once. BepInEx saves only while
                // SaveOnConfigSet is true, and it also raises the entry's SettingChanged event,
                // which this stub does not have.
                ConfigFile.Save();
            }
        }

        private protected override object Loaded { get => _value; set => _value = (T)value; }
    }
}
