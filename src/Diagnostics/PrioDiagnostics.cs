/*
 * Collects per-pass statistics from the send-order partition and turns them into console and chat
 * text. SortPatches.Partition calls Note once per reordering pass. Note adds the bucket sizes to
 * running totals, overwrites the last-pass values, passes the list to CaptureHead and, with debug
 * logging on, writes at most one summary line every five seconds. Counters go through Interlocked
 * so reads in Snapshot and LastPassLine see whole values. Snapshot joins these counters with the
 * enable flag, the sort latch, the network role and ClaimStats; Print and PrintDump send the
 * result to the log and to local console and chat.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using SolvoBex.Config;
using SolvoBex.Patches;
using SolvoBex.Rank;
using SolvoBex.Util;
using UnityEngine;

namespace SolvoBex.Diagnostics
{
    // Counters + head snapshot for the send-order partition. `combatprio dump` prints them; debug
    // logging adds one throttled summary line.
    internal static partial class PrioDiagnostics
    {
        /// <summary>
        /// Number of leading list entries the head arrays hold; FormatHead prints at most this many
        /// and shows it as the denominator, e.g. head 7/20.
        /// </summary>
        internal const int HeadSize = 20;
        private const float DebugIntervalSeconds = 5f;

        /// <summary>
        /// Parallel arrays indexed by head position; FormatHead reads rank, type and name at the
        /// same index for the first _headCount entries.
        /// </summary>
        private static readonly byte[] HeadRanks = new byte[HeadSize];
        private static readonly int[] HeadPrefabs = new int[HeadSize];
        private static readonly ZDO.ObjectType[] HeadTypes = new ZDO.ObjectType[HeadSize];
        private static readonly string[] HeadNames = new string[HeadSize];

        /// <summary>
        /// Running totals since load or the last Reset, kept as long and read with
        /// Interlocked.Read.
        /// </summary>
        private static long _sortPasses;
        private static long _serverPasses;
        private static long _clientPasses;
        private static long _changedPasses;
        private static long _sumPlayers;
        private static long _sumRams;
        private static long _sumCombat;
        private static long _sumProjectiles;
        private static long _sumRest;

        /// <summary>
        /// Values from the most recent pass only, overwritten by each Note call; the flags are
        /// stored as 0 or 1 so they can be swapped atomically.
        /// </summary>
        private static int _lastList;
        private static int _lastPlayers;
        private static int _lastRams;
        private static int _lastCombat;
        private static int _lastProjectiles;
        private static int _lastRest;
        private static int _lastChanged;
        private static int _lastHeadPlayer;
        private static int _lastServer;
        private static int _headCount;

        /// <summary>
        /// Unscaled time before which no debug line is written; zero lets the next pass log at
        /// once.
        /// </summary>
        private static float _nextDebugLog;

        internal static void Note(bool server, List<ZDO> objects, int listCount,
                                  int players, int rams, int combat, int projectiles, int rest, bool changed)
        {
            // Every call counts as one pass, and each pass also counts as either server or client,
            // so server plus client adds up to sorts.
            Interlocked.Increment(ref _sortPasses);
            if (server) Interlocked.Increment(ref _serverPasses);
            else Interlocked.Increment(ref _clientPasses);
            if (changed) Interlocked.Increment(ref _changedPasses);

            // Dividing a sum by sorts gives the average bucket size, e.g. sumP=300 over sorts=100
            // is three players per pass.
            Interlocked.Add(ref _sumPlayers, players);
            Interlocked.Add(ref _sumRams, rams);
            Interlocked.Add(ref _sumCombat, combat);
            Interlocked.Add(ref _sumProjectiles, projectiles);
            Interlocked.Add(ref _sumRest, rest);

            Interlocked.Exchange(ref _lastList, listCount);
            Interlocked.Exchange(ref _lastPlayers, players);
            Interlocked.Exchange(ref _lastRams, rams);
            Interlocked.Exchange(ref _lastCombat, combat);
            Interlocked.Exchange(ref _lastProjectiles, projectiles);
            Interlocked.Exchange(ref _lastRest, rest);
            Interlocked.Exchange(ref _lastChanged, changed ? 1 : 0);
            Interlocked.Exchange(ref _lastServer, server ? 1 : 0);

            // Called after Partition's rewrite, so it receives the list in the order the partition
            // left it.
            CaptureHead(objects, listCount);

            if (!Log.IsDebugEnabled) return;
            // Throttle example: a line logged at 12.0s sets the next allowed time to 17.0s, and
            // every pass before then returns here without logging. Unscaled time keeps the
            // interval independent of the game's time scale.
            if (Time.unscaledTime < _nextDebugLog) return;
            _nextDebugLog = Time.unscaledTime + DebugIntervalSeconds;
            Log.Debug(LastPassLine());
        }

        internal static void Reset()
        {
            Interlocked.Exchange(ref _sortPasses, 0);
            Interlocked.Exchange(ref _serverPasses, 0);
            Interlocked.Exchange(ref _clientPasses, 0);
            Interlocked.Exchange(ref _changedPasses, 0);
            Interlocked.Exchange(ref _sumPlayers, 0);
            Interlocked.Exchange(ref _sumRams, 0);
            Interlocked.Exchange(ref _sumCombat, 0);
            Interlocked.Exchange(ref _sumProjectiles, 0);
            Interlocked.Exchange(ref _sumRest, 0);
            Interlocked.Exchange(ref _lastList, 0);
            Interlocked.Exchange(ref _lastPlayers, 0);
            Interlocked.Exchange(ref _lastRams, 0);
            Interlocked.Exchange(ref _lastCombat, 0);
            Interlocked.Exchange(ref _lastProjectiles, 0);
            Interlocked.Exchange(ref _lastRest, 0);
            Interlocked.Exchange(ref _lastChanged, 0);
            Interlocked.Exchange(ref _lastHeadPlayer, 0);
            Interlocked.Exchange(ref _lastServer, 0);
            // _headCount and the debug timer are plain fields and are set directly; zeroing
            // _headCount makes the dump report that no list has been captured.
            _headCount = 0;
            _nextDebugLog = 0f;
        }

        internal static string Snapshot()
        {
            var cfg = Plugin.Cfg;
            // A missing config reads as OFF.
            string on = cfg != null && cfg.Enabled.Value ? "ON" : "OFF";
            string latch = SortPatches.Latched ? "FAIL-OPEN (" + SortPatches.Reason + ")" : "ok";
            // Role comes from the current network state, while lastPath in LastPassLine reports
            // which postfix ran the most recent pass.
            bool srv = ZNet.instance != null && ZNet.instance.IsServer();
            string role = srv ? "server" : "client";
            string claimLine = Claim.ClaimStats.Snapshot();
            return "[CombatPrio] " + on + "  role=" + role + "  latch=" + latch
                + "  sorts=" + Interlocked.Read(ref _sortPasses)
                + "  changed=" + Interlocked.Read(ref _changedPasses)
                + "  server=" + Interlocked.Read(ref _serverPasses)
                + "  client=" + Interlocked.Read(ref _clientPasses)
                + "  sumP=" + Interlocked.Read(ref _sumPlayers)
                + "  sumRam=" + Interlocked.Read(ref _sumRams)
                + "  sumC=" + Interlocked.Read(ref _sumCombat)
                + "  sumProj=" + Interlocked.Read(ref _sumProjectiles)
                + "  sumR=" + Interlocked.Read(ref _sumRest)
                + "  " + LastPassLine()
                + "  |  " + claimLine;
        }

        internal static void Print(string reason)
        {
            string line = Snapshot() + "  (" + reason + ")";
            Log.Info(line);
            PrioFeedback.TellLocal(line);
        }

        internal static void PrintDump()
        {
            Print("dump");
            string head = FormatHead();
            Log.Info(head);
            PrioFeedback.TellLocal(head);
        }

        private static string LastPassLine()
        {
            // CompareExchange with equal value and comparand never changes the field; it serves as
            // an atomic read of the int.
            bool hp = Interlocked.CompareExchange(ref _lastHeadPlayer, 0, 0) != 0;
            bool ch = Interlocked.CompareExchange(ref _lastChanged, 0, 0) != 0;
            bool srv = Interlocked.CompareExchange(ref _lastServer, 0, 0) != 0;
            // With nothing captured, first is shown as a dash rather than reading an empty slot.
            string firstName = _headCount > 0 ? HeadNames[0] : "-";
            return "lastList=" + Interlocked.CompareExchange(ref _lastList, 0, 0)
                + "  lastP=" + Interlocked.CompareExchange(ref _lastPlayers, 0, 0)
                + "  lastRam=" + Interlocked.CompareExchange(ref _lastRams, 0, 0)
                + "  lastC=" + Interlocked.CompareExchange(ref _lastCombat, 0, 0)
                + "  lastProj=" + Interlocked.CompareExchange(ref _lastProjectiles, 0, 0)
                + "  lastR=" + Interlocked.CompareExchange(ref _lastRest, 0, 0)
                + "  lastRewrote=" + (ch ? "yes" : "no")
                + "  lastPath=" + (srv ? "server" : "client")
                + "  headPlayer=" + (hp ? "yes" : "no")
                + "  first=" + firstName;
        }

        private static string FormatHead()
        {
            var sb = new StringBuilder(512);
            sb.Append("[CombatPrio dump] head ").Append(_headCount).Append('/').Append(HeadSize);
            sb.Append(" (send order: Player then Ram then Proj then Combat then Rest)");
            // An empty head returns the header plus a hint instead of an empty table.
            if (_headCount == 0)
            {
                sb.AppendLine();
                sb.Append("  (no send list captured yet — be in a world with other players)");
                return sb.ToString();
            }

            for (int i = 0; i < _headCount; i++)
            {
                sb.AppendLine();
                // Each row is a two-digit index, the rank label padded to 6, the object type
                // padded to 12, then the name, so columns line up.
                sb.Append("  ").Append(i.ToString("00"));
                sb.Append("  ").Append(CombatClassifier.RankLabel(HeadRanks[i]).PadRight(6));
                sb.Append("  ").Append(HeadTypes[i].ToString().PadRight(12));
                sb.Append("  ").Append(HeadNames[i]);
            }

            return sb.ToString();
        }
    }
}
