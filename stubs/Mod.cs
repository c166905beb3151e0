// Stand-in for the game's API: the mod and its settings, their XML file in the config folder, the mod's keyed
// English strings, and the host's startup step that runs the [StaticConstructorOnStartup] classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Verse
{
    public class ModContentPack
    {
        public readonly string RootDir;
        public string FolderName => Path.GetFileName(RootDir.TrimEnd('/', '\\'));

        /// <summary>Reads the mod's Languages/English/Keyed/*.xml, as the host does when it loads the mod.</summary>
        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            string keyed = Path.Combine(rootDir, "Languages", "English", "Keyed");
            if (!Directory.Exists(keyed)) return;
            foreach (var file in Directory.GetFiles(keyed, "*.xml"))
                foreach (var e in XDocument.Load(file).Root.Elements())
                    Translator.keyed[e.Name.LocalName] = e.Value;
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }

        public Mod(ModContentPack content)
        {
            Content = content;
            StaticConstructorOnStartupUtility.modAssemblies.Add(GetType().Assembly);
        }

        /// <summary>Creates the settings once, reading the settings file when it exists.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                if (File.Exists(modSettings.FilePath))
                    Scribe.Run(LoadSaveMode.LoadingVars, XDocument.Load(modSettings.FilePath).Root, modSettings.ExposeData);
            }
            return (T)modSettings;
        }

        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(UnityEngine.Rect inRect) { }
        public virtual void WriteSettings() => modSettings?.Write();
    }

    public abstract class ModSettings
    {
        public Mod Mod;

        internal string FilePath =>
            Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + Mod.Content.FolderName + "_" + Mod.GetType().Name + ".xml");

        public virtual void ExposeData() { }

        public void Write()
        {
            var root = new XElement("SettingsBlock");
            Scribe.Run(LoadSaveMode.Saving, root, ExposeData);
            root.Save(FilePath);
        }
    }

    public static class GenFilePaths
    {
        private static string configFolderPath;

        /// <summary>Set by the host; the folder is created when it is set.</summary>
        public static string ConfigFolderPath
        {
            get => configFolderPath;
            set { configFolderPath = value; Directory.CreateDirectory(value); }
        }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }
    public enum LookMode { Undefined, Value }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement node;

        internal static void Run(LoadSaveMode runMode, XElement root, Action expose)
        {
            mode = runMode; node = root;
            try { expose(); }
            finally { mode = LoadSaveMode.Inactive; node = null; }
        }

        internal static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
        internal static T Parse<T>(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public static class Scribe_Values
    {
        /// <summary>Saves the value (a null is left out); loading gives the default when the value is missing.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default(T), bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
                Scribe.node.Add(new XElement(label, Scribe.Format(value)));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var e = Scribe.node.Element(label);
                value = e == null ? defaultValue : Scribe.Parse<T>(e.Value);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>Saves the list as li elements (a null list is left out); loading a missing list gives null.</summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving && list != null)
                Scribe.node.Add(new XElement(label, list.Select(v => new XElement("li", Scribe.Format(v)))));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                list = Scribe.node.Element(label)?.Elements("li").Select(e => Scribe.Parse<T>(e.Value)).ToList();
        }
    }

    public struct TaggedString
    {
        private readonly string rawText;
        public TaggedString(string rawText) { this.rawText = rawText; }
        public static implicit operator string(TaggedString s) => s.rawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => rawText;
    }

    public struct NamedArgument
    {
        public object arg;
        public static implicit operator NamedArgument(string s) => new NamedArgument { arg = s };
        public override string ToString() => arg?.ToString() ?? "";
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        /// <summary>A key with no text comes back as the key itself.</summary>
        public static TaggedString Translate(this string key) => keyed.TryGetValue(key, out var text) ? text : key;

        public static TaggedString Translate(this string key, NamedArgument arg1) =>
            key.Translate().ToString().Replace("{0}", arg1.ToString());
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class StaticConstructorOnStartupUtility
    {
        internal static readonly HashSet<Assembly> modAssemblies = new HashSet<Assembly>();
        private static readonly HashSet<Type> started = new HashSet<Type>();

        /// <summary>
        /// The host's step once the defs are in DefDatabase: runs the static constructor of every class in a
        /// mod's assembly that is marked [StaticConstructorOnStartup]. Each call stands for a new game start, so
        /// a constructor that already ran in this process is called again through its function pointer.
        /// </summary>
        public static unsafe void CallAll()
        {
            foreach (var type in modAssemblies.SelectMany(a => a.GetTypes()))
            {
                if (!type.IsDefined(typeof(StaticConstructorOnStartup), false)) continue;
                if (started.Add(type)) RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                else ((delegate*<void>)type.TypeInitializer.MethodHandle.GetFunctionPointer())();
            }
        }
    }
}
