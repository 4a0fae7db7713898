/*
 * Measures a factory's station flows over fixed windows, decides whether they are steady enough to
 * freeze, and then replays the measured rates tick by tick in place of the running factory.
 * EndTick collects closed windows into Recent and returns true once they are stable, not still
 * rising and balanced; the caller then runs Freeze, which sums the windows into numerators over
 * Den and builds the throttle tables. Each frozen tick, Step derives throttle factors and turns
 * rates into whole units through Carry accumulators. It clamps them to room or stock, banks the
 * rest and returns the first wake reason. WriteFrozen and ReadFrozen persist this state in one
 * fixed field order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PlanetFreeze
{
    // Condition-proven freezing of station flows. Each factory is measured across fixed windows and
    // frozen only if every field is stable across the last few windows and the per-item balance
    // closes. While frozen, the measured rates are replayed through integer accumulators per slot,
    // throttled where a slot runs full or empty, and a slot that leaves its measured regime wakes
    // the factory.
    public sealed class FreezeCore
    {
        // Item id per statistics index, used by the balance check.
        public int[] StatItemIds;

        // Items mined from veins in this save; they are exempt from the balance check.
        public HashSet<int> MinedItems;

        /// <summary>
        /// A sanitized copy made by the constructor; every threshold, tolerance and model choice
        /// below is read from here.
        /// </summary>
        public FreezeOptions Opt;
        /// <summary>
        /// Slot and station tables shared with the caller; every per-slot array is indexed by slot
        /// and must have Layout.SlotCount entries, every per-station array Layout.StationCount.
        /// </summary>
        public SlotLayout Layout;

        // The window being measured.
        public WindowRecord Current;
        /// <summary>
        /// Ticks counted into Current; EndTick closes the window when this reaches Window and
        /// resets it to zero.
        /// </summary>
        public int TickInWindow;
        /// <summary>
        /// Incremented once per closed window, on both the quick and the regular path.
        /// </summary>
        public int WindowIndex;

        // Window sums over the frozen windows, and the accumulators that replay them.
        public long Den;
        public long[] NumCount, NumInc, NumWarp, NumMineral;
        /// <summary>
        /// Measured arrivals and their inc per slot; Step and StepPools use them only when they
        /// differ from the net flow, so arriving units keep the measured inc-per-unit ratio.
        /// </summary>
        public long[] NumInCount, NumInInc;
        /// <summary>
        /// Remainder of Arrive per slot, so inc per arriving unit is exact over many ticks.
        /// </summary>
        public long[] AccArr;
        /// <summary>
        /// Remainders of Carry; because C# integer division truncates toward zero, each stays
        /// strictly between -Den*Q and Den*Q and takes the sign of the running sum.
        /// </summary>
        public long[] AccCount, AccInc, AccWarp, AccMineral;

        // Capacity-based slack per slot.
        public long[] Slack;
        /// <summary>
        /// Net count per slot over Den, plus the station's mineral output on a vein collector's
        /// first slot; positive means the slot fills (producing), negative means it drains
        /// (consuming).
        /// </summary>
        public long[] EffNum;
        /// <summary>
        /// Low when the highest count seen stayed under 15% of Max, High when the lowest stayed
        /// over 85%, otherwise Mid; slots with no Max are always Mid.
        /// </summary>
        public SlotClass[] Class;
        /// <summary>
        /// Lowest and highest count over all frozen windows; BuildPools sums them to classify a
        /// pool.
        /// </summary>
        public long[] MinSeen, MaxSeen;

        // Production and consumption per stat item.
        public int[] StatItems;
        /// <summary>
        /// Per-statistics-index sums over the frozen windows and their Carry remainders; index 0 is
        /// never summed.
        /// </summary>
        public long[] NumProd, NumCons, AccProd, AccCons;
        /// <summary>
        /// Sum of Power[4] over the frozen windows; a positive value makes ComputeThrottle count
        /// consumers into the throttle base T.
        /// </summary>
        public long MeasuredHash;

        // Dyson request totals and averages over the freeze windows.
        public long NumDysonReq, AccDysonReq;
        /// <summary>
        /// Per-sample averages of the windows' Dyson sums; after a quick freeze they come from the
        /// last window only.
        /// </summary>
        public double AvgDysonCoef, AvgDysonGen;
        public int DysonSamples;

        // The gate's current state.
        public readonly int WindowMult;  // measurement window in ticks = Opt.WindowTicks * WindowMult
        public int FailStreak;           // consecutive closed windows that failed the check
        public bool LowFlowFreeze;       // set when the freeze was granted under the low-flow rule
        public bool NoisyFreeze;         // set when the freeze was granted on the noise tolerance

        // Reference windows of a previous freeze: the next window is compared once against their
        // average instead of measuring a full set of new windows.
        public bool QuickNoisy;
        /// <summary>
        /// Set by SetQuickRef and cleared by EndTick once the next window has been judged, whether
        /// granted or refused.
        /// </summary>
        public List<WindowRecord> QuickRef;

        // The hash is not compared against the reference windows.
        public bool QuickHashExempt;

        // The last freeze was granted on the reference windows.
        public bool QuickFrozen;
        /// <summary>
        /// Copied from QuickHashExempt on a granted quick freeze; Freeze then rebuilds the hash
        /// numerator from the last window alone.
        /// </summary>
        public bool NewHashOnly;

        // Why the reference windows were refused.
        public string QuickRefusedWhy;

        // Consecutive ticks a slot has spent outside its measured regime.
        public int[] RegimeRun;

        // Recovery wake: a slot that was starved (or blocked) for a measurable share of the measured
        // ticks and now sits at the opposite extreme for 2 * RegimeTicks ticks wakes the factory.
        public const double RecoverShare = 0.02;
        /// <summary>
        /// All thresholds are fractions of the slot's Max (or a pool's summed Max). With Max 1000,
        /// an input slot qualifies when its average was at most 300 and it was empty at least 2% of
        /// the time, and it wakes only after holding 900 or more for 2 * RegimeTicks ticks.
        /// </summary>
        public const double RecoverAvgLow = 0.3;
        public const double RecoverAvgHigh = 0.7;
        public const double RecoverNowFull = 0.9;
        public const double RecoverNowEmpty = 0.1;
        /// <summary>
        /// Built lazily by EnsureRecover and reset to null by Freeze so it is rebuilt from the new
        /// tables.
        /// </summary>
        public sbyte[] RecoverKind;       // 1 input starved, -1 output blocked
        public int[] RecoverRun;          // consecutive ticks at the opposite extreme
        /// <summary>
        /// Text of the last recovery wake, for the caller's report.
        /// </summary>
        public string RecoverNote;

        // Count of windows refused over an upward trend while otherwise stable.
        public int TrendRefusals;

        // -----------------------------------------------------------------------------------------------
        // Throttle and factors. Factors are fixed point with denominator Q.
        public const long Q = 4096;

        // Smoothing factor of the per-item rate averages (time constant 600 ticks).
        public const double EmaLambda = 1.0 / 600.0;

        // The factor currently applied to the slot when it is stepped, in fixed point with
        // denominator Q.
        public long[] SlotFactor;

        // Throttle state of the last ComputeThrottle: P and N are the summed producing and consuming
        // rates, P_b and N_s the parts throttled at full or empty; b and s are their shares.
        public double CurB, CurS, CurP, CurPb, CurN, CurNs;
        // Per-slot throttle state; Bank carries units due but not yet applied.
        public bool[] Throttled;
        /// <summary>
        /// Cap is max(64, |EffNum| * SlackTicks / Den); in the banked models a slot whose bank
        /// reaches Cap in its own direction counts as throttled. IncBank carries inc owed alongside
        /// Bank.
        /// </summary>
        public long[] Bank, IncBank, Cap;

        // Beta: share of measured ticks a producing slot was full. Sigma: the same over empty ticks
        // for a consuming slot. LevelAvg: average stock.
        public double[] Beta, Sigma, LevelAvg;
        /// <summary>
        /// Longest run of empty ticks seen per slot while measured; model D compares live EmptyRun
        /// against its per-item maximum.
        /// </summary>
        public long[] MaxEmptyRunSlot;
        /// <summary>
        /// Consecutive ticks a consuming slot has been at or below zero, kept by ComputeThrottle.
        /// </summary>
        public long[] EmptyRun;
        /// <summary>
        /// Consecutive ticks a slot's bank has stayed at Cap under model E; reaching RegimeTicks
        /// wakes the factory.
        /// </summary>
        public int[] BankRun;

        // Model F: starting ceiling of the adaptive level, 1 / (1 - max Beta), capped at Opt.AdaptMax.
        public double AdaptCeil;
        /// <summary>
        /// Tick counters toward the next down or up step of Adapt, and the run of ticks Adapt has
        /// spent under AdaptWakeLow.
        /// </summary>
        public int AdaptDownRun, AdaptUpRun, AdaptLowRun;
        /// <summary>
        /// Totals of steps taken, kept for reporting and persisted.
        /// </summary>
        public int AdaptDownSteps, AdaptUpSteps;

        // Per-item rate tables.
        public double[] GainE;
        /// <summary>
        /// All per-item tables are indexed by the dense ItemIdx, not by item id. RateOut is the
        /// measured producing rate per tick; GainE is last tick's produced amount under the pooled
        /// and uniform models.
        /// </summary>
        public double[] RateOut;
        /// <summary>
        /// Units taken by consumers on the last tick, per item.
        /// </summary>
        private double[] lastTaken;
        /// <summary>
        /// Set by ComputeThrottle or PoolOverFlags when any producing slot or pool of the item is
        /// at its cap this tick.
        /// </summary>
        private bool[] overOut;
        private bool[] overIn;
        /// <summary>
        /// Per-tick sums filled by RecordApplied and folded into the averages by EndApply;
        /// ComputeThrottle clears them, so they cover exactly one Step.
        /// </summary>
        private double[] gainTick;
        /// <summary>
        /// Smoothed taken and wanted units per tick; their ratio gives each item's supply ratio in
        /// models C and D.
        /// </summary>
        public double[] TakenE;
        public double[] WantE;
        /// <summary>
        /// Measured consuming rate per tick, per item.
        /// </summary>
        public double[] RateIn;
        /// <summary>
        /// The Alpha each item sees: the binding item gets the second-smallest ratio so it is not
        /// held back by its own shortage.
        /// </summary>
        public double[] AlphaNotItem;
        /// <summary>
        /// Starvation share per item, each slot's Sigma weighted by its share of the item's
        /// consumption.
        /// </summary>
        public double[] SigmaItem;
        public long[] MaxRunItem;
        /// <summary>
        /// Consecutive ticks with b or s above ThrottleWake, plus the tick count and summed
        /// activity loss since the freeze.
        /// </summary>
        public int ThrottleRun;
        public long ThrottleTicks;
        public double LossSum;
        /// <summary>
        /// Dense index per slot; ItemIds maps back to item id and ItemIndexOf maps item id to dense
        /// index, assigned in first-seen slot order.
        /// </summary>
        public int[] ItemIdx;
        public int[] ItemIds;
        public Dictionary<int, int> ItemIndexOf;
        /// <summary>
        /// Per-item scratch sums for ComputeThrottle: producing and consuming rate, and their
        /// throttled parts.
        /// </summary>
        private double[] posI;
        private double[] posBI;
        private double[] negI;
        private double[] negSI;
        /// <summary>
        /// What a consuming slot was asked to take this tick as a factor of its measured rate;
        /// RecordApplied turns it into units for WantE.
        /// </summary>
        private double[] wantSlot;
        private double[] takenTick;
        private double[] wantTick;
        /// <summary>
        /// Items with a consuming slot whose bank is short this tick; only these can bind Alpha.
        /// </summary>
        private bool[] shortI;

        // Slots with any measured or pending work, and the slots the step visits.
        public int[] ActiveSlots;
        /// <summary>
        /// Indexed by slot; Step sends untouched slots to CheckSlot only.
        /// </summary>
        public bool[] IsActiveSlot;
        public int[] StepSlots;

        /// <summary>
        /// Dense item index per statistics index, -1 when no slot carries that item, and whether
        /// the index had any production or consumption.
        /// </summary>
        public int[] StatItemIdx;
        public bool[] StatNonZero;
        /// <summary>
        /// Reused output buffers of ComputeStatFactors; callers see the same arrays overwritten on
        /// every call.
        /// </summary>
        private long[] prodF;
        private long[] consF;

        /// <summary>
        /// Written first by WriteFrozen; ReadFrozen rejects any other value, so a change to the
        /// field order needs a new number.
        /// </summary>
        public const int IOVersion = 10;
        /// <summary>
        /// Upper bound on any array or dictionary length read back, so a damaged save fails with
        /// InvalidDataException instead of a huge allocation.
        /// </summary>
        private const int MaxLen = 4194304;

        // Pools: slots of one item and direction sharing one accumulator (models G and H).
        public int[] PoolOf;
        /// <summary>
        /// Pool index per slot for each direction, -1 when none; a slot that can both give and take
        /// may sit in one pool of each. PoolOf prefers the outward one.
        /// </summary>
        public int[] PoolOutOf;
        public int[] PoolInOf;
        public bool[] IsPooled;
        public int[][] PoolSlots;
        public int[] PoolItem;
        /// <summary>
        /// Summed net count of the pool's slots over Den, positive for an outward pool and negative
        /// for an inward one.
        /// </summary>
        public long[] PoolNum;
        public long[] PoolNumInc;
        public long[] PoolAcc;
        public long[] PoolAccInc;
        /// <summary>
        /// Measured arrivals of an outward pool; inward pools leave them zero.
        /// </summary>
        public long[] PoolInCount;
        public long[] PoolInInc;
        public long[] PoolBank;
        public long[] PoolIncBank;
        public long[] PoolCap;
        public int[] PoolBankRun;
        public int[] PoolRegimeRun;
        public int[] PoolRot;
        public sbyte[] PoolRecoverKind;
        public int[] PoolRecoverRun;
        public SlotClass[] PoolClass;
        /// <summary>
        /// Ticks the pool had work due but no room or no stock in any slot.
        /// </summary>
        public long[] PoolZeroRoom;
        /// <summary>
        /// Units cut off when the pool bank exceeded PoolCap.
        /// </summary>
        public long[] PoolDropped;
        /// <summary>
        /// Keys as built by PoolKey; a pool in this set counts its full-bank ticks in
        /// PoolBlockedTicks instead of waking the factory.
        /// </summary>
        public HashSet<long> BlockedPoolKeys;
        public bool[] PoolBlocked;
        public long[] PoolBlockedTicks;
        /// <summary>
        /// Sum of Max over the pool's slots; pool class, recovery and regime checks use it in place
        /// of one slot's Max.
        /// </summary>
        public long[] PoolMaxSum;
        /// <summary>
        /// Scratch buffers sized to the widest pool: room weights, amounts per slot and inc per
        /// slot.
        /// </summary>
        private long[] wBuf;
        private long[] aBuf;
        private long[] iBuf;
        /// <summary>
        /// Each pooled slot's own measured flow, clipped to the pool's direction; model H serves
        /// these first.
        /// </summary>
        public long[][] PoolOwnNum;
        public long[] PoolApplied;
        /// <summary>
        /// Change of pool stock between the end of one step and the start of the next, that is,
        /// movement not made by this replay.
        /// </summary>
        public long[] PoolTransport;
        public long[] PoolTicks;
        /// <summary>
        /// long.MinValue marks "no previous step", so the first step adds nothing to PoolTransport.
        /// </summary>
        public long[] PoolLastAfter;
        private long[] ownBuf;

        // Launches: sails per orbit and rockets.
        public long[] NumSails;
        /// <summary>
        /// Carry remainders of the sails per orbit; null together with NumSails.
        /// </summary>
        public long[] AccSails;
        public long NumRockets;
        public long AccRockets;
        /// <summary>
        /// Rockets due while no target existed; released all at once when a target returns.
        /// </summary>
        public long RocketBank;
        public int NoTargetRun;
        /// <summary>
        /// Consecutive ticks without a target after which RocketStep asks to wake.
        /// </summary>
        public const int NoTargetWakeTicks = 60;

        /// <summary>
        /// Text and verdict of the last WindowsBalanced call, kept for display.
        /// </summary>
        public string BalanceWorst = "";
        public bool BalanceOk = true;
        public readonly List<WindowRecord> Recent = new List<WindowRecord>();
        /// <summary>
        /// Why the last closed window did not grant the freeze, or empty when it did.
        /// </summary>
        public string LastUnstable = "";
        /// <summary>
        /// Six power counters summed over the frozen windows; index 4 is the series this class
        /// calls the hash.
        /// </summary>
        public readonly long[] NumPower = new long[6];
        public readonly long[] AccPower = new long[6];
        /// <summary>
        /// The two worst pair checks of the last stability test.
        /// </summary>
        public readonly List<PairCheck> LastWorst = new List<PairCheck>();
        /// <summary>
        /// Factor, scaled by Q, applied to the statistics of items without their own factor; Q
        /// means full activity.
        /// </summary>
        public long StatFactor = Q;

        // Raise: catch-up factor. Alpha: the smallest per-item supply ratio (models C and D).
        // TopSlot: largest throttled slot. BindingItem: the item giving Alpha, or -1.
        public double Raise = 1.0;
        public double Alpha = 1.0;
        public int TopSlot = -1;
        public int BindingItem = -1;

        // Model F's adaptive level: steps down while any slot is throttled and up while the factory
        // has room.
        public double Adapt = 1.0;

        /// <summary>
        /// Options are cloned and sanitized so later checks can rely on sane values; a window
        /// multiplier below 1 is raised to 1.
        /// </summary>
        public FreezeCore(SlotLayout layout, FreezeOptions opt, int windowMult = 1)
        {
            Opt = opt.Clone();
            Opt.Sanitize();
            Layout = layout;
            WindowMult = Math.Max(1, windowMult);
            Current = new WindowRecord(layout);
        }

        // The measurement window in ticks.
        public int Window
        {
            // WindowTicks 600 with WindowMult 3 gives 1800-tick windows; Den and every per-minute
            // rate use this length.
            get { return Opt.WindowTicks * WindowMult; }
        }

        /// <summary>
        /// Items with a non-positive id, a small fixed set of ids and items mined from veins are
        /// skipped by the balance check.
        /// </summary>
        public bool BalanceExempt(int item)
        {
            return item <= 0 || item == 1210 || item == 11901 || item == 11902 || item == 11903
                || MinedItems != null && MinedItems.Contains(item);
        }

        // Per item: units that left the stations plus production must match consumption.
        public bool WindowsBalanced(IList<WindowRecord> w, out string why)
        {
            // Per item, left is minus the summed ItemTotals (positive when units left the
            // stations), and pile = left + produced - consumed must stay within tolerance. With no
            // statistics table or no windows there is nothing to compare, so the check passes.
            why = "";
            int[] stat = StatItemIds ?? StatItems;
            if (stat == null || w == null || w.Count == 0)
            {
                BalanceWorst = "";
                BalanceOk = true;
                return true;
            }
            var moved = new Dictionary<int, long>();
            var made = new Dictionary<int, long>();
            var used = new Dictionary<int, long>();
            SlotLayout lay = Layout;
            foreach (WindowRecord rec in w)
            {
                // ItemTotals counts units entering the stations as positive, so subtracting gives
                // units that left.
                if (rec.ItemTotals != null)
                    foreach (var kv in rec.ItemTotals)
                    {
                        long old;
                        moved.TryGetValue(kv.Key, out old);
                        moved[kv.Key] = old - kv.Value;
                    }
                // A vein collector's mineral output on its first slot enters the station without
                // passing through a tower's item totals, so it is booked as entering too.
                if (rec.Mineral != null)
                    for (int s = 0; s < lay.SlotCount; s++)
                    {
                        int m = lay.SlotStation[s];
                        if (lay.StoreIndex[s] == 0 && lay.VeinCollector[m] && m < rec.Mineral.Length && rec.Mineral[m] != 0)
                        {
                            long old;
                            moved.TryGetValue(lay.ItemId[s], out old);
                            moved[lay.ItemId[s]] = old - rec.Mineral[m];
                        }
                    }
                // Statistics arrays may differ in length between the table and the windows; only
                // the common prefix is compared, starting at index 1.
                int len = Math.Min(Math.Min(stat.Length, rec.StatLength), Math.Min(rec.Prod.Length, rec.Cons.Length));
                for (int i = 1; i < len; i++)
                {
                    int item = stat[i];
                    if (item <= 0 || rec.Prod[i] == 0 && rec.Cons[i] == 0) continue;
                    long p, c;
                    made.TryGetValue(item, out p);
                    made[item] = p + rec.Prod[i];
                    used.TryGetValue(item, out c);
                    used[item] = c + rec.Cons[i];
                }
            }
            var items = new HashSet<int>(moved.Keys);
            items.UnionWith(made.Keys);
            // The absolute tolerance scales with measured time: 60 per minute over three 3600-tick
            // windows gives 60 * 3600 / 3600 * 3 = 180 units.
            double abs = Opt.BalanceAbsPerMin * Window / 3600.0 * w.Count;
            double worst = -1;
            string worstText = "";
            foreach (int item in items)
            {
                if (BalanceExempt(item)) continue;
                long left, prod, cons;
                moved.TryGetValue(item, out left);
                made.TryGetValue(item, out prod);
                used.TryGetValue(item, out cons);
                long pile = left + prod - cons;
                // The relative part uses the largest of the three flows, so an item moving 10000
                // units with BalanceRelTol 0.01 and the 180 above may pile up 280 units.
                double tol = abs + Opt.BalanceRelTol * Math.Max(Math.Abs(left), Math.Max(Math.Abs(prod), Math.Abs(cons)));
                // A zero tolerance accepts only an exact balance; any pile then counts as
                // infinitely bad.
                double ratio = tol > 0 ? Math.Abs(pile) / tol : pile == 0 ? 0 : double.PositiveInfinity;
                // Only the worst item is kept for the message; worst starts at -1, so the first
                // non-trivial item always replaces it.
                if (ratio <= worst) continue;
                if (pile == 0 && left == 0 && prod == 0 && cons == 0) continue;
                worst = ratio;
                worstText = string.Format("item {0} {1}, consumed {2}, produced {3} (piled up {4}, tolerance {5:0})",
                    item, left >= 0 ? "left towers " + left : "entered towers " + (-left), cons, prod, pile, tol);
            }
            BalanceWorst = worstText;
            // With no items, or only exempt or all-zero ones, worst stays -1 and the check passes.
            BalanceOk = worst <= 1;
            if (!BalanceOk) why = worstText;
            return BalanceOk;
        }

        public bool SetQuickRef(FreezeCore old, bool hashExempt)
        {
            // The previous core's windows are reused only when it has exactly StableWindows of
            // them, measured at the same window length, over the same slot count.
            if (old == null || old.Recent == null || old.Recent.Count != Opt.StableWindows || old.Window != Window
                || old.Layout.SlotCount != Layout.SlotCount)
                return false;
            // The item per slot must also match, since the reference totals are compared slot by
            // slot and item by item.
            for (int s = 0; s < Layout.SlotCount; s++)
                if (old.Layout.ItemId[s] != Layout.ItemId[s]) return false;
            QuickRef = new List<WindowRecord>(old.Recent);
            QuickHashExempt = hashExempt;
            // The wider noise tolerance is carried over only when the previous freeze needed it
            // and it really is wider than RelTol.
            QuickNoisy = old.NoisyFreeze && Opt.NoisyRelTol > Opt.RelTol;
            return true;
        }

        /// <summary>
        /// Fallback when the quick comparison fails: if the new window's busiest item or launch
        /// moves less than LowFlowPerMin and that window balances alone, the freeze is granted on
        /// it. The outcome is prepended to the refusal text.
        /// </summary>
        private bool QuickLowFlow(ref string why)
        {
            double ticks = Window;
            double peak = 0;
            // Converts window totals to a per-minute rate: 300 units over a 3600-tick window is
            // 300 per minute.
            foreach (long v in Current.ItemTotals.Values) peak = Math.Max(peak, Math.Abs(v) * 3600.0 / ticks);
            foreach (var kv in Current.LaunchTotals()) peak = Math.Max(peak, Math.Abs(kv.Value) * 3600.0 / ticks);
            if (peak >= Opt.LowFlowPerMin) return false;
            string bal;
            if (!WindowsBalanced(new[] { Current }, out bal))
            {
                why = string.Format("low flow ({0:0}/min) but not steady: {1}; ", peak, bal) + why;
                return false;
            }
            why = string.Format("low flow ({0:0}/min): refrozen on the new window; ", peak) + why;
            return true;
        }

        /// <summary>
        /// Compares the new window once against the average of the previous freeze's windows
        /// instead of waiting for StableWindows fresh windows. It requires stability, no upward
        /// trend, an unchanged Dyson response and, when enabled, the balance.
        /// </summary>
        private bool QuickCheck(out string why)
        {
            var avg = new WindowRecord(Layout) { ItemTotals = new Dictionary<int, long>() };
            foreach (WindowRecord rec in QuickRef)
                foreach (var kv in rec.ItemTotals)
                {
                    long old;
                    avg.ItemTotals.TryGetValue(kv.Key, out old);
                    avg.ItemTotals[kv.Key] = old + kv.Value;
                }
            // Each item total is averaged over the reference windows and rounded, so the pair
            // check below compares one typical window with Current.
            foreach (int item in new List<int>(avg.ItemTotals.Keys))
                avg.ItemTotals[item] = (long)Math.Round((double)avg.ItemTotals[item] / QuickRef.Count);
            long hash = 0;
            foreach (WindowRecord rec in QuickRef) hash += rec.Hash;
            // When the hash is exempt, the average takes Current's hash so the hash pair always
            // matches exactly.
            avg.Power[4] = QuickHashExempt ? Current.Hash : (long)Math.Round((double)hash / QuickRef.Count);
            long rockets = 0;
            var sails = new Dictionary<int, long>();
            foreach (WindowRecord rec in QuickRef)
            {
                rockets += rec.Rockets;
                if (rec.Sails == null) continue;
                for (int o = 1; o < rec.Sails.Length; o++)
                {
                    long old;
                    sails.TryGetValue(o, out old);
                    sails[o] = old + rec.Sails[o];
                }
            }
            avg.Rockets = (long)Math.Round((double)rockets / QuickRef.Count);
            // Sails start at orbit 1; index 0 is never summed.
            foreach (var kv in sails) avg.AddSails(kv.Key, (long)Math.Round((double)kv.Value / QuickRef.Count));
            // Uses the noisy tolerance only when the previous freeze was granted on it.
            if (!WindowsStable(new[] { avg, Current }, Opt.AbsTol, QuickNoisy ? Opt.NoisyRelTol : Opt.RelTol, Opt.PlanetRelTol, out why, LastWorst))
                return false;
            string rising;
            if (StillRising(new[] { QuickAverage(QuickRef), Current }, Opt.TrendTol, Opt.AbsTol, StatItemIds ?? StatItems, out rising, QuickHashExempt))
            {
                why = rising;
                return false;
            }
            double coef = 0;
            int samples = 0;
            foreach (WindowRecord rec in QuickRef)
            {
                coef += rec.DysonCoefSum;
                samples += rec.DysonSamples;
            }
            // Checked only when both sides have Dyson samples. The relative tolerance has a floor
            // of 0.01: was 0.5, now 0.56, DysonTol 0.1 gives a tolerance of 0.05, so a 0.06
            // difference refuses.
            if (samples > 0 && Current.DysonSamples > 0)
            {
                double was = coef / samples;
                double now = Current.DysonCoefSum / Current.DysonSamples;
                if (Math.Abs(was - now) > Opt.DysonTol * Math.Max(was, 0.01))
                {
                    why = string.Format("dyson response {0:0.####} vs {1:0.####}", was, now);
                    return false;
                }
            }
            if (Opt.BalanceGate)
            {
                // Drops the oldest reference window and adds Current, so the balance is judged
                // over StableWindows windows, the same span the freeze will use.
                var tail = new List<WindowRecord>();
                for (int i = 1; i < QuickRef.Count; i++) tail.Add(QuickRef[i]);
                tail.Add(Current);
                string bal;
                if (!WindowsBalanced(tail, out bal))
                {
                    why = "stable but not steady: " + bal;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Classifies each slot once: an input that was empty at least RecoverShare of the time
        /// with an average at most 30% of Max can wake when full, and an output full often with an
        /// average at least 70% of Max can wake when empty. With the option off or the tables
        /// missing, every kind stays zero.
        /// </summary>
        private void EnsureRecover()
        {
            if (RecoverKind != null) return;
            int n = Layout.SlotCount;
            RecoverKind = new sbyte[n];
            RecoverRun = new int[n];
            if (!Opt.RecoverWake || EffNum == null || LevelAvg == null || Beta == null || Sigma == null) return;
            for (int s = 0; s < n; s++)
            {
                int mx = Layout.Max[s];
                if (mx <= 0) continue;
                if (EffNum[s] < 0 && Sigma[s] >= RecoverShare && LevelAvg[s] <= RecoverAvgLow * mx)
                    RecoverKind[s] = 1;
                else if (EffNum[s] > 0 && Beta[s] >= RecoverShare && LevelAvg[s] >= RecoverAvgHigh * mx)
                    RecoverKind[s] = -1;
            }
        }

        /// <summary>
        /// Counts consecutive ticks the slot sits at the opposite extreme of how it was measured;
        /// any tick back inside resets the run, and 2 * RegimeTicks ticks in a row trigger the
        /// wake.
        /// </summary>
        private bool RecoverCheck(int s, long count)
        {
            if (!Opt.RecoverWake) return false;
            EnsureRecover();
            int kind = RecoverKind[s];
            if (kind == 0) return false;
            int mx = Layout.Max[s];
            if (!(kind > 0 ? count >= RecoverNowFull * mx : count <= RecoverNowEmpty * mx))
            {
                RecoverRun[s] = 0;
                return false;
            }
            if (++RecoverRun[s] < 2 * Opt.RegimeTicks) return false;
            RecoverNote = kind > 0
                ? string.Format("input slot {0} (item {1}) was starved while measured (empty {2:P0} of the ticks, {3:0} on average) and is now full: supply recovered",
                    s, Layout.ItemId[s], Sigma[s], LevelAvg[s])
                : string.Format("output slot {0} (item {1}) was blocked while measured (full {2:P0} of the ticks, {3:0} on average) and is now empty: demand rose",
                    s, Layout.ItemId[s], Beta[s], LevelAvg[s]);
            return true;
        }

        // Closes the window at its end; returns true when the freeze is granted.
        public bool EndTick()
        {
            // Called once per tick; nothing is judged until the window is full.
            TickInWindow++;
            if (TickInWindow < Window) return false;
            Current.Close(Layout);
            // A pending quick reference is tried once on the first full window; win or lose,
            // QuickRef is cleared afterwards.
            if (QuickRef != null)
            {
                string why;
                bool lowFlow = false;
                bool ok;
                if (!QuickCheck(out why))
                {
                    ok = QuickLowFlow(ref why);
                    lowFlow = ok;
                }
                else ok = true;
                if (ok)
                {
                    // A granted quick freeze makes Recent the reference tail plus Current, the
                    // same span QuickCheck balanced. A low-flow grant keeps only Current, since
                    // only it was checked.
                    Recent.Clear();
                    if (!lowFlow)
                        for (int i = 1; i < QuickRef.Count; i++) Recent.Add(QuickRef[i]);
                    Recent.Add(Current);
                    LowFlowFreeze = lowFlow;
                    NoisyFreeze = QuickNoisy && !lowFlow;
                    QuickRef = null;
                    QuickFrozen = true;
                    NewHashOnly = QuickHashExempt;
                    WindowIndex++;
                    TickInWindow = 0;
                    Current = new WindowRecord(Layout);
                    LastUnstable = "";
                    return true;
                }
                // A refusal falls through to normal measuring, with Current as the first window;
                // the reason stays visible while windows refill.
                QuickRef = null;
                QuickRefusedWhy = why;
            }
            Recent.Add(Current);
            // Recent is a sliding set of the last StableWindows windows.
            if (Recent.Count > Opt.StableWindows) Recent.RemoveAt(0);
            WindowIndex++;
            TickInWindow = 0;
            Current = new WindowRecord(Layout);
            if (Recent.Count < Opt.StableWindows)
            {
                LastUnstable = (QuickRefusedWhy != null ? "quick refreeze refused: " + QuickRefusedWhy + "; " : "")
                    + string.Format("windows {0}/{1}", Recent.Count, Opt.StableWindows);
                return false;
            }
            string unstable;
            // The regular path: all pairs stable, then no upward trend (counted in TrendRefusals),
            // then balanced when the balance gate is on.
            bool stable = WindowsStable(Recent, Opt.AbsTol, Opt.RelTol, Opt.PlanetRelTol, out unstable, LastWorst);
            string rising;
            if (stable && StillRising(Recent, Opt.TrendTol, Opt.AbsTol, StatItemIds ?? StatItems, out rising))
            {
                stable = false;
                unstable = rising;
                TrendRefusals++;
            }
            LastUnstable = stable ? "" : unstable;
            if (stable)
            {
                string bal;
                if (!Opt.BalanceGate || WindowsBalanced(Recent, out bal))
                {
                    FailStreak = 0;
                    return true;
                }
                FailStreak++;
                LastUnstable = "stable but not steady: " + bal;
                return false;
            }
            FailStreak++;
            string noisy, trend;
            // Second chance for noisy flows, only once windows have grown to MaxWindowMult: stable
            // under the wider noise tolerance, not rising and balanced. The message keeps the
            // strict-tolerance reason.
            if (Opt.NoisyRelTol > Opt.RelTol && WindowMult >= Opt.MaxWindowMult
                && WindowsStable(Recent, Opt.AbsTol, Opt.NoisyRelTol, Opt.PlanetRelTol, out noisy, null)
                && !StillRising(Recent, Opt.TrendTol, Opt.AbsTol, StatItemIds ?? StatItems, out trend)
                && WindowsBalanced(Recent, out trend))
            {
                NoisyFreeze = true;
                FailStreak = 0;
                LastUnstable = string.Format("noisy but steady at {0}-tick windows (within {1:0.##}): frozen on the average; {2}",
                    Window, Opt.NoisyRelTol, unstable);
                return true;
            }
            // Last chance: if even the busiest item moves less than LowFlowPerMin, balance alone
            // decides.
            double flow = MaxItemFlowPerMinute();
            if (flow < Opt.LowFlowPerMin)
            {
                string bal;
                if (WindowsBalanced(Recent, out bal))
                {
                    LowFlowFreeze = true;
                    LastUnstable = string.Format("low flow ({0:0}/min < {1:0}): frozen anyway; {2}", flow, Opt.LowFlowPerMin, unstable);
                    return true;
                }
                LastUnstable = string.Format("low flow ({0:0}/min) but not steady: {1}; {2}", flow, bal, unstable);
            }
            return false;
        }

        /// <summary>
        /// Sums item and launch totals over Recent and returns the largest absolute rate per
        /// minute: 1800 units over three 3600-tick windows is 1800 * 3600 / 10800 = 600 per minute.
        /// </summary>
        public double MaxItemFlowPerMinute()
        {
            var sum = new Dictionary<int, long>();
            foreach (WindowRecord rec in Recent)
                foreach (var kv in rec.ItemTotals)
                {
                    long old;
                    sum.TryGetValue(kv.Key, out old);
                    sum[kv.Key] = old + kv.Value;
                }
            foreach (WindowRecord rec in Recent)
                foreach (var kv in rec.LaunchTotals())
                {
                    long old;
                    sum.TryGetValue(kv.Key, out old);
                    sum[kv.Key] = old + kv.Value;
                }
            double ticks = (double)Recent.Count * Window;
            double peak = 0;
            foreach (long v in sum.Values) peak = Math.Max(peak, Math.Abs(v) * 3600.0 / ticks);
            return peak;
        }

        /// <summary>
        /// Builds a record holding only the averaged hash and averaged production per statistics
        /// index, trimmed to the shortest window; StillRising needs nothing else.
        /// </summary>
        private WindowRecord QuickAverage(IList<WindowRecord> w)
        {
            var avg = new WindowRecord(Layout);
            int len = int.MaxValue;
            foreach (WindowRecord rec in w) len = Math.Min(len, Math.Min(rec.Prod.Length, rec.StatLength));
            if (len == int.MaxValue) len = 0;
            avg.Prod = new long[len];
            avg.StatLength = len;
            long hash = 0;
            foreach (WindowRecord rec in w)
            {
                hash += rec.Hash;
                for (int i = 1; i < len; i++) avg.Prod[i] += rec.Prod[i];
            }
            avg.Power[4] = (long)Math.Round((double)hash / w.Count);
            for (int i = 1; i < len; i++) avg.Prod[i] = (long)Math.Round((double)avg.Prod[i] / w.Count);
            return avg;
        }

        // A series that never falls and ends above its start by more than the trend tolerance is
        // still rising: the hash and the three largest products are checked.
        public static bool StillRising(IList<WindowRecord> w, double trendTol, long absTol, int[] statItems, out string why, bool hashExempt = false)
        {
            // Fewer than two windows, or a non-positive tolerance, can show no trend.
            why = null;
            if (trendTol <= 0 || w == null || w.Count < 2) return false;
            var series = new List<KeyValuePair<string, long[]>>();
            if (!hashExempt)
            {
                var h = new long[w.Count];
                for (int i = 0; i < w.Count; i++) h[i] = w[i].Hash;
                series.Add(new KeyValuePair<string, long[]>("hash", h));
            }
            int len = int.MaxValue;
            // A missing production array counts as length zero, so no products are checked then.
            foreach (WindowRecord rec in w) len = Math.Min(len, Math.Min(rec.Prod == null ? 0 : rec.Prod.Length, rec.StatLength));
            if (len == int.MaxValue) len = 0;
            var made = new List<KeyValuePair<int, long>>();
            for (int i = 1; i < len; i++)
            {
                long sum = 0;
                foreach (WindowRecord rec in w) sum += rec.Prod[i];
                if (sum > 0) made.Add(new KeyValuePair<int, long>(i, sum));
            }
            // Only the three largest producers by summed output are followed, so minor items
            // cannot refuse a freeze through their own ramp.
            made.Sort((x, y) => y.Value.CompareTo(x.Value));
            for (int m = 0; m < made.Count && m < 3; m++)
            {
                int idx = made[m].Key;
                var values = new long[w.Count];
                for (int i = 0; i < w.Count; i++) values[i] = w[i].Prod[idx];
                int item = statItems != null && idx < statItems.Length ? statItems[idx] : 0;
                series.Add(new KeyValuePair<string, long[]>(item > 0 ? "made " + item : "stat " + idx, values));
            }
            foreach (var kv in series)
            {
                long[] v = kv.Value;
                bool fell = false;
                // Any single drop means the series is not monotone, and it is skipped.
                for (int i = 1; i < v.Length; i++)
                    if (v[i] < v[i - 1]) { fell = true; break; }
                if (fell) continue;
                long first = v[0], last = v[v.Length - 1];
                // Values 100, 110, 130 with trendTol 0.05 and absTol 10 never fall and gain 30,
                // more than 0.05 * 130 + 10 = 16.5, so they count as still rising.
                if (last - first > trendTol * Math.Abs(last) + absTol)
                {
                    why = string.Format("still rising: {0} {1} -> {2} (+{3:0.0} %, trend tolerance {4:0.#} %)",
                        kv.Key, first, last, 100.0 * (last - first) / Math.Max(1L, Math.Abs(last)), 100.0 * trendTol);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks every item total, the hash and every launch series pairwise across the windows
        /// and fails on the worst ratio above 1. Item tolerances get an extra planetRelTol times
        /// the largest item total anywhere, so small items on a busy planet get more room.
        /// </summary>
        public static bool WindowsStable(IList<WindowRecord> w, long absTol, double relTol, double planetRelTol, out string why, List<PairCheck> worst = null)
        {
            why = "";
            var items = new HashSet<int>();
            long peak = 0;
            foreach (WindowRecord rec in w)
                foreach (var kv in rec.ItemTotals)
                {
                    items.Add(kv.Key);
                    peak = Math.Max(peak, Math.Abs(kv.Value));
                }
            double planetTol = planetRelTol * peak;
            var checks = new List<PairCheck>();
            foreach (int item in items)
                checks.Add(Worst(w, r => { long v; r.ItemTotals.TryGetValue(item, out v); return v; }, absTol + planetTol, relTol, item));
            checks.Add(Worst(w, r => r.Hash, absTol, relTol, -1));
            var keys = new HashSet<int>();
            foreach (WindowRecord rec in w)
                foreach (var kv in rec.LaunchTotals()) keys.Add(kv.Key);
            foreach (int key in keys)
            {
                // A launch key of RocketKey (-2) selects rockets; any other key k selects the sails
                // of orbit -100 - k.
                int orbit = -100 - key;
                checks.Add(Worst(w, r => key == WindowRecord.RocketKey ? r.Rockets : r.SailsTo(orbit), absTol, relTol, key));
            }
            // Sorted by ratio descending, so the first entry names the refusal and the first two
            // are kept for display.
            checks.Sort((x, y) => y.Ratio.CompareTo(x.Ratio));
            if (worst != null)
            {
                worst.Clear();
                for (int i = 0; i < checks.Count && i < 2; i++) worst.Add(checks[i]);
            }
            if (checks.Count > 0 && checks[0].Ratio > 1)
            {
                why = checks[0].ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries every pair of windows and returns the one with the largest ratio. Tolerance comes
        /// from the larger value of the pair: 100 and 120 with baseTol 5 and relTol 0.1 give
        /// tolerance 17 and ratio 20/17, about 1.18, a failure. A single window yields a self-pair
        /// with ratio 0.
        /// </summary>
        private static PairCheck Worst(IList<WindowRecord> w, Func<WindowRecord, long> f, double baseTol, double relTol, int item)
        {
            var v = new long[w.Count];
            for (int i = 0; i < w.Count; i++) v[i] = f(w[i]);
            var best = new PairCheck { ItemId = item, A = v[0], B = v[0], Tol = baseTol + relTol * Math.Abs(v[0]) };
            double ratio = -1;
            for (int i = 0; i < v.Length; i++)
                for (int j = i + 1; j < v.Length; j++)
                {
                    var pc = new PairCheck
                    {
                        ItemId = item, A = v[i], B = v[j],
                        Tol = baseTol + relTol * Math.Max(Math.Abs(v[i]), Math.Abs(v[j]))
                    };
                    if (pc.Ratio > ratio)
                    {
                        ratio = pc.Ratio;
                        best = pc;
                    }
                }
            return best;
        }

        /// <summary>
        /// Turns Recent into the frozen model. It sums each series into its numerator, derives
        /// EffNum, Slack and class per slot, then the shares and levels that InitThrottle needs,
        /// which is why InitThrottle runs only after them.
        /// </summary>
        public void Freeze(int[] statItems)
        {
            int windows = Recent.Count;
            Den = (long)windows * Window;
            RegimeRun = new int[Layout.SlotCount];
            // Recovery state is rebuilt lazily from the new tables on the first check.
            RecoverKind = null;
            RecoverRun = null;
            RecoverNote = null;
            int n = Layout.SlotCount;
            int st = Layout.StationCount;
            NumCount = new long[n];
            NumInc = new long[n];
            AccCount = new long[n];
            AccInc = new long[n];
            NumInCount = new long[n];
            NumInInc = new long[n];
            AccArr = new long[n];
            Slack = new long[n];
            Class = new SlotClass[n];
            MinSeen = new long[n];
            MaxSeen = new long[n];
            NumWarp = new long[st];
            NumMineral = new long[st];
            AccWarp = new long[st];
            AccMineral = new long[st];
            int ns = statItems != null ? statItems.Length : 0;
            NumProd = new long[ns];
            NumCons = new long[ns];
            AccProd = new long[ns];
            AccCons = new long[ns];
            Array.Clear(NumPower, 0, 6);
            Array.Clear(AccPower, 0, 6);
            foreach (WindowRecord rec in Recent)
            {
                for (int s = 0; s < n; s++)
                {
                    NumCount[s] += rec.Count[s];
                    NumInc[s] += rec.Inc[s];
                }
                if (rec.InCount != null && rec.InInc != null)
                    for (int s = 0; s < n; s++)
                    {
                        NumInCount[s] += rec.InCount[s];
                        // Negative arrival inc sums are clamped to zero per window.
                        NumInInc[s] += Math.Max(0L, rec.InInc[s]);
                    }
                for (int m = 0; m < st; m++)
                {
                    NumWarp[m] += rec.Warp[m];
                    NumMineral[m] += rec.Mineral[m];
                }
                int len = Math.Min(ns, rec.StatLength);
                for (int i = 1; i < len; i++)
                {
                    NumProd[i] += rec.Prod[i];
                    NumCons[i] += rec.Cons[i];
                }
                for (int p = 0; p < 6; p++) NumPower[p] += rec.Power[p];
            }
            EffNum = new long[n];
            for (int s = 0; s < n; s++)
            {
                int m = Layout.SlotStation[s];
                EffNum[s] = NumCount[s] + (Layout.StoreIndex[s] == 0 && Layout.VeinCollector[m] ? NumMineral[m] : 0);
                // Slack allows SlackTicks worth of the slot's rate beyond its bounds, at least 64:
                // EffNum 7200 over Den 7200 with SlackTicks 600 gives 600.
                Slack[s] = Math.Max(64L, Math.Abs(EffNum[s]) * Opt.SlackTicks / Den);
                int mx = Layout.Max[s];
                Class[s] = SlotClass.Mid;
                if (mx <= 0) continue;
                long lo = long.MaxValue, hi = long.MinValue;
                foreach (WindowRecord rec in Recent)
                {
                    lo = Math.Min(lo, rec.MinCount[s]);
                    hi = Math.Max(hi, rec.MaxCount[s]);
                }
                // Class uses the extremes over all windows, so a single window near the middle
                // makes the slot Mid.
                if (hi < 0.15 * mx) Class[s] = SlotClass.Low;
                else if (lo > 0.85 * mx) Class[s] = SlotClass.High;
                MinSeen[s] = lo;
                MaxSeen[s] = hi;
            }
            Beta = new double[n];
            Sigma = new double[n];
            LevelAvg = new double[n];
            foreach (WindowRecord rec in Recent)
                for (int s = 0; s < n; s++)
                {
                    // Level, FullTicks and EmptyTicks are summed per window and divided by Den
                    // below, giving an average stock and a share of measured ticks.
                    LevelAvg[s] += rec.Level[s];
                    // Beta is kept only for producing slots and Sigma only for consuming ones, so
                    // the other is zero.
                    if (EffNum[s] > 0 && rec.FullTicks != null) Beta[s] += rec.FullTicks[s];
                    if (EffNum[s] < 0 && rec.EmptyTicks != null) Sigma[s] += rec.EmptyTicks[s];
                }
            for (int s = 0; s < n; s++)
            {
                LevelAvg[s] /= Den;
                Beta[s] /= Den;
                Sigma[s] /= Den;
            }
            MaxEmptyRunSlot = new long[n];
            foreach (WindowRecord rec in Recent)
                if (rec.MaxEmptyRun != null)
                    for (int s = 0; s < n; s++) MaxEmptyRunSlot[s] = Math.Max(MaxEmptyRunSlot[s], rec.MaxEmptyRun[s]);
            InitThrottle();
            NumDysonReq = 0;
            AccDysonReq = 0;
            AvgDysonCoef = 0;
            AvgDysonGen = 0;
            DysonSamples = 0;
            foreach (WindowRecord rec in Recent)
            {
                NumDysonReq += rec.DysonReq;
                AvgDysonCoef += rec.DysonCoefSum;
                AvgDysonGen += rec.DysonGenSum;
                DysonSamples += rec.DysonSamples;
            }
            if (DysonSamples > 0)
            {
                AvgDysonCoef /= DysonSamples;
                AvgDysonGen /= DysonSamples;
            }
            // After a quick freeze the Dyson averages come from the last window only, the one that
            // was just measured.
            if (QuickFrozen && Recent.Count > 0 && Recent[Recent.Count - 1].DysonSamples > 0)
            {
                WindowRecord last = Recent[Recent.Count - 1];
                AvgDysonCoef = last.DysonCoefSum / last.DysonSamples;
                AvgDysonGen = last.DysonGenSum / last.DysonSamples;
            }
            StatItems = statItems ?? new int[0];
            // Must precede MeasuredHash: with an exempt hash, the last window's hash times the
            // window count stands for the sum.
            if (NewHashOnly) NumPower[4] = Recent[Recent.Count - 1].Hash * windows;
            MeasuredHash = NumPower[4];
            FreezeLaunches();
            string unused;
            // Run only to refresh BalanceWorst and BalanceOk for display; the result does not
            // block the freeze here.
            WindowsBalanced(Recent, out unused);
        }

        /// <summary>
        /// Adds num to the remainder and returns the whole multiples of den it now holds. With den
        /// 3 and num 5: acc 5 gives 1 and leaves 2, then acc 7 gives 2 and leaves 1. Over time the
        /// returned units sum to the total fed in divided by den. den must be positive.
        /// </summary>
        public static long Carry(ref long acc, long num, long den)
        {
            acc += num;
            long q = acc / den;
            acc -= q * den;
            return q;
        }

        // The share of `inc` that leaves with `n` of `count` units.
        public static long TakeInc(long inc, long count, long n)
        {
            // Units are taken from a stock whose inc splits as each = inc / count per unit, with
            // the remainder on the last units; taking everything returns all of it.
            if (n <= 0 || count <= 0 || inc <= 0) return 0;
            if (n >= count) return inc;
            long each = inc / count;
            // rest is the remainder minus the untaken units. inc 10, count 4: n 1 gives 2, n 3
            // gives 3 * 2 + 1 = 7.
            long rest = inc - each * count - (count - n);
            return each * n + (rest > 0 ? rest : 0);
        }

        /// <summary>
        /// True when arrivals were measured and differ from the net flow in count or in inc, so
        /// arrivals must keep their own inc ratio.
        /// </summary>
        private bool ArrivalRatio(int s)
        {
            return NumInCount != null && NumInCount[s] > 0 && (NumInCount[s] != NumCount[s] || NumInInc[s] != NumInc[s]);
        }

        /// <summary>
        /// Gives a arriving units inc at inInc per inCount units, carrying the remainder: with 3
        /// per 2 units, one unit per tick gets 1, then 2, summing to 3.
        /// </summary>
        public static long Arrive(ref long acc, long a, long inCount, long inInc)
        {
            if (a <= 0 || inCount <= 0) return 0;
            acc += a * inInc;
            long q = acc / inCount;
            acc -= q * inCount;
            return q;
        }

        /// <summary>
        /// Order matters: out-of-bounds beyond slack wakes at once, then recovery, then the regime
        /// check. A Low slot counts a tick over half Max as outside, a High slot a tick under half;
        /// RegimeTicks consecutive outside ticks wake.
        /// </summary>
        public WakeReason? CheckSlot(int s, long count, long applied = 0)
        {
            int mx = Layout.Max[s];
            long slack = Slack[s];
            // The bound is checked only in the direction just applied, so a slot already out of
            // bounds by other causes does not wake on a quiet tick.
            if (applied < 0 && count < -slack || applied > 0 && count > mx + slack) return WakeReason.Bounds;
            if (RecoverCheck(s, count)) return WakeReason.Regime;
            bool outside = mx > 0
                && (Class[s] == SlotClass.Low && count * 2 > mx || Class[s] == SlotClass.High && count * 2 < mx);
            if (!outside)
            {
                RegimeRun[s] = 0;
                return null;
            }
            if (++RegimeRun[s] >= Opt.RegimeTicks) return WakeReason.Regime;
            return null;
        }

        /// <summary>
        /// Allocates throttle state and the per-item tables from EffNum, Den, Sigma and
        /// MaxEmptyRunSlot. Freeze and ReadFrozen both call it, and ReadFrozen overwrites much of
        /// it with saved values afterwards.
        /// </summary>
        private void InitThrottle()
        {
            int n = Layout.SlotCount;
            SlotFactor = new long[n];
            Throttled = new bool[n];
            Bank = new long[n];
            IncBank = new long[n];
            Cap = new long[n];
            EmptyRun = new long[n];
            BankRun = new int[n];
            // Beta, Sigma and LevelAvg already set by Freeze are kept; only missing or mis-sized
            // ones start at zero.
            if (Beta == null || Beta.Length != n)
            {
                Beta = new double[n];
                Sigma = new double[n];
                LevelAvg = new double[n];
            }
            if (MaxEmptyRunSlot == null || MaxEmptyRunSlot.Length != n) MaxEmptyRunSlot = new long[n];
            for (int s = 0; s < n; s++)
                Cap[s] = EffNum != null && Den > 0 ? Math.Max(64L, Math.Abs(EffNum[s]) * Opt.SlackTicks / Den) : 64L;
            ItemIdx = new int[n];
            ItemIndexOf = new Dictionary<int, int>();
            var ids = new List<int>();
            for (int s = 0; s < n; s++)
            {
                int it;
                if (!ItemIndexOf.TryGetValue(Layout.ItemId[s], out it))
                {
                    it = ItemIndexOf.Count;
                    ItemIndexOf[Layout.ItemId[s]] = it;
                    ids.Add(Layout.ItemId[s]);
                }
                ItemIdx[s] = it;
            }
            ItemIds = ids.ToArray();
            int ni = ItemIndexOf.Count;
            posI = new double[ni];
            posBI = new double[ni];
            negI = new double[ni];
            negSI = new double[ni];
            wantSlot = new double[n];
            takenTick = new double[ni];
            wantTick = new double[ni];
            shortI = new bool[ni];
            RateIn = new double[ni];
            TakenE = new double[ni];
            WantE = new double[ni];
            AlphaNotItem = new double[ni];
            SigmaItem = new double[ni];
            MaxRunItem = new long[ni];
            GainE = new double[ni];
            RateOut = new double[ni];
            overOut = new bool[ni];
            overIn = new bool[ni];
            gainTick = new double[ni];
            lastTaken = new double[ni];
            for (int s = 0; s < n; s++)
                if (EffNum != null && EffNum[s] > 0 && Den > 0) RateOut[ItemIdx[s]] += (double)EffNum[s] / Den;
            // Averages start at the measured rates, so the first frozen ticks do not read as a
            // drop.
            for (int i = 0; i < ni; i++) GainE[i] = RateOut[i];
            for (int s = 0; s < n; s++)
                if (EffNum != null && EffNum[s] < 0 && Den > 0) lastTaken[ItemIdx[s]] += -(double)EffNum[s] / Den;
            for (int s = 0; s < n; s++)
            {
                if (EffNum == null || EffNum[s] >= 0 || Den <= 0) continue;
                int it = ItemIdx[s];
                RateIn[it] += -(double)EffNum[s] / Den;
                SigmaItem[it] += Sigma[s] * -(double)EffNum[s];
                MaxRunItem[it] = Math.Max(MaxRunItem[it], MaxEmptyRunSlot[s]);
            }
            for (int i = 0; i < ni; i++)
            {
                TakenE[i] = RateIn[i];
                WantE[i] = RateIn[i];
                AlphaNotItem[i] = 1.0;
                // Dividing by RateIn * Den, the item's total consumption, makes SigmaItem each
                // slot's Sigma weighted by its share of that consumption.
                if (RateIn[i] > 0) SigmaItem[i] /= RateIn[i] * Den;
            }
            for (int s = 0; s < n; s++) SlotFactor[s] = Q;
            Adapt = 1.0;
            AdaptCeil = 0;
            AdaptDownRun = AdaptUpRun = AdaptLowRun = 0;
            AdaptDownSteps = AdaptUpSteps = 0;
            // Pools are rebuilt on next use; clearing PoolAcc also lets BuildPools allocate fresh
            // accumulators.
            PoolSlots = null;
            PoolAcc = null;
            StatFactor = Q;
            CurB = CurS = 0;
            Raise = 1.0;
            Alpha = 1.0;
            ThrottleRun = 0;
            ThrottleTicks = 0;
            LossSum = 0;
            TopSlot = -1;
            BindingItem = -1;
        }

        /// <summary>
        /// ReadFrozen calls this once the saved Sigma and MaxEmptyRunSlot are in place, since
        /// InitThrottle built these tables from zeros.
        /// </summary>
        internal void RecomputeItemTables()
        {
            // Rebuilds the per-item starvation share and longest empty run from the slot tables.
            Array.Clear(SigmaItem, 0, SigmaItem.Length);
            Array.Clear(MaxRunItem, 0, MaxRunItem.Length);
            for (int s = 0; s < Layout.SlotCount; s++)
            {
                if (EffNum[s] >= 0) continue;
                int it = ItemIdx[s];
                SigmaItem[it] += Sigma[s] * -(double)EffNum[s];
                MaxRunItem[it] = Math.Max(MaxRunItem[it], MaxEmptyRunSlot[s]);
            }
            for (int i = 0; i < SigmaItem.Length; i++)
                if (RateIn[i] > 0) SigmaItem[i] /= RateIn[i] * Den;
        }

        /// <summary>
        /// Clears banks, runs and smoothed rates back to the measured state while keeping the Carry
        /// remainders and the frozen numerators.
        /// </summary>
        public void ResetVirtual()
        {
            int n = Layout.SlotCount;
            Array.Clear(Bank, 0, n);
            Array.Clear(IncBank, 0, n);
            Array.Clear(EmptyRun, 0, n);
            Array.Clear(RegimeRun, 0, n);
            Array.Clear(BankRun, 0, n);
            for (int i = 0; i < TakenE.Length; i++)
            {
                TakenE[i] = RateIn[i];
                WantE[i] = RateIn[i];
                GainE[i] = RateOut[i];
                lastTaken[i] = RateIn[i];
            }
            ThrottleRun = 0;
            ThrottleTicks = 0;
            LossSum = 0;
            Adapt = 1.0;
            AdaptDownRun = AdaptUpRun = AdaptLowRun = 0;
            ResetPools();
        }

        /// <summary>
        /// The ceiling is 1 / (1 - b) for the largest Beta b among producing slots, capped by
        /// AdaptMax and at least 1: b 0.2 gives 1.25, b of 1 or more gives AdaptMax.
        /// </summary>
        private void ComputeAdaptCeil()
        {
            double b = 0;
            for (int s = 0; s < Layout.SlotCount; s++)
                if (EffNum[s] > 0 && Beta != null && s < Beta.Length) b = Math.Max(b, Beta[s]);
            AdaptCeil = b >= 1.0 ? Opt.AdaptMax : Math.Min(Opt.AdaptMax, 1.0 / (1.0 - b));
            if (AdaptCeil < 1.0) AdaptCeil = 1.0;
        }

        public void BuildActiveSlots()
        {
            int n = Layout.SlotCount;
            // Pools must exist first, since pooled slots always count as touched.
            if (Pooled && PoolSlots == null) BuildPools();
            IsActiveSlot = new bool[n];
            var active = new List<int>();
            var stepped = new List<int>();
            for (int s = 0; s < n; s++)
            {
                int m = Layout.SlotStation[s];
                // A slot with no measured flow and nothing pending never moves while frozen.
                bool touched;
                if (NumCount[s] != 0 || NumInc[s] != 0 || Bank[s] != 0 || IncBank[s] != 0
                    || AccCount[s] != 0 || AccInc[s] != 0)
                    touched = true;
                else if (Pooled && IsPooled[s]) touched = true;
                else touched = Layout.StoreIndex[s] == 0 && Layout.VeinCollector[m]
                    ? NumMineral[m] != 0 || AccMineral[m] != 0 : false;
                IsActiveSlot[s] = touched;
                if (touched) active.Add(s);
                // Slots outside the mid regime still get their regime checked.
                if (touched || Class[s] != SlotClass.Mid) stepped.Add(s);
            }
            ActiveSlots = active.ToArray();
            StepSlots = stepped.ToArray();
        }

        /// <summary>
        /// Returns num / den clamped to 0..1, and 0 when den is not positive or is NaN.
        /// </summary>
        private static double Share(double num, double den)
        {
            if (!(den > 0)) return 0;
            return Math.Min(1, Math.Max(0, num / den));
        }

        /// <summary>
        /// Every model but A carries unmet units in Bank and throttles on bank size rather than on
        /// a full or empty slot.
        /// </summary>
        private bool Banked
        {
            get { return Opt.Model != FreezeModel.A; }
        }

        // Throttle for the next step: producing slots at full and consuming slots at empty are
        // throttled, and the per-slot factors are derived for the configured model.
        public void ComputeThrottle(long[] count) { ComputeThrottle(count, null); }
        /// <summary>
        /// First pass: sums producing rate P and consuming rate N, marks throttled slots and
        /// collects catch-up weight. Then model F's adaptive level and models C and D's Alpha are
        /// updated. Second pass: sets every visited slot's factor, in units of Q. Last, it clears
        /// the per-tick sums for RecordApplied.
        /// </summary>
        public void ComputeThrottle(long[] count, int[] slots)
        {
            int n = Layout.SlotCount;
            int nsc = slots == null ? n : slots.Length;
            FreezeModel model = Opt.Model;
            Array.Clear(posI, 0, posI.Length);
            Array.Clear(posBI, 0, posBI.Length);
            Array.Clear(negI, 0, negI.Length);
            Array.Clear(negSI, 0, negSI.Length);
            Array.Clear(shortI, 0, shortI.Length);
            Array.Clear(overOut, 0, overOut.Length);
            Array.Clear(overIn, 0, overIn.Length);
            double P = 0, Pb = 0, N = 0, Ns = 0, big = 0, catchUpOut = 0, catchUpIn = 0;
            // allEmpty stays true when no producing slot holds a positive bank; freedRoom becomes
            // true when a producing slot that was ever full has room now. Together they let Adapt
            // step up.
            bool allEmpty = true, freedRoom = false;
            TopSlot = -1;
            for (int p = 0; p < nsc; p++)
            {
                int s = slots == null ? p : slots[p];
                long e = EffNum[s];
                int i = ItemIdx[s];
                Throttled[s] = false;
                if (e > 0)
                {
                    P += e; posI[i] += e;
                    if (Bank[s] > 0) allEmpty = false;
                    // count may be null only for models other than A; every use under model A
                    // reads it.
                    if (Beta[s] > 0 && count != null && count[s] < Layout.Max[s]) freedRoom = true;
                    if (Banked ? Bank[s] >= Cap[s] : count[s] >= Layout.Max[s])
                    {
                        Pb += e; posBI[i] += e; Throttled[s] = true; overOut[i] = true;
                        if (e > big) { big = e; TopSlot = s; }
                    }
                    else if (Opt.CatchUp && Beta[s] > 0 && count != null && count[s] < LevelAvg[s])
                        catchUpOut += e * (Math.Min(2.0, 1.0 / Math.Max(1e-9, 1.0 - Beta[s])) - 1);
                }
                else if (e < 0)
                {
                    N += -e; negI[i] += -e;
                    EmptyRun[s] = count != null && count[s] <= 0 ? EmptyRun[s] + 1 : 0;
                    // Model D treats an item as short only once a slot has been empty longer than
                    // the longest empty run measured for the item.
                    if (Bank[s] < 0 && (model != FreezeModel.D || EmptyRun[s] > MaxRunItem[i])) shortI[i] = true;
                    if (Banked ? -Bank[s] >= Cap[s] : count[s] <= 0)
                    {
                        Ns += -e; negSI[i] += -e; Throttled[s] = true; overIn[i] = true;
                        if (-e > big) { big = -e; TopSlot = s; }
                    }
                    else if (Opt.CatchUp && Sigma[s] > 0 && count != null && count[s] > LevelAvg[s])
                        catchUpIn += -e * (Math.Min(2.0, 1.0 / Math.Max(1e-9, 1.0 - Sigma[s])) - 1);
                }
            }
            // Raise is 1 plus the larger of the producer and consumer catch-up shares, capped at
            // 2; without CatchUp it stays 1.
            Raise = Opt.CatchUp
                ? Math.Min(2.0, Math.Max(1.0 + (P > 0 ? catchUpOut / P : 0), 1.0 + (N > 0 ? catchUpIn / N : 0)))
                : 1.0;
            if (model == FreezeModel.F)
            {
                if (AdaptCeil <= 0) ComputeAdaptCeil();
                // Any throttling resets the up count and, every AdaptTicks ticks, lowers Adapt by
                // AdaptStep toward 0. Free room with no producing bank raises it the same way
                // toward AdaptCeil.
                if (Pb > 0 || Ns > 0) { AdaptUpRun = 0; if (++AdaptDownRun >= Opt.AdaptTicks) { AdaptDownRun = 0; if (Adapt > 0) { Adapt = Math.Max(0, Adapt - Opt.AdaptStep); AdaptDownSteps++; } } }
                else if (allEmpty && freedRoom) { AdaptDownRun = 0; if (++AdaptUpRun >= Opt.AdaptTicks) { AdaptUpRun = 0; if (Adapt < AdaptCeil) { Adapt = Math.Min(AdaptCeil, Adapt + Opt.AdaptStep); AdaptUpSteps++; } } }
                else AdaptUpRun = 0;
                AdaptLowRun = Adapt < Opt.AdaptWakeLow - 1e-9 ? AdaptLowRun + 1 : 0;
            }
            bool proven = MeasuredHash > 0;
            // Consumers enter the base only when the measured hash was positive, so b then reads
            // as a share of all flow rather than of production.
            double T = P + (proven ? N : 0);
            double a = 1.0; double secondAlpha = 1.0; int bindingIdx = -1;
            if (model == FreezeModel.C || model == FreezeModel.D)
                for (int it = 0; it < negI.Length; it++)
                {
                    // An item can bind only if it takes at least CriticalMinShare of all
                    // consumption and is short this tick.
                    if (negI[it] <= 0 || negI[it] < Opt.CriticalMinShare * N || !shortI[it]) continue;
                    if (model == FreezeModel.D && SigmaItem[it] >= Opt.DSigma) continue;
                    double r = WantE[it] > 1e-12 ? Math.Min(1.0, TakenE[it] / WantE[it]) : 1.0;
                    // Keeps the smallest ratio and the second smallest: item x at 0.6 and y at 0.9
                    // give Alpha 0.6 bound by x, with AlphaNotItem 0.9 for x and 0.6 for all
                    // others.
                    if (r < a) { secondAlpha = a; a = r; bindingIdx = it; }
                    else if (r < secondAlpha) secondAlpha = r;
                }
            Alpha = a;
            BindingItem = bindingIdx >= 0 ? ItemIds[bindingIdx] : -1;
            for (int it = 0; it < AlphaNotItem.Length; it++) AlphaNotItem[it] = it == bindingIdx ? secondAlpha : a;
            for (int p = 0; p < nsc; p++)
            {
                int s = slots == null ? p : slots[p];
                long e = EffNum[s];
                int i = ItemIdx[s];
                wantSlot[s] = 0;
                double f;
                // Share of the base throttled at full by producers of other items; a slot's own
                // item is left out.
                double bOther = Share(Pb - posBI[i], T);
                switch (model)
                {
                    case FreezeModel.A:
                    case FreezeModel.B:
                    {
                        double sOther = Share(Ns - negSI[i], N);
                        if (e > 0) f = Throttled[s] ? 0 : Raise * (1 - sOther);
                        else if (e < 0)
                        {
                            // Raise 1, bOther 0.1 and sOther 0.2 give 0.9 * 0.8 = 0.72, stored as
                            // round(0.72 * 4096) = 2949.
                            double want = Raise * (1 - bOther) * (1 - sOther);
                            wantSlot[s] = want;
                            f = Throttled[s] ? 0 : want;
                        }
                        else f = 1;
                        break;
                    }
                    case FreezeModel.E:
                    case FreezeModel.F:
                    case FreezeModel.G:
                    case FreezeModel.H:
                    {
                        // Uniform models run every untrottled slot at Raise, times Adapt under
                        // model F.
                        double u = model == FreezeModel.F ? Raise * Adapt : Raise;
                        if (e > 0) f = Throttled[s] ? 0 : u;
                        else if (e < 0)
                        {
                            wantSlot[s] = u;
                            f = Throttled[s] ? 0 : u;
                        }
                        else f = 1;
                        break;
                    }
                    default:
                    {
                        double al = AlphaNotItem[i];
                        if (e > 0) f = Throttled[s] ? 0 : Raise * al;
                        else if (e < 0)
                        {
                            double want = Raise * (1 - bOther) * al;
                            wantSlot[s] = want;
                            f = Throttled[s] ? 0 : want;
                        }
                        else f = 1;
                        break;
                    }
                }
                // A throttled slot gets factor 0; Step then banks its whole due amount.
                SlotFactor[s] = (long)Math.Round(f * Q);
            }
            // No throttled slot: report the deepest bank of the binding item instead.
            if (TopSlot < 0 && bindingIdx >= 0 && Alpha < 1)
            {
                // Picks the binding item's consuming slot with the most negative bank.
                long low = 0;
                for (int p = 0; p < nsc; p++)
                {
                    int s = slots == null ? p : slots[p];
                    if (ItemIdx[s] == bindingIdx && EffNum[s] < 0 && Bank[s] < low) { low = Bank[s]; TopSlot = s; }
                }
            }
            CurP = P; CurPb = Pb; CurN = N; CurNs = Ns;
            CurB = Share(Pb, T);
            switch (model)
            {
                // StatFactor is the overall activity reported for items without their own factor,
                // in Q units, per model.
                case FreezeModel.A: case FreezeModel.B: CurS = Share(Ns, N); StatFactor = (long)Math.Round(Raise * (1 - CurB) * (1 - CurS) * Q); break;
                case FreezeModel.E: case FreezeModel.G: case FreezeModel.H: CurS = 0; StatFactor = (long)Math.Round(Raise * Q); break;
                case FreezeModel.F: CurS = 0; StatFactor = (long)Math.Round(Raise * Adapt * Q); break;
                default: CurS = 1 - a; StatFactor = (long)Math.Round(Raise * (1 - CurB) * a * Q); break;
            }
            Array.Clear(takenTick, 0, takenTick.Length);
            Array.Clear(wantTick, 0, wantTick.Length);
            Array.Clear(gainTick, 0, gainTick.Length);
        }

        /// <summary>
        /// StatFactor as a fraction, 1 meaning full activity.
        /// </summary>
        public double Activity { get { return StatFactor / (double)Q; } }

        // Largest throttled slot behind b and s.
        public string ThrottleCause()
        {
            // Reports the biggest throttled producer behind b and, for s, the binding item or else
            // the biggest throttled consumer.
            var sb = new StringBuilder();
            if (CurB > 0)
            {
                int worst = -1;
                long big = 0;
                for (int s = 0; s < Layout.SlotCount; s++)
                    if (Throttled[s] && EffNum[s] > big) { big = EffNum[s]; worst = s; }
                if (worst >= 0) sb.Append(string.Format(
                    "b {0:0.###} from item {1} (station {2} slot {3})", CurB, Layout.ItemId[worst],
                    Layout.StationIds[Layout.SlotStation[worst]], Layout.StoreIndex[worst]));
            }
            if (CurS > 0)
            {
                if (sb.Length > 0) sb.Append("; ");
                // The binding item names the cause; its slot only when it is the top slot.
                if (BindingItem >= 0)
                {
                    int worst = TopSlot >= 0 && Layout.ItemId[TopSlot] == BindingItem ? TopSlot : -1;
                    sb.Append(string.Format(
                        "s {0:0.###} from item {1}", CurS, BindingItem) +
                        (worst >= 0 ? string.Format(" (station {0} slot {1})",
                            Layout.StationIds[Layout.SlotStation[worst]], Layout.StoreIndex[worst]) : ""));
                }
                else
                {
                    int worst = -1;
                    long big = 0;
                    for (int s = 0; s < Layout.SlotCount; s++)
                        if (Throttled[s] && -EffNum[s] > big) { big = -EffNum[s]; worst = s; }
                    sb.Append(string.Format("s {0:0.###}", CurS) +
                        (worst >= 0 ? string.Format(
                            " from item {0} (station {1} slot {2})", Layout.ItemId[worst],
                            Layout.StationIds[Layout.SlotStation[worst]], Layout.StoreIndex[worst]) : ""));
                }
            }
            return sb.ToString();
        }

        // One frozen tick: computes the applied amounts per slot and returns the first wake reason.
        public WakeReason? Step(long[] count, long[] inc, long[] applied, long[] appliedInc, int[] slots, out int wakeSlot)
        {
            wakeSlot = -1;
            WakeReason? wake = null;
            // Throttle is computed over ActiveSlots even when Step visits the larger StepSlots,
            // since untouched slots have no flow to throttle.
            ComputeThrottle(count, slots == null ? null : ActiveSlots);
            bool pooled = Pooled;
            if (pooled)
            {
                // Pool flags go in before the pool step, and pools are stepped before the slot
                // loop so pooled slots only need their bounds checked there.
                PoolOverFlags();
                StepPools(count, inc, applied, appliedInc, ref wake, ref wakeSlot);
            }
            // Factors carry a scale of Q, so the denominator does too: NumCount 2400, Den 2400 and
            // factor 4096 move exactly 1 unit per tick, while factor 2048 moves 1 unit every 2
            // ticks.
            long den = Den * Q;
            int n = slots != null ? slots.Length : Layout.SlotCount;
            for (int p = 0; p < n; p++)
            {
                int s = slots == null ? p : slots[p];
                if (pooled && IsPooled[s])
                {
                    WakeReason? r = CheckBounds(s, count[s] + applied[s], applied[s]);
                    // Only the first wake reason is kept, but every slot still gets its amount
                    // applied.
                    if (!wake.HasValue && r.HasValue) { wake = r; wakeSlot = s; }
                    continue;
                }
                applied[s] = 0;
                appliedInc[s] = 0;
                if (slots != null && !IsActiveSlot[s])
                {
                    WakeReason? r = CheckSlot(s, count[s], 0);
                    if (!wake.HasValue && r.HasValue) { wake = r; wakeSlot = s; }
                    continue;
                }
                int m = Layout.SlotStation[s];
                long factor = SlotFactor[s];
                long due = Carry(ref AccCount[s], NumCount[s] * factor, den);
                long dueInc = Carry(ref AccInc[s], NumInc[s] * factor, den);
                if (Layout.StoreIndex[s] == 0 && Layout.VeinCollector[m])
                    due += Carry(ref AccMineral[m], NumMineral[m] * factor, den);
                // Banked models add units owed from earlier ticks; model A drops what could not
                // move.
                long want = Banked ? due + Bank[s] : due;
                long wantInc = Banked ? dueInc + IncBank[s] : dueInc;
                long moved = want;
                // Giving is limited by free room, taking by current stock; neither goes past the
                // slot's bounds.
                if (want > 0) moved = Math.Min(want, Math.Max(0, Layout.Max[s] - count[s]));
                else if (want < 0) moved = Math.Max(want, -Math.Max(0, count[s]));
                long movedInc;
                // Taking, or a consumer that took nothing, removes inc in proportion from the
                // current stock via TakeInc; no inc is banked on this path.
                if (moved < 0 || moved == 0 && NumCount[s] < 0)
                {
                    movedInc = -TakeInc(inc[s], count[s], -moved);
                    if (Banked) { Bank[s] = want - moved; IncBank[s] = 0; }
                }
                else if (ArrivalRatio(s))
                {
                    movedInc = Arrive(ref AccArr[s], moved, NumInCount[s], NumInInc[s]);
                    if (Banked) { Bank[s] = want - moved; IncBank[s] = 0; }
                }
                else
                {
                    // Otherwise inc moves in the same proportion as the units, never removing more
                    // than the slot holds.
                    movedInc = want != 0 ? wantInc * moved / want : wantInc;
                    if (movedInc < -inc[s]) movedInc = -Math.Max(0, inc[s]);
                    if (Banked) { Bank[s] = want - moved; IncBank[s] = wantInc - movedInc; }
                }
                applied[s] = moved;
                appliedInc[s] = movedInc;
                RecordApplied(s, moved, 0);
                WakeReason? w = CheckSlot(s, count[s] + moved, moved);
                if (!wake.HasValue && w.HasValue) { wake = w; wakeSlot = s; }
                // Model E wakes once a slot's bank has stayed at Cap for RegimeTicks consecutive
                // ticks.
                if (Opt.Model == FreezeModel.E && EffNum[s] != 0 && Math.Abs(Bank[s]) >= Cap[s])
                {
                    if (++BankRun[s] >= Opt.RegimeTicks && !wake.HasValue) { wake = WakeReason.Bank; wakeSlot = s; }
                }
                else BankRun[s] = 0;
            }
            // Model F wakes once Adapt has stayed under AdaptWakeLow for RegimeTicks ticks, naming
            // the top throttled slot.
            if (Opt.Model == FreezeModel.F && AdaptLowRun >= Opt.RegimeTicks && !wake.HasValue)
            {
                wake = WakeReason.Bank;
                wakeSlot = TopSlot;
            }
            EndApply();
            return wake;
        }

        // `dir` > 0 books a producing slot, < 0 a consuming one, 0 derives it from EffNum.
        public void RecordApplied(int s, long applied, int dir = 0)
        {
            // Producing amounts add to the item's gain; consumer amounts are booked as positive
            // units taken, along with what the slot was asked for at its measured rate.
            int it = ItemIdx[s];
            if (dir == 0) dir = EffNum[s] > 0 ? 1 : EffNum[s] < 0 ? -1 : 0;
            if (dir > 0)
            {
                gainTick[it] += applied;
                return;
            }
            if (dir == 0) return;
            takenTick[it] += -applied;
            if (EffNum[s] < 0) wantTick[it] += wantSlot[s] * -(double)EffNum[s] / Den;
        }

        /// <summary>
        /// Folds this tick's sums into the averages: taken and wanted move 1/600 of the gap each
        /// tick, so TakenE 1.0 with nothing taken becomes about 0.9983. GainE and lastTaken hold
        /// the raw last tick.
        /// </summary>
        public void EndApply()
        {
            for (int i = 0; i < TakenE.Length; i++)
            {
                TakenE[i] += EmaLambda * (takenTick[i] - TakenE[i]);
                WantE[i] += EmaLambda * (wantTick[i] - WantE[i]);
                GainE[i] = gainTick[i];
                lastTaken[i] = takenTick[i];
            }
        }

        public long ItemStatFactor(int itemId, bool consumption)
        {
            int it;
            if (ItemIndexOf == null || !ItemIndexOf.TryGetValue(itemId, out it)) return StatFactor;
            return ItemStatFactorIdx(it, consumption);
        }

        /// <summary>
        /// Uniform and pooled models give an item at its cap its realized over measured rate,
        /// capped at 64: RateOut 0.5 per tick with GainE 0.25 reports half activity. Others fall
        /// back to StatFactor.
        /// </summary>
        public long ItemStatFactorIdx(int it, bool consumption)
        {
            if (it >= 0 && (Opt.Model == FreezeModel.E || Opt.Model == FreezeModel.F || Opt.Model == FreezeModel.G || Opt.Model == FreezeModel.H))
            {
                if (!consumption && overOut != null && overOut[it] && RateOut[it] > 0)
                    return (long)Math.Round(Math.Min(64.0, GainE[it] / RateOut[it]) * Q);
                if (consumption && overIn != null && overIn[it] && RateIn[it] > 0)
                    return (long)Math.Round(Math.Min(64.0, lastTaken[it] / RateIn[it]) * Q);
                return StatFactor;
            }
            if (it < 0 || Opt.Model == FreezeModel.A || Opt.Model == FreezeModel.B || Opt.Model == FreezeModel.E) return StatFactor;
            // Models C and D report consumption as the smoothed taken rate over the measured rate,
            // capped at 4; production uses Raise, b and the item's own Alpha.
            if (consumption && RateIn[it] > 0)
                return (long)Math.Round(Math.Min(4.0, TakenE[it] / RateIn[it]) * Q);
            return (long)Math.Round(Raise * (1 - CurB) * AlphaNotItem[it] * Q);
        }

        /// <summary>
        /// Must run after the statistics and item tables exist and before ComputeStatFactors, which
        /// fills the buffers sized here.
        /// </summary>
        public void BuildStatCache()
        {
            int n = StatItems != null ? StatItems.Length : 0;
            StatItemIdx = new int[n];
            StatNonZero = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int it;
                StatItemIdx[i] = ItemIndexOf != null && ItemIndexOf.TryGetValue(StatItems[i], out it) ? it : -1;
                StatNonZero[i] = NumProd[i] != 0 || NumCons[i] != 0 || AccProd[i] != 0 || AccCons[i] != 0;
            }
            int ni = ItemIndexOf != null ? ItemIndexOf.Count : 0;
            prodF = new long[ni];
            consF = new long[ni];
        }

        /// <summary>
        /// Fills one production and one consumption factor per dense item index; the arrays
        /// returned are reused and overwritten on the next call.
        /// </summary>
        public void ComputeStatFactors(out long[] prod, out long[] cons)
        {
            for (int i = 0; i < prodF.Length; i++)
            {
                prodF[i] = ItemStatFactorIdx(i, false);
                consF[i] = ItemStatFactorIdx(i, true);
            }
            prod = prodF;
            cons = consF;
        }

        public string TopThrottledText(int top = 3)
        {
            if (Throttled == null) return "";
            var li = new List<int>();
            for (int s = 0; s < Layout.SlotCount; s++)
                if (Throttled[s]) li.Add(s);
            // Throttled slots are ranked by the size of their measured rate; rates are shown per
            // minute as EffNum * 3600 / Den.
            li.Sort((x, y) => Math.Abs(EffNum[y]).CompareTo(Math.Abs(EffNum[x])));
            var parts = new List<string>();
            for (int i = 0; i < li.Count && i < top; i++)
            {
                int s = li[i];
                parts.Add(string.Format("{0} station {1} slot {2} item {3} {4:0.#}/min",
                    EffNum[s] > 0 ? "blocked" : "starved", Layout.StationIds[Layout.SlotStation[s]],
                    Layout.StoreIndex[s], Layout.ItemId[s], EffNum[s] * 3600.0 / Den));
            }
            return string.Join("; ", parts.ToArray());
        }

        public string FlowText()
        {
            // P, P_b, N and N_s hold sums of EffNum over Den ticks, so times 3600 over Den gives
            // per minute.
            return string.Format(
                "P {0:0.#} P_b {1:0.#} N {2:0.#} N_s {3:0.#} /min, b {4:0.####} s {5:0.####}",
                CurP * 3600.0 / Den, CurPb * 3600.0 / Den, CurN * 3600.0 / Den, CurNs * 3600.0 / Den, CurB, CurS);
        }

        // Wakes when the throttle stays above its limit for RegimeTicks ticks, or when the average
        // activity loss since the freeze exceeds its limit after a full window.
        public bool ThrottlePersisted(out string why)
        {
            why = "";
            ThrottleTicks++;
            // Each tick's loss is 1 - (1 - b)(1 - s): b 0.2 and s 0.1 give 0.28. Call once per
            // tick after ComputeThrottle.
            LossSum += 1.0 - (1.0 - CurB) * (1.0 - CurS);
            if (CurB > Opt.ThrottleWake || CurS > Opt.ThrottleWake) ThrottleRun++;
            else ThrottleRun = 0;
            if (ThrottleRun >= Opt.RegimeTicks)
            {
                why = string.Format(
                    "sustained {0} ticks: {1}; {2}", ThrottleRun, FlowText(), TopThrottledText(3));
                return true;
            }
            double avg = LossSum / ThrottleTicks;
            // The average is judged only after a full window of frozen ticks, so one bad tick
            // early cannot wake the factory.
            if (ThrottleTicks >= Window && avg > Opt.ThrottleAvgWake)
            {
                why = string.Format(
                    "average activity loss {0:0.###} since the freeze: {1}; {2}", avg, FlowText(), TopThrottledText(3));
                return true;
            }
            return false;
        }

        public double AverageLoss
        {
            get { return ThrottleTicks > 0 ? LossSum / ThrottleTicks : 0; }
        }

        // Top items by summed net rate (production positive, consumption negative), per minute.
        public List<KeyValuePair<int, double>> TopItemsPerMinute(int top)
        {
            // Sums EffNum per item over all slots, so a slot giving and another taking the same
            // item cancel.
            var ratePerItem = new Dictionary<int, double>();
            if (NumCount == null || Den <= 0) return new List<KeyValuePair<int, double>>();
            for (int s = 0; s < Layout.SlotCount; s++)
            {
                int item = Layout.ItemId[s];
                if (item <= 0) continue;
                double old;
                ratePerItem.TryGetValue(item, out old);
                ratePerItem[item] = old + EffNum[s] * 3600.0 / Den;
            }
            var li = new List<KeyValuePair<int, double>>(ratePerItem);
            li.Sort((x, y) => Math.Abs(y.Value).CompareTo(Math.Abs(x.Value)));
            if (li.Count > top) li.RemoveRange(top, li.Count - top);
            return li;
        }

        // -----------------------------------------------------------------------------------------------
        // Persistence. Arrays are written with their length, -1 for null.
        private static void W(BinaryWriter w, long[] a)
        {
            // Arrays are written as a length, -1 for null, then the values; the readers below
            // reverse this.
            w.Write(a != null ? a.Length : -1);
            if (a != null) foreach (long v in a) w.Write(v);
        }

        private static void W(BinaryWriter w, int[] a)
        {
            w.Write(a != null ? a.Length : -1);
            if (a != null) foreach (int v in a) w.Write(v);
        }

        private static void W(BinaryWriter w, double[] a)
        {
            w.Write(a != null ? a.Length : -1);
            if (a != null) foreach (double v in a) w.Write(v);
        }

        private static void W(BinaryWriter w, bool[] a)
        {
            w.Write(a != null ? a.Length : -1);
            if (a != null) foreach (bool v in a) w.Write(v);
        }

        private static int Len(BinaryReader r)
        {
            // Any length below -1 or above MaxLen means a damaged save.
            int n = r.ReadInt32();
            if (n < -1 || n > MaxLen) throw new InvalidDataException("bad length " + n);
            return n;
        }

        private static double[] RD(BinaryReader r)
        {
            int n = Len(r);
            if (n < 0) return null;
            var a = new double[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadDouble();
            return a;
        }

        private static long[] RL(BinaryReader r)
        {
            int n = Len(r);
            if (n < 0) return null;
            var a = new long[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadInt64();
            return a;
        }

        private static int[] RI(BinaryReader r)
        {
            int n = Len(r);
            if (n < 0) return null;
            var a = new int[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadInt32();
            return a;
        }

        private static bool[] RB(BinaryReader r)
        {
            int n = Len(r);
            if (n < 0) return null;
            var a = new bool[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadBoolean();
            return a;
        }

        /// <summary>
        /// The field order here must match ReadFrozen exactly; changing it needs a new IOVersion.
        /// Only a frozen core can be written.
        /// </summary>
        public void WriteFrozen(BinaryWriter w)
        {
            if (NumCount == null) throw new InvalidOperationException("not frozen");
            w.Write(IOVersion);
            SlotLayout lay = Layout;
            W(w, lay.StationIds);
            W(w, lay.VeinCollector);
            W(w, lay.SlotStation);
            W(w, lay.StoreIndex);
            W(w, lay.ItemId);
            W(w, lay.Max);
            W(w, lay.BeltIn);
            W(w, lay.BeltOut);
            w.Write(WindowMult);
            w.Write(Opt.WindowTicks);
            w.Write(Den);
            W(w, NumCount);
            W(w, NumInc);
            W(w, NumWarp);
            W(w, NumMineral);
            W(w, AccCount);
            W(w, AccInc);
            W(w, AccWarp);
            W(w, AccMineral);
            W(w, Slack);
            W(w, EffNum);
            var cls = new int[Class.Length];
            // Class values are written through a byte into an int array.
            for (int i = 0; i < cls.Length; i++) cls[i] = (byte)Class[i];
            W(w, cls);
            W(w, MinSeen);
            W(w, MaxSeen);
            W(w, StatItems);
            W(w, NumProd);
            W(w, NumCons);
            W(w, AccProd);
            W(w, AccCons);
            W(w, NumPower);
            W(w, AccPower);
            w.Write(MeasuredHash);
            W(w, RegimeRun);
            w.Write(StatFactor);
            w.Write(CurB);
            w.Write(CurS);
            w.Write(ThrottleRun);
            w.Write(ThrottleTicks);
            w.Write(LossSum);
            w.Write(LowFlowFreeze);
            W(w, Bank);
            W(w, IncBank);
            W(w, Beta);
            W(w, Sigma);
            W(w, LevelAvg);
            W(w, TakenE);
            W(w, WantE);
            W(w, MaxEmptyRunSlot);
            W(w, EmptyRun);
            W(w, GainE);
            W(w, PoolAcc);
            W(w, PoolAccInc);
            W(w, PoolBank);
            W(w, PoolIncBank);
            W(w, PoolBankRun);
            W(w, PoolRegimeRun);
            W(w, PoolRot);
            w.Write(Adapt);
            w.Write(AdaptDownRun);
            w.Write(AdaptUpRun);
            w.Write(AdaptLowRun);
            w.Write(AdaptDownSteps);
            w.Write(AdaptUpSteps);
            w.Write(NumDysonReq);
            w.Write(AccDysonReq);
            w.Write(AvgDysonCoef);
            w.Write(AvgDysonGen);
            w.Write(DysonSamples);
            W(w, NumInCount);
            W(w, NumInInc);
            W(w, AccArr);
            W(w, NumSails);
            W(w, AccSails);
            w.Write(NumRockets);
            w.Write(AccRockets);
            w.Write(RocketBank);
            w.Write(NoTargetRun);
            w.Write(Recent.Count);
            foreach (WindowRecord rec in Recent)
            {
                W(w, rec.Count);
                W(w, rec.Inc);
                W(w, rec.Level);
                W(w, rec.MinCount);
                W(w, rec.MaxCount);
                W(w, rec.Warp);
                W(w, rec.Mineral);
                W(w, rec.FullTicks);
                W(w, rec.EmptyTicks);
                W(w, rec.MaxEmptyRun);
                w.Write(rec.StatLength);
                // Statistics arrays are trimmed or zero-padded to StatLength, so ReadFrozen can
                // require exactly that length.
                var prod = new long[rec.StatLength];
                var cons = new long[rec.StatLength];
                Array.Copy(rec.Prod, prod, Math.Min(rec.Prod.Length, rec.StatLength));
                Array.Copy(rec.Cons, cons, Math.Min(rec.Cons.Length, rec.StatLength));
                W(w, prod);
                W(w, cons);
                W(w, rec.Power);
                w.Write(rec.DysonReq);
                w.Write(rec.DysonCoefSum);
                w.Write(rec.DysonGenSum);
                w.Write(rec.DysonSamples);
                w.Write(rec.ItemTotals != null ? rec.ItemTotals.Count : 0);
                if (rec.ItemTotals != null)
                    foreach (var kv in rec.ItemTotals)
                    {
                        w.Write(kv.Key);
                        w.Write(kv.Value);
                    }
                W(w, rec.InCount);
                W(w, rec.InInc);
                W(w, rec.Sails);
                w.Write(rec.Rockets);
            }
        }

        /// <summary>
        /// Reads in WriteFrozen's order and checks every array length against the layout, throwing
        /// InvalidDataException on any mismatch. InitThrottle runs midway, after the numerators and
        /// before the saved throttle state, which then replaces the fresh tables.
        /// </summary>
        public static FreezeCore ReadFrozen(BinaryReader r, FreezeOptions opt)
        {
            int version = r.ReadInt32();
            if (version != IOVersion) throw new InvalidDataException("core version " + version);
            var lay = new SlotLayout
            {
                StationIds = RI(r), VeinCollector = RB(r), SlotStation = RI(r),
                StoreIndex = RI(r), ItemId = RI(r), Max = RI(r)
            };
            lay.BeltIn = RB(r);
            lay.BeltOut = RB(r);
            // Belt port arrays may be missing, but when present they must cover every slot.
            if (lay.BeltIn != null && lay.BeltIn.Length != lay.ItemId.Length
                || lay.BeltOut != null && lay.BeltOut.Length != lay.ItemId.Length)
                throw new InvalidDataException("ports");
            lay.StationCount = lay.StationIds.Length;
            lay.SlotCount = lay.ItemId.Length;
            if (lay.VeinCollector.Length != lay.StationCount || lay.SlotStation.Length != lay.SlotCount
                || lay.StoreIndex.Length != lay.SlotCount || lay.Max.Length != lay.SlotCount)
                throw new InvalidDataException("layout arrays");
            int mult = r.ReadInt32();
            r.ReadInt32(); // window ticks at write time; the options decide the window
            // The options decide the window length; only the multiplier comes from the save.
            var core = new FreezeCore(lay, opt, mult);
            core.Den = r.ReadInt64();
            if (core.Den <= 0) throw new InvalidDataException("den");
            core.NumCount = RL(r);
            core.NumInc = RL(r);
            core.NumWarp = RL(r);
            core.NumMineral = RL(r);
            core.AccCount = RL(r);
            core.AccInc = RL(r);
            core.AccWarp = RL(r);
            core.AccMineral = RL(r);
            core.Slack = RL(r);
            core.EffNum = RL(r);
            int[] cls = RI(r);
            core.Class = new SlotClass[cls.Length];
            for (int i = 0; i < cls.Length; i++) core.Class[i] = (SlotClass)(byte)cls[i];
            core.MinSeen = RL(r);
            core.MaxSeen = RL(r);
            core.StatItems = RI(r);
            core.NumProd = RL(r);
            core.NumCons = RL(r);
            core.AccProd = RL(r);
            core.AccCons = RL(r);
            long[] numPower = RL(r);
            long[] accPower = RL(r);
            // Only the first six power counters are copied.
            Array.Copy(numPower, core.NumPower, 6);
            Array.Copy(accPower, core.AccPower, 6);
            core.MeasuredHash = r.ReadInt64();
            core.RegimeRun = RI(r);
            foreach (Array arr in new Array[] { core.NumCount, core.NumInc, core.AccCount, core.AccInc, core.Slack, core.EffNum, core.Class, core.MinSeen, core.MaxSeen, core.RegimeRun })
                if (arr == null || arr.Length != lay.SlotCount) throw new InvalidDataException("slot arrays");
            foreach (Array arr in new Array[] { core.NumWarp, core.NumMineral, core.AccWarp, core.AccMineral })
                if (arr == null || arr.Length != lay.StationCount) throw new InvalidDataException("station arrays");
            int ns = core.StatItems.Length;
            foreach (Array arr in new Array[] { core.NumProd, core.NumCons, core.AccProd, core.AccCons })
                if (arr == null || arr.Length != ns) throw new InvalidDataException("stat arrays");
            // Allocates per-item tables sized from the loaded layout; the saved TakenE, WantE and
            // GainE are checked against those sizes below.
            core.InitThrottle();
            core.StatFactor = r.ReadInt64();
            core.CurB = r.ReadDouble();
            core.CurS = r.ReadDouble();
            core.ThrottleRun = r.ReadInt32();
            core.ThrottleTicks = r.ReadInt64();
            core.LossSum = r.ReadDouble();
            core.LowFlowFreeze = r.ReadBoolean();
            long[] bank = RL(r);
            long[] incBank = RL(r);
            if (bank == null || incBank == null || bank.Length != lay.SlotCount || incBank.Length != lay.SlotCount)
                throw new InvalidDataException("banks");
            core.Bank = bank;
            core.IncBank = incBank;
            double[] beta = RD(r);
            double[] sigma = RD(r);
            double[] level = RD(r);
            double[] taken = RD(r);
            double[] want = RD(r);
            if (beta == null || beta.Length != lay.SlotCount || sigma == null || sigma.Length != lay.SlotCount
                || level == null || level.Length != lay.SlotCount || taken == null || taken.Length != core.TakenE.Length
                || want == null || want.Length != core.WantE.Length)
                throw new InvalidDataException("throttle arrays");
            core.Beta = beta;
            core.Sigma = sigma;
            core.LevelAvg = level;
            core.TakenE = taken;
            core.WantE = want;
            long[] maxRun = RL(r);
            long[] emptyRun = RL(r);
            if (maxRun == null || maxRun.Length != lay.SlotCount || emptyRun == null || emptyRun.Length != lay.SlotCount)
                throw new InvalidDataException("empty runs");
            core.MaxEmptyRunSlot = maxRun;
            core.EmptyRun = emptyRun;
            double[] gain = RD(r);
            if (gain == null || gain.Length != core.GainE.Length) throw new InvalidDataException("gain");
            core.GainE = gain;
            long[] poolAcc = RL(r);
            long[] poolAccInc = RL(r);
            long[] poolBank = RL(r);
            long[] poolIncBank = RL(r);
            int[] poolBankRun = RI(r);
            int[] poolRegimeRun = RI(r);
            int[] poolRot = RI(r);
            // Pool arrays are all null or all the same length; BuildPools keeps them only when the
            // rebuilt pool count matches.
            if (poolAcc != null)
            {
                int np = poolAcc.Length;
                if (poolAccInc == null || poolAccInc.Length != np || poolBank == null || poolBank.Length != np
                    || poolIncBank == null || poolIncBank.Length != np || poolBankRun == null || poolBankRun.Length != np
                    || poolRegimeRun == null || poolRegimeRun.Length != np || poolRot == null || poolRot.Length != np)
                    throw new InvalidDataException("pools");
            }
            core.PoolAcc = poolAcc;
            core.PoolAccInc = poolAccInc;
            core.PoolBank = poolBank;
            core.PoolIncBank = poolIncBank;
            core.PoolBankRun = poolBankRun;
            core.PoolRegimeRun = poolRegimeRun;
            core.PoolRot = poolRot;
            core.Adapt = r.ReadDouble();
            core.AdaptDownRun = r.ReadInt32();
            core.AdaptUpRun = r.ReadInt32();
            core.AdaptLowRun = r.ReadInt32();
            core.AdaptDownSteps = r.ReadInt32();
            core.AdaptUpSteps = r.ReadInt32();
            // Rebuilds the per-item starvation tables now that the saved slot tables are in place.
            core.RecomputeItemTables();
            core.NumDysonReq = r.ReadInt64();
            core.AccDysonReq = r.ReadInt64();
            core.AvgDysonCoef = r.ReadDouble();
            core.AvgDysonGen = r.ReadDouble();
            core.DysonSamples = r.ReadInt32();
            core.NumInCount = RL(r);
            core.NumInInc = RL(r);
            core.AccArr = RL(r);
            foreach (Array arr in new Array[] { core.NumInCount, core.NumInInc, core.AccArr })
                if (arr == null || arr.Length != lay.SlotCount) throw new InvalidDataException("arrival arrays");
            core.NumSails = RL(r);
            core.AccSails = RL(r);
            core.NumRockets = r.ReadInt64();
            core.AccRockets = r.ReadInt64();
            core.RocketBank = r.ReadInt64();
            core.NoTargetRun = r.ReadInt32();
            if ((core.NumSails == null) != (core.AccSails == null)
                || core.NumSails != null && core.NumSails.Length != core.AccSails.Length
                || core.NumRockets < 0 || core.RocketBank < 0)
                throw new InvalidDataException("launches");
            int nw = r.ReadInt32();
            // At most 64 saved windows are accepted.
            if (nw < 0 || nw > 64) throw new InvalidDataException("windows");
            for (int k = 0; k < nw; k++)
            {
                var rec = new WindowRecord(lay);
                rec.Count = RL(r);
                rec.Inc = RL(r);
                rec.Level = RL(r);
                rec.MinCount = RL(r);
                rec.MaxCount = RL(r);
                rec.Warp = RL(r);
                rec.Mineral = RL(r);
                rec.FullTicks = RL(r);
                rec.EmptyTicks = RL(r);
                rec.MaxEmptyRun = RL(r);
                int statLen = r.ReadInt32();
                long[] prod = RL(r);
                long[] cons = RL(r);
                if (statLen < 0 || prod.Length != statLen || cons.Length != statLen)
                    throw new InvalidDataException("window stats");
                rec.EnsureStat(statLen);
                Array.Copy(prod, rec.Prod, statLen);
                Array.Copy(cons, rec.Cons, statLen);
                // The saved power array must hold at least six entries.
                Array.Copy(RL(r), rec.Power, 6);
                rec.DysonReq = r.ReadInt64();
                rec.DysonCoefSum = r.ReadDouble();
                rec.DysonGenSum = r.ReadDouble();
                rec.DysonSamples = r.ReadInt32();
                int totals = r.ReadInt32();
                if (totals < 0 || totals > MaxLen) throw new InvalidDataException("item totals");
                rec.ItemTotals = new Dictionary<int, long>();
                for (int i = 0; i < totals; i++)
                {
                    int key = r.ReadInt32();
                    rec.ItemTotals[key] = r.ReadInt64();
                }
                rec.InCount = RL(r);
                rec.InInc = RL(r);
                if (rec.InCount == null || rec.InCount.Length != lay.SlotCount || rec.InInc == null || rec.InInc.Length != lay.SlotCount)
                    throw new InvalidDataException("window arrival arrays");
                rec.Sails = RL(r);
                rec.Rockets = r.ReadInt64();
                foreach (Array arr in new Array[] { rec.Count, rec.Inc, rec.Level, rec.MinCount, rec.MaxCount })
                    if (arr == null || arr.Length != lay.SlotCount) throw new InvalidDataException("window slot arrays");
                core.Recent.Add(rec);
            }
            return core;
        }

        /// <summary>
        /// Compares station ids, vein flags and each slot's station, store index, item and Max; the
        /// reason names the first difference.
        /// </summary>
        public static bool SameLayout(SlotLayout a, SlotLayout b, out string why)
        {
            why = "";
            if (a.SlotCount != b.SlotCount || a.StationCount != b.StationCount)
            {
                why = string.Format("slots {0}/{1}, stations {2}/{3}", a.SlotCount, b.SlotCount, a.StationCount, b.StationCount);
                return false;
            }
            for (int m = 0; m < a.StationCount; m++)
                if (a.StationIds[m] != b.StationIds[m] || a.VeinCollector[m] != b.VeinCollector[m])
                {
                    why = "station " + a.StationIds[m];
                    return false;
                }
            for (int s = 0; s < a.SlotCount; s++)
                if (a.SlotStation[s] != b.SlotStation[s] || a.StoreIndex[s] != b.StoreIndex[s]
                    || a.ItemId[s] != b.ItemId[s] || a.Max[s] != b.Max[s])
                {
                    why = string.Format("slot {0} item {1}/{2} max {3}/{4}", s, a.ItemId[s], b.ItemId[s], a.Max[s], b.Max[s]);
                    return false;
                }
            return true;
        }

        // -----------------------------------------------------------------------------------------------
        // Pools (models G and H): slots of one item and direction share one accumulator and bank,
        // and each tick's amount is split over the slots by their room.
        public long PoolKey(int p)
        {
            // Two keys per item: odd for the outward pool, even for the inward one.
            return PoolItem[p] * 2L + (PoolNum[p] > 0 ? 1 : 0);
        }

        private bool Pooled
        {
            get { return Opt.Model == FreezeModel.G || Opt.Model == FreezeModel.H; }
        }

        // Model H serves each slot's own measured flow first.
        private bool OwnFirst
        {
            get { return Opt.Model == FreezeModel.H; }
        }

        /// <summary>
        /// Groups slots by item and direction. A slot can give when it has a belt input or a
        /// positive net flow, and take when it has a belt output or a negative net flow. Vein
        /// collector first slots and itemless slots stay out.
        /// </summary>
        internal void BuildPools()
        {
            int n = Layout.SlotCount;
            PoolOf = new int[n];
            PoolOutOf = new int[n];
            PoolInOf = new int[n];
            IsPooled = new bool[n];
            var byKey = new Dictionary<long, int>();
            var slotsOf = new List<List<int>>();
            var items = new List<int>();
            var outward = new List<bool>();
            bool ports = Layout.BeltIn != null && Layout.BeltOut != null;
            for (int s = 0; s < n; s++)
            {
                PoolOf[s] = PoolOutOf[s] = PoolInOf[s] = -1;
                int m = Layout.SlotStation[s];
                if (Layout.ItemId[s] <= 0) continue;
                if (Layout.StoreIndex[s] == 0 && Layout.VeinCollector[m]) continue;
                bool canOut = ports && Layout.BeltIn[s] || NumCount[s] > 0;
                bool canIn = ports && Layout.BeltOut[s] || NumCount[s] < 0;
                for (int k = 0; k < 2; k++)
                {
                    bool isOut = k == 0;
                    if (isOut ? !canOut : !canIn) continue;
                    long key = Layout.ItemId[s] * 2L + (isOut ? 1 : 0);
                    int p;
                    if (!byKey.TryGetValue(key, out p))
                    {
                        p = slotsOf.Count;
                        byKey[key] = p;
                        slotsOf.Add(new List<int>());
                        items.Add(Layout.ItemId[s]);
                        outward.Add(isOut);
                    }
                    slotsOf[p].Add(s);
                }
            }
            var sum = new long[slotsOf.Count];
            var sumInc = new long[slotsOf.Count];
            for (int p = 0; p < slotsOf.Count; p++)
                foreach (int s in slotsOf[p])
                {
                    // A slot that can go both ways adds its flow only to the pool its net sign
                    // matches, so it is not counted against its own direction.
                    bool both = (ports && Layout.BeltIn[s] || NumCount[s] > 0) && (ports && Layout.BeltOut[s] || NumCount[s] < 0);
                    long num = NumCount[s];
                    long numInc = NumInc[s];
                    if (both && (outward[p] ? num < 0 : num > 0))
                    {
                        num = 0;
                        numInc = 0;
                    }
                    sum[p] += num;
                    sumInc[p] += numInc;
                }
            // Only pools whose net flow runs in their own direction are kept.
            var keptSlots = new List<List<int>>();
            var keptItems = new List<int>();
            var keptOut = new List<bool>();
            var keptNum = new List<long>();
            var keptInc = new List<long>();
            for (int p = 0; p < slotsOf.Count; p++)
                if (outward[p] ? sum[p] > 0 : sum[p] < 0)
                {
                    keptSlots.Add(slotsOf[p]);
                    keptItems.Add(items[p]);
                    keptOut.Add(outward[p]);
                    keptNum.Add(sum[p]);
                    keptInc.Add(sumInc[p]);
                }
            for (int p = 0; p < keptSlots.Count; p++)
                foreach (int s in keptSlots[p])
                {
                    if (keptOut[p]) PoolOutOf[s] = p;
                    else PoolInOf[s] = p;
                    IsPooled[s] = true;
                    PoolOf[s] = PoolOutOf[s] >= 0 ? PoolOutOf[s] : PoolInOf[s];
                }
            int np = keptSlots.Count;
            PoolSlots = new int[np][];
            PoolItem = keptItems.ToArray();
            PoolNum = new long[np];
            PoolNumInc = new long[np];
            PoolCap = new long[np];
            PoolClass = new SlotClass[np];
            PoolMaxSum = new long[np];
            PoolZeroRoom = new long[np];
            PoolDropped = new long[np];
            PoolBlocked = new bool[np];
            PoolBlockedTicks = new long[np];
            PoolApplied = new long[np];
            PoolTransport = new long[np];
            PoolTicks = new long[np];
            PoolLastAfter = new long[np];
            for (int p = 0; p < np; p++) PoolLastAfter[p] = long.MinValue;
            PoolOwnNum = new long[np][];
            // Existing accumulators and banks, such as those loaded by ReadFrozen, survive a
            // rebuild with the same pool count.
            if (PoolAcc == null || PoolAcc.Length != np)
            {
                PoolAcc = new long[np];
                PoolAccInc = new long[np];
                PoolBank = new long[np];
                PoolIncBank = new long[np];
                PoolBankRun = new int[np];
                PoolRegimeRun = new int[np];
                PoolRot = new int[np];
            }
            int widest = 1;
            for (int p = 0; p < np; p++)
            {
                int[] ps = keptSlots[p].ToArray();
                PoolSlots[p] = ps;
                widest = Math.Max(widest, ps.Length);
                long lo = 0, hi = 0, maxSum = 0;
                bool seen = MinSeen != null;
                PoolNum[p] = keptNum[p];
                PoolNumInc[p] = keptInc[p];
                PoolOwnNum[p] = new long[ps.Length];
                for (int k = 0; k < ps.Length; k++)
                {
                    long own = NumCount[ps[k]];
                    PoolOwnNum[p][k] = keptOut[p] ? Math.Max(0, own) : Math.Min(0, own);
                }
                foreach (int s in ps)
                {
                    maxSum += Math.Max(0, Layout.Max[s]);
                    if (seen)
                    {
                        lo += MinSeen[s];
                        hi += MaxSeen[s];
                    }
                }
                PoolMaxSum[p] = maxSum;
                // The pool cap uses the summed rate, with the same 64 floor as a slot's Cap.
                PoolCap[p] = Den > 0 ? Math.Max(64L, Math.Abs(PoolNum[p]) * Opt.SlackTicks / Den) : 64L;
                PoolClass[p] = SlotClass.Mid;
                if (seen && maxSum > 0)
                {
                    // Pool class uses the summed extremes against the summed Max, with the slot
                    // thresholds of 15% and 85%.
                    if (hi < 0.15 * maxSum) PoolClass[p] = SlotClass.Low;
                    else if (lo > 0.85 * maxSum) PoolClass[p] = SlotClass.High;
                }
            }
            PoolRecoverKind = new sbyte[np];
            PoolRecoverRun = new int[np];
            if (Opt.RecoverWake && Beta != null && Sigma != null && LevelAvg != null)
                for (int p = 0; p < np; p++)
                {
                    long maxSum = PoolMaxSum[p];
                    if (maxSum <= 0) continue;
                    double level = 0;
                    bool starved = false, blocked = false;
                    foreach (int s in PoolSlots[p])
                    {
                        level += LevelAvg[s];
                        if (Sigma[s] >= RecoverShare) starved = true;
                        if (Beta[s] >= RecoverShare) blocked = true;
                    }
                    // Pool recovery wants any one slot starved or blocked and the summed average
                    // level past the 30% or 70% mark.
                    if (PoolNum[p] < 0 && starved && level <= RecoverAvgLow * maxSum) PoolRecoverKind[p] = 1;
                    else if (PoolNum[p] > 0 && blocked && level >= RecoverAvgHigh * maxSum) PoolRecoverKind[p] = -1;
                }
            wBuf = new long[widest];
            ownBuf = new long[widest];
            PoolInCount = new long[np];
            PoolInInc = new long[np];
            if (NumInCount != null && NumInInc != null)
                for (int p = 0; p < np; p++)
                {
                    if (!keptOut[p]) continue;
                    foreach (int s in PoolSlots[p])
                    {
                        PoolInCount[p] += NumInCount[s];
                        PoolInInc[p] += NumInInc[s];
                    }
                }
            // Blocked pools are recognized by key, so the set stays valid across rebuilds.
            if (BlockedPoolKeys != null)
                for (int p = 0; p < np; p++) PoolBlocked[p] = BlockedPoolKeys.Contains(PoolKey(p));
        }

        private void ResetPools()
        {
            if (PoolBank == null) return;
            Array.Clear(PoolBank, 0, PoolBank.Length);
            Array.Clear(PoolIncBank, 0, PoolIncBank.Length);
            Array.Clear(PoolBankRun, 0, PoolBankRun.Length);
            Array.Clear(PoolRegimeRun, 0, PoolRegimeRun.Length);
            if (PoolLastAfter != null)
                for (int p = 0; p < PoolLastAfter.Length; p++) PoolLastAfter[p] = long.MinValue;
        }

        // Splits `total` over the first `len` weights; the remainder goes round-robin from `rot`.
        private static void Split(long total, long[] w, int len, long wsum, long[] outA, int rot)
        {
            // Gives each entry total * w / wsum rounded down, then hands the rest out one unit
            // each, round-robin from rot, to entries still below their weight, in at most two
            // passes. Total 5 on weights 3 and 3 gives 2 and 2, then the extra unit to entry rot.
            long given = 0;
            for (int i = 0; i < len; i++)
            {
                outA[i] = wsum > 0 ? total * w[i] / wsum : 0;
                given += outA[i];
            }
            long rest = total - given;
            for (int pass = 0; rest > 0 && pass < 2; pass++)
                for (int i = 0; i < len && rest > 0; i++)
                {
                    int k = (i + rot) % len;
                    if (outA[k] < w[k])
                    {
                        outA[k]++;
                        rest--;
                    }
                }
        }

        private void StepPools(long[] count, long[] inc, long[] applied, long[] appliedInc, ref WakeReason? wake, ref int wakeSlot)
        {
            // Each pool replays its summed rate at Raise only, with no per-slot factor, and
            // spreads the result over its slots by room or stock.
            if (PoolSlots == null) BuildPools();
            for (int s = 0; s < IsPooled.Length; s++)
                if (IsPooled[s])
                {
                    applied[s] = 0;
                    appliedInc[s] = 0;
                }
            long factor = (long)Math.Round(Raise * Q);
            long den = Den * Q;
            if (aBuf == null || aBuf.Length != wBuf.Length)
            {
                aBuf = new long[wBuf.Length];
                iBuf = new long[wBuf.Length];
            }
            for (int p = 0; p < PoolSlots.Length; p++)
            {
                int[] ps = PoolSlots[p];
                int len = ps.Length;
                long stock = 0;
                for (int k = 0; k < len; k++) stock += count[ps[k]];
                // Stock moved by anything outside this replay since the last step is added to
                // PoolTransport.
                if (PoolLastAfter[p] != long.MinValue) PoolTransport[p] += stock - PoolLastAfter[p];
                long due;
                if (OwnFirst)
                {
                    due = 0;
                    long[] own = PoolOwnNum[p];
                    for (int k = 0; k < len; k++)
                    {
                        // Model H carries each slot's own rate on that slot's accumulator, so
                        // every slot keeps its own remainder.
                        ownBuf[k] = own[k] != 0 ? Carry(ref AccCount[ps[k]], own[k] * factor, den) : 0;
                        due += ownBuf[k];
                    }
                }
                else due = Carry(ref PoolAcc[p], PoolNum[p] * factor, den);
                long dueInc = Carry(ref PoolAccInc[p], PoolNumInc[p] * factor, den);
                long want = due + PoolBank[p];
                long wantInc = dueInc + PoolIncBank[p];
                long room = 0;
                for (int k = 0; k < len; k++)
                {
                    int s = ps[k];
                    // Room weights are free space when giving and stock when taking; with nothing
                    // due every weight is zero.
                    wBuf[k] = want > 0 ? Math.Max(0, Layout.Max[s] - count[s]) : want < 0 ? Math.Max(0, count[s]) : 0;
                    room += wBuf[k];
                }
                if (room == 0 && want != 0) PoolZeroRoom[p]++;
                long moved = Math.Min(Math.Abs(want), room);
                if (OwnFirst && moved > 0)
                {
                    long left = moved;
                    // Model H first gives each slot up to its own due amount and room, then splits
                    // what is left over the remaining room.
                    for (int k = 0; k < len; k++)
                    {
                        long own = want > 0 ? Math.Max(0, ownBuf[k]) : Math.Max(0, -ownBuf[k]);
                        long take = Math.Min(Math.Min(own, wBuf[k]), left);
                        aBuf[k] = take;
                        left -= take;
                        wBuf[k] -= take;
                    }
                    if (left > 0)
                    {
                        long rest = 0;
                        for (int k = 0; k < len; k++) rest += wBuf[k];
                        Split(Math.Min(left, rest), wBuf, len, rest, iBuf, PoolRot[p]);
                        for (int k = 0; k < len; k++) aBuf[k] += iBuf[k];
                    }
                }
                else Split(moved, wBuf, len, room, aBuf, PoolRot[p]);
                long signed = want >= 0 ? moved : -moved;
                // With nothing due, an inward pool still counts as taking, so no arrival inc is
                // produced.
                bool taking = want < 0 || want == 0 && PoolNum[p] < 0;
                long movedInc;
                if (taking)
                {
                    long sumInc = 0;
                    for (int k = 0; k < len; k++)
                    {
                        int s = ps[k];
                        iBuf[k] = TakeInc(inc[s], count[s], aBuf[k]);
                        sumInc += iBuf[k];
                    }
                    movedInc = -sumInc;
                }
                else
                {
                    long inCount = PoolNum[p];
                    long inInc = Math.Max(0, PoolNumInc[p]);
                    // Arrival inc uses measured arrivals when they differ from the pool's net
                    // flow.
                    if (PoolInCount[p] > 0 && (PoolInCount[p] != PoolNum[p] || PoolInInc[p] != PoolNumInc[p]))
                    {
                        inCount = PoolInCount[p];
                        inInc = PoolInInc[p];
                    }
                    long sumInc = 0;
                    for (int k = 0; k < len; k++)
                    {
                        iBuf[k] = Arrive(ref AccArr[ps[k]], aBuf[k], inCount, inInc);
                        sumInc += iBuf[k];
                    }
                    movedInc = sumInc;
                    // Arrival inc is never banked: wantInc equals movedInc, so PoolIncBank stays
                    // zero on this path.
                    wantInc = movedInc;
                }
                long sign = want >= 0 ? 1 : -1;
                long incSign = movedInc >= 0 ? 1 : -1;
                if (taking) incSign = -1;
                for (int k = 0; k < len; k++)
                {
                    int s = ps[k];
                    applied[s] += sign * aBuf[k];
                    appliedInc[s] += incSign * iBuf[k];
                    RecordApplied(s, sign * aBuf[k], PoolNum[p] > 0 ? 1 : -1);
                }
                PoolBank[p] = want - signed;
                PoolIncBank[p] = taking ? 0 : wantInc - movedInc;
                PoolApplied[p] += signed;
                PoolTicks[p]++;
                PoolLastAfter[p] = stock + signed;
                // A bank past its cap is clipped, with the excess counted in PoolDropped and the
                // inc bank scaled alike: bank 150, cap 100 and inc bank 30 become 100 and 20,
                // dropping 50.
                if (Math.Abs(PoolBank[p]) > PoolCap[p])
                {
                    long capped = PoolBank[p] > 0 ? PoolCap[p] : -PoolCap[p];
                    PoolDropped[p] += Math.Abs(PoolBank[p] - capped);
                    PoolIncBank[p] = PoolBank[p] != 0 ? PoolIncBank[p] * capped / PoolBank[p] : 0;
                    PoolBank[p] = capped;
                }
                // Rotating the start spreads leftover units evenly over the slots across ticks.
                PoolRot[p] = len > 0 ? (PoolRot[p] + 1) % len : 0;
                // A bank at half the cap or more counts toward a wake after RegimeTicks ticks,
                // unless the pool is blocked, which only counts ticks.
                if (2 * Math.Abs(PoolBank[p]) >= PoolCap[p] && PoolNum[p] != 0 && PoolBlocked[p])
                {
                    PoolBlockedTicks[p]++;
                    PoolBankRun[p] = 0;
                }
                else if (2 * Math.Abs(PoolBank[p]) >= PoolCap[p] && PoolNum[p] != 0)
                {
                    if (++PoolBankRun[p] >= Opt.RegimeTicks && !wake.HasValue)
                    {
                        wake = WakeReason.Bank;
                        wakeSlot = len > 0 ? ps[0] : -1;
                    }
                }
                else PoolBankRun[p] = 0;
                if (PoolRecoverKind != null && PoolRecoverKind[p] != 0)
                {
                    long after = 0;
                    // Recovery and regime checks use the pool's stock after this tick's amounts,
                    // against the summed Max.
                    for (int k = 0; k < len; k++) after += count[ps[k]] + applied[ps[k]];
                    if (!(PoolRecoverKind[p] > 0 ? after >= RecoverNowFull * PoolMaxSum[p] : after <= RecoverNowEmpty * PoolMaxSum[p]))
                        PoolRecoverRun[p] = 0;
                    else if (++PoolRecoverRun[p] >= 2 * Opt.RegimeTicks && !wake.HasValue)
                    {
                        wake = WakeReason.Regime;
                        wakeSlot = len > 0 ? ps[0] : -1;
                        RecoverNote = PoolRecoverKind[p] > 0
                            ? string.Format("input pool of item {0} was starved while measured and is now full: supply recovered", PoolItem[p])
                            : string.Format("output pool of item {0} was blocked while measured and is now empty: demand rose", PoolItem[p]);
                    }
                }
                if (PoolClass[p] != SlotClass.Mid)
                {
                    long after = 0;
                    for (int k = 0; k < len; k++) after += count[ps[k]] + applied[ps[k]];
                    if (!(PoolClass[p] == SlotClass.Low && after * 2 > PoolMaxSum[p] || PoolClass[p] == SlotClass.High && after * 2 < PoolMaxSum[p]))
                        PoolRegimeRun[p] = 0;
                    else if (++PoolRegimeRun[p] >= Opt.RegimeTicks && !wake.HasValue)
                    {
                        wake = WakeReason.Regime;
                        wakeSlot = len > 0 ? ps[0] : -1;
                    }
                }
            }
        }

        /// <summary>
        /// Marks an item over its limit when any of its pools holds a bank at cap, so
        /// ItemStatFactorIdx reports its realized rate.
        /// </summary>
        private void PoolOverFlags()
        {
            if (PoolSlots == null) BuildPools();
            for (int p = 0; p < PoolSlots.Length; p++)
            {
                if (Math.Abs(PoolBank[p]) < PoolCap[p] || PoolSlots[p].Length == 0) continue;
                int it = ItemIdx[PoolSlots[p][0]];
                if (PoolNum[p] > 0) overOut[it] = true;
                else overIn[it] = true;
            }
        }

        public string PoolText(int s, long[] count)
        {
            if (PoolOf == null || s < 0 || PoolOf[s] < 0) return "";
            int p = PoolOf[s];
            long stock = 0;
            foreach (int k in PoolSlots[p]) stock += count != null ? count[k] : 0;
            return string.Format("pool item {0} {1} ({2} slots, rate {3:0.#}/min, class {4}): stock {5}/{6}, bank {7} cap {8}",
                PoolItem[p], PoolNum[p] > 0 ? "out" : "in", PoolSlots[p].Length, PoolNum[p] * 3600.0 / Den,
                PoolClass[p], stock, PoolMaxSum[p], PoolBank[p], PoolCap[p]);
        }

        /// <summary>
        /// The bounds part of CheckSlot alone; pooled slots get no per-slot regime check.
        /// </summary>
        public WakeReason? CheckBounds(int s, long count, long applied)
        {
            long slack = Slack[s];
            if (applied < 0 && count < -slack || applied > 0 && count > Layout.Max[s] + slack) return WakeReason.Bounds;
            return null;
        }

        // -----------------------------------------------------------------------------------------------
        // Launches: sails per orbit and rockets, replayed at their measured rates.
        public bool HasLaunches
        {
            get { return NumSails != null || NumRockets > 0; }
        }

        /// <summary>
        /// Sums sails per orbit from index 1 and rockets over Recent; NumSails stays null when no
        /// sail was ever launched.
        /// </summary>
        private void FreezeLaunches()
        {
            NumSails = null;
            AccSails = null;
            NumRockets = 0;
            AccRockets = 0;
            RocketBank = 0;
            NoTargetRun = 0;
            int len = 0;
            foreach (WindowRecord rec in Recent)
                if (rec.Sails != null) len = Math.Max(len, rec.Sails.Length);
            if (len > 0)
            {
                var sails = new long[len];
                bool any = false;
                foreach (WindowRecord rec in Recent)
                {
                    if (rec.Sails == null) continue;
                    for (int o = 1; o < rec.Sails.Length; o++)
                    {
                        sails[o] += rec.Sails[o];
                        any |= rec.Sails[o] != 0;
                    }
                }
                if (any)
                {
                    NumSails = sails;
                    AccSails = new long[len];
                }
            }
            foreach (WindowRecord rec in Recent) NumRockets += rec.Rockets;
        }

        /// <summary>
        /// Writes the sails due this tick per orbit into due, from index 1; index 0 is left
        /// untouched.
        /// </summary>
        public void SailStep(long[] due)
        {
            if (NumSails == null) return;
            for (int o = 1; o < NumSails.Length; o++)
                due[o] = NumSails[o] != 0 ? Carry(ref AccSails[o], NumSails[o], Den) : 0;
        }

        // Rockets without a target wait in the bank; a long wait wakes the factory.
        public long RocketStep(bool hasTarget, out bool wake)
        {
            wake = false;
            if (NumRockets <= 0) return 0;
            // Rockets keep their Carry while no target exists, so none are lost; a run of
            // NoTargetWakeTicks such ticks asks to wake.
            long due = Carry(ref AccRockets, NumRockets, Den);
            if (hasTarget)
            {
                long all = due + RocketBank;
                RocketBank = 0;
                NoTargetRun = 0;
                return all;
            }
            RocketBank += due;
            if (++NoTargetRun >= NoTargetWakeTicks) wake = true;
            return 0;
        }

        public double SailsPerMinute(int orbit)
        {
            if (NumSails == null || orbit <= 0 || orbit >= NumSails.Length || Den <= 0) return 0;
            return NumSails[orbit] * 3600.0 / Den;
        }

        public double AllSailsPerMinute()
        {
            if (NumSails == null || Den <= 0) return 0;
            long sum = 0;
            foreach (long v in NumSails) sum += v;
            return sum * 3600.0 / Den;
        }

        public double RocketsPerMinute
        {
            get { return Den > 0 ? NumRockets * 3600.0 / Den : 0; }
        }

        public string LaunchText()
        {
            if (!HasLaunches) return "";
            var sb = new StringBuilder();
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (NumSails != null)
            {
                sb.Append("sails ").Append(AllSailsPerMinute().ToString("0.#", ci)).Append("/min (");
                bool first = true;
                for (int o = 1; o < NumSails.Length; o++)
                {
                    if (NumSails[o] == 0) continue;
                    if (!first) sb.Append(", ");
                    first = false;
                    sb.Append("orbit ").Append(o).Append(' ').Append(SailsPerMinute(o).ToString("0.#", ci));
                }
                sb.Append(')');
            }
            if (NumRockets > 0)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("rockets ").Append(RocketsPerMinute.ToString("0.#", ci)).Append("/min");
                if (RocketBank > 0 || NoTargetRun > 0)
                    sb.Append(string.Format(" (waiting {0}, no target for {1} ticks)", RocketBank, NoTargetRun));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Summarizes the launches of a set of windows per minute, over the ticks given; empty when
        /// none were launched.
        /// </summary>
        public static string WindowLaunchText(IList<WindowRecord> w, long ticks)
        {
            if (w == null || w.Count == 0 || ticks <= 0) return "";
            var perOrbit = new SortedDictionary<int, long>();
            long rockets = 0;
            long sails = 0;
            foreach (WindowRecord rec in w)
            {
                rockets += rec.Rockets;
                if (rec.Sails == null) continue;
                for (int o = 1; o < rec.Sails.Length; o++)
                {
                    if (rec.Sails[o] == 0) continue;
                    long old;
                    perOrbit.TryGetValue(o, out old);
                    perOrbit[o] = old + rec.Sails[o];
                    sails += rec.Sails[o];
                }
            }
            if (sails == 0 && rockets == 0) return "";
            CultureInfo ci = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            foreach (var kv in perOrbit)
                parts.Add("orbit " + kv.Key + " " + (kv.Value * 3600.0 / ticks).ToString("0.#", ci));
            string text = sails != 0
                ? "sails " + (sails * 3600.0 / ticks).ToString("0.#", ci) + "/min (" + string.Join(", ", parts.ToArray()) + ")"
                : "";
            if (rockets != 0)
                text = text + (text.Length > 0 ? ", " : "") + "rockets " + (rockets * 3600.0 / ticks).ToString("0.#", ci) + "/min";
            return text;
        }

        public struct PairCheck
        {
            public int ItemId;
            public long A;
            public long B;
            public double Tol;

            public double Ratio
            {
                get
                {
                    // With zero or NaN tolerance, any difference is infinitely bad and equal
                    // values pass.
                    if (!(Tol > 0)) return A != B ? double.PositiveInfinity : 0;
                    return Math.Abs((double)A - (double)B) / Tol;
                }
            }

            public override string ToString()
            {
                return string.Format("{0}: {1} vs {2} (tolerance {3:0})",
                    ItemId == -1 ? "hash" : WindowRecord.LaunchKeyText(ItemId), A, B, Tol);
            }
        }
    }
}
