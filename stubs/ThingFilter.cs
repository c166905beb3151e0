// Stand-in for the game's API: the item filter, its ranges and the filter window. Every real change of a
// filter fires its change callback; the filter window edits a filter only through the filter's own setters.
using System;
using System.Collections.Generic;
using System.Globalization;
using RimWorld;
using UnityEngine;

namespace RimWorld
{
    /// <summary>
    /// Keeps an item filter's allowed defs, disallowed special filters, and hit-point and quality
    /// ranges, and draws them as rows of widgets. Each setter compares the new value with the old
    /// one and calls the change callback only on a real change. The window writes back only through
    /// those setters, so redrawing an unchanged filter fires no callback.
    /// </summary>
    public enum QualityCategory : byte { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }

    public struct QualityRange
    {
        public QualityCategory min, max;
        public QualityRange(QualityCategory min, QualityCategory max) { this.min = min; this.max = max; }
    }
}

namespace Verse
{
    public struct FloatRange
    {
        public float min, max;
        public FloatRange(float min, float max) { this.min = min; this.max = max; }
    }

    public class ThingFilter
    {
        private readonly Action settingsChangedCallback;
        private readonly HashSet<ThingDef> allowedDefs = new HashSet<ThingDef>();
        private List<SpecialThingFilterDef> disallowedSpecialFilters = new List<SpecialThingFilterDef>();
        private FloatRange   allowedHitPointsPercents = new FloatRange(0f, 1f);
        private QualityRange allowedQualities         = new QualityRange(QualityCategory.Awful, QualityCategory.Legendary);
        public bool allowedHitPointsConfigurable = true;
        public bool allowedQualitiesConfigurable = true;

        public ThingFilter() { }
        public ThingFilter(Action settingsChangedCallback) { this.settingsChangedCallback = settingsChangedCallback; }

        public IEnumerable<ThingDef> AllowedThingDefs => allowedDefs;

        public FloatRange AllowedHitPointsPercents
        {
            get => allowedHitPointsPercents;
            set => SetRange(ref allowedHitPointsPercents, value);
        }

        public QualityRange AllowedQualityLevels
        {
            get => allowedQualities;
            set => SetRange(ref allowedQualities, value);
        }

        private void SetRange<T>(ref T range, T value) where T : struct
        {
            if (range.Equals(value)) return;
            range = value;
            Changed();
        }

        public bool Allows(ThingDef def) => allowedDefs.Contains(def);
        public bool Allows(SpecialThingFilterDef sf) => !disallowedSpecialFilters.Contains(sf);

        public void SetAllow(ThingDef def, bool allow)
        {
            if (allow ? allowedDefs.Add(def) : allowedDefs.Remove(def)) Changed();
        }

        public void SetAllow(SpecialThingFilterDef sf, bool allow)
        {
            if (allow == Allows(sf)) return;
            if (allow) disallowedSpecialFilters.Remove(sf);
            else       disallowedSpecialFilters.Add(sf);
            Changed();
        }

        /// <summary>Disallows every def and every configurable special filter, except the ones given.</summary>
        public void SetDisallowAll(IEnumerable<ThingDef> exceptedDefs = null, IEnumerable<SpecialThingFilterDef> exceptedFilters = null)
        {
            var keep = new HashSet<ThingDef>(exceptedDefs ?? new ThingDef[0]);
            bool changed = allowedDefs.RemoveWhere(d => !keep.Contains(d)) > 0;
            var keepFilters = new HashSet<SpecialThingFilterDef>(exceptedFilters ?? new SpecialThingFilterDef[0]);
            foreach (var sf in DefDatabase<SpecialThingFilterDef>.AllDefsListForReading)
            {
                if (!sf.configurable || keepFilters.Contains(sf) || !Allows(sf)) continue;
                disallowedSpecialFilters.Add(sf);
                changed = true;
            }
            if (changed) Changed();
        }

