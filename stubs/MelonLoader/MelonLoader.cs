// Stand-in for MelonLoader: the mod base class, the logger and MelonPreferences, whose values are
// kept in a plain "[Category]" / "key = value" file. Only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The version and author are dropped in this stub, while MelonLoader's attribute keeps
        /// them as Version and Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) { Type = type; Name = name; }
        public Type Type { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }

        /// <summary>What the loader does before OnInitializeMelon: names the mod's logger.</summary>
        public static T Create<T>(string name) where T : MelonMod, new()
            => new T { LoggerInstance = new MelonLogger.Instance(name) };
    }

    public static class MelonLogger
    {
        /// <summary>Every line written, as the loader's console shows it.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> Written;

        static void Write(string level, string source, string text)
        {
            // No timestamp starts the line in this stub, unlike MelonLoader's console, which
            // begins each line with the time.
            string line = "[" + source + "]" + (level == null ? " " : " [" + level + "] ") + text;
            lock (Lines) Lines.Add(line);
            Written?.Invoke(line);
        }

        public static void Warning(string text) => Write("WARNING", "MelonLoader", text);

        public sealed class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Write(null, _name, text);
            public void Warning(string text) => Write("WARNING", _name, text);
            public void Error(string text) => Write("ERROR", _name, text);
        }
    }

    /// <summary>
    /// UserDataDirectory can be set here; in MelonLoader it is read-only and lies under the game's
    /// folder.
    /// </summary>
    public static class MelonEnvironment
    {
        /// <summary>Where the loader keeps settings; UserData under the working folder unless set.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        public static string DefaultFilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            var c = Categories.FirstOrDefault(x => x.Identifier == identifier);
            if (c != null) return c;
            c = new MelonPreferences_Category(identifier, displayName, DefaultFilePath);
            Categories.Add(c);
            return c;
        }

        public static void Save()
        {
            foreach (var file in Categories.GroupBy(c => c.FilePath)) Write(file.Key, file);
        }

        /// <summary>Forgets every category, as a new start of the game does.</summary>
        public static void Unload() => Categories.Clear();

        internal static Dictionary<string, string> Read(string path, string category)
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(path)) return values;
            string current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { current = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (current == category && eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        static void Write(string path, IEnumerable<MelonPreferences_Category> cats)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var c in cats)
            {
                lines.Add("[" + c.Identifier + "]");
                // Values are written unquoted and unescaped in this stub, whereas MelonLoader
                // writes the file as TOML and quotes strings.
                foreach (var e in c.Entries) lines.Add(e.Identifier + " = " + e.Text);
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        public string Identifier { get; }
        public string DisplayName { get; }
        public string FilePath { get; private set; }

        internal MelonPreferences_Category(string id, string name, string path) { Identifier = id; DisplayName = name; FilePath = path; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName = null, string description = null)
        {
            var e = new MelonPreferences_Entry<T>(identifier, defaultValue);
            if (MelonPreferences.Read(FilePath, Identifier).TryGetValue(identifier, out var text)) e.Text = text;
            Entries.Add(e);
            return e;
        }

        /// <summary>Moves the category to its own file and reads its values from there.</summary>
        public void SetFilePath(string path)
        {
            FilePath = path;
            var values = MelonPreferences.Read(path, Identifier);
            foreach (var e in Entries)
                if (values.TryGetValue(e.Identifier, out var text)) e.Text = text;
        }

        public void SaveToFile() => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string Text { get; set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; }
        internal MelonPreferences_Entry(string id, T value) { Identifier = id; Value = value; DefaultValue = value; }

        internal override string Text
        {
            get => Convert.ToString(Value, CultureInfo.InvariantCulture);
            set { try { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { } }
        }
    }
}
