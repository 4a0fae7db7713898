/*
 * Holds the data types behind freeze decisions: tuning options with range clamping, a layout that
 * flattens station storage into numbered slots, a per-window record of sampled slot counts, power,
 * production arrays and launches, and a wake record used for logging. SlotLayout.Build numbers the
 * slots station by station, and SetPorts then adds belt flags for those same slots. Each
 * WindowRecord is sized from a layout and is summed per item by Close. Launch totals share an
 * integer key space with item ids, using negative keys for rockets and for sails.
 */
using System;
using System.Collections.Generic;

namespace PlanetFreeze
{
    public sealed class FreezeOptions
    {
        public int WindowTicks = 3600;
        public int StableWindows = 3;
        public long AbsTol = 30;
        public double RelTol = 0.15;
        public double PlanetRelTol = 0.01;
        public double DysonTol = 0.05;
        public int SlackTicks = 3600;
        public int RegimeTicks = 1800;
        public int GrowAfter = 4;
        public int MaxWindowMult = 4;
        public double LowFlowPerMin = 30000;
        public bool RayReceivers = false;
        public double ThrottleWake = 2.0;
        public double ThrottleAvgWake = 2.0;
        public int UnstableAfter = 4;
        public int UnstableN = 1;
        public bool QuickRefreeze = true;
        public FreezeModel Model = FreezeModel.H;
        public double DSigma = 0.02;
        public int MaxTicks = 36000;
        public double AdaptStep = 0.02;
        public int AdaptTicks = 600;
        public double AdaptMax = 1.5;
        public double AdaptWakeLow = 0.50;
        public double CriticalMinShare = 0;
        public bool CatchUp = false;
        public bool BalanceGate = false;
        public double BalanceRelTol = 0.25;
        public double BalanceAbsPerMin = 120;
        public double TrendTol = 0.03;
        public bool Launchers = false;
        public double NoisyRelTol = 0.20;
        public bool RecoverWake = false;
        public int MaxTicksBackoff = 1;

        /// <summary>
        /// MemberwiseClone copies every field, so later changes to the copy's numbers and flags
        /// leave the original alone.
        /// </summary>
        public FreezeOptions Clone() => (FreezeOptions)MemberwiseClone();

        /// <summary>
        /// Clamps each option into its usable range in place.
        /// </summary>
        public void Sanitize()
        {
            if (WindowTicks < 60) WindowTicks = 60;
            if (StableWindows < 2) StableWindows = 2;
            if (StableWindows > 20) StableWindows = 20;
            if (AbsTol < 0) AbsTol = 0;
            if (RelTol < 0) RelTol = 0;
            if (PlanetRelTol < 0) PlanetRelTol = 0;
            if (TrendTol < 0) TrendTol = 0;
            if (SlackTicks < 0) SlackTicks = 0;
            if (RegimeTicks < 1) RegimeTicks = 1;
            if (AdaptStep < 0) AdaptStep = 0;
            if (AdaptStep > 1) AdaptStep = 1;
            if (AdaptTicks < 1) AdaptTicks = 1;
            if (AdaptMax < 1) AdaptMax = 1;
            if (AdaptWakeLow < 0) AdaptWakeLow = 0;
            if (AdaptWakeLow > 1) AdaptWakeLow = 1;
            if (GrowAfter < 1) GrowAfter = 1;
            if (MaxWindowMult < 1) MaxWindowMult = 1;
            if (LowFlowPerMin < 0) LowFlowPerMin = 0;
            if (ThrottleWake < 0) ThrottleWake = 0;
            if (ThrottleAvgWake < 0) ThrottleAvgWake = 0;
            if (UnstableAfter < 0) UnstableAfter = 0;
            if (UnstableN < 1) UnstableN = 1;
            if (DysonTol < 0) DysonTol = 0;
            if (CriticalMinShare < 0) CriticalMinShare = 0;
            if (BalanceRelTol < 0) BalanceRelTol = 0;
            if (BalanceAbsPerMin < 0) BalanceAbsPerMin = 0;
            // An even UnstableN above 1 is raised to the next odd number, so 2 becomes 3 and 4
            // becomes 5, while 1 stays 1.
            if ((UnstableN > 1) && (UnstableN % 2 == 0)) UnstableN += 1;
            // This runs after WindowTicks has been clamped. With WindowTicks 30 and MaxTicks 40,
            // both end up at 60.
            if (MaxTicks < WindowTicks) MaxTicks = WindowTicks;
            if (MaxTicksBackoff < 1) MaxTicksBackoff = 1;
            if (MaxTicksBackoff > 16) MaxTicksBackoff = 16;
            if (NoisyRelTol < 0) NoisyRelTol = 0;
        }
    }

