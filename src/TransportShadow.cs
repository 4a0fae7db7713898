/*
 * Measures how far a model run of a factory drifts from the real factory. ShadowRun buffers one
 * factory's per-slot, per-item and per-pool figures, and ShadowAcc totals them per item and per
 * pool key. Diagnose is called once per sample to grow the per-pool diagnostic rows. Flush moves
 * buffered flow, production, consumption and diagnostics into Acc and zeroes what it moved, so
 * repeated flushes add only new amounts. Split and pool totals are instead rebuilt on every flush
 * from the Base dictionaries plus the run's cumulative arrays.
 */
using System;
using System.Collections.Generic;

namespace PlanetFreeze
{
    // Accumulated comparison of the model against the real factories, per item and per pool.
    public sealed class ShadowAcc
    {
        public char Variant;
        public double RealHash;
        public double ModelHash;
        public double RealReq;
        public double ModelReq;
        public double LevelAbsSum;
        public double ActivitySum;
        public long LevelMax;
        public long LevelSamples;
        public long Ticks;
        public long DownTicks;
        public double AdaptSum;
        public double CoefRef;
        public long DysonChecks;

        public readonly Dictionary<int, double> RealFlow = new Dictionary<int, double>();
        public readonly Dictionary<int, double> ModelFlow = new Dictionary<int, double>();
        public readonly Dictionary<int, double> RealProd = new Dictionary<int, double>();
        public readonly Dictionary<int, double> ModelProd = new Dictionary<int, double>();
        public readonly Dictionary<int, double> RealCons = new Dictionary<int, double>();
        public readonly Dictionary<int, double> ModelCons = new Dictionary<int, double>();
        public readonly Dictionary<int, double> SplitAbs = new Dictionary<int, double>();
        public readonly Dictionary<int, double> SplitFlow = new Dictionary<int, double>();
        public double CoefMin = double.MaxValue;
        public double CoefMax = double.MinValue;
        // Pool keys are item * 2 + (1 when the pool's num is positive).
        public readonly Dictionary<long, double> PoolMeas = new Dictionary<long, double>();
        public readonly Dictionary<long, double> PoolReal = new Dictionary<long, double>();
        public readonly Dictionary<long, double> PoolModel = new Dictionary<long, double>();
        /// <summary>
        /// PoolDiag rows use the 12 columns listed at Diagnose and OutsideDiag rows the 4. Example
        /// key: a pool of item 7 with positive num is 15, otherwise 14.
        /// </summary>
        public readonly Dictionary<long, double[]> PoolDiag = new Dictionary<long, double[]>();
        public readonly Dictionary<int, double[]> OutsideDiag = new Dictionary<int, double[]>();
        public readonly int[] Wakes = new int[Enum.GetValues(typeof(WakeReason)).Length];
        public string LastWake = "";

        /// <summary>
        /// Empties everything in place, keeping the same dictionary and array instances; Variant is
        /// not reset.
        /// </summary>
        public void Clear()
        {
            RealFlow.Clear();
            ModelFlow.Clear();
            RealProd.Clear();
            ModelProd.Clear();
            RealCons.Clear();
            ModelCons.Clear();
            RealHash = ModelHash = RealReq = ModelReq = LevelAbsSum = ActivitySum = 0;
            LevelMax = LevelSamples = Ticks = DownTicks = 0;
            AdaptSum = 0;
            PoolMeas.Clear();
            PoolReal.Clear();
            PoolModel.Clear();
            PoolDiag.Clear();
            OutsideDiag.Clear();
            SplitAbs.Clear();
            SplitFlow.Clear();
            CoefMin = double.MaxValue;
            CoefMax = double.MinValue;
            CoefRef = 0;
            DysonChecks = 0;
            Array.Clear(Wakes, 0, Wakes.Length);
            LastWake = "";
        }

