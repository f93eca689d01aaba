// Stand-in for MelonLoader, the mod loader that hosts both mods inside the game: the mod base
// class, the logger (to standard output), the preferences (a TOML file through Tomlet) and the
// MelonInfo attribute a loader reads. Only what the mods and the host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; }

        protected MelonMod()
        {
            var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(GetType().Assembly, typeof(MelonInfoAttribute));
            LoggerInstance = new MelonLogger.Instance(info != null ? info.Name : GetType().Name);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }

        /// <summary>
        /// The author argument is dropped here; MelonLoader's own attribute keeps it as its Author
        /// property.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes only the bare text to standard output; MelonLoader's logger also stamps each line
        /// with the time and copies it to its log file.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[WARNING] " + text);
        public static void Error(string text) => Console.WriteLine("[ERROR] " + text);

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => MelonLogger.Msg("[" + _name + "] " + text);
        }
    }

    public static class MelonPreferences
    {
        // The file the preferences are saved to and loaded from; a host may point it elsewhere.
        public static string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");

        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static TomlDocument _saved;

        internal static TomlDocument Saved
        {
            get
            {
                if (_saved == null)
                    _saved = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
                return _saved;
            }
        }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            return GetCategory(identifier) ?? Add(new MelonPreferences_Category(identifier));
        }

        private static MelonPreferences_Category Add(MelonPreferences_Category category)
        {
            Categories.Add(category);
            return category;
        }

        public static MelonPreferences_Category GetCategory(string identifier)
        {
            return Categories.Find(c => c.Identifier == identifier);
        }

        public static void Save()
        {
            foreach (var category in Categories)
            {
                var table = Saved.ContainsKey(category.Identifier) ? Saved.GetSubTable(category.Identifier) : new TomlTable();
                table.ForceNoInline = true;
                foreach (var entry in category.Entries)
                    table.PutValue(entry.Identifier, entry.ToToml(), true);
                Saved.PutValue(category.Identifier, table, true);
            }
            string dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, Saved.SerializedValue);
        }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>
        /// display_name is ignored here, while MelonLoader stores it on the entry as its
        /// DisplayName.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            var existing = Entries.Find(e => e.Identifier == identifier) as MelonPreferences_Entry<T>;
            if (existing != null) return existing;
            var entry = new MelonPreferences_Entry<T>(this, identifier, default_value);
            entry.Load();
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public MelonPreferences_Category Category { get; protected set; }
        public string Identifier { get; protected set; }
        internal abstract void Load();
        internal abstract TomlValue ToToml();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T value)
        {
            Category = category;
            Identifier = identifier;
            Value = value;
        }

        // Takes the saved value when the file has one for this entry; a value that doesn't read
        // as T leaves the current one.
        internal override void Load()
        {
            var saved = MelonPreferences.Saved;
            if (!saved.ContainsKey(Category.Identifier)) return;
            var table = saved.GetSubTable(Category.Identifier);
            if (!table.TryGetValue(Identifier, out var value)) return;
            try { Value = (T)Convert.ChangeType(TomletMain.To(ReadType(value), value), typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }

        private static Type ReadType(TomlValue value) => value is TomlBoolean ? typeof(bool) : value is TomlLong ? typeof(long) : value is TomlString ? typeof(string) : typeof(double);

        // A float is written as the shortest decimal that reads back as the same float.
        internal override TomlValue ToToml() => Value is float f
            ? TomletMain.ValueFrom(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
            : TomletMain.ValueFrom(typeof(T), Value);
    }
}
