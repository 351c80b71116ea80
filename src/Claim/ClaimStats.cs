/*
 * Counts claim releases and stale-interaction releases, and formats them with ClaimList's state
 * into one status line; counters use Interlocked, while the last reason is a plain reference
 * write.
 */
using System.Threading;
using SolvoBex.Config;

namespace SolvoBex.Claim
{
  /// <summary>
  /// Claim diagnostics.
  /// </summary>
  internal static class ClaimStats
  {
    private static long _releases;
    private static long _staleInteract;
    private static int _lastReleased;
    private static string _lastReason = "-";

    internal static void NoteRelease(int count, string reason)
    {
      // Zero or negative counts are ignored entirely, so the last count and reason keep their
      // earlier values.
      if (count <= 0) return;
      Interlocked.Add(ref _releases, count);
      Interlocked.Exchange(ref _lastReleased, count);
      _lastReason = reason ?? "-";
    }

    internal static void NoteStaleInteract()
    {
      Interlocked.Increment(ref _staleInteract);
    }

    internal static void Reset()
    {
      Interlocked.Exchange(ref _releases, 0L);
      Interlocked.Exchange(ref _staleInteract, 0L);
      Interlocked.Exchange(ref _lastReleased, 0);
      _lastReason = "-";
    }

    internal static string Snapshot()
    {
      string active = ClaimList.IsActive ? "ON" : "OFF";
      string latch = ClaimList.Latched ? "FAIL-OPEN (" + ClaimList.Reason + ")" : "ok";
      // CompareExchange with 0 and 0 reads _lastReleased atomically; it writes only when the value
      // is already 0, so the value never changes.
      return "[CombatPrio claim] "
        + active
        + "  latch=" + latch
        + "  names=" + ClaimList.NameCount
        + "  releases=" + Interlocked.Read(ref _releases)
        + "  staleInteract=" + Interlocked.Read(ref _staleInteract)
        + "  lastReleased=" + Interlocked.CompareExchange(ref _lastReleased, 0, 0)
        + "  last=" + _lastReason;
    }
  }
}