        /// <summary>
        /// Zero contributions are skipped, so a key appears only after something nonzero was added.
        /// A new key starts from 0.
        /// </summary>
        internal static void Add(Dictionary<int, double> d, int key, double v)
        {
            if (v == 0) return;
            d.TryGetValue(key, out var old);
            d[key] = old + v;
        }
    }

    // One factory's model run next to the real one, flushed into a ShadowAcc.
    internal sealed class ShadowRun
    {
        public char Variant;
        public FreezeCore Core;
        /// <summary>
        /// Model per-slot values that Diagnose compares with the real values and checks against
        /// layout.Max and zero.
        /// </summary>
        public long[] V;
        public long[] VInc;
        public long[] Applied;
        public long[] AppliedInc;
        public FactoryProductionStat Stat;
        public ShadowAcc Acc;
        public double[] FlowModel;
        public double[] FlowReal;
        public double[] ProdModel;
        public double[] ProdReal;
        public double[] ConsModel;
        public double[] ConsReal;
        public long DownUntil;
        /// <summary>
        /// Run-cumulative per-slot totals. FlushSplit recomputes from them on every flush instead
        /// of adding, so they are not zeroed.
        /// </summary>
        public double[] CumModel;
        public double[] CumReal;
        /// <summary>
        /// Starting values copied into the accumulator before this run's cumulative figures are
        /// added; a null BaseMeas skips the pool part.
        /// </summary>
        public Dictionary<int, double> BaseAbs;
        public Dictionary<int, double> BaseFlow;
        public Dictionary<long, double> BaseMeas;
        public Dictionary<long, double> BaseReal;
        public Dictionary<long, double> BaseModel;
        public long RunTicks;
        public double[][] Diag;
        public double[][] Outside;
        /// <summary>
        /// Counter snapshots from the last flush, so FlushDiag reports only growth since then.
        /// </summary>
        public long[] ZeroRoom0;
        public long[] Dropped0;
        public readonly Dictionary<long, int> BankRuns = new Dictionary<long, int>();
        /// <summary>
        /// Per-slot delta for slots outside every pool. The default returns 0, leaving outside
        /// column 0 at zero unless replaced.
        /// </summary>
        public Func<int, double> OutsideDelta = s => 0;

        // Per pool, a 12-column row: 0 samples, 1 zero-room, 2 dropped, 3 model, 4 real,
        // 5 transferred, 6 above max, 7 below zero, 8 |bank| sum, 9 |bank| max,
        // 10 transferred outside the window, 11 applied.
        // Per item outside any pool: 0 delta, 1 transferred, 2 applied, 3 slot count.
        public void Diagnose(long[] real, long[] trans, long[] win)
        {
            var core = Core;
            var layout = core.Layout;
            if (core.PoolSlots == null) return;
            int pools = core.PoolSlots.Length;
            // Rows are allocated on first use and whenever the pool count changes. That also
            // rebuilds Outside, snapshots the zero-room and dropped counters and counts unpooled
            // slots per item index into column 3.
            if (Diag == null || Diag.Length != pools)
            {
                Diag = new double[pools][];
                for (int p = 0; p < pools; p++) Diag[p] = new double[12];
                Outside = new double[core.ItemIds.Length][];
                for (int i = 0; i < Outside.Length; i++) Outside[i] = new double[4];
                ZeroRoom0 = (long[])core.PoolZeroRoom.Clone();
                Dropped0 = (long[])core.PoolDropped.Clone();
                for (int s = 0; s < layout.SlotCount; s++)
                    if (!core.IsPooled[s]) Outside[core.ItemIdx[s]][3]++;
            }
            for (int p = 0; p < pools; p++)
            {
                var row = Diag[p];
                // Each call is one sample; the other columns grow by that sample's totals.
                row[0]++;
                double model = 0, live = 0, moved = 0, over = 0, under = 0, unwindowed = 0, applied = 0;
                foreach (int s in core.PoolSlots[p])
                {
                    model += V[s];
                    live += real[s];
                    moved += trans[s];
                    applied += Applied[s];
                    // Example: V 120 with Max 100 adds 20 to over, and V -5 adds 5 to under.
                    if (V[s] > layout.Max[s]) over += V[s] - layout.Max[s];
                    if (V[s] < 0) under += -V[s];
                    // Transfers counted outside the window: trans minus win per slot.
                    unwindowed += trans[s] - win[s];
                }
                row[3] += model;
                row[4] += live;
                row[5] += moved;
                row[6] += over;
                row[7] += under;
                row[10] += unwindowed;
                row[11] += applied;
                // The bank's absolute value is summed in column 8, and its largest value is kept
                // in column 9.
                double bank = Math.Abs(core.PoolBank[p]);
                row[8] += bank;
                if (bank > row[9]) row[9] = bank;
            }
            // Slots outside any pool are summed per item index instead of per pool.
            for (int s = 0; s < layout.SlotCount; s++)
            {
                if (core.IsPooled[s]) continue;
                var o = Outside[core.ItemIdx[s]];
                o[0] += OutsideDelta(s);
                o[1] += trans[s];
                o[2] += Applied[s];
            }
        }

