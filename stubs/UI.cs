// Stand-in for the game's API: its immediate-mode UI, windows, map areas, messages and log. There is no screen:
// each widget is printed as one line (kind, screen x,y, width x height, text) into UIHost.Output. Input is a click
// at a screen point, or text typed into the text field last clicked; the frame after it takes the input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Verse
{
    public static class UIHost
    {
        public const float ScreenWidth = 1280f, ScreenHeight = 800f;
        public static readonly List<string> Output = new List<string>();

        private static Vector2? pendingClick;
        internal static string typed;
        internal static Vector2? click;                         // this frame's click, for the window it falls on
        internal static Vector2 mouse = new Vector2(-1f, -1f);
        internal static Rect? focused;                          // screen rect of the text field last clicked
        private static Vector2 offset;
        private static Rect clip;
        private static readonly Stack<(Vector2, Rect)> groups = new Stack<(Vector2, Rect)>();

        public static void Click(float x, float y) { pendingClick = mouse = new Vector2(x, y); }
        public static void Type(string text) { typed = text; }

        /// <summary>Hands any pending input to one frame, then draws and returns a fresh frame.</summary>
        public static List<string> Frame()
        {
            if (pendingClick != null || typed != null) Draw();
            Draw();
            return Output;
        }

        private static void Draw()
        {
            Output.Clear();
            offset = new Vector2(0f, 0f);
            clip   = new Rect(0f, 0f, ScreenWidth, ScreenHeight);
            Find.WindowStack.WindowStackOnGUI(pendingClick);
            pendingClick = null;
            typed        = null;
        }

        internal static Rect ToScreen(Rect r) => new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);
        internal static bool Clicked(Rect r) => click.HasValue && clip.Contains(click.Value) && ToScreen(r).Contains(click.Value);
        internal static bool Hovered(Rect r) => clip.Contains(mouse) && ToScreen(r).Contains(mouse);

        internal static void Print(string kind, Rect r, string text)
        {
            var s = ToScreen(r);
            Output.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:0},{2:0} {3:0}x{4:0} \"{5}\"", kind, s.x, s.y, s.width, s.height, text));
        }

        /// <summary>Local coordinates start at the group's top-left, moved by scroll; clicks outside it are clipped.</summary>
        internal static void BeginGroup(Rect r, Vector2 scroll)
        {
            groups.Push((offset, clip));
            var s = ToScreen(r);
            float x0 = Math.Max(s.x, clip.x), y0 = Math.Max(s.y, clip.y);
            clip   = new Rect(x0, y0, Math.Min(s.xMax, clip.xMax) - x0, Math.Min(s.yMax, clip.yMax) - y0);
            offset = new Vector2(s.x - scroll.x, s.y - scroll.y);
        }

        internal static void EndGroup() { (offset, clip) = groups.Pop(); }
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont   Font   = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => UIHost.Hovered(rect);
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => UIHost.Print("Label", rect, label);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true)
        {
            UIHost.Print("Button", rect, label);
            return UIHost.Clicked(rect);
        }

        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true)
        {
            UIHost.Print("Invisible", butRect, "");
            return UIHost.Clicked(butRect);
        }

        /// <summary>A click focuses the field; typed text then replaces its contents.</summary>
        public static string TextField(Rect rect, string text)
        {
            var s = UIHost.ToScreen(rect);
            if (UIHost.Clicked(rect)) UIHost.focused = s;
            bool focus = UIHost.focused.Equals(s);
            if (focus && UIHost.typed != null) { text = UIHost.typed; UIHost.typed = null; }
            UIHost.Print(focus ? "TextField*" : "TextField", rect, text);
            return text;
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (UIHost.Clicked(rect)) checkOn = !checkOn;
            UIHost.Print(checkOn ? "Checkbox[x]" : "Checkbox[ ]", rect, label);
        }

        public static void DrawMenuSection(Rect rect) => UIHost.Print("Section", rect, "");
        public static void DrawBoxSolid(Rect rect, Color color) => UIHost.Print("Box", rect, color.ToString());
        public static void DrawAltRect(Rect rect) => UIHost.Print("AltRect", rect, "");
        public static void DrawHighlight(Rect rect) => UIHost.Print("Highlight", rect, "");

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            UIHost.Print("ScrollView", outRect, "");
            UIHost.BeginGroup(outRect, scrollPosition);
        }

        public static void EndScrollView() => UIHost.EndGroup();
    }

    public abstract class Window
    {
        public Rect windowRect;
        public bool doCloseX, forcePause, absorbInputAroundWindow, draggable;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        protected virtual float Margin => 18f;

        public abstract void DoWindowContents(Rect inRect);
        public virtual void PostClose() { }
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this);

        internal void WindowOnGUI()
        {
            UIHost.Print("Window", windowRect, GetType().Name);
            UIHost.BeginGroup(windowRect.ContractedBy(Margin), new Vector2(0f, 0f));
            var inRect = new Rect(0f, 0f, windowRect.width - 2f * Margin, windowRect.height - 2f * Margin);
            DoWindowContents(inRect);
            UIHost.EndGroup();
            if (doCloseX && Widgets.ButtonText(new Rect(windowRect.xMax - Margin - 60f, windowRect.y, 60f, Margin), "Close")) Close();
        }
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();

        public Window Top => windows.LastOrDefault();
        public bool IsOpen(Window w) => windows.Contains(w);

        /// <summary>Opens the window at its initial size, in the middle of the screen.</summary>
        public void Add(Window window)
        {
            var size = window.InitialSize;
            window.windowRect = new Rect((UIHost.ScreenWidth - size.x) / 2f, (UIHost.ScreenHeight - size.y) / 2f, size.x, size.y);
            windows.Add(window);
        }

        public void TryRemove(Window window)
        {
            if (windows.Remove(window)) window.PostClose();
        }

        /// <summary>Draws every window, bottom first; a click goes only to the top window under it.</summary>
        public void WindowStackOnGUI(Vector2? click)
        {
            Window target = null;
            for (int i = windows.Count - 1; i >= 0 && click.HasValue; i--)
            {
                if (windows[i].windowRect.Contains(click.Value)) { target = windows[i]; break; }
                if (windows[i].absorbInputAroundWindow) break;
            }
            foreach (var w in windows.ToList())
            {
                if (!windows.Contains(w)) continue;
                UIHost.click = w == target ? click : null;
                w.WindowOnGUI();
            }
            UIHost.click = null;
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    /// <summary>One button per option; a picked option runs its action and the menu closes.</summary>
    public class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }

        public override Vector2 InitialSize => new Vector2(300f, options.Count * 30f + 2f * Margin);

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (!Widgets.ButtonText(new Rect(0f, i * 30f, inRect.width, 28f), options[i].Label)) continue;
                options[i].action();
                Close();
                break;
            }
        }
    }

    /// <summary>The game's mod settings window: the mod's title, its contents, and WriteSettings when it closes.</summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
            doCloseX   = true;
            forcePause = true;
            absorbInputAroundWindow = true;
        }

        public override Vector2 InitialSize => new Vector2(900f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), mod.SettingsCategory());
            Text.Font = GameFont.Small;
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        }

        public override void PostClose() => mod.WriteSettings();
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public static class Find
    {
        public static WindowStack WindowStack = new WindowStack();
        public static Map CurrentMap;
    }

    public class Map
    {
        public AreaManager areaManager = new AreaManager();
    }

    public class AreaManager
    {
        public List<Area> AllAreas = new List<Area>();
    }

    public class Area
    {
        public int ID;
        public string Label { get; }
        public Area(int id, string label) { ID = id; Label = label; }
    }

    /// <summary>Shown messages, "Type: text" each, kept until the host clears them.</summary>
    public static class Messages
    {
        public static readonly List<string> Shown = new List<string>();
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Shown.Add(def.defName + ": " + text);
    }

    public static class Log
    {
        public static readonly List<string> Errors = new List<string>();
        public static void Error(string text) => Errors.Add(text);
    }
}

namespace RimWorld
{
    public static class AreaUtility
    {
        /// <summary>
        /// Opens a menu with an option for no area (passing null) and one per area of the map. The game's area
        /// manager dialog is not rebuilt here, so no manage option is offered.
        /// </summary>
        public static void MakeAllowedAreaListFloatMenu(Action<Area> selAction, bool addNullAreaOption, bool addManageOption, Map map)
        {
            var options = new List<FloatMenuOption>();
            if (addNullAreaOption) options.Add(new FloatMenuOption("No area", () => selAction(null)));
            foreach (var area in map.areaManager.AllAreas) options.Add(new FloatMenuOption(area.Label, () => selAction(area)));
            Find.WindowStack.Add(new FloatMenu(options));
        }
    }
}
