/*
 * Binds the plugin's settings in three sections and registers every entry except Debug Logging
 * with CombatPrioSync, so those values follow the server; Lock Configuration goes through the
 * locking registration instead. After binding, a Name Contains value left over from a former
 * default list is cleared. Change handlers are then attached so edits rebuild CombatClassifier and
 * ClaimList, and ram Exact Names feeds both. Enabled has no handler because SortPatches.Partition
 * reads its value on every pass.
 */
using System;
using BepInEx.Configuration;
using SolvoBex.Rank;
using SolvoBex.Sync;

namespace SolvoBex.Config
{
    internal sealed class CombatPrioConfig
    {
        /// <summary>
        /// Compared ordinally, so only a value identical to this former default, character for
        /// character and case included, is cleared below; any edited list is kept.
        /// </summary>
        private const string LegacyContainsDefault = "gate,ram,catapult,ballista,trebuchet,powerstone";

        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<bool> LockConfiguration;
        internal readonly ConfigEntry<bool> DebugLogging;
        internal readonly ConfigEntry<string> CombatStructureExactNames;
        internal readonly ConfigEntry<string> CombatStructureNameContains;
        internal readonly ConfigEntry<bool> AbandonedClaimEnabled;
        internal readonly ConfigEntry<string> AbandonedClaimExactNames;

        internal CombatPrioConfig(ConfigFile file)
        {
            Enabled = file.Bind("1 - General", "Enabled", true,
                    "Master on/off for Player → Ram → Projectile → Combat → Rest ZDO send order. " +
                    "Default true — always on at load; combatprio on/off is only for live toggle or clearing a fail-open latch. " +
                    "Harmony stays loaded. False leaves vanilla (and FGN) ZDO send order as-is. " +
                    "Does not change ExtraData, world saves, or which ZDOs are selected to send. Server-synced.");
            CombatPrioSync.Instance.AddConfigEntry(Enabled);

            LockConfiguration = file.Bind("1 - General", "Lock Configuration", true,
                    "When enabled, only the server admin can change server-synced settings. Connected clients get the dedi values. Leave on.");
            CombatPrioSync.Instance.AddLockingConfigEntry(LockConfiguration);

            // Not passed to CombatPrioSync, so each machine keeps its own value.
            DebugLogging = file.Bind("1 - General", "Debug Logging", false,
                    "When true, logs a throttled last-pass proof line every 5s (headPlayer, last ranks, first prefab) and claim release lines. " +
                    "Local, not server-synced. Leave false on live ELLENO; use `combatprio dump` instead.");

            CombatStructureExactNames = file.Bind("2 - Combat send order", "Exact Names", "",
                    "Comma-separated EXACT prefab names that stay in the combat send band (after players, listed rams, and projectiles; before terrain). " +
                    "Use this for gates and other siege pieces — not battering rams. Empty = Character/Aoe/Ship/Turret/Trap plus ObjectType.Prioritized. " +
                    "Does not sleep, freeze, or take ownership. Server-synced.");
            CombatPrioSync.Instance.AddConfigEntry(CombatStructureExactNames);

            CombatStructureNameContains = file.Bind("2 - Combat send order", "Name Contains", "",
                    "Comma-separated case-insensitive substrings. Prefab names containing one of these stay in the combat send band " +
                    "(after players/rams/projectiles, before terrain). Empty by default. Do not put ram here. Server-synced.");
            CombatPrioSync.Instance.AddConfigEntry(CombatStructureNameContains);

            AbandonedClaimEnabled = file.Bind("3 - Abandoned ram claim", "Enable", false,
                    "When true, listed battering rams drop ZDO owner + in-use fields the instant the driver dies or disconnects, so the next player can hop on during the death screen. " +
                    "Live drivers keep ownership (required for smooth movement). Leave false until Exact Names is filled. " +
                    "Send-order still uses Exact Names for the ram band even when this is false. Server-synced.");
            CombatPrioSync.Instance.AddConfigEntry(AbandonedClaimEnabled);

            AbandonedClaimExactNames = file.Bind("3 - Abandoned ram claim", "Exact Names", "",
                    "Comma-separated EXACT Wacky/prefab names of battering rams only. These always sit in the ram send band (immediately after Player, before projectiles/combat), " +
                    "even when claim Enable is false. Enable only controls death/DC unstick. Do not put gates, chests, or doors here. " +
                    "Empty = no ram-tier send and claim does nothing. Server-synced.");
            CombatPrioSync.Instance.AddConfigEntry(AbandonedClaimExactNames);

            // Bind returns the value already stored in the config file, so an old file still
            // carrying the former default is reset to empty here. This runs before the
            // SettingChanged handlers below are attached, so the reset does not trigger a rebuild
            // through them.
            if (string.Equals(CombatStructureNameContains.Value, LegacyContainsDefault, StringComparison.Ordinal))
            {
                CombatStructureNameContains.Value = "";
            }

            // Either combat-band list changing rebuilds only the classifier; the claim list does
            // not depend on these two.
            CombatStructureExactNames.SettingChanged += (_, __) => CombatClassifier.Rebuild();
            CombatStructureNameContains.SettingChanged += (_, __) => CombatClassifier.Rebuild();
            // The toggle rebuilds only ClaimList, because the ram send band comes from Exact Names
            // whether or not Enable is set.
            AbandonedClaimEnabled.SettingChanged += (_, __) => Claim.ClaimList.Rebuild();
            // Ram names feed both the claim list and the ram send band, so both are rebuilt, claim
            // list first.
            AbandonedClaimExactNames.SettingChanged += (_, __) =>
            {
                Claim.ClaimList.Rebuild();
                CombatClassifier.Rebuild();
            };
        }
    }
}