    /// <summary>
    /// Station i's store k becomes one global slot s, and SlotStation and StoreIndex map s back to
    /// i and k.
    /// </summary>
    public sealed class SlotLayout
    {
        public int SlotCount;
        public int[] SlotStation;
        public int[] StoreIndex;
        public int[] ItemId;
        public int[] Max;
        public int StationCount;
        public int[] StationIds;
        public bool[] VeinCollector;
        public bool[] BeltIn;
        public bool[] BeltOut;

        /// <summary>
        /// The lists are parallel and indexed by station: max[i] needs at least itemIds[i].Length
        /// entries. For stations holding 2 and 3 items, slots 0–1 are station 0 stores 0–1, and
        /// slots 2–4 are station 1 stores 0–2.
        /// </summary>
        public static SlotLayout Build(IList<int> stationIds, IList<bool> veinCollector,
                                       IList<int[]> itemIds, IList<int[]> max)
        {
            var l = new SlotLayout { StationCount = stationIds.Count };
            l.StationIds = new int[l.StationCount];
            l.VeinCollector = new bool[l.StationCount];
            int n = 0;
            // A first pass totals the slots so that every array can be allocated once.
            for (int i = 0; i < l.StationCount; i++) n += itemIds[i].Length;
            l.SlotCount = n;
            l.SlotStation = new int[n];
            l.StoreIndex = new int[n];
            l.ItemId = new int[n];
            l.Max = new int[n];
            int s = 0;
            for (int i = 0; i < l.StationCount; i++)
            {
                l.StationIds[i] = stationIds[i];
                l.VeinCollector[i] = veinCollector[i];
                for (int k = 0; k < itemIds[i].Length; k++)
                {
                    l.SlotStation[s] = i; l.StoreIndex[s] = k;
                    l.ItemId[s] = itemIds[i][k]; l.Max[s] = max[i][k];
                    s++;
                }
            }
            return l;
        }

        /// <summary>
        /// Call this after Build, because it is indexed through SlotStation and StoreIndex. Each
        /// slot takes its station's input flag. The output flag is per store and is false when the
        /// station's array is null or too short.
        /// </summary>
        public void SetPorts(IList<bool> hasInputPort, IList<bool[]> outputPortAt)
        {
            BeltIn = new bool[SlotCount];
            BeltOut = new bool[SlotCount];
            for (int s = 0; s < SlotCount; s++)
            {
                int i = SlotStation[s], k = StoreIndex[s];
                BeltIn[s] = hasInputPort[i];
                var o = outputPortAt[i];
                BeltOut[s] = (o != null && k < o.Length) && o[k];
            }
        }
    }

    /// <summary>
    /// Per-slot arrays have SlotCount entries, while Warp and Mineral have one entry per station.
    /// </summary>
    public sealed class WindowRecord
    {
        public long[] Count;
        public long[] Inc;
        public long[] Level;
        public long[] InCount;
        public long[] InInc;
        public long[] MinCount;
        public long[] MaxCount;
        public long[] FullTicks;
        public long[] EmptyTicks;
        public long[] MaxEmptyRun;
        public readonly long[] Power = new long[6];
        public long[] Prod = new long[8];
        public long[] Cons = new long[8];
        public long[] Warp;
        public long[] Mineral;
        public int StatLength;
        public long DysonReq;
        public double DysonCoefSum;
        public double DysonGenSum;
        public int DysonSamples;
        public Dictionary<int, long> ItemTotals;
        public long[] Sails;
        public long Rockets;
        public const int RocketKey = -2;

        /// <summary>
        /// Hash is read from Power[4], so whatever fills that element sets the hash.
        /// </summary>
        public long Hash => Power[4];

        /// <summary>
        /// A missing array or an out-of-range orbit yields 0 instead of an exception.
        /// </summary>
        public long SailsTo(int orbit) => Sails == null || orbit < 0 || orbit >= Sails.Length ? 0 : Sails[orbit];

        /// <summary>
        /// Orbit 0 and negative orbits are ignored. The first allocation has at least 32 entries,
        /// and growth doubles: orbit 40 with length 32 resizes to max(41, 64) = 64.
        /// </summary>
        public void AddSails(int orbit, long n)
        {
            if (orbit <= 0 || n == 0) return;
            if (Sails == null)
                Sails = new long[Math.Max(orbit + 1, 32)];
            else if (orbit >= Sails.Length)
                Array.Resize(ref Sails, Math.Max(orbit + 1, Sails.Length * 2));
            Sails[orbit] += n;
        }

