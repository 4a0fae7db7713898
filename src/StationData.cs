/*
 * Per-station snapshots of one tick. ActiveBegin, ActiveBeforeTransport, ActiveAfterTransport and
 * ActiveEnd leave in deltaCount, deltaInc and deltaWarperCount the change the factory itself made
 * this tick, with what transport changed in between taken out. On a tick the factory is not
 * simulated, IdleEnd applies those held deltas to the station again, within 0..max. MineralCount
 * is what a vein collector mined this tick, set by SetMineral from the transport step.
 */
using System;

namespace PlanetFreeze
{
    public class StationData
    {
        public int[] deltaCount;
        public int[] deltaInc;
        public int deltaWarperCount;
        public int MineralCount;

        private int[] beginCount, beginInc, transCount, transInc;
        private int beginWarper, transWarper;

        public StationData(StationComponent station)
        {
            Fit(station.storage?.Length ?? 0);
        }

        /// <summary>Resizes the arrays when the station's store count changed; the deltas then start from zero.</summary>
        private void Fit(int n)
        {
            if (deltaCount != null && deltaCount.Length == n) return;
            deltaCount = new int[n]; deltaInc = new int[n];
            beginCount = new int[n]; beginInc = new int[n];
            transCount = new int[n]; transInc = new int[n];
        }

        public static void ActiveBegin(StationData d, StationComponent s)
        {
            d.Fit(s.storage.Length);
            for (int k = 0; k < s.storage.Length; k++) { d.beginCount[k] = s.storage[k].count; d.beginInc[k] = s.storage[k].inc; }
            d.beginWarper = s.warperCount;
        }

        public static void ActiveBeforeTransport(StationData d, StationComponent s)
        {
            d.Fit(s.storage.Length);
            for (int k = 0; k < s.storage.Length; k++) { d.transCount[k] = s.storage[k].count; d.transInc[k] = s.storage[k].inc; }
            d.transWarper = s.warperCount;
        }

        /// <summary>Turns the before-transport snapshot into transport's change.</summary>
        public static void ActiveAfterTransport(StationData d, StationComponent s)
        {
            d.Fit(s.storage.Length);
            for (int k = 0; k < s.storage.Length; k++) { d.transCount[k] = s.storage[k].count - d.transCount[k]; d.transInc[k] = s.storage[k].inc - d.transInc[k]; }
            d.transWarper = s.warperCount - d.transWarper;
        }

        public static void ActiveEnd(StationData d, StationComponent s)
        {
            d.Fit(s.storage.Length);
            for (int k = 0; k < s.storage.Length; k++)
            {
                d.deltaCount[k] = s.storage[k].count - d.beginCount[k] - d.transCount[k];
                d.deltaInc[k] = s.storage[k].inc - d.beginInc[k] - d.transInc[k];
                d.transCount[k] = 0; d.transInc[k] = 0;
            }
            d.deltaWarperCount = s.warperCount - d.beginWarper - d.transWarper;
            d.transWarper = 0;
        }

        public static void IdleEnd(StationData d, StationComponent s)
        {
            if (d.deltaCount.Length != s.storage.Length) return;
            for (int k = 0; k < s.storage.Length; k++)
            {
                ref var store = ref s.storage[k];
                store.count = Math.Max(0, Math.Min(store.max, store.count + d.deltaCount[k]));
                store.inc = Math.Max(0, store.inc + d.deltaInc[k]);
            }
            s.warperCount = Math.Max(0, Math.Min(s.warperMaxCount, s.warperCount + d.deltaWarperCount));
        }

        public static void SetMineral(StationData data, int count)
        {
            data.MineralCount = count;
        }

        public void ClearDelta()
        {
            Array.Clear(deltaCount, 0, deltaCount.Length);
            Array.Clear(deltaInc, 0, deltaInc.Length);
            deltaWarperCount = 0;
        }
    }
}
