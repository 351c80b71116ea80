/*
 * Entry point that, on Awake, builds the config, wires up logging, compiles the name lookups used
 * for ranking and ram claims, and applies the Harmony patches. It then registers the admin
 * commands and a config file watcher, each guarded so that a failure is only logged. Cfg must be
 * set before anything reads it, because the classifier's rebuild reads Plugin.Cfg. Later setting
 * changes recompile the lookups, and OnDestroy stops the watcher and removes the patches.
 */
using System;
using BepInEx;
using SolvoBex.Claim;
using SolvoBex.Commands;
using SolvoBex.Config;
using SolvoBex.Patches;
using SolvoBex.Rank;
using SolvoBex.Util;
using HarmonyLib;

namespace SolvoBex
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    // SoftDependency only orders load (dependencies before this plugin).
    [BepInDependency(PluginInfo.FgnGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(PluginInfo.ReplicaGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(PluginInfo.SiegeFreezeGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private Harmony? _harmony;

        internal static CombatPrioConfig Cfg { get; private set; } = null!;

        private void Awake()
        {
            // Set before the Init calls below, because CombatClassifier.Rebuild reads Plugin.Cfg
            // and would compile empty name lists if it were still null.
            Cfg = new CombatPrioConfig(Config);
            // The delegate reads DebugLogging on every call, so toggling it later needs no second
            // Init.
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
            CombatClassifier.Init();
            ClaimList.Init();

            Config.SettingChanged += OnSettingChanged;

            // This one Harmony instance is shared by the patching, the live reload and the
            // UnpatchSelf in OnDestroy.
            _harmony = new Harmony(PluginInfo.PLUGIN_GUID);
            PatchInit.ApplyAll(_harmony);
            try
            {
                // A failure here is logged, and patching and live reload still start without the
                // commands.
                CombatPrioCommands.Register();
            }
            catch (Exception ex)
            {
                Log.Error("[Patch FAILED] Admin command registration: " + ex.Message);
            }

            // Watch the config files so .cfg edits take effect without a restart.
            try
            {
                ConfigLiveReload.Begin(this, Config, _harmony);
                Log.Info("[Patch OK] Server CFG live reload (FileSystemWatcher)");
            }
            catch (Exception ex)
            {
                Log.Error("[Patch FAILED] Server CFG live reload: " + ex.Message + " — Config Manager and restart still work.");
            }

            Log.Info(PluginInfo.PLUGIN_NAME + " " + PluginInfo.PLUGIN_VERSION +
                " loaded. Send order Player→Ram→Proj→Combat→Rest is " + (Cfg.Enabled.Value ? "ON" : "OFF") +
                ". Abandoned ram claim is " + (Cfg.AbandonedClaimEnabled.Value ? "ON" : "OFF") +
                " (" + (string.IsNullOrWhiteSpace(Cfg.AbandonedClaimExactNames.Value) ? "no ram names" : "names set") + ")." +
                " Listed ram names also get ram-tier send even if claim is off." +
                " Send-order never Prefixes Serialize. Claim only SetOwner(0) on listed rams at death/DC/stale use.");
        }

        /// <summary>
        /// CombatClassifier.Rebuild also drops its cached ranks and prefab names, so every prefab
        /// is classified again against the new lists.
        /// </summary>
        private static void OnSettingChanged(object? sender, EventArgs e)
        {
            // Re-compile the name matching so a runtime config change takes
            // effect without a restart.
            CombatClassifier.Rebuild();
            ClaimList.Rebuild();
        }

        private void OnDestroy()
        {
            // Any exception from disposing the watcher is swallowed, so the unpatch step below
            // still runs.
            try
            {
                ConfigLiveReload.Dispose();
            }
            catch
            {
            }

            try
            {
                _harmony?.UnpatchSelf();
            }
            catch (Exception ex)
            {
                Log.Error("Unpatch failed: " + ex.Message);
            }
        }
    }
}
