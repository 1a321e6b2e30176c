// Stand-in for the host: MelonLoader's mod base, logger, preferences and the loading of a mod by its
// MelonInfo attribute. Not MelonLoader itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; private set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }

        // What the loader does with a mod's assembly: find its MelonInfo, create the mod it names,
        // give it a logger under its name and initialise it.
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                       ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.OnInitializeMelon();
            return mod;
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Writes plain "[name] text" lines to the console, without the timestamp and colouring
            /// that MelonLoader's logger adds.
            /// </summary>
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string Saved { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) { Identifier = identifier; Value = value; }
        public T Value { get; set; }
        internal override string Saved => Value is string s ? $"\"{s}\""
            : Convert.ToString(Value, CultureInfo.InvariantCulture).ToLowerInvariant();
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }
        public string Identifier { get; }

        // The saved value where the file has one, else the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
        {
            T value = defaultValue;
            if (MelonPreferences.ReadSaved(Identifier, identifier, out string text))
            {
                try { value = (T)Convert.ChangeType(text.Trim('"'), typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new MelonPreferences_Entry<T>(identifier, value);
            Entries.Add(entry);
            return entry;
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();

        public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier) =>
            Categories[identifier] = new MelonPreferences_Category(identifier);

        // Every entry, one [category] section each.
        public static void Save()
        {
            var lines = new List<string>();
            foreach (var cat in Categories.Values)
            {
                lines.Add($"[{cat.Identifier}]");
                foreach (var e in cat.Entries) lines.Add($"{e.Identifier} = {e.Saved}");
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }

        internal static bool ReadSaved(string category, string identifier, out string value)
        {
            value = null;
            if (!File.Exists(FilePath)) return false;
            string section = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (section != category || eq < 0 || line.Substring(0, eq).Trim() != identifier) continue;
                value = line.Substring(eq + 1).Trim();
                return true;
            }
            return false;
        }
    }
}
