using ServerSync;

namespace SolvoBex.Sync
{
    internal static class CombatPrioSync
    {
        /// <summary>
        /// ModRequired false lets clients without this plugin connect. The version matches the
        /// BepInPlugin attribute.
        /// </summary>
        internal static readonly ConfigSync Instance = new ConfigSync("com.elleno.CombatPrio")
        {
            DisplayName = "ELLENO Combat Priority",
            CurrentVersion = "1.3.1",
            ModRequired = false,
        };
    }
}
