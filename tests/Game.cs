// Plays the game's part for the tests, as example/ does: defs, a map, the config folder, the mod constructed on
// the repo's folder, the host's startup step, and the settings window used through clicks and typed text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CustomAllow;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static readonly ThingDef Steel = new ThingDef { defName = "Steel", label = "steel", everStorable = true };
    public static readonly ThingDef Wood  = new ThingDef { defName = "WoodLog", label = "wood", everStorable = true };
    public static readonly SpecialThingFilterDef Rotten    = new SpecialThingFilterDef { defName = "AllowRotten", label = "rotten" };
    public static readonly SpecialThingFilterDef Smeltable = new SpecialThingFilterDef { defName = "AllowSmeltable", label = "smeltable" };
    public static string Config;
    public static List<string> Lines => UIHost.Output;

    static Game()
    {
        DefDatabase<ThingDef>.Add(Steel);
        DefDatabase<ThingDef>.Add(Wood);
        DefDatabase<ThingDef>.Add(new ThingDef { defName = "Wall", label = "wall" });
        DefDatabase<SpecialThingFilterDef>.Add(Rotten);
        DefDatabase<SpecialThingFilterDef>.Add(Smeltable);
    }

    /// <summary>A new game start, as a new process has it, on the given config folder or a fresh one.</summary>
    public static CustomAllowMod Construct(string config = null)
    {
        foreach (var name in new[] { "_fixedFilter", "_allowFilter", "_forbidFilter" })
            typeof(CustomAllowMod).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        CustomAllowMod.Presets = null;
        CustomAllowMod.PendingSettingsTab = null;
        Find.WindowStack = new WindowStack();
        Messages.Shown.Clear();
        Log.Errors.Clear();
        Current.ProgramState = ProgramState.Playing;
        Find.CurrentMap = new Map();
        Find.CurrentMap.areaManager.AllAreas.Add(new Area(1, "Home"));
        Find.CurrentMap.areaManager.AllAreas.Add(new Area(2, "Kitchen"));
        GenFilePaths.ConfigFolderPath = Config = config ?? Directory.CreateTempSubdirectory().FullName;
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "About", "About.xml"))) root = root.Parent;
        return new CustomAllowMod(new ModContentPack(root.FullName));
    }

    public static CustomAllowMod Start(string config = null)
    {
        var mod = Construct(config);
        StaticConstructorOnStartupUtility.CallAll();
        Open(mod);
        return mod;
    }

    public static void Open(Mod mod)
    {
        Find.WindowStack.Add(new Dialog_ModSettings(mod));
        UIHost.Frame();
    }

    /// <summary>Clicks the middle of the first drawn widget of that kind and text.</summary>
    public static void Click(string kind, string text)
    {
        var line = Lines.First(l => l.StartsWith(kind) && l.EndsWith("\"" + text + "\""));
        var m = Regex.Match(line, @" (-?\d+),(-?\d+) (\d+)x(\d+) ");
        float Num(int i) => float.Parse(m.Groups[i].Value);
        UIHost.Click(Num(1) + Num(3) / 2f, Num(2) + Num(4) / 2f);
        UIHost.Frame();
    }

    public static void Type(string text)
    {
        UIHost.Type(text);
        UIHost.Frame();
    }

    public static bool Shows(string text) => Lines.Any(l => l.EndsWith("\"" + text + "\""));

    public static string SettingsFile => File.ReadAllText(Directory.GetFiles(Config, "Mod_*.xml").Single());
}
