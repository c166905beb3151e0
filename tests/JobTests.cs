// One short test a job of ../shared/JOBS.md, then the rules the jobs rest on, through the mod as the game joins it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CustomAllow;
using RimWorld;
using Verse;
using Xunit;
using static Game;

/// <summary>
/// Checks the mod's jobs end to end by driving it through the Game helpers rather than calling the
/// settings window directly. Construct resets the mod's statics and builds a new mod on a config
/// folder; passing the same folder back stands for a restart that reads what was written there.
/// Start also runs the startup step and opens the settings window, and Click and Type then act on
/// the drawn widgets. The tests share static state, which is why parallel runs are turned off.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Re-read on every access, so a test never holds settings left over from an earlier Construct.
    /// </summary>
    private static CustomAllowSettings S => CustomAllowMod.Settings;
    /// <summary>
    /// Sorted so comparisons ignore the filter's order, e.g. {WoodLog, Steel} gives ["Steel",
    /// "WoodLog"].
    /// </summary>
    private static List<string> Names(ThingFilter f) => f.AllowedThingDefs.Select(d => d.defName).OrderBy(n => n).ToList();

    [Fact] // J1
    public void SavedSettingsComeBackAndNoFileGivesDefaults()
    {
        Construct();
        // A fresh folder gives the defaults: area -1 (whole map), forbid hit points up to 1, allow
        // quality up to 6, a blank preset name, no area label and no defs.
        Assert.Equal((-1, 1f, 6, "", null, 0), (S.allowAreaId, S.forbidHitMax, S.allowQualMax, S.forbidPresetName, S.allowAreaLabel, S.allowDefs.Count));
        S.allowDefs = new List<string> { "Steel" };              S.forbidDefs = new List<string> { "WoodLog" };
        S.allowDisallowedSpecial = new List<string> { "AllowRotten" }; S.forbidDisallowedSpecial = new List<string> { "AllowSmeltable" };
        S.allowHitMin = .25f; S.forbidHitMax = .75f; S.allowQualMin = 2; S.forbidQualMax = 4;
        S.allowAreaId = 2; S.allowAreaLabel = "Kitchen"; S.forbidAreaId = 7; S.forbidAreaLabel = "Old";
        S.allowPresetName = "A"; S.forbidPresetName = "F";
        S.Write();

        // Reusing the folder reads back what Write saved above.
        Construct(Config);
        Assert.Equal(new[] { "Steel" }, S.allowDefs);
        Assert.Equal(new[] { "WoodLog" }, S.forbidDefs);
        Assert.Equal(new[] { "AllowRotten" }, S.allowDisallowedSpecial);
        Assert.Equal(new[] { "AllowSmeltable" }, S.forbidDisallowedSpecial);
        Assert.Equal((.25f, .75f, 2, 4), (S.allowHitMin, S.forbidHitMax, S.allowQualMin, S.forbidQualMax));
        // Area 7 matches no area on the map, yet it comes back, so loading does not check ids
        // against the map.
        Assert.Equal((2, "Kitchen", 7, "Old", "A", "F"), (S.allowAreaId, S.allowAreaLabel, S.forbidAreaId, S.forbidAreaLabel, S.allowPresetName, S.forbidPresetName));
    }

    [Fact]
    public void TextsComeFromTheLanguageFile()
    {
        var mod = Start();
        Assert.Equal("Custom Allow", mod.SettingsCategory());
        Assert.True(Shows("Preset: -"));
    }

    [Fact] // J2, and a saved def that no longer resolves is left out of the next write
    public void StartupBuildsFiltersFromSavedSettings()
    {
        Construct();
        // "Gone" is not in the DefDatabase.
        S.allowDefs = new List<string> { "Steel", "WoodLog", "Gone" };
        S.allowDisallowedSpecial = new List<string> { "AllowRotten" };
        S.allowHitMin = .2f; S.allowHitMax = .8f; S.allowQualMin = 2; S.allowQualMax = 5; S.allowPresetName = "P";
        S.Write();

        var mod = Construct(Config);
        // The filters are built only by the startup step, not by the constructor.
        Assert.False(CustomAllowMod.FiltersReady);
        StaticConstructorOnStartupUtility.CallAll();
        Assert.True(CustomAllowMod.FiltersReady);
        var f = CustomAllowMod.GetAllowFilter();
        Assert.Equal(new[] { "Steel", "WoodLog" }, Names(f));
        Assert.Equal((.2f, .8f), (f.AllowedHitPointsPercents.min, f.AllowedHitPointsPercents.max));
        // The quality numbers 2 and 5 become Normal and Masterwork.
        Assert.Equal((QualityCategory.Normal, QualityCategory.Masterwork), (f.AllowedQualityLevels.min, f.AllowedQualityLevels.max));
        // A special filter listed as disallowed is refused; one not listed, smeltable here, stays
        // allowed.
        Assert.False(f.Allows(Rotten));
        Assert.True(f.Allows(Smeltable));
        Assert.Equal("P", S.allowPresetName);

        mod.WriteSettings();
        Construct(Config);
        // Sorted because the written order need not match the order saved above.
        Assert.Equal(new[] { "Steel", "WoodLog" }, S.allowDefs.OrderBy(n => n));
    }

    [Fact] // J3
    public void OnlyTheNoticeIsDrawnOutsideAGameOrBeforeTheFilters()
    {
        var mod = Construct();
        // Outside a game, so the window shows only the notice even after the startup step.
        Current.ProgramState = ProgramState.Entry;
        StaticConstructorOnStartupUtility.CallAll();
        Open(mod);
        Assert.True(Shows("Load a game to edit the filters."));
        Assert.DoesNotContain(Lines, l => l.Contains("Select area"));

        // Playing, but with no startup step the filters are not ready, which also gives the
        // notice.
        Open(Construct());
        Assert.True(Shows("Load a game to edit the filters."));
        Assert.DoesNotContain(Lines, l => l.Contains("Select area"));
    }

    [Fact] // J4
    public void TabsShowTheirOwnFilterAndAPendingTabOpensOnce()
    {
        Start();
        Assert.True(Shows("Allow area: Whole map"));
        // Tab headers are drawn as labels, so clicking "Forbid" switches the tab.
        Click("Label", "Forbid");
        Assert.True(Shows("Forbid area: Whole map"));
        S.forbidPresetName = "Q";
        Click("Checkbox", "steel");
        Assert.Equal(new[] { "Steel" }, Names(CustomAllowMod.GetForbidFilter()));
        Assert.Equal("", S.forbidPresetName);
        // An edit on the Forbid tab leaves the allow filter untouched.
        Assert.Empty(Names(CustomAllowMod.GetAllowFilter()));

        // A pending tab is applied on the next frame.
        CustomAllowMod.PendingSettingsTab = CustomAllowMod.SettingsTab.Allow;
        UIHost.Frame();
        Assert.True(Shows("Allow area: Whole map"));
        Click("Label", "Forbid");
        // The click on Forbid still works after that frame, so the pending tab does not keep
        // forcing Allow.
        Assert.True(Shows("Forbid area: Whole map"));
    }

    [Fact] // J5, and an edit blanks only its own tab's preset name
    public void EditingAFilterReachesTheSettingsAndBlanksThePresetName()
    {
        Start();
        S.allowPresetName = "P"; S.forbidPresetName = "Q";
        Click("Checkbox", "steel");
        Assert.True(CustomAllowMod.GetAllowFilter().Allows(Steel));
        Assert.Equal(new[] { "Steel" }, S.allowDefs);
        // A blank preset name is shown as "-".
        Assert.True(Shows("Preset: -"));
        Assert.Equal("Q", S.forbidPresetName);

        Click("Checkbox", "smeltable");
        Assert.Equal(new[] { "AllowSmeltable" }, S.allowDisallowedSpecial);
        // The hit point range field holds "min~max"; the quality field uses names, and Good
        // becomes 3.
        Click("TextField", "0~1");
        Type("0.5~1");
        Click("TextField", "Awful~Legendary");
        Type("Good~Legendary");
        Assert.Equal((.5f, 3), (S.allowHitMin, S.allowQualMin));
    }

    [Fact] // J6
    public void ChoosingAnAreaStoresItAndWritesAtOnce()
    {
        Start();
        S.allowPresetName = "P";
        Click("Button", "Select area");
        // The menu offers "No area" plus every area on the map.
        Assert.True(Shows("No area") && Shows("Home") && Shows("Kitchen"));
        Click("Button", "Kitchen");
        Assert.Equal((2, "Kitchen", ""), (S.allowAreaId, S.allowAreaLabel, S.allowPresetName));
        Assert.True(Shows("Allow area: Kitchen"));
        // Read without closing the window, so choosing an area writes the file at once.
        Assert.Contains("<allowAreaId>2</allowAreaId>", SettingsFile);

        Click("Button", "Select area");
        Click("Button", "No area");
        // "No area" returns to -1 with no label, shown as the whole map.
        Assert.Equal((-1, null), (S.allowAreaId, S.allowAreaLabel));
        Assert.True(Shows("Allow area: Whole map"));

        Find.CurrentMap = null;
        Click("Button", "Select area");
        // With no map, the menu is refused with a message instead of opening.
        Assert.Equal(new[] { "RejectInput: No map is loaded." }, Messages.Shown);
    }

    [Fact]
    public void AnAreaGoneFromTheMapShowsItsCachedLabelOrAQuestionMark()
    {
        Start();
        // Id 9 matches neither map area (1 and 2).
        S.allowAreaId = 9; S.allowAreaLabel = "Old";
        UIHost.Frame();
        Assert.True(Shows("Allow area: Old - gone"));
        S.allowAreaLabel = null;
        UIHost.Frame();
        // With no cached label, a question mark stands in for the name.
        Assert.True(Shows("Allow area: ? - gone"));
    }

    [Fact] // J7, with a preset saved from the other tab
    public void LoadAppliesAPresetToTheShownTab()
    {
        Start();
        Click("Button", "Load");
        // Load is refused while there are no presets.
        Assert.Equal(new[] { "RejectInput: No presets saved yet." }, Messages.Shown);

        Click("Label", "Forbid");
        Click("Checkbox", "steel");
        // Specials start allowed, so this click disallows rotten.
        Click("Checkbox", "rotten");
        Click("Button", "Select area");
        Click("Button", "Kitchen");
        Click("Button", "Save");
        Assert.IsType<Dialog_PresetManager>(Find.WindowStack.Top);
        // The new name field starts empty, so it is found by empty text.
        Click("TextField", "");
        Type("Metal");
        Click("Button", "Save new");

        Click("Label", "Allow");
        // Cleared so that only the load message is checked.
        Messages.Shown.Clear();
        Click("Button", "Load");
        Click("Button", "Metal");
        var f = CustomAllowMod.GetAllowFilter();
        Assert.Equal(new[] { "Steel" }, Names(f));
        Assert.False(f.Allows(Rotten));
        // The preset carries the Forbid tab's state into the allow filter: steel, rotten refused,
        // smeltable still allowed.
        Assert.True(f.Allows(Smeltable));
        Assert.Equal((2, "Kitchen", "Metal"), (S.allowAreaId, S.allowAreaLabel, S.allowPresetName));
        Assert.True(Shows("Allow area: Kitchen") && Shows("Preset: Metal"));
        Assert.Equal(new[] { "PositiveEvent: Loaded preset Metal." }, Messages.Shown);
    }

    [Fact] // J8, with an empty name ignored and a name trimmed
    public void ThePresetDialogSavesANewPreset()
    {
        Start();
        Click("Checkbox", "steel");
        Click("Button", "Save");
        Click("Button", "Save new");
        // An empty name saves nothing and keeps the dialog open.
        Assert.Empty(CustomAllowMod.Presets);
        Assert.IsType<Dialog_PresetManager>(Find.WindowStack.Top);

        Click("TextField", "");
        Type("  Metal  ");
        Click("Button", "Save new");
        Assert.Equal("Metal", CustomAllowMod.Presets.Single().name);
        Assert.Equal(new[] { "Steel" }, CustomAllowMod.Presets[0].defs);
        Assert.Equal(new[] { "PositiveEvent: Saved preset Metal." }, Messages.Shown);
        // A successful save closes the dialog and returns to the settings window.
        Assert.IsType<Dialog_ModSettings>(Find.WindowStack.Top);
    }

    [Fact]
    public void OverwriteKeepsThePresetsPlaceAndDeleteLeavesTheDialogOpen()
    {
        Start();
        // Presets are added in memory only, without writing.
        CustomAllowMod.Presets.AddRange(new[] { "A", "B", "C" }.Select(n => new CustomAllowPreset { name = n }));
        Click("Checkbox", "steel");
        Click("Button", "Save");
        // The first Overwrite button belongs to A, so A takes the current defs and keeps its
        // place.
        Click("Button", "Overwrite");
        Assert.Equal(new[] { "A", "B", "C" }, CustomAllowMod.Presets.Select(p => p.name));
        Assert.Equal(new[] { "Steel" }, CustomAllowMod.Presets[0].defs);
        Assert.IsType<Dialog_ModSettings>(Find.WindowStack.Top);

        Click("Button", "Save");
        // The first X deletes A; reading from disk shows the deletion was written.
        Click("Button", "X");
        Assert.Equal(new[] { "B", "C" }, PresetManager.Load().Select(p => p.name));
        Assert.IsType<Dialog_PresetManager>(Find.WindowStack.Top);
    }

    [Fact] // J9, from an unreadable file
    public void PresetsOnDiskAreReadBackAndAnUnreadableFileIsRewritten()
    {
        Construct();
        // Construct first to get a folder, then corrupt the data file before Start reads it.
        File.WriteAllText(Path.Combine(Config, "CustomAllow_Data.xml"), "not xml");
        Start(Config);
        Assert.Empty(CustomAllowMod.Presets);
        // The unreadable file yields no presets plus a logged error.
        Assert.Contains(Log.Errors, e => e.StartsWith("[CustomAllow] Load"));

        Click("Button", "Save");
        Click("TextField", "");
        Type("A");
        Click("Button", "Save new");
        Start(Config);
        Assert.Equal("A", CustomAllowMod.Presets.Single().name);
        // Construct clears the log, so no error here means the save replaced the unreadable file.
        Assert.Empty(Log.Errors);
    }

    [Fact] // J10
    public void ClosingTheSettingsWindowWritesTheLatestState()
    {
        Start();
        Click("Checkbox", "steel");
        Click("Label", "Forbid");
        Click("Checkbox", "wood");
        // Nothing is written before Close; the reload shows both tabs' edits were saved.
        Click("Button", "Close");
        Construct(Config);
        Assert.Equal(new[] { "Steel" }, S.allowDefs);
        Assert.Equal(new[] { "WoodLog" }, S.forbidDefs);
    }

    [Fact] // J11
    public void PublicCallsForOtherMods()
    {
        Construct();
        // Even without the startup step a filter is returned, and the same instance on every call.
        var allow = CustomAllowMod.GetAllowFilter();
        Assert.Same(allow, CustomAllowMod.GetAllowFilter());
        Assert.NotSame(allow, CustomAllowMod.GetForbidFilter());
        allow.SetAllow(Steel, true);
        S.allowAreaId = 1;
        // The preset is taken from the allow filter and settings as they stand.
        var p = CustomAllowMod.MakePresetFromCurrent("M", CustomAllowMod.SettingsTab.Allow);
        Assert.Equal(new[] { "Steel" }, p.defs);
        Assert.Equal(1, p.areaId);

        CustomAllowMod.ApplyPresetToTab(p, CustomAllowMod.SettingsTab.Forbid);
        Assert.Equal(new[] { "Steel" }, Names(CustomAllowMod.GetForbidFilter()));
        // Applying sets the tab's preset name and looks up area 1 on the current map, where it is
        // Home.
        Assert.Equal(("M", "Home"), (CustomAllowMod.GetPresetDisplay(CustomAllowMod.SettingsTab.Forbid), S.forbidAreaLabel));

        CustomAllowMod.InvalidatePresetName(CustomAllowMod.SettingsTab.Forbid);
        Assert.Equal("-", CustomAllowMod.GetPresetDisplay(CustomAllowMod.SettingsTab.Forbid));
        // Reloading shows the forbid defs reached disk, with a blank name and no cached area
        // label.
        Construct(Config);
        Assert.Equal(("", null), (S.forbidPresetName, S.forbidAreaLabel));
        Assert.Equal(new[] { "Steel" }, S.forbidDefs);
    }
}
