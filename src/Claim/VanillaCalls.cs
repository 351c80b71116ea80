/*
 * Resolves private Chair and Vagon members through Harmony's AccessTools once, when the class
 * initializes, and wraps them so callers get a fallback value instead of an exception when a
 * lookup returned null.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvoBex.Claim
{
  /// <summary>
  /// Access to private vanilla members used around ram claim release.
  /// </summary>
  internal static class VanillaCalls
  {
    // Chair.InUseDistance is private; only the Humanoid overload is needed.
    private static readonly Func<Chair, Humanoid, bool> ChairInUseDistanceFn =
      AccessTools.MethodDelegate<Func<Chair, Humanoid, bool>>(
        AccessTools.Method(typeof(Chair), "InUseDistance",
          new Type[] { typeof(Humanoid) }));

    // Chair.m_lastSitTime is a private STATIC float; harmony reflection, no delegate use.
    private static readonly FieldInfo ChairLastSitTimeField =
      AccessTools.Field(typeof(Chair), "m_lastSitTime");

    /// <summary>
    /// Bound to Vagon's parameterless Detach; RamRelease calls it to let go of a loaded ram before
    /// clearing its keys.
    /// </summary>
    private static readonly Action<Vagon> VagonDetachFn =
      AccessTools.MethodDelegate<Action<Vagon>>(
        AccessTools.Method(typeof(Vagon), "Detach", Type.EmptyTypes));

    /// <summary>
    /// Same lookup order as ClaimList.FindView: the component's own ZNetView first, then its
    /// parents.
    /// </summary>
    internal static ZNetView GetView(Component component)
    {
      if (component == null) return null;
      ZNetView nview = component.GetComponent<ZNetView>();
      if (nview != null) return nview;
      return component.GetComponentInParent<ZNetView>();
    }

    internal static bool ChairInUseDistance(Chair chair, Humanoid human)
    {
      // A missing delegate or a null argument reports true rather than false.
      if (ChairInUseDistanceFn == null || chair == null || human == null) return true;
      return ChairInUseDistanceFn(chair, human);
    }

    internal static float GetChairLastSitTime()
    {
      if (ChairLastSitTimeField == null) return 0f;
      object v = ChairLastSitTimeField.GetValue(null);
      // The field is static, so GetValue gets null as its target; a missing field or a non-float
      // value reads as 0.
      return v is float f ? f : 0f;
    }

    internal static void SetChairLastSitTime(float time)
    {
      ChairLastSitTimeField?.SetValue(null, time);
    }

    internal static void DetachVagon(Vagon vagon)
    {
      if (vagon == null || VagonDetachFn == null) return;
      VagonDetachFn(vagon);
    }
  }
}
