// Plays the game's part for the mod: loads defs and a map, constructs the mod on the repo's folder, runs the
// startup step, opens the settings window, then reads commands from standard input, one a line:
//   click X Y   a click at that screen point
//   type TEXT   text typed into the text field last clicked
//   close       closes the top window; closing the settings window writes the settings and ends the program
// After each command it prints one frame of every open window, then any messages and log errors.
using System;
using System.Globalization;
using System.IO;
using CustomAllow;
using Verse;

string config = Path.Combine(Path.GetTempPath(), "CustomAllowExample");
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
    else if (args[i] == "--no-map" || args[i] == "--not-playing") continue;
    else { Console.Error.WriteLine("usage: Example [--config DIR] [--no-map] [--not-playing]"); return 2; }
}

void Thing(string name, string label, bool storable) =>
    DefDatabase<ThingDef>.Add(new ThingDef { defName = name, label = label, everStorable = storable });
Thing("Steel", "steel", true);
Thing("WoodLog", "wood", true);
Thing("MealSimple", "simple meal", true);
Thing("Apparel_Parka", "parka", true);
Thing("Wall", "wall", false);
DefDatabase<SpecialThingFilterDef>.Add(new SpecialThingFilterDef { defName = "AllowRotten", label = "allow rotten" });
DefDatabase<SpecialThingFilterDef>.Add(new SpecialThingFilterDef { defName = "AllowSmeltable", label = "allow smeltable" });
DefDatabase<SpecialThingFilterDef>.Add(new SpecialThingFilterDef { defName = "AllowPlantFood", label = "plant food", configurable = false });

GenFilePaths.ConfigFolderPath = config;
if (Array.IndexOf(args, "--no-map") < 0)
{
    Find.CurrentMap = new Map();
    Find.CurrentMap.areaManager.AllAreas.Add(new Area(1, "Home"));
    Find.CurrentMap.areaManager.AllAreas.Add(new Area(2, "Kitchen"));
    Find.CurrentMap.areaManager.AllAreas.Add(new Area(3, "Storage"));
}
if (Array.IndexOf(args, "--not-playing") < 0) Current.ProgramState = ProgramState.Playing;

// The mod's folder is the repo root: the one above this program that holds About/About.xml.
var root = new DirectoryInfo(AppContext.BaseDirectory);
while (!File.Exists(Path.Combine(root.FullName, "About", "About.xml"))) root = root.Parent;
var mod = new CustomAllowMod(new ModContentPack(root.FullName));
StaticConstructorOnStartupUtility.CallAll();
var settingsWindow = new Dialog_ModSettings(mod);
Find.WindowStack.Add(settingsWindow);

Console.WriteLine("config folder: " + config);
Show();
string line;
while (Find.WindowStack.IsOpen(settingsWindow) && (line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ');
    if (words[0] == "click" && words.Length == 3
        && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
        && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
        UIHost.Click(x, y);
    else if (line.StartsWith("type ")) UIHost.Type(line.Substring(5));
    else if (words[0] == "close") Find.WindowStack.Top.Close();
    else { Console.WriteLine("commands: click X Y | type TEXT | close"); continue; }
    Show();
}
return 0;

void Show()
{
    if (Find.WindowStack.IsOpen(settingsWindow)) Console.WriteLine(string.Join(Environment.NewLine, UIHost.Frame()));
    foreach (var m in Messages.Shown) Console.WriteLine("message " + m);
    foreach (var e in Log.Errors) Console.WriteLine("error " + e);
    Messages.Shown.Clear();
    Log.Errors.Clear();
    Console.WriteLine("--");
}