        private void FlushDiag()
        {
            var core = Core;
            // Skipped when no rows exist or the pool count changed since they were sized; Diagnose
            // resizes them on its next call.
            if (Diag == null || core.PoolSlots == null || Diag.Length != core.PoolSlots.Length) return;
            for (int p = 0; p < Diag.Length; p++)
            {
                // Pools with the same item and sign share one accumulator row.
                long key = core.PoolItem[p] * 2L + (core.PoolNum[p] > 0L ? 1 : 0);
                if (!Acc.PoolDiag.TryGetValue(key, out var total))
                    Acc.PoolDiag[key] = total = new double[12];
                var row = Diag[p];
                // Growth since the snapshot: zero-room 50 at the snapshot and 70 now gives 20, and
                // the snapshot moves to 70.
                row[1] = core.PoolZeroRoom[p] - ZeroRoom0[p];
                row[2] = core.PoolDropped[p] - Dropped0[p];
                ZeroRoom0[p] = core.PoolZeroRoom[p];
                Dropped0[p] = core.PoolDropped[p];
                // Column 9 is a maximum and combines by max; every other column is a sum. The row
                // is then zeroed so the next flush carries only new samples.
                for (int k = 0; k < 12; k++)
                {
                    if (k == 9) total[9] = Math.Max(total[9], row[9]);
                    else total[k] += row[k];
                }
                Array.Clear(row, 0, 12);
            }
            for (int i = 0; i < Outside.Length; i++)
            {
                // Items with no unpooled slot are skipped. Columns 0 to 2 are summed and zeroed;
                // column 3 is a slot count, so it is copied, not added.
                if (Outside[i][3] == 0) continue;
                int item = core.ItemIds[i];
                if (!Acc.OutsideDiag.TryGetValue(item, out var total))
                    Acc.OutsideDiag[item] = total = new double[4];
                for (int k = 0; k < 3; k++)
                {
                    total[k] += Outside[i][k];
                    Outside[i][k] = 0;
                }
                total[3] = Outside[i][3];
            }
        }

