/*
 * Keeps the set of prefab hashes that count as claimable rams, parsed from the
 * AbandonedClaimExactNames config string, plus a one-way fail-open latch. IsActive is the gate the
 * release code checks: it is false while latched, when the config is missing or disabled, or when
 * no names were parsed. Rebuild swaps in a new set and clears the latch. The IsListed overloads go
 * from component to ZNetView to ZDO and test the ZDO's prefab hash.
 */
using System;
using System.Collections.Generic;
using SolvoBex.Config;
using SolvoBex.Util;
using HarmonyLib;
using UnityEngine;

namespace SolvoBex.Claim
{
  /// <summary>
  /// Exact-prefab set for abandoned-ram claim release.
  /// </summary>
  internal static class ClaimList
  {
    /// <summary>
    /// Stable hashes of the configured names; Rebuild replaces it whole and never changes it in
    /// place.
    /// </summary>
    private static HashSet<int> _exact = new HashSet<int>();
    /// <summary>
    /// Counts parsed tokens, not distinct hashes: "RamA,RamA" gives 2 here but only one set entry.
    /// </summary>
    private static int _nameCount;
    private static bool _latched;
    private static string _reason = string.Empty;

    internal static bool Latched { get { return _latched; } }
    internal static string Reason { get { return _reason ?? string.Empty; } }
    internal static int NameCount { get { return _nameCount; } }

    internal static bool IsActive
    {
      get
      {
        if (_latched) return false;
        var c = Plugin.Cfg;
        if (c == null || !c.AbandonedClaimEnabled.Value) return false;
        return _nameCount > 0;
      }
    }

    internal static void Init()
    {
      Rebuild();
    }

    internal static void Rebuild()
    {
      // Filled as a local set and assigned afterwards, so readers see either the old set or the
      // complete new one.
      var exact = new HashSet<int>();
      int names = 0;
      var c = Plugin.Cfg;
      if (c != null)
      {
        SplitAddExact(c.AbandonedClaimExactNames.Value, exact, ref names);
      }
      _exact = exact;
      _nameCount = names;
      _latched = false;
      _reason = string.Empty;
    }

    internal static void FailOpen(string reason)
    {
      // Only the first failure's reason is kept until ClearLatch or Rebuild resets the latch.
      if (_latched) return;
      _latched = true;
      _reason = reason ?? string.Empty;
      Log.Error("[CombatPrio CLAIM FAIL-OPEN] Abandoned ram claim disabled after error. Send-order is unchanged. Ownership was not written after this fault. " + _reason);
    }

    internal static void ClearLatch()
    {
      _latched = false;
      _reason = string.Empty;
    }

    internal static bool IsListed(ZDO zdo)
    {
      if (zdo == null || _nameCount == 0) return false;
      return _exact.Contains(zdo.GetPrefab());
    }

    internal static bool IsListed(ZNetView nview)
    {
      if (nview == null || !nview.IsValid()) return false;
      return IsListed(nview.GetZDO());
    }

    internal static bool IsListed(Component component)
    {
      if (component == null) return false;
      var nview = component.GetComponent<ZNetView>();
      if (nview == null)
      {
        nview = component.GetComponentInParent<ZNetView>();
      }
      return IsListed(nview);
    }

    internal static ZNetView FindView(Component component)
    {
      if (component == null) return null;
      var nview = component.GetComponent<ZNetView>();
      if (nview != null) return nview;
      return component.GetComponentInParent<ZNetView>();
    }

    private static void SplitAddExact(string raw, HashSet<int> into, ref int names)
    {
      if (string.IsNullOrWhiteSpace(raw)) return;
      // Commas, semicolons and newlines all separate names, so " Ram_A ; Ram_B" yields two trimmed
      // names.
      var parts = raw.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < parts.Length; i++)
      {
        string t = parts[i].Trim();
        if (t.Length == 0) continue;
        into.Add(t.GetStableHashCode());
        names++;
      }
    }
  }
}
