using SolvoBex.Util;
using HarmonyLib;

namespace SolvoBex.Patches
{
    // Per-feature patch application. A Harmony failure in one feature (e.g. a game version that
    // renamed a method) logs a clear error and lets the other features still install.
    internal static class PatchInit
    {
        internal static void ApplyAll(Harmony harmony)
        {
            // Each feature is applied separately so one failed PatchAll does not stop the rest
            // from installing.
            SafeApply(harmony, "Player/ram/projectile/combat ZDO send partition", h => h.PatchAll(typeof(SortPatches)));
            SafeApply(harmony, "Abandoned ram claim (death/DC/stale interact)",
                h => h.PatchAll(typeof(ClaimPatches)));
            SafeApply(harmony, "Admin command (Terminal.InitTerminal)",
                h => h.PatchAll(typeof(SolvoBex.Commands.TerminalInitCommandPatch)));
        }

        private static void SafeApply(Harmony harmony, string label, System.Action<Harmony> apply)
        {
            try
            {
                // A throw here leaves that feature uninstalled; the plugin continues loading.
                apply(harmony);
                Log.Info("[Patch OK] " + label);
            }
            catch (System.Exception ex)
            {
                Log.Error("[Patch FAILED] " + label + ": " + ex.Message
                          + "\nThis feature is inactive; the rest of Combat Priority keeps working. Fail-open.\n" + ex);
            }
        }
    }
}
