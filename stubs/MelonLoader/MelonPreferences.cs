// Stand-in for MelonLoader's MelonPreferences: categories of typed entries kept in a TOML-style file,
// one [Category] section, each entry written with its description as a comment and "key = value".
// An existing file is loaded, so a user's edit is the value the mod reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelonLoader
{
    /// <summary>
    /// A category bound to a file reads only its own [section], and only when autoload is set. Each
    /// new entry starts from the parsed value, or keeps its default when conversion fails. Save
    /// rewrites the file with that one category.
    /// </summary>
    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Serialized { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override string Serialized => Value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("0.0###########", CultureInfo.InvariantCulture),
            _ => Convert.ToString(Value, CultureInfo.InvariantCulture),
        };
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        internal string FilePath;
        private Dictionary<string, string> _fileValues = new Dictionary<string, string>();

        internal MelonPreferences_Category(string id) { Identifier = id; }

        public void SetFilePath(string filePath, bool autoload, bool printmsg)
        {
            FilePath = filePath;
            _fileValues = autoload && File.Exists(filePath) ? Read(filePath, Identifier) : new Dictionary<string, string>();
            if (printmsg) MelonLogger.Msg($"MelonPreferences category {Identifier} bound to {filePath}");
        }

        /// <summary>
        /// display_name is ignored in this stub, whereas MelonLoader keeps it as the entry's
        /// DisplayName.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var e = new MelonPreferences_Entry<T>
            {
                Identifier = identifier, Description = description, Value = default_value,
            };
            if (_fileValues.TryGetValue(identifier, out string raw) && TryParse(raw, out T v)) e.Value = v;
            Entries.RemoveAll(x => x.Identifier == identifier);
            Entries.Add(e);
            return e;
        }

        private static bool TryParse<T>(string raw, out T value)
        {
            value = default;
            try
            {
                value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        private static Dictionary<string, string> Read(string path, string section)
        {
            var values = new Dictionary<string, string>();
            string current = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[') { current = line.Trim('[', ']').Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0 || current != section) continue;
                values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        internal void Save()
        {
            if (FilePath == null) return;
            var sb = new StringBuilder();
            sb.Append('[').Append(Identifier).Append(']').AppendLine();
            foreach (MelonPreferences_Entry e in Entries)
            {
                if (!string.IsNullOrEmpty(e.Description))
                    foreach (string l in e.Description.Split('\n')) sb.Append("# ").AppendLine(l.TrimEnd('\r'));
                sb.Append(e.Identifier).Append(" = ").AppendLine(e.Serialized);
                sb.AppendLine();
            }
            // The file is overwritten with this category alone, so categories sharing one file
            // replace each other, unlike MelonLoader, which keeps every category of a file.
            File.WriteAllText(FilePath, sb.ToString());
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = new MelonPreferences_Category(identifier);
            Categories[identifier] = c;
            return c;
        }

        public static void Save()
        {
            foreach (MelonPreferences_Category c in Categories.Values) c.Save();
        }
    }
}