        public bool HasLaunches
        {
            get
            {
                if (Rockets != 0) return true;
                if (Sails != null) foreach (long c in Sails) if (c != 0) return true;
                return false;
            }
        }

        /// <summary>
        /// Index 0 is skipped, which matches AddSails never writing it.
        /// </summary>
        public IEnumerable<KeyValuePair<int, long>> LaunchTotals()
        {
            if (Sails != null)
                for (int o = 1; o < Sails.Length; o++)
                    if (Sails[o] != 0) yield return new KeyValuePair<int, long>(SailKey(o), Sails[o]);
            if (Rockets != 0) yield return new KeyValuePair<int, long>(RocketKey, Rockets);
        }

        /// <summary>
        /// Sail keys start at -101 for orbit 1, below RocketKey (-2), so they never collide with it
        /// or with positive item ids.
        /// </summary>
        public static int SailKey(int orbit) => -100 - orbit;

        /// <summary>
        /// Any key above -100 is printed as an item, and -105 decodes back to orbit 5.
        /// </summary>
        public static string LaunchKeyText(int key) =>
            key == RocketKey ? "rockets" : key > -100 ? $"item {key}" : $"sails to orbit {-100 - key}";

        public WindowRecord(SlotLayout l)
        {
            Count = new long[l.SlotCount]; Inc = new long[l.SlotCount]; Level = new long[l.SlotCount];
            InCount = new long[l.SlotCount]; InInc = new long[l.SlotCount];
            MinCount = new long[l.SlotCount]; MaxCount = new long[l.SlotCount];
            FullTicks = new long[l.SlotCount]; EmptyTicks = new long[l.SlotCount]; MaxEmptyRun = new long[l.SlotCount];
            // The extreme starting values let the first Sample set both bounds. A slot that is
            // never sampled keeps these sentinels.
            for (int s = 0; s < l.SlotCount; s++) { MinCount[s] = long.MaxValue; MaxCount[s] = long.MinValue; }
            Warp = new long[l.StationCount]; Mineral = new long[l.StationCount];
        }

        public void Sample(int s, long count)
        {
            // Level accumulates the sum of the sampled counts, not the latest count.
            Level[s] += count;
            if (count < MinCount[s]) MinCount[s] = count;
            if (count > MaxCount[s]) MaxCount[s] = count;
        }

        /// <summary>
        /// Prod and Cons always grow together and at least double, so a request for 10 on length 8
        /// gives 16. StatLength keeps the largest length requested, which can be smaller than the
        /// arrays.
        /// </summary>
        public void EnsureStat(int length)
        {
            if (length > Prod.Length)
            {
                int n = Math.Max(length, Prod.Length * 2);
                Array.Resize(ref Prod, n);
                Array.Resize(ref Cons, n);
            }
            if (length > StatLength) StatLength = length;
        }

        public void Close(SlotLayout l)
        {
            // Each call replaces ItemTotals, and slots with item id 0 or below are left out.
            ItemTotals = new Dictionary<int, long>();
            for (int s = 0; s < l.SlotCount; s++)
            {
                int id = l.ItemId[s];
                if (id <= 0) continue;
                long v; ItemTotals.TryGetValue(id, out v);
                // Slots holding the same item add up: item 7 in two slots with counts 100 and 50
                // totals 150.
                ItemTotals[id] = v + Count[s];
            }
        }
    }

    public sealed class WakeDetail
    {
        public WakeReason Reason;
        public long Tick;
        public int StationId = -1, ItemId = 0, Slot = -1, Max = 0;
        public long Count = 0;
        public double RatePerMinute = 0;
        public string Class = "", Note = "";

        /// <summary>
        /// A negative StationId marks a wake that is not tied to a slot, and only the reason, tick
        /// and note are printed.
        /// </summary>
        public override string ToString()
        {
            if (StationId < 0)
                return $"{Reason} @{Tick}" + (Note.Length > 0 ? ": " + Note : "");
            return $"{Reason} @{Tick}: station {StationId} slot {Slot} item {ItemId} count {Count}/{Max} rate {RatePerMinute:0.#}/min class {Class}" + (Note.Length > 0 ? " " + Note : "");
        }
    }
}
