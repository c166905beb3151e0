/*
 * Shows a dialog that saves the current tab's filter as a preset, listing existing presets in a
 * scroll view with overwrite and delete buttons and offering a name field for a new one. Each
 * change is written at once by saving the whole shared list. Overwriting or saving a new preset
 * closes the window, while deleting leaves it open.
 */
using System;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace CustomAllow
{
    public class Dialog_PresetManager : Window
    {
        /// <summary>
        /// Fixed at construction; every preset made here is taken from this tab's filter and area.
        /// </summary>
        private readonly CustomAllowMod.SettingsTab _tab;
        private string _newName = "";
        private Vector2 _scroll;

        public override Vector2 InitialSize => new Vector2(440f, 500f);

        public Dialog_PresetManager(CustomAllowMod.SettingsTab tab)
        {
            _tab = tab;
            doCloseX       = true;
            forcePause     = true;
            absorbInputAroundWindow = true;
            draggable      = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // Loads the list if the dialog is opened before the settings window has loaded it.
            if (CustomAllowMod.Presets == null)
                CustomAllowMod.Presets = PresetManager.Load();

            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0, 0, inRect.width, 32f), "CustomAllow_Save".Translate());
            Text.Font = GameFont.Small;

            float listH = inRect.height - 80f;
            var   scroll = new Rect(0, 36f, inRect.width, listH);
            float rowH   = 32f;
            // Each row takes 32 units plus a 2-unit gap, e.g. 5 presets need 170, and the view is
            // never shorter than the scroll area.
            float totalH = CustomAllowMod.Presets.Count * (rowH + 2f);
            // 18 units are left free for the vertical scrollbar.
            var   view   = new Rect(0, 0, scroll.width - 18f, Mathf.Max(totalH, scroll.height));
            Widgets.BeginScrollView(scroll, ref _scroll, view);

            float y = 0f;
            for (int i = 0; i < CustomAllowMod.Presets.Count; i++)
            {
                var p   = CustomAllowMod.Presets[i];
                var row = new Rect(0, y, view.width, rowH);
                if (i % 2 == 0) Widgets.DrawAltRect(row);
                if (Mouse.IsOver(row)) Widgets.DrawHighlight(row);

                Widgets.Label(new Rect(4f, y + 6f, view.width - 120f, rowH), p.name);

                float rx = view.width - 116f;
                if (Widgets.ButtonText(new Rect(rx, y + 2f, 80f, rowH - 4f), "CustomAllow_Overwrite".Translate()))
                {
                    CustomAllowMod.SyncToSettings();
                    // Overwriting keeps the preset's name and position and replaces its content
                    // with the tab's current filter and area.
                    CustomAllowMod.Presets[i] = CustomAllowMod.MakePresetFromCurrent(p.name, _tab);
                    PresetManager.Save(CustomAllowMod.Presets);
                    Messages.Message("CustomAllow_Saved".Translate(p.name), MessageTypeDefOf.PositiveEvent, true);
                    Close();
                    // Leaves the loop because the list was changed and the window is closing.
                    break;
                }
                rx += 84f;
                if (Widgets.ButtonText(new Rect(rx, y + 2f, 28f, rowH - 4f), "X"))
                {
                    // Removing shifts later presets down one index, so the loop stops and the list
                    // is redrawn next frame.
                    CustomAllowMod.Presets.RemoveAt(i);
                    PresetManager.Save(CustomAllowMod.Presets);
                    break;
                }
                y += rowH + 2f;
            }
            Widgets.EndScrollView();

            float nameY = inRect.height - 38f;
            _newName = Widgets.TextField(new Rect(0, nameY, inRect.width - 88f, 32f), _newName);
            // An empty or blank name is ignored; names are not checked against existing presets, so
            // two presets can share a name.
            if (Widgets.ButtonText(new Rect(inRect.width - 84f, nameY, 84f, 32f), "CustomAllow_SaveNew".Translate()) && !string.IsNullOrWhiteSpace(_newName))
            {
                CustomAllowMod.SyncToSettings();
                var p = CustomAllowMod.MakePresetFromCurrent(_newName.Trim(), _tab);
                CustomAllowMod.Presets.Add(p);
                PresetManager.Save(CustomAllowMod.Presets);
                Messages.Message("CustomAllow_Saved".Translate(p.name), MessageTypeDefOf.PositiveEvent, true);
                _newName = "";
                Close();
            }
        }
    }
}
