/*
 * Holds a single ServerSync ConfigSync tagged with the plugin's name and version, with ModRequired
 * false.
 */
using ServerSync;

namespace SolvoBex.Sync
{
    internal static class CombatPrioSync
    {
        internal static readonly ConfigSync Instance = new ConfigSync(PluginInfo.PLUGIN_GUID)
        {
            DisplayName = PluginInfo.PLUGIN_NAME,
            CurrentVersion = PluginInfo.PLUGIN_VERSION,
            ModRequired = false,
        };
    }
}
