using System;
using SolvoBex.Claim;
using SolvoBex.Diagnostics;
using SolvoBex.Patches;
using SolvoBex.Rank;
using SolvoBex.Util;
using HarmonyLib;

namespace SolvoBex.Commands
{
  /// <summary>
  /// combatprio console command:
  ///   combatprio on      - enable sorting (admin; clears latches)
  ///   combatprio off     - stop sorting; Valheim/FGN ZDO order is left as-is (admin)
  ///   combatprio stats   - active status + counters
  ///   combatprio stats reset
  ///   combatprio dump    - diagnostics dump (admin)
  ///   combatprio claim [reset] - ZDO claim diagnostics (+latch/stats reset) (admin)
  /// </summary>
  internal static class CombatPrioCommands
  {
    /// <summary>
    /// The terminal can initialize more than once; this keeps the command from being registered
    /// twice.
    /// </summary>
    private static bool _registered;

    internal static void Register()
    {
      if (_registered) return;
      // Failures are logged and _registered stays false, so the next InitTerminal postfix tries
      // again.
      try
      {
        _ = new Terminal.ConsoleCommand(
          "combatprio",
          "ELLENO Combat Priority. Admin. on | off | stats | stats reset | dump | claim",
          new Terminal.ConsoleEvent(Run));
        _registered = true;
      }
      catch (Exception ex)
      {
        Log.Warn("[CombatPrio] Command registration failed (retried on next terminal init): " + ex.Message);
      }
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
      // A bare "combatprio" shows stats, which needs no admin rights.
      string cmd = args.Length >= 2 ? args[1] : "stats";

      if (cmd.Equals("help", StringComparison.OrdinalIgnoreCase))
      {
        PrioFeedback.TellLocal(
          "Usage: combatprio on | off | stats | stats reset | dump | claim");
        return;
      }

      if (cmd.Equals("claim", StringComparison.OrdinalIgnoreCase))
      {
        if (!PrioFeedback.IsLocalAdmin())
        {
          PrioFeedback.TellLocal("[CombatPrio] Admin only.");
          return;
        }
        string sub = args.Length >= 3 ? args[2] : string.Empty;
        // Reset clears the fail-open latch and the counters before taking the snapshot, so the
        // printed state is the one after the reset.
        if (sub.Equals("reset", StringComparison.OrdinalIgnoreCase))
        {
          ClaimList.ClearLatch();
          ClaimStats.Reset();
        }
        string claimSnap = ClaimStats.Snapshot();
        Log.Info(claimSnap);
        PrioFeedback.TellLocal(claimSnap);
        return;
      }

      if (cmd.Equals("dump", StringComparison.OrdinalIgnoreCase))
      {
        if (!PrioFeedback.IsLocalAdmin())
        {
          PrioFeedback.TellLocal("[CombatPrio] Admin only.");
          return;
        }
        PrioDiagnostics.PrintDump();
        return;
      }

      // Stats and stats reset have no admin check; every other subcommand does.
      if (cmd.Equals("stats", StringComparison.OrdinalIgnoreCase))
      {
        string sub = args.Length >= 3 ? args[2] : string.Empty;
        if (sub.Equals("reset", StringComparison.OrdinalIgnoreCase))
        {
          PrioDiagnostics.Reset();
          PrioDiagnostics.Print("manual reset");
          return;
        }
        PrioDiagnostics.Print("manual stats");
        return;
      }

      if (cmd.Equals("on", StringComparison.OrdinalIgnoreCase))
      {
        SetEnabled(true);
      }
      else if (cmd.Equals("off", StringComparison.OrdinalIgnoreCase))
      {
        SetEnabled(false);
      }
      else
      {
        PrioFeedback.TellLocal(
          "Usage: combatprio on | off | stats | stats reset | dump | claim");
      }
    }

    private static void SetEnabled(bool on)
    {
      if (!PrioFeedback.IsLocalAdmin())
      {
        PrioFeedback.TellLocal("[CombatPrio] Admin only.");
        return;
      }

      if (Plugin.Cfg == null)
      {
        PrioFeedback.TellLocal("[CombatPrio] Config not loaded.");
        return;
      }

      if (on)
      {
        // Re-arm: a latch tripped in the past must not silently persist once admin turns it
        // back on.
        SortPatches.ClearLatch();
        // Only the latches are cleared here; Rebuild below clears the claim latch again and
        // rereads the ram names.
        ClaimList.ClearLatch();
      }

      // Setting the bound entry fires SettingChanged like a live CFG edit would.
      Plugin.Cfg.Enabled.Value = on;
      // Refresh the cached combat identities so a re-enable picks up any config/data change.
      CombatClassifier.Rebuild();
      ClaimList.Rebuild();

      string msg = on
        ? "[CombatPrio] ON. Send order is Player then listed rams then projectiles then combat then buildings/terrain. Pieces are delayed, not dropped. Claim latch cleared (unstick still needs Enable + ram names)."
        : "[CombatPrio] OFF. Vanilla (and FGN, if it sorts) ZDO order is left as-is. Abandoned ram claim is unchanged.";
      PrioFeedback.TellLocal(msg);
      Log.Info(msg);
    }
  }

  /// <summary>
  /// Registers the console command once the terminal initializes.
  /// </summary>
  [HarmonyPatch(typeof(Terminal), "InitTerminal")]
  internal static class TerminalInitCommandPatch
  {
    private static void Postfix()
    {
      CombatPrioCommands.Register();
    }
  }
}
