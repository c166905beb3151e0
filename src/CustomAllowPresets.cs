/*
 * Stores named presets in one XML file in the game's config folder and converts between presets
 * and ThingFilter objects. Load and Save always read or write the whole list. FromFilter records a
 * filter's allowed defs, both ranges and its disallowed special filters, and ApplyToFilter
 * rebuilds a filter from those in the same order BuildFilter uses. The area id is stored with the
 * preset but not applied to the filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using RimWorld;
using Verse;

namespace CustomAllow
{
    /// <summary>
    /// Plain public fields with defaults so XmlSerializer can read and write the preset directly;
    /// the defaults match the full-range settings defaults.
    /// </summary>
    [Serializable]
    public class CustomAllowPreset
    {
        public string name = "";
        public List<string> defs = new List<string>();
        public List<string> disallowedSpecialFilters = new List<string>();
        public float hitMin = 0f, hitMax = 1f;
        public int qualMin = 0, qualMax = 6;
        /// <summary>
        /// -1 means the whole map; applying a preset copies this id into the tab's settings.
        /// </summary>
        public int areaId = -1;
    }

    [Serializable]
    [XmlRoot("CustomAllowPresets")]
    public class CustomAllowPresetFile
    {
        /// <summary>
        /// Each preset becomes a repeated Preset element directly under the root instead of being
        /// wrapped in a list element.
        /// </summary>
        [XmlElement("Preset")]
        public List<CustomAllowPreset> presets = new List<CustomAllowPreset>();
    }

    public static class PresetManager
    {
        private static string SavePath =>
            Path.Combine(GenFilePaths.ConfigFolderPath, "CustomAllow_Data.xml");

        // ---- File I/O ----

        public static List<CustomAllowPreset> Load()
        {
            // A missing file yields an empty list; a read or parse error is logged and also yields
            // an empty list, and the next save then overwrites the file.
            if (!File.Exists(SavePath)) return new List<CustomAllowPreset>();
            try
            {
                var ser = new XmlSerializer(typeof(CustomAllowPresetFile));
                using (var sr = new StreamReader(SavePath))
                { return ((CustomAllowPresetFile)ser.Deserialize(sr)).presets ?? new List<CustomAllowPreset>(); }
            }
            catch (Exception ex) { Log.Error("[CustomAllow] Load: " + ex); return new List<CustomAllowPreset>(); }
        }

        public static void Save(List<CustomAllowPreset> list)
        {
            try
            {
                var file = new CustomAllowPresetFile { presets = list };
                var ser  = new XmlSerializer(typeof(CustomAllowPresetFile));
                // StreamWriter replaces the file's contents with the full list; on failure the
                // error is logged and the in-memory list is left as it is.
                using (var sw = new StreamWriter(SavePath)) { ser.Serialize(sw, file); }
            }
            catch (Exception ex) { Log.Error("[CustomAllow] Save: " + ex); }
        }

        // ---- Conversion ----

        public static CustomAllowPreset FromFilter(string name, ThingFilter f, int areaId) =>
            new CustomAllowPreset
            {
                name = name,
                defs = f.AllowedThingDefs.Select(d => d.defName).ToList(),
                hitMin = f.AllowedHitPointsPercents.min, hitMax = f.AllowedHitPointsPercents.max,
                qualMin = (int)f.AllowedQualityLevels.min, qualMax = (int)f.AllowedQualityLevels.max,
                areaId = areaId,
                disallowedSpecialFilters = GetDisallowedSpecialFilters(f)
            };

        public static void ApplyToFilter(CustomAllowPreset p, ThingFilter f)
        {
            // Clearing first leaves only the preset's defs allowed; names that no longer resolve
            // are skipped.
            f.SetDisallowAll(null, null);
            foreach (var defName in p.defs)
            {
                var td = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
                if (td != null) f.SetAllow(td, true);
            }
            f.AllowedHitPointsPercents = new FloatRange(p.hitMin, p.hitMax);
            f.AllowedQualityLevels     = new QualityRange(
                (QualityCategory)p.qualMin,
                (QualityCategory)p.qualMax);

            // Apply disallowedSpecialFilters to the configurable special filters.
            var allSpecials = DefDatabase<SpecialThingFilterDef>.AllDefsListForReading;
            foreach (var sf in allSpecials)
            {
                if (!sf.configurable) continue;
                // Configurable special filters not named in the preset are turned back on, so
                // applying fully replaces the filter's special-filter state.
                bool disallowed = p.disallowedSpecialFilters.Contains(sf.defName);
                f.SetAllow(sf, !disallowed);
            }
        }

        // Reads the private disallowedSpecialFilters list of a ThingFilter via
        // reflection and returns the defNames of the disallowed special filters.
        public static List<string> GetDisallowedSpecialFilters(ThingFilter f)
        {
            var fieldInfo  = typeof(ThingFilter).GetField("disallowedSpecialFilters", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fieldInfo == null) return new List<string>();

            // Null entries are dropped; if the field is missing or not a list, an empty list comes
            // back and reapplying treats every special filter as allowed.
            var disallowed = fieldInfo.GetValue(f) as List<SpecialThingFilterDef>;
            if (disallowed == null) return new List<string>();

            return disallowed.Where(sf => sf != null).Select(sf => sf.defName).ToList();
        }
    }
}
