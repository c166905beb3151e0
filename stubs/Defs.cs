// Stand-in for the game's API: defs and the def database, filled by the host (example/ or tests/) as the game
// fills it from its XML defs before it runs the startup classes.
using System.Collections.Generic;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
    }

    public class ThingDef : Def
    {
        /// <summary>Items can be stored; buildings such as walls cannot.</summary>
        public bool everStorable;
    }

    public class SpecialThingFilterDef : Def
    {
        public bool configurable = true;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def) => defs.Add(def);

        public static T GetNamedSilentFail(string defName) => defs.Find(d => d.defName == defName);
    }
}

namespace RimWorld
{
    public class MessageTypeDef : Def { }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput   = new MessageTypeDef { defName = "RejectInput" };
        public static MessageTypeDef PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" };
    }
}
