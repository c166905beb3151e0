/*
 * Keeps two item filters, one for the Allow tab and one for the Forbid tab, and stores each as def
 * names, disabled special-filter names, hit-point and quality ranges, an area id with a cached
 * label, and a preset name. InitFilters builds the static ThingFilter objects from these settings
 * once. The settings window then edits them, and SyncToSettings copies them back at the end of
 * every draw and before each write. Each filter's change callback clears its tab's preset name,
 * except while a rebuild or preset load sets the suppression flag. Presets pass to and from
 * PresetManager through MakePresetFromCurrent and ApplyPresetToTab.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace CustomAllow
{
    // =========================================================
    // Settings class
    // =========================================================
    public class CustomAllowSettings : ModSettings
    {
        /// <summary>
        /// Def names of ThingDefs allowed in the Allow tab's filter; BuildFilter looks each one up
        /// by name and drops any name that no longer resolves.
        /// </summary>
        public List<string> allowDefs            = new List<string>();
        public List<string> forbidDefs           = new List<string>();
        /// <summary>
        /// Names of configurable special filters switched off for the tab; any configurable special
        /// filter not named here is restored as allowed.
        /// </summary>
        public List<string> allowDisallowedSpecial  = new List<string>();
        public List<string> forbidDisallowedSpecial = new List<string>();
        /// <summary>
        /// -1 means no area, which the selector shows as the whole map; other values are Area.ID
        /// values looked up on the current map.
        /// </summary>
        public int   allowAreaId  = -1;
        public int   forbidAreaId = -1;
        /// <summary>
        /// Hit-point bounds as fractions of maximum, so the defaults 0 and 1 admit every hit-point
        /// level.
        /// </summary>
        public float allowHitMin   = 0f,   allowHitMax   = 1f;
        public float forbidHitMin  = 0f,   forbidHitMax  = 1f;
        /// <summary>
        /// Quality bounds kept as ints and cast to QualityCategory when a filter is
        /// rebuilt from them.
        /// </summary>
        public int   allowQualMin  = 0,    allowQualMax  = 6;
        public int   forbidQualMin = 0,    forbidQualMax = 6;
        /// <summary>
        /// Name of the preset last loaded into the tab; it is emptied when the tab's filter or area
        /// is edited, and an empty value is shown as "-".
        /// </summary>
        public string allowPresetName  = "";
        public string forbidPresetName = "";

        // Cached area display labels — survive save/load so menu shows correct name
        public string allowAreaLabel  = null;
        public string forbidAreaLabel = null;

        /// <summary>
        /// The same method runs for both saving and loading, so renaming a key or changing a
        /// default makes earlier saved values fall back to that default.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Collections.Look(ref allowDefs,  "allowDefs",  LookMode.Value);
            Scribe_Collections.Look(ref forbidDefs, "forbidDefs", LookMode.Value);
            Scribe_Collections.Look(ref allowDisallowedSpecial,  "allowDisallowedSpecial",  LookMode.Value);
            Scribe_Collections.Look(ref forbidDisallowedSpecial, "forbidDisallowedSpecial", LookMode.Value);
            Scribe_Values.Look(ref allowAreaId,  "allowAreaId",  -1);
            Scribe_Values.Look(ref forbidAreaId, "forbidAreaId", -1);
            Scribe_Values.Look(ref allowPresetName,  "allowPresetName",  "");
            Scribe_Values.Look(ref forbidPresetName, "forbidPresetName", "");
            Scribe_Values.Look(ref allowAreaLabel,  "allowAreaLabel",  null);
            Scribe_Values.Look(ref forbidAreaLabel, "forbidAreaLabel", null);
            Scribe_Values.Look(ref allowHitMin,   "allowHitMin",   0f);
            Scribe_Values.Look(ref allowHitMax,   "allowHitMax",   1f);
            Scribe_Values.Look(ref forbidHitMin,  "forbidHitMin",  0f);
            Scribe_Values.Look(ref forbidHitMax,  "forbidHitMax",  1f);
            Scribe_Values.Look(ref allowQualMin,   "allowQualMin",   0);
            Scribe_Values.Look(ref allowQualMax,   "allowQualMax",   6);
            Scribe_Values.Look(ref forbidQualMin,  "forbidQualMin",  0);
            Scribe_Values.Look(ref forbidQualMax,  "forbidQualMax",  6);
            // Replaces any list that comes back null after loading, so BuildFilter and Contains
            // can use the lists without null checks.
            if (allowDefs            == null) allowDefs            = new List<string>();
            if (forbidDefs           == null) forbidDefs           = new List<string>();
            if (allowDisallowedSpecial  == null) allowDisallowedSpecial  = new List<string>();
            if (forbidDisallowedSpecial == null) forbidDisallowedSpecial = new List<string>();
        }
    }

    // =========================================================
    // Mod (options tabs)
    // =========================================================
    public class CustomAllowMod : Mod
    {
        /// <summary>
        /// Assigned in the constructor; every static member reads settings through it, so none of
        /// them work before the mod is constructed.
        /// </summary>
        public static CustomAllowSettings Settings;

        // Separate filters for Allow and Forbid tabs
        private static ThingFilter _allowFilter;
        private static ThingFilter _forbidFilter;
        /// <summary>
        /// Parent filter handed to the filter UI to limit which things are offered; nothing here
        /// modifies it.
        /// </summary>
        private static ThingFilter _fixedFilter;

        /// <summary>
        /// Per-tab UI state for the filter tree, created on first draw so each tab keeps its own
        /// view.
        /// </summary>
        private ThingFilterUI.UIState _allowUIState;
        private ThingFilterUI.UIState _forbidUIState;

        /// <summary>
        /// Tab currently drawn; changed by the tab buttons or by a pending request.
        /// </summary>
        private SettingsTab _tab = SettingsTab.Allow;

        /// <summary>
        /// Request to open a given tab; the next settings draw applies it once and resets it to
        /// null.
        /// </summary>
        public static SettingsTab? PendingSettingsTab = null;

        /// <summary>
        /// Shared in-memory preset list, null until first loaded by the settings window or the
        /// preset dialog; every change is followed by saving the whole list.
        /// </summary>
        public static List<CustomAllowPreset> Presets;

        public CustomAllowMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<CustomAllowSettings>();
        }

        public enum SettingsTab { Allow, Forbid }

        public override string SettingsCategory() => "CustomAllow_MainButton".Translate();

        /// <summary>
        /// True only after InitFilters has built all three filters; the settings window draws
        /// nothing but a notice until then.
        /// </summary>
        public static bool FiltersReady =>
            _fixedFilter != null && _allowFilter != null && _forbidFilter != null;

        public static void InitFilters()
        {
            // Returns early once the filters exist, so repeated calls through the accessors never
            // rebuild them and discard edits.
            if (_fixedFilter != null && _allowFilter != null && _forbidFilter != null) return;

            // If building the storable-only filter throws, a filter that allows everything is used
            // instead, so the UI still has a parent filter.
            try { _fixedFilter = ThingFilter.CreateOnlyEverStorableThingFilter(); }
            catch
            {
                _fixedFilter = new ThingFilter();
                _fixedFilter.SetAllowAll(null);
            }

            // BuildFilter's SetAllow calls fire each filter's change callback; without the flag,
            // building the filters at startup would blank both saved preset names.
            _suppressFilterCallback = true;
            _allowFilter  = BuildFilter(Settings.allowDefs,  Settings.allowDisallowedSpecial,
                                        Settings.allowHitMin,  Settings.allowHitMax,
                                        Settings.allowQualMin, Settings.allowQualMax, SettingsTab.Allow);
            _forbidFilter = BuildFilter(Settings.forbidDefs, Settings.forbidDisallowedSpecial,
                                        Settings.forbidHitMin,  Settings.forbidHitMax,
                                        Settings.forbidQualMin, Settings.forbidQualMax, SettingsTab.Forbid);
            _suppressFilterCallback = false;
        }

        /// <summary>
        /// Starts from an empty filter, allows each resolvable def, sets both ranges, then sets
        /// every configurable special filter. The callback captures the tab, so later user edits
        /// clear the right preset name.
        /// </summary>
        private static ThingFilter BuildFilter(
            List<string> defs, List<string> disallowedSpecial,
            float hitMin, float hitMax, int qualMin, int qualMax,
            SettingsTab tab)
        {
            var f = new ThingFilter(() => OnFilterChanged(tab));
            // Both ranges are marked configurable so the filter window offers them for editing.
            f.allowedHitPointsConfigurable = true;
            f.allowedQualitiesConfigurable = true;
            // Clearing first means only the listed defs end up allowed, whatever the filter held
            // before.
            f.SetDisallowAll(null);
            foreach (var defName in defs)
            {
                // Names that no longer resolve are skipped, and the next SyncToSettings rewrites
                // the list without them.
                var td = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
                if (td != null) f.SetAllow(td, true);
            }
            f.AllowedHitPointsPercents = new FloatRange(hitMin, hitMax);
            f.AllowedQualityLevels     = new QualityRange((QualityCategory)qualMin, (QualityCategory)qualMax);
                // Restore user-disallowed specials — filter is empty here, all default to allowed,
                // fixed filter is never modified.
                var allSpecials = DefDatabase<SpecialThingFilterDef>.AllDefsListForReading;

                // Non-configurable special filters are skipped and keep whatever state the filter
                // already gave them.
                foreach (var sf in allSpecials)
                {
                    if (!sf.configurable) continue;
                    // For example, if the list holds one name, that special filter is disallowed
                    // and every other configurable one is allowed.
                    bool wouldBeDisallowed = disallowedSpecial.Contains(sf.defName);
                    f.SetAllow(sf, !wouldBeDisallowed);
                }
            return f;
        }

        /// <summary>
        /// Both accessors build the filters on first use, so callers get a filter object rather
        /// than null once Settings is set.
        /// </summary>
        public static ThingFilter GetAllowFilter()  { InitFilters(); return _allowFilter; }
        public static ThingFilter GetForbidFilter() { InitFilters(); return _forbidFilter; }

        /// <summary>
        /// Copies each built filter's state into the settings fields, replacing the def and
        /// special-filter lists with new ones; a tab whose filter is not built yet keeps its stored
        /// values.
        /// </summary>
        public static void SyncToSettings()
        {
            if (_allowFilter != null)
            {
                Settings.allowDefs  = _allowFilter.AllowedThingDefs.Select(d => d.defName).ToList();
                Settings.allowHitMin  = _allowFilter.AllowedHitPointsPercents.min;
                Settings.allowHitMax  = _allowFilter.AllowedHitPointsPercents.max;
                Settings.allowQualMin = (int)_allowFilter.AllowedQualityLevels.min;
                Settings.allowQualMax = (int)_allowFilter.AllowedQualityLevels.max;
                // Uses the same helper as presets, so settings and presets store special filters
                // in the same form.
                Settings.allowDisallowedSpecial = PresetManager.GetDisallowedSpecialFilters(_allowFilter);
            }
            if (_forbidFilter != null)
            {
                Settings.forbidDefs  = _forbidFilter.AllowedThingDefs.Select(d => d.defName).ToList();
                Settings.forbidHitMin  = _forbidFilter.AllowedHitPointsPercents.min;
                Settings.forbidHitMax  = _forbidFilter.AllowedHitPointsPercents.max;
                Settings.forbidQualMin = (int)_forbidFilter.AllowedQualityLevels.min;
                Settings.forbidQualMax = (int)_forbidFilter.AllowedQualityLevels.max;
                Settings.forbidDisallowedSpecial = PresetManager.GetDisallowedSpecialFilters(_forbidFilter);
            }
        }

        /// <summary>
        /// One flag shared by both tabs; it is true only around programmatic filter changes.
        /// </summary>
        private static bool _suppressFilterCallback = false;

        /// <summary>
        /// A user edit blanks the tab's preset name, so the save bar shows "-" once the filter no
        /// longer matches the loaded preset.
        /// </summary>
        public static void OnFilterChanged(SettingsTab tab)
        {
            if (_suppressFilterCallback) return;
            if (tab == SettingsTab.Allow) Settings.allowPresetName  = "";
            else                          Settings.forbidPresetName = "";
        }

        /// <summary>
        /// Syncing before the base write makes the latest edits to the filter objects reach disk.
        /// </summary>
        public override void WriteSettings() { SyncToSettings(); base.WriteSettings(); }

        public static CustomAllowPreset MakePresetFromCurrent(string name, SettingsTab tab)
        {
            SyncToSettings();
            // The preset is built from the live filter of the chosen tab together with that tab's
            // stored area id.
            var filter = (tab == SettingsTab.Allow) ? _allowFilter : _forbidFilter;
            int areaId = (tab == SettingsTab.Allow) ? Settings.allowAreaId : Settings.forbidAreaId;
            return PresetManager.FromFilter(name, filter, areaId);
        }

        public static void ApplyPresetToTab(CustomAllowPreset p, SettingsTab tab)
        {
            // Ensures the target filter exists even if the settings window has not been drawn yet.
            InitFilters();

            // Suppress OnFilterChanged while loading — prevents save-bar reset
            _suppressFilterCallback = true;

            var filter = (tab == SettingsTab.Allow) ? _allowFilter : _forbidFilter;
            PresetManager.ApplyToFilter(p, filter);

            // Cleared again so that later user edits still blank the preset name.
            _suppressFilterCallback = false;

            // Set after applying, while the callback can no longer blank it, so the loaded name
            // stays.
            if (tab == SettingsTab.Allow) { Settings.allowAreaId  = p.areaId; Settings.allowPresetName  = p.name; }
            else                          { Settings.forbidAreaId = p.areaId; Settings.forbidPresetName = p.name; }

            // Cache the resolved area label so menu can show it on next open
            string areaLabel = null;
            // The label is resolved only for a real area id; the null-conditional chain yields
            // null when there is no map or no such area, for example id 5 on a map without area 5.
            if (p.areaId >= 0)
            {
                var map    = Find.CurrentMap;
                areaLabel  = map?.areaManager?.AllAreas
                    ?.Find(a => a.ID == p.areaId)?.Label; // null if area doesn't exist on current map
            }
            if (tab == SettingsTab.Allow)  Settings.allowAreaLabel  = areaLabel;
            else                           Settings.forbidAreaLabel = areaLabel;

            // Write settings to disk now, with the applied filter — don't wait for window to close
            SyncToSettings(); Settings.Write();
        }

        /// <summary>
        /// Clears both the name and the cached label for the tab and writes settings to disk at
        /// once.
        /// </summary>
        public static void InvalidatePresetName(SettingsTab tab)
        {
            if (tab == SettingsTab.Allow)  { Settings.allowPresetName  = ""; Settings.allowAreaLabel  = null; }
            else                           { Settings.forbidPresetName = ""; Settings.forbidAreaLabel = null; }
            Settings.Write();
        }

        /// <summary>
        /// For example, an empty name returns "-".
        /// </summary>
        public static string GetPresetDisplay(SettingsTab tab)
        {
            string n = tab == SettingsTab.Allow ? Settings.allowPresetName : Settings.forbidPresetName;
            return string.IsNullOrEmpty(n) ? "-" : n;
        }

        // ---- GUI ----

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // Area selection needs a map and the filter UI needs the built filters, so outside a
            // running game only a notice is shown.
            if (Current.ProgramState != ProgramState.Playing || !FiltersReady)
            {
                Widgets.Label(inRect.ContractedBy(8f), "CustomAllow_NeedGame".Translate());
                return;
            }

            // The pending tab is applied once and then cleared, so the user can still switch tabs
            // afterwards.
            if (PendingSettingsTab.HasValue) { _tab = PendingSettingsTab.Value; PendingSettingsTab = null; }

            if (_allowUIState  == null) _allowUIState  = new ThingFilterUI.UIState();
            if (_forbidUIState == null) _forbidUIState = new ThingFilterUI.UIState();
            // Presets are read from disk on first draw only; after that the shared list is reused.
            if (Presets        == null) Presets = PresetManager.Load();

            // Splits the width between the two tab buttons with a 4-unit gap, e.g. width 604 gives
            // halves of 300 with the second button at x + 304.
            float half = (inRect.width - 4f) / 2f;
            DrawTabBtn(new Rect(inRect.x,              inRect.y, half, 32f), "CustomAllow_Tab_CustomAllow".Translate(),  SettingsTab.Allow);
            DrawTabBtn(new Rect(inRect.x + half + 4f,  inRect.y, half, 32f), "CustomAllow_Tab_CustomForbid".Translate(), SettingsTab.Forbid);

            // Content starts below the 32-unit tab row plus a 4-unit gap.
            var contentRect = new Rect(inRect.x, inRect.y + 36f, inRect.width, inRect.height - 36f);
            Widgets.DrawMenuSection(contentRect);
            contentRect = contentRect.ContractedBy(4f);

            if (_tab == SettingsTab.Allow)
                DrawPanel(contentRect, _allowFilter,  _allowUIState,  SettingsTab.Allow);
            else
                DrawPanel(contentRect, _forbidFilter, _forbidUIState, SettingsTab.Forbid);

            // Keeps the settings fields current every frame, so writes triggered from the area
            // menu or preset loading carry the latest filter state.
            SyncToSettings();
        }

        private void DrawTabBtn(Rect r, string label, SettingsTab tab)
        {
            bool sel = _tab == tab;
            // The selected tab is filled blue and the other dark grey; clicking anywhere in the
            // box switches tabs.
            Widgets.DrawBoxSolid(r, sel ? new Color(.3f, .5f, .8f, .9f) : new Color(.2f, .2f, .2f, .6f));
            if (Widgets.ButtonInvisible(r)) _tab = tab;
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(r, label);
            // Text.Anchor is global GUI state, so it is reset to keep later labels left-aligned.
            Text.Anchor = TextAnchor.UpperLeft;
        }

        private void DrawPanel(Rect r, ThingFilter filter, ThingFilterUI.UIState uiState, SettingsTab tab)
        {
            // Area row at top, save bar at bottom, filter in between: with r.height 500 the filter
            // area is 500 - 30 - 4 - 34 - 4 = 428 high.
            const float selH = 30f, bottomH = 34f;
            DrawAreaSelector(new Rect(r.x, r.y, r.width, selH), tab);
            // Passing the fixed filter as parent limits the listed things to storable ones, or to
            // everything when the fallback is used.
            ThingFilterUI.DoThingFilterConfigWindow(
                new Rect(r.x, r.y + selH + 4f, r.width, r.height - selH - 4f - bottomH - 4f),
                uiState, filter, _fixedFilter, 1, null, null, false);
            DrawSaveBar(new Rect(r.x, r.yMax - bottomH, r.width, bottomH), tab);
        }

        private void DrawAreaSelector(Rect r, SettingsTab tab)
        {
            int    areaId    = tab == SettingsTab.Allow ? Settings.allowAreaId    : Settings.forbidAreaId;
            var    map       = Find.CurrentMap;
            string cachedLabel = tab == SettingsTab.Allow ? Settings.allowAreaLabel : Settings.forbidAreaLabel;
            // Default text: whole map for a negative id, otherwise "no area selected", which
            // remains when there is no map.
            string areaLabel  = areaId < 0
                ? "CustomAllow_WholeMap".Translate().ToString()
                : "CustomAllow_NoAreaSelected".Translate().ToString();
            if (map != null && areaId >= 0)
            {
                // If the area is gone from the map, the cached label is shown with a short "gone"
                // note, so a deleted area still shows its old name.
                var area = map.areaManager.AllAreas.Find(a => a.ID == areaId);
                if (area != null)
                    areaLabel = area.Label;
                else
                {
                    // Show cached label if available, otherwise "?"
                    string shown = string.IsNullOrEmpty(cachedLabel) ? "?" : cachedLabel;
                    areaLabel = shown + " - " + "CustomAllow_AreaGoneShort".Translate();
                }
            }
            string lkey = tab == SettingsTab.Allow ? "CustomAllowAll_Area" : "CustomForbid_Area";
            Widgets.Label(new Rect(r.x, r.y + 4f, r.width - 184f, r.height), lkey.Translate() + ": " + areaLabel);
            if (Widgets.ButtonText(new Rect(r.xMax - 180f, r.y, 180f, r.height - 2f), "CustomAllow_SelectArea".Translate()))
            {
                // The area menu needs a map, so without one the click is rejected and the draw
                // ends here.
                if (map == null) { Messages.Message("CustomAllow_NoMap".Translate(), MessageTypeDefOf.RejectInput, true); return; }
                // A null area from the menu stores -1 (whole map); any pick also clears the tab's
                // preset name and writes settings at once.
                AreaUtility.MakeAllowedAreaListFloatMenu(delegate(Area area)
                {
                    if (tab == SettingsTab.Allow) { Settings.allowAreaId  = area?.ID ?? -1; Settings.allowAreaLabel  = area?.Label; Settings.allowPresetName  = ""; }
                    else                          { Settings.forbidAreaId = area?.ID ?? -1; Settings.forbidAreaLabel = area?.Label; Settings.forbidPresetName = ""; }
                    Settings.Write();
                }, true, true, map);
            }
        }

        private void DrawSaveBar(Rect r, SettingsTab tab)
        {
            const float sw = 80f;
            // Opens the preset dialog bound to the tab being shown.
            if (Widgets.ButtonText(new Rect(r.x, r.y, sw, r.height), "CustomAllow_Save".Translate())) { Find.WindowStack.Add(new Dialog_PresetManager(tab)); }
            if (Widgets.ButtonText(new Rect(r.x + sw + 4f, r.y, sw, r.height), "CustomAllow_Load".Translate()))
            {
                // Each menu option applies the chosen preset to the current tab, whichever tab it
                // was saved from, since presets carry no tab.
                if (Presets == null || Presets.Count == 0) { Messages.Message("CustomAllow_NoSaves".Translate(), MessageTypeDefOf.RejectInput, true); return; }
                var opts = Presets.Select(p =>
                    new FloatMenuOption(p.name, delegate { ApplyPresetToTab(p, tab); Messages.Message("CustomAllow_Loaded".Translate(p.name), MessageTypeDefOf.PositiveEvent, true); })).ToList();
                Find.WindowStack.Add(new FloatMenu(opts));
            }
            string cur = (tab == SettingsTab.Allow) ? Settings.allowPresetName : Settings.forbidPresetName;
            string curLbl = string.IsNullOrEmpty(cur) ? "-" : cur;
            // The label starts after two 80-unit buttons and their gaps, at x + 172.
            float cx = r.x + sw * 2f + 8f + 4f;
            // GUI.color and Text.Font are global, so both are restored after the grey tiny label.
            GUI.color = Color.grey; Text.Font = GameFont.Tiny;
            Widgets.Label(new Rect(cx, r.y + 4f, r.xMax - cx, r.height), "CustomAllow_CurrentPreset".Translate(curLbl));
            Text.Font = GameFont.Small; GUI.color = Color.white;
        }
    }
}
