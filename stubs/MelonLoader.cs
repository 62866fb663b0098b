// Stand-in for MelonLoader: the mod base class, its registration attribute, the console logger
// and preferences saved to one text file of "[category]" heads and "key = value" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Name, version and author are dropped here; MelonLoader's attribute keeps them as
        /// properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; }
        public Type SystemType { get; }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Plain console lines here; MelonLoader's logger also adds the time and the mod's name.
        /// </summary>
        public static void Msg(string s) => Console.WriteLine(s);
        public static void Warning(string s) => Console.WriteLine("[Warning] " + s);
        public static void Error(string s) => Console.WriteLine("[Error] " + s);
    }

    public static class MelonPreferences
    {
        // UserData/MelonPreferences.cfg under the working folder unless the host points it elsewhere.
        public static string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");

        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = new MelonPreferences_Category(identifier, Read(identifier));
            Categories.Add(c);
            return c;
        }

        // The "key = value" lines saved under [identifier], or none.
        private static Dictionary<string, string> Read(string identifier)
        {
            var d = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return d;
            string cat = null;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                if (line.StartsWith("[")) { cat = line.Trim('[', ']'); continue; }
                int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                if (cat == identifier && eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 3);
            }
            return d;
        }

        public static void Save()
        {
            var w = new List<string>();
            foreach (var c in Categories)
            {
                w.Add("[" + c.Identifier + "]");
                // Values go out as JSON text, where MelonLoader writes TOML; a string keeps its
                // JSON quotes.
                foreach (var e in c.Entries) w.Add(e.Identifier + " = " + JsonSerializer.Serialize(e.BoxedValue, e.BoxedValue.GetType()));
            }
            string dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(FilePath, w);
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _saved;
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> saved) { Identifier = identifier; _saved = saved; }

        public string Identifier { get; }

        // The saved value where the file holds one that reads as a T, else the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            T v = default_value;
            if (_saved.TryGetValue(identifier, out var text))
                try { v = JsonSerializer.Deserialize<T>(text); } catch (JsonException) { }
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = v };
            Entries.Add(e);
            return e;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }
}