        /// <summary>
        /// Rebuilds SplitAbs, SplitFlow and the pool measured, real and model totals as Base values
        /// plus this run's cumulative figures. This replaces what the accumulator held instead of
        /// adding to it.
        /// </summary>
        public void FlushSplit()
        {
            var core = Core;
            var layout = core.Layout;
            var abs = new Dictionary<int, double>();
            var plus = new Dictionary<int, double>();
            var minus = new Dictionary<int, double>();
            for (int s = 0; s < layout.SlotCount; s++)
            {
                // Slots with a zero NumCount take no part.
                if (core.NumCount[s] == 0L) continue;
                int item = layout.ItemId[s];
                ShadowAcc.Add(abs, item, Math.Abs(CumModel[s] - CumReal[s]));
                // Real totals are summed per item separately for positive and negative NumCount,
                // and only each sum's absolute value counts. Positive slots at 5 and -3 give 2,
                // and a negative slot at -4 gives 4, so SplitFlow gains 6 for that item.
                ShadowAcc.Add(core.NumCount[s] > 0L ? plus : minus, item, CumReal[s]);
            }
            Acc.SplitAbs.Clear();
            Acc.SplitFlow.Clear();
            foreach (var kv in BaseAbs) Acc.SplitAbs[kv.Key] = kv.Value;
            foreach (var kv in BaseFlow) Acc.SplitFlow[kv.Key] = kv.Value;
            foreach (var kv in abs) ShadowAcc.Add(Acc.SplitAbs, kv.Key, kv.Value);
            foreach (var kv in plus) ShadowAcc.Add(Acc.SplitFlow, kv.Key, Math.Abs(kv.Value));
            foreach (var kv in minus) ShadowAcc.Add(Acc.SplitFlow, kv.Key, Math.Abs(kv.Value));

            // Pool totals need pools and a BaseMeas; without them only the split figures are
            // rebuilt.
            if (core.PoolSlots == null || BaseMeas == null) return;
            Acc.PoolMeas.Clear();
            Acc.PoolReal.Clear();
            Acc.PoolModel.Clear();
            foreach (var kv in BaseMeas) Acc.PoolMeas[kv.Key] = kv.Value;
            foreach (var kv in BaseReal) Acc.PoolReal[kv.Key] = kv.Value;
            foreach (var kv in BaseModel) Acc.PoolModel[kv.Key] = kv.Value;
            for (int p = 0; p < core.PoolSlots.Length; p++)
            {
                long key = core.PoolItem[p] * 2L + (core.PoolNum[p] > 0L ? 1 : 0);
                double real = 0, model = 0;
                foreach (int s in core.PoolSlots[p])
                {
                    real += CumReal[s];
                    model += CumModel[s];
                }
                // The pool's num is scaled by run length over Den in floating point: num 3,
                // RunTicks 600 and Den 60 give 30.
                AddL(Acc.PoolMeas, key, (double)core.PoolNum[p] * RunTicks / core.Den);
                AddL(Acc.PoolReal, key, real);
                AddL(Acc.PoolModel, key, model);
            }
        }

        /// <summary>
        /// Unlike ShadowAcc.Add it also stores zero, so every pool key is present after a flush.
        /// </summary>
        private static void AddL(Dictionary<long, double> d, long k, double v)
        {
            d.TryGetValue(k, out var old);
            d[k] = old + v;
        }

        public void Flush()
        {
            var core = Core;
            // Split totals are rebuilt only once CumModel exists; diagnostics are then merged and
            // the buffered arrays drained.
            if (CumModel != null) FlushSplit();
            FlushDiag();
            // Flow arrays are indexed like ItemIds. Each value is added to its item and zeroed so
            // the next flush adds only what came after.
            for (int i = 0; i < FlowModel.Length; i++)
            {
                ShadowAcc.Add(Acc.ModelFlow, core.ItemIds[i], FlowModel[i]);
                ShadowAcc.Add(Acc.RealFlow, core.ItemIds[i], FlowReal[i]);
                FlowModel[i] = 0;
                FlowReal[i] = 0;
            }
            // Stat index 0 is skipped, as are indexes whose StatItems entry is not positive; those
            // buffered values are left untouched.
            for (int st = 1; st < ProdModel.Length; st++)
            {
                int item = core.StatItems[st];
                if (item <= 0) continue;
                ShadowAcc.Add(Acc.ModelProd, item, ProdModel[st]);
                ShadowAcc.Add(Acc.RealProd, item, ProdReal[st]);
                ShadowAcc.Add(Acc.ModelCons, item, ConsModel[st]);
                ShadowAcc.Add(Acc.RealCons, item, ConsReal[st]);
                ProdModel[st] = ProdReal[st] = ConsModel[st] = ConsReal[st] = 0;
            }
        }
    }
}
