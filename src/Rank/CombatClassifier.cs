using System;
using System.Collections.Generic;
using SolvoBex.Config;
using UnityEngine;

namespace SolvoBex.Rank
{
    /// <summary>
    /// Decides which rank tier (0 player, 1 ram, 2 projectile, 3
    /// combat-structure, 4 rest) a ZDO belongs to. Classification is a pure
    /// function of ZDO prefab hash + the configured name lists. Per-hash
    /// results are cached until the name lists are rebuilt.
    /// </summary>
    internal static class CombatClassifier
    {
        // Tier constants, in send order: player > ram > projectile >
        // combat structure > everything else.
        /// <summary>
        /// A lower value is sent earlier. RankCount is Rest + 1 and must stay in step with the
        /// tiers.
        /// </summary>
        internal const byte Player = 0;
        internal const byte Ram = 1;
        internal const byte Projectile = 2;
        internal const byte Combat = 3;
        internal const byte Rest = 4;
        internal const int RankCount = 5;

        private static int _playerHash;
        private static HashSet<int> _ramExact = new HashSet<int>();
        private static HashSet<int> _exact = new HashSet<int>();
        private static string[] _contains = Array.Empty<string>();
        private static Dictionary<int, byte> _cache = new Dictionary<int, byte>(256);
        private static Dictionary<int, string> _names = new Dictionary<int, string>(256);

        internal static string RankLabel(byte rank)
        {
            switch (rank)
            {
                case Player: return "Player";
                case Ram: return "Ram";
                case Projectile: return "Proj";
                case Combat: return "Combat";
                default: return "Rest";
            }
        }

        /// <summary>Resolve a prefab hash back to its in-game name for the
        /// audit line; cached so we do not hit ZNetScene every line. Returns
        /// "hash=N" when ZNetScene is not up yet (very early logins).</summary>
        internal static string PrefabLabel(int prefab)
        {
            // A local reference keeps the read and the write on one dictionary even if Rebuild
            // swaps _names in between.
            Dictionary<int, string> cache = _names;
            if (cache.TryGetValue(prefab, out string? cached))
            {
                return cached;
            }

            if (ZNetScene.instance == null)
            {
                // Not cached, so a call after the scene loads can still resolve the real name.
                return "hash=" + prefab;
            }

            string name = "hash=" + prefab;
            GameObject? go = ZNetScene.instance.GetPrefab(prefab);
            if (go != null && !string.IsNullOrEmpty(go.name))
            {
                name = go.name;
            }

            // When the scene is up but the prefab is unknown, the "hash=N" fallback is cached too.
            cache[prefab] = name;
            return name;
        }

        internal static void Init()
        {
            // Hashed once here. Rebuild never changes it.
            _playerHash = "Player".GetStableHashCode();
            Rebuild();
        }

        /// <summary>
        /// Compile the human-facing name strings into hash lookups. Called
        /// on Awake and again whenever the configs change so the
        /// classifier always sees the current values.
        /// </summary>
        internal static void Rebuild()
        {
            // New collections are filled and then swapped in by reference, so readers never see a
            // half-built set.
            var ramExact = new HashSet<int>();
            var exact = new HashSet<int>();
            var contains = new List<string>();

            CombatPrioConfig? config = Plugin.Cfg;
            if (config != null)
            {
                // Ram claim names also feed the ram tier, so listed rams rank Ram even with
                // claiming switched off.
                SplitAddExact(config.AbandonedClaimExactNames.Value, ramExact);
                SplitAddExact(config.CombatStructureExactNames.Value, exact);
                SplitAddContains(config.CombatStructureNameContains.Value, contains);
            }

            _ramExact = ramExact;
            _exact = exact;
            _contains = contains.ToArray();
            // Cached ranks came from the old lists and would otherwise outlive the change.
            _cache = new Dictionary<int, byte>(256);
            _names = new Dictionary<int, string>(256);
        }

        /// <summary>Rank of the supplied ZDO, computed lazily and cached by
        /// prefab hash until the next rebuild.</summary>
        internal static byte Of(ZDO zdo)
        {
            if (zdo == null)
            {
                return Rest;
            }

            int prefab = zdo.GetPrefab();
            // A zero hash means Init has not run, so nothing matches as a player. Players are
            // checked before the cache and never stored in it.
            if (_playerHash != 0 && prefab == _playerHash)
            {
                return Player;
            }

            Dictionary<int, byte> cache = _cache;
            if (cache.TryGetValue(prefab, out byte cached))
            {
                return cached;
            }

            bool sceneReady = ZNetScene.instance != null;
            byte rank = Classify(zdo, prefab, sceneReady);
            // Only cache while ZNetScene is up. A pre-scene answer can be
            // wrong (the prefab is not yet available), so it is computed
            // again once the scene is loaded.
            if (sceneReady)
            {
                cache[prefab] = rank;
            }

            return rank;
        }

        private static byte Classify(ZDO zdo, int prefab, bool sceneReady)
        {
            // Check order sets precedence. For example, a name in both the ram and combat lists
            // ranks Ram, and a substring match beats the Projectile component.
            if (_ramExact.Contains(prefab))
            {
                return Ram;
            }

            if (_exact.Contains(prefab))
            {
                return Combat;
            }

            if (sceneReady)
            {
                GameObject? go = ZNetScene.instance!.GetPrefab(prefab);
                if (go != null)
                {
                    if (NameMatches(go.name))
                    {
                        return Combat;
                    }

                    // A projectile (arrow / bolt / spell missile) is not a
                    // structure, so it takes its own rank above combat.
                    if (go.GetComponent<Projectile>() != null)
                    {
                        return Projectile;
                    }

                    if (IsCombatPrefab(go))
                    {
                        return Combat;
                    }
                }
            }

            // Prioritized ZDOs ride the combat rank.
            if (zdo.Type == ZDO.ObjectType.Prioritized)
            {
                return Combat;
            }

            return Rest;
        }

        private static bool IsCombatPrefab(GameObject go)
        {
            // Characters, area effects, ships, turrets and traps count as
            // combat objects.
            if (go.GetComponent<Character>() != null)
            {
                return true;
            }

            if (go.GetComponent<Aoe>() != null)
            {
                return true;
            }

            if (go.GetComponent<Ship>() != null)
            {
                return true;
            }

            if (go.GetComponent<Turret>() != null)
            {
                return true;
            }

            if (go.GetComponent<Trap>() != null)
            {
                return true;
            }

            return false;
        }

        private static bool NameMatches(string name)
        {
            if (string.IsNullOrEmpty(name) || _contains.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < _contains.Length; i++)
            {
                // This is a case-insensitive substring test, so the entry "wall" matches
                // "StoneWall".
                if (name.IndexOf(_contains[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void SplitAddExact(string raw, HashSet<int> into)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            // Entries may be separated by commas, semicolons or newlines. Exact names match
            // case-sensitively because the whole trimmed string is hashed, and duplicates collapse
            // in the set.
            string[] tokens = raw.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].Trim();
                // Entries made only of whitespace become empty after Trim and are skipped.
                if (token.Length == 0)
                {
                    continue;
                }

                into.Add(token.GetStableHashCode());
            }
        }

        private static void SplitAddContains(string raw, List<string> into)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            string[] tokens = raw.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].Trim();
                if (token.Length == 0)
                {
                    continue;
                }

                // Duplicates are kept here. They only cost extra comparisons in NameMatches.
                into.Add(token);
            }
        }
    }
}
