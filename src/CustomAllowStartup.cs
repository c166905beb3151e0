using Verse;

namespace CustomAllow
{
    /// <summary>
    /// Runs once the game has loaded its defs, so BuildFilter can look up the saved def names.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class CustomAllowStartup
    {
        static CustomAllowStartup() { CustomAllowMod.InitFilters(); }
    }
}
