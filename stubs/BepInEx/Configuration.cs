// Stand-in for the mod loader (BepInEx.Configuration): a settings file of [Section] / Key = value entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of an entry; two entries are the same only if both match.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Only empty or blank names are refused here, and the rest are trimmed; BepInEx also
            // refuses names containing characters such as '=', '[' or ']', and names with
            // whitespace at either end.
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Section and key must not be empty.");
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>An entry's description text and the values it may take.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>Limits the values an entry may hold.</summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// The value type is ignored in this stub, while BepInEx keeps it as the ValueType
        /// property.
        /// </summary>
        protected AcceptableValueBase(Type valueType) { }
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Only the listed values are accepted.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed.");
            AcceptableValues = acceptableValues;
        }

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => ConfigText.ToText(x, typeof(T))));
    }

    /// <summary>An entry of a settings file, without its value type.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => ConfigText.ToText(BoxedValue, SettingType);

        /// <summary>Reads the value from text; text that doesn't parse leaves the value as it is.</summary>
        internal bool TrySetSerializedValue(string text)
        {
            // In this stub, a parsed value is stored without raising SettingChanged, and a failed
            // parse only returns false; in BepInEx the parsed value is set through BoxedValue,
            // which can raise SettingChanged, and a failure is logged as a warning.
            if (!ConfigText.TryParse(text, SettingType, out object v)) return false;
            SetQuietly(v);
            return true;
        }

        internal abstract void SetQuietly(object value);

        string descriptionText;

        internal void WriteDescription(StringBuilder sb)
        {
            if (descriptionText == null)
            {
                var d = new StringBuilder();
                WriteDescriptionTo(d);
                descriptionText = d.ToString();
            }
            sb.Append(descriptionText);
        }

        void WriteDescriptionTo(StringBuilder sb)
        {
            foreach (var line in Description.Description.Replace("\r", "").Split('\n'))
                if (line.Trim().Length > 0) sb.Append("## ").Append(line.Trim()).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigText.ToText(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        }
    }

    /// <summary>A typed entry. Setting Value writes the whole file; a value its AcceptableValues refuse becomes the default.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = Accept(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T v = Accept(value);
                bool changed = !EqualityComparer<T>.Default.Equals(v, this.value);
                this.value = v;
                if (changed) SettingChanged?.Invoke(this, EventArgs.Empty);
                // Here the file is saved even when the new value equals the old one; BepInEx's
                // setter returns early on an equal value, so then nothing is raised or saved.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => value; set => Value = (T)value; }

        internal override void SetQuietly(object v) => value = Accept((T)v);

        T Accept(T v)
        {
            var acceptable = Description.AcceptableValues;
            // A refused value falls back to the entry's default in this stub; BepInEx clamps it
            // through the acceptable values instead, and a list gives its first value.
            return acceptable == null || acceptable.IsValid(v) ? v : (T)base.DefaultValue;
        }
    }

    /// <summary>
    /// A settings file. Bind reads the stored value of an entry if there is one that parses; the file is written
    /// whole whenever an entry is added or set. Values in the file that no entry has bound are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        readonly object gate = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys { get { lock (gate) return entries.Keys.ToList(); } }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.CanConvert(typeof(T))) throw new ArgumentException("Settings of type " + typeof(T).Name + " are not supported.");
            var def = new ConfigDefinition(section, key);
            lock (gate)
            {
                if (entries.TryGetValue(def, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException("The setting " + def + " is already bound with type " + existing.SettingType.Name + ".");
                }
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                entries[def] = entry;
                bool inFile = orphans.TryGetValue(def, out string stored);
                if (inFile)
                {
                    entry.TrySetSerializedValue(stored);
                    orphans.Remove(def);
                }
                // A key already in the file with the value it keeps leaves the file as it is.
                if (SaveOnConfigSet && !(inFile && entry.GetSerializedValue() == stored)) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take the stored values that parse, the rest are kept for later binds.</summary>
        public void Reload()
        {
            lock (gate)
            {
                orphans.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || section.Length == 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq));
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var entry)) entry.TrySetSerializedValue(value);
                    else orphans[def] = value;
                }
            }
        }

        // Sections named "12. Something" are ordered by their number; others come after them.
        static double LeadingNumber(string section)
        {
            int n = 0;
            while (n < section.Length && (char.IsDigit(section[n]) || section[n] == '.')) n++;
            return double.TryParse(section.Substring(0, n).TrimEnd('.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.MaxValue;
        }

        /// <summary>Writes the whole file: sections in order, each entry with its description comments and "Key = value".</summary>
        public void Save()
        {
            lock (gate)
            {
                var sb = new StringBuilder();
                if (owner != null)
                    sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                      .Append("## Plugin GUID: ").Append(owner.GUID).Append('\n').Append('\n');
                var all = entries.Select(e => (def: e.Key, entry: e.Value, text: e.Value.GetSerializedValue()))
                    .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
                // In this stub, sections with a leading number come first in numeric order, and
                // ties and the rest follow in ordinal name order; BepInEx orders sections by name
                // alone.
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => LeadingNumber(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var x in group)
                    {
                        x.entry?.WriteDescription(sb);
                        sb.Append(x.def.Key).Append(" = ").Append(x.text).Append("\n\n");
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }

    /// <summary>Text form of setting values: invariant numbers, enum names, colours as "r, g, b, a".</summary>
    internal static class ConfigText
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// This stub accepts fewer setting types than BepInEx, whose converter also handles types
        /// such as byte, short and Unity vectors.
        /// </summary>
        public static bool CanConvert(Type t) =>
            t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(long) || t == typeof(float) || t == typeof(double) ||
            t == typeof(UnityEngine.Color) || t.IsEnum;

        public static string ToText(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(string)) return Escape((string)v);
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (t == typeof(float)) return ((float)v).ToString("R", Inv);
            if (t == typeof(double)) return ((double)v).ToString("R", Inv);
            // Colours are written here as four invariant floats; BepInEx writes them as an RGBA
            // hex string through Unity's ColorUtility.
            if (t == typeof(UnityEngine.Color))
            {
                var c = (UnityEngine.Color)v;
                return string.Join(", ", new[] { c.r, c.g, c.b, c.a }.Select(f => f.ToString("R", Inv)));
            }
            return Convert.ToString(v, Inv);
        }

        public static bool TryParse(string s, Type t, out object v)
        {
            v = null;
            s = (s ?? "").Trim();
            if (t == typeof(string)) { v = Unescape(s); return true; }
            if (t == typeof(bool)) { bool ok = bool.TryParse(s, out bool b); v = b; return ok; }
            if (t == typeof(int)) { bool ok = int.TryParse(s, NumberStyles.Integer, Inv, out int i); v = i; return ok; }
            if (t == typeof(long)) { bool ok = long.TryParse(s, NumberStyles.Integer, Inv, out long l); v = l; return ok; }
            if (t == typeof(float)) { bool ok = float.TryParse(s, NumberStyles.Float, Inv, out float f); v = f; return ok; }
            if (t == typeof(double)) { bool ok = double.TryParse(s, NumberStyles.Float, Inv, out double d); v = d; return ok; }
            if (t.IsEnum)
            {
                if (!Enum.TryParse(t, s, true, out object e) || s.Length == 0) return false;
                v = e;
                return true;
            }
            if (t == typeof(UnityEngine.Color)) return TryParseColor(s, out v);
            return false;
        }

        // "r, g, b[, a]" as written by ToText, or hex "RRGGBB[AA]" (with or without '#').
        static bool TryParseColor(string s, out object v)
        {
            v = null;
            var parts = s.Split(',');
            float[] f = new float[4] { 0, 0, 0, 1 };
            if (parts.Length == 3 || parts.Length == 4)
            {
                for (int i = 0; i < parts.Length; i++)
                    if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, Inv, out f[i])) return false;
            }
            else
            {
                string h = s.TrimStart('#');
                if (h.Length != 6 && h.Length != 8) return false;
                for (int i = 0; i < h.Length / 2; i++)
                {
                    if (!int.TryParse(h.Substring(i * 2, 2), NumberStyles.HexNumber, Inv, out int b)) return false;
                    f[i] = b / 255f;
                }
            }
            v = new UnityEngine.Color(f[0], f[1], f[2], f[3]);
            return true;
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
