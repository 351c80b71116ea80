/*
 * Compile-time string constants: this plugin's GUID, display name and version, plus the GUIDs of
 * three other plugins.
 */
namespace SolvoBex
{
  internal static class PluginInfo
  {
    public const string PLUGIN_GUID = "com.elleno.CombatPrio";
    public const string PLUGIN_NAME = "ELLENO Combat Priority";
    public const string PLUGIN_VERSION = "1.3.1";
    public const string FgnGuid = "com.Fire.FiresGhettoNetworkMod";
    public const string ReplicaGuid = "com.elleno.PlayerReplica";
    public const string SiegeFreezeGuid = "com.elleno.SiegeFreeze";
  }
}
