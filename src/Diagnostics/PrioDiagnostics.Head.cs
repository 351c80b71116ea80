using System;
using System.Collections.Generic;
using System.Threading;
using SolvoBex.Rank;

namespace SolvoBex.Diagnostics
{
    internal static partial class PrioDiagnostics
    {
        /// <summary>
        /// Keeps the head of the send list as it leaves the partition (at most HeadSize entries) for
        /// `combatprio dump` and the stats line.
        /// </summary>
        private static void CaptureHead(List<ZDO> objects, int listCount)
        {
            int count = Math.Min(Math.Min(listCount, objects.Count), HeadSize);
            for (int i = 0; i < count; i++)
            {
                ZDO z = objects[i];
                int prefab = z != null ? z.GetPrefab() : 0;
                HeadRanks[i] = CombatClassifier.Of(z);
                HeadPrefabs[i] = prefab;
                HeadTypes[i] = z != null ? z.Type : default;
                HeadNames[i] = CombatClassifier.PrefabLabel(prefab);
            }

            _headCount = count;
            Interlocked.Exchange(ref _lastHeadPlayer, count > 0 && HeadRanks[0] == CombatClassifier.Player ? 1 : 0);
        }
    }
}