        /// <summary>Allows every def the parent filter allows (every def without a parent) and every special filter.</summary>
        public void SetAllowAll(ThingFilter parentFilter)
        {
            bool changed = disallowedSpecialFilters.Count > 0;
            disallowedSpecialFilters.Clear();
            foreach (var td in DefDatabase<ThingDef>.AllDefsListForReading)
                if ((parentFilter == null || parentFilter.Allows(td)) && allowedDefs.Add(td)) changed = true;
            if (changed) Changed();
        }

        public static ThingFilter CreateOnlyEverStorableThingFilter()
        {
            var f = new ThingFilter();
            foreach (var td in DefDatabase<ThingDef>.AllDefsListForReading)
                if (td.everStorable) f.SetAllow(td, true);
            return f;
        }

        private void Changed() => settingsChangedCallback?.Invoke();
    }

    /// <summary>
    /// The filter window as rows: editable hit-point and quality ranges ("min~max") where the filter marks them
    /// configurable, a checkbox for each configurable special filter, then one for each def the parent allows.
    /// </summary>
    public static class ThingFilterUI
    {
        /// <summary>
        /// Empty in this stub; the game's UIState keeps the window's scroll position and search
        /// text.
        /// </summary>
        public class UIState { }

        private const float RowH = 26f;

        /// <summary>
        /// The game's window draws a tree of categories with range sliders, but this stub lists
        /// defs flat and edits the ranges as "min~max" text. It also ignores openMask,
        /// forceHiddenDefs and forceHiddenFilters, so defs the game would hide still get a checkbox
        /// here.
        /// </summary>
        public static void DoThingFilterConfigWindow(Rect rect, UIState state, ThingFilter filter, ThingFilter parentFilter = null,
            int openMask = 1, IEnumerable<ThingDef> forceHiddenDefs = null, IEnumerable<SpecialThingFilterDef> forceHiddenFilters = null,
            bool forceHideHitPointsConfig = false)
        {
            var inv = CultureInfo.InvariantCulture;
            float y = rect.y;
            if (filter.allowedHitPointsConfigurable && !forceHideHitPointsConfig)
            {
                var hp = filter.AllowedHitPointsPercents;
                string[] t = RangeField(rect, ref y, "Hit points", hp.min.ToString(inv) + "~" + hp.max.ToString(inv));
                if (t != null && float.TryParse(t[0], NumberStyles.Float, inv, out float min) && float.TryParse(t[1], NumberStyles.Float, inv, out float max))
                    filter.AllowedHitPointsPercents = new FloatRange(min, max);
            }
            if (filter.allowedQualitiesConfigurable)
            {
                var q = filter.AllowedQualityLevels;
                string[] t = RangeField(rect, ref y, "Quality", q.min + "~" + q.max);
                if (t != null && Enum.TryParse(t[0], true, out QualityCategory min) && Enum.TryParse(t[1], true, out QualityCategory max))
                    filter.AllowedQualityLevels = new QualityRange(min, max);
            }
            foreach (var sf in DefDatabase<SpecialThingFilterDef>.AllDefsListForReading)
            {
                if (!sf.configurable) continue;
                bool on = filter.Allows(sf);
                Widgets.CheckboxLabeled(new Rect(rect.x, y, rect.width, RowH - 2f), sf.label, ref on);
                filter.SetAllow(sf, on);
                y += RowH;
            }
            foreach (var td in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (parentFilter != null && !parentFilter.Allows(td)) continue;
                bool on = filter.Allows(td);
                Widgets.CheckboxLabeled(new Rect(rect.x, y, rect.width, RowH - 2f), td.label, ref on);
                filter.SetAllow(td, on);
                y += RowH;
            }
        }

        /// <summary>Draws a labelled text field; returns its two halves when the text was changed, else null.</summary>
        private static string[] RangeField(Rect rect, ref float y, string label, string text)
        {
            Widgets.Label(new Rect(rect.x, y, 120f, RowH - 2f), label);
            string typed = Widgets.TextField(new Rect(rect.x + 120f, y, 200f, RowH - 2f), text);
            y += RowH;
            string[] parts = typed.Split('~');
            return typed != text && parts.Length == 2 ? parts : null;
        }
    }
}
