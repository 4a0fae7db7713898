/*
 * Keeps the freeze settings for the whole process: the mode, the planet list, the tuning options,
 * the exclusions and the shadow variants. Console setters route every change through Configure and
 * then SyncConfig, and each change bumps ConfigSerial so that factory managers can notice it by
 * comparing one number. Per-tick helpers walk MainManager.Factories to capture receiver requests
 * and Dyson responses, to add requests and launches for frozen factories, and to call an optional
 * PlanetMiner assembly through delegates resolved once by reflection. History signatures and the
 * current tech's item points give frozen models a cheap way to see upgrades. Text reports are
 * built from per-factory diagnostics and shadow accumulators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace PlanetFreeze
{
    public static class FreezeManager
    {
        /// <summary>
        /// When set, MineFrozenFactories calls the miner for every frozen factory on every pass,
        /// ignoring the staggered period.
        /// </summary>
        public static bool SlowPath;

        /// <summary>
        /// In this class it is read only by CaptureReceiverRequests, where it gates the periodic
        /// per-sphere log.
        /// </summary>
        public static bool DysonLog;

        /// <summary>
        /// Changed only by Configure. When it is Off, a factory in Normal mode reports "FreezeMode
        /// Off" as its active reason in the diagnostics.
        /// </summary>
        public static FreezeMode Mode { get; private set; } = FreezeMode.Off;

        /// <summary>FreezeShadow: the model variants run alongside the simulation and are compared item by item against reality; the game is not changed by it.</summary>
        public static bool Shadow { get; private set; }

        /// <summary>Which equilibrium model variants the shadow measures against, any subset of A..H.</summary>
        public static char[] ShadowVariantList { get; private set; } = { 'E', 'G' };

        /// <summary>
        /// Cleared and rebuilt by ParsePlanets on every Configure call, so it holds only the ids of
        /// the latest list, each once.
        /// </summary>
        public static readonly HashSet<int> Planets = new HashSet<int>();

        /// <summary>
        /// Applies the settings, persists them, and returns the resulting state. A variants string
        /// with no usable letter therefore shows up as the unchanged list.
        /// </summary>
        public static string SetShadow(bool on, string variants)
        {
            InitShadow(on, variants);
            SyncConfig();
            return "FreezeShadow=" + Shadow + " FreezeShadowVariants=" + new string(ShadowVariantList);
        }

        /// <summary>Applies the shadow settings without writing the config.</summary>
        public static void InitShadow(bool on, string variants)
        {
            Shadow = on;
            if (variants != null)
            {
                List<char> ls = new List<char>();
                // Each part separated by a comma, space or semicolon and not blank once trimmed
                // contributes only its first character, upper-cased. For example "e, guide ,x"
                // gives 'E', 'G' and 'X', and 'X' is then rejected because it lies outside A..H.
                foreach (string part in variants.Split(new[] { ',', ' ', ';' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    char ch = char.ToUpperInvariant(part[0]);
                    if (ch >= 'A' && ch <= 'H' && !ls.Contains(ch)) ls.Add(ch);
                }
                // Input with no valid letter keeps the previous list, so the list is never left
                // empty.
                if (ls.Count > 0) ShadowVariantList = ls.ToArray();
            }
            // Bumps the config serial even though only shadow settings changed, so anything
            // comparing ConfigSerial sees a change.
            Interlocked.Increment(ref configSerial);
        }

        public static string SetModel(string model)
        {
            FreezeModel parsed;
            // The name is trimmed and upper-cased before parsing, so lower-case input is accepted.
            // Null or empty input throws before any state is touched.
            if (string.IsNullOrEmpty(model) || !Enum.TryParse(model.Trim().ToUpperInvariant(), out parsed))
                throw new ArgumentException("FreezeModel must be A .. H");
            // Works on a clone so the live Options object is never mutated. Configure clones and
            // sanitizes once more before publishing.
            FreezeOptions next = Options.Clone();
            next.Model = parsed;
            Configure(Mode, PlanetsText, next);
            SyncConfig();
            return OptionsText();
        }

        /// <summary>
        /// Flushes every factory's pending shadow frame and resets its accumulators.
        /// </summary>
        public static void ShadowReset()
        {
            // Iterates a copy of the factory list, so a change to the list during the loop does
            // not disturb it.
            FactoryManager[] managers = MainManager.Factories.ToArray();
            foreach (FactoryManager f in managers)
            {
                // The flush must come before Clear. A frame flushed after clearing would start the
                // fresh totals with old data.
                f.FlushShadows();
                foreach (ShadowAcc a in f.ShadowAccs.Values) a.Clear();
            }
        }

        /// <summary>
        /// Returns model / real, with 1 when both are zero and +infinity when only real is zero.
        /// For example, model 0.9 and real 1.2 give 0.75, and a pair of negative flows such as -3 /
        /// -4 also gives 0.75.
        /// </summary>
        private static double Ratio(double model, double real)
        {
            if (real == 0) return model == 0 ? 1.0 : double.PositiveInfinity;
            return model / real;
        }

        /// <summary>
        /// Per shadow variant: the model's production, consumption and station flow against the real ones, per planet
        /// and summed.
        /// </summary>
        public static string ShadowReport(int topItems = 10)
        {
            FactoryManager[] managers = MainManager.Factories.ToArray();
            // Pending frames are flushed first, so the report includes the data still in progress.
            foreach (FactoryManager f in managers) f.FlushShadows();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("shadow " + (Shadow ? "on" : "off") + ", variants " + new string(ShadowVariantList) + ", tick " + GameMain.gameTick + "; ratios are model / real (1 = the model reproduces the simulation)");
            // Item ids that the produced line always lists when present, even if they fall outside
            // the top items.
            int[] MODEL_ITEMS = { 6006, 1122, 1208, 1121 };
            // Item ids for the per-minute made/used table. Their positions match the names array
            // further down.
            int[] EQ_ITEMS = { 6006, 1122, 1208, 1121, 1120 };
            // One report section per selected variant. Each section re-aggregates all factories
            // from that variant's own accumulator.
            foreach (char variant in ShadowVariantList)
            {
            // Both maps go from item id to a two-slot sum across planets: index 0 is the model,
            // index 1 is reality.
            Dictionary<int, double[]> prod = new Dictionary<int, double[]>(), flow = new Dictionary<int, double[]>();
            double mHash = 0, rHash = 0, mReq = 0, rReq = 0, levSum = 0, actSum = 0, adaptSum = 0;
            long levMax = 0, levN = 0, factoryTicks = 0;
            // Indexed by (int)WakeReason, sized like the accumulators' Wakes arrays: one slot per
            // reason.
            int[] wakes = new int[Enum.GetValues(typeof(WakeReason)).Length];
            List<KeyValuePair<double, string>> worst = new List<KeyValuePair<double, string>>();
            // Per EQ_ITEMS position, [k,0] is the model and [k,1] is reality, both as amounts a
            // minute. equil holds production and equilIn holds consumption.
            double[,] equil = new double[EQ_ITEMS.Length, 2], equilIn = new double[EQ_ITEMS.Length, 2];
            double modelHashPerMin = 0, realHashPerMin = 0;
            // Tick totals over big planets only, used for the time-weighted would-be frozen share.
            long ticksB = 0, frozenB = 0;
            List<string> bigPlanets = new List<string>();
            List<string> recv = new List<string>();
            foreach (FactoryManager f in managers)
            {
                    ShadowAcc a;
                    // Factories without this variant, or with no ticks yet, are skipped. This also
                    // keeps the 3600 / Ticks divisions below from dividing by zero.
                    if (!f.ShadowAccs.TryGetValue(variant, out a) || a.Ticks == 0) continue;
                    foreach (KeyValuePair<int, double> kv in a.RealProd)
                    {
                        if (!prod.TryGetValue(kv.Key, out double[] p)) prod[kv.Key] = p = new double[2];
                        p[1] += kv.Value;
                    }
                    foreach (KeyValuePair<int, double> kv in a.ModelProd)
                    {
                        if (!prod.TryGetValue(kv.Key, out double[] p)) prod[kv.Key] = p = new double[2];
                        p[0] += kv.Value;
                    }
                    foreach (KeyValuePair<int, double> kv in a.RealFlow)
                    {
                        if (!flow.TryGetValue(kv.Key, out double[] p)) flow[kv.Key] = p = new double[2];
                        p[1] += kv.Value;
                    }
                    foreach (KeyValuePair<int, double> kv in a.ModelFlow)
                    {
                        if (!flow.TryGetValue(kv.Key, out double[] p)) flow[kv.Key] = p = new double[2];
                        p[0] += kv.Value;
                    }
                    mHash += a.ModelHash; rHash += a.RealHash;
                    mReq += a.ModelReq; rReq += a.RealReq;
                    levSum += a.LevelAbsSum; levN += a.LevelSamples;
                    levMax = Math.Max(levMax, a.LevelMax);
                    actSum += a.ActivitySum; factoryTicks += a.Ticks;
                    adaptSum += a.AdaptSum;
                    // Scales totals to one minute of 3600 ticks. For example, an accumulator
                    // spanning 7200 ticks gives per = 0.5, so 1000 units become 500 a minute.
                    double per = 3600.0 / a.Ticks;
                    for (int k = 0; k < EQ_ITEMS.Length; k++)
                    {
                        a.ModelProd.TryGetValue(EQ_ITEMS[k], out double mp); a.RealProd.TryGetValue(EQ_ITEMS[k], out double rp);
                        a.ModelCons.TryGetValue(EQ_ITEMS[k], out double mc); a.RealCons.TryGetValue(EQ_ITEMS[k], out double rc);
                        equil[k, 0] += mp * per; equil[k, 1] += rp * per;
                        equilIn[k, 0] += mc * per; equilIn[k, 1] += rc * per;
                    }
                    modelHashPerMin += a.ModelHash * per; realHashPerMin += a.RealHash * per;
                    // A planet counts as big when its live sorter count reaches ReportBigSorters.
                    int sorters = SafeInserters(f.factory);
                    if (sorters >= ReportBigSorters)
                    {
                        ticksB += a.Ticks;
                        // DownTicks are the ticks that would not have been frozen, so the share is
                        // 1 - DownTicks / Ticks. For example, 250 down ticks in 1000 give 0.75.
                        frozenB += a.DownTicks;
                        int wSum = 0;
                        for (int r = 0; r < a.Wakes.Length; r++) wSum += a.Wakes[r];
                        // Lists only the wake reasons with a non-zero count, in enum order, as
                        // "Reason=count".
                        string extra = wSum > 0 ? " (" + string.Join(" ", Enum.GetValues(typeof(WakeReason)).Cast<WakeReason>().Where(reason => a.Wakes[(int)reason] > 0).Select(reason => reason + "=" + a.Wakes[(int)reason])) + ")" : "";
                        // The mean adaptation value appears only for variant F, where AdaptSum is
                        // reported.
                        bigPlanets.Add(f.factory?.planetId + " " + SafeName(f.factory) + " (" + sorters + " sorters): would-be wakes " + wSum + extra + ", would-be frozen " + (a.Ticks > 0 ? 1.0 - (double)a.DownTicks / a.Ticks : 0).ToString("0.###") + (variant == 'F' ? ", mean a " + (a.AdaptSum / a.Ticks).ToString("0.###") : "") + (a.LastWake.Length > 0 ? ", last " + a.LastWake : "") + "; worst station flow " + WorstFlowText(a, 3));
                    }
                    // A receiver line appears only when Dyson checks ran and at least one of them
                    // produced a Dyson wake.
                    if (a.DysonChecks > 0 && a.Wakes[(int)WakeReason.Dyson] > 0)
                    {
                        recv.Add(f.factory?.planetId + " " + SafeName(f.factory) + ": Dyson " + a.Wakes[(int)WakeReason.Dyson] + " in " + a.DysonChecks + " checks, response seen " + a.CoefMin.ToString("0.####") + ".." + a.CoefMax.ToString("0.####") + ", reference now " + a.CoefRef.ToString("0.####") + (a.LastWake.StartsWith(WakeReason.Dyson.ToString()) ? ", last " + a.LastWake : ""));
                    }
                    for (int r = 0; r < wakes.Length; r++) wakes[r] += a.Wakes[r];
                    // Items below 1% of the biggest real production or flow are left out of the worst comparison.
                    double big = 0;
                    foreach (double v in a.RealProd.Values) big = Math.Max(big, Math.Abs(v));
                    foreach (double v in a.RealFlow.Values) big = Math.Max(big, Math.Abs(v));
                    double wErr = 0; string wTxt = "";
                    // This local function reads big and updates the captured wErr and wTxt. Across
                    // all three kinds it keeps the single largest |ratio - 1|, and a later entry
                    // replaces the text only when strictly worse. For example, a ratio of 1.2
                    // gives an error of 0.2, and a later 0.7 gives 0.3 and wins.
                    void Cmp(Dictionary<int, double> real, Dictionary<int, double> model, string kind)
                    {
                        foreach (KeyValuePair<int, double> kv in real)
                        {
                            // When big is 0 nothing is filtered here. Zero real values then yield
                            // ratio 1 or infinity through Ratio.
                            if (Math.Abs(kv.Value) < 0.01 * big) continue;
                            // An item missing from the model counts as 0, so a real value that
                            // passed the filter gives ratio 0 and error 1.
                            model.TryGetValue(kv.Key, out double m);
                            double e = Math.Abs(Ratio(m, kv.Value) - 1.0);
                            if (e > wErr)
                            {
                                wErr = e;
                                wTxt = kind + " item " + kv.Key + ": " + Ratio(m, kv.Value).ToString("0.###");
                            }
                        }
                    }
                    Cmp(a.RealProd, a.ModelProd, "produced");
                    Cmp(a.RealCons, a.ModelCons, "consumed");
                    Cmp(a.RealFlow, a.ModelFlow, "station flow");
                    // The hash ratio competes with the item errors, but only when the real hash is
                    // positive.
                    if (a.RealHash > 0 && Math.Abs(a.ModelHash / a.RealHash - 1.0) > wErr)
                    {
                        wErr = Math.Abs(a.ModelHash / a.RealHash - 1.0);
                        wTxt = "hash: " + (a.ModelHash / a.RealHash).ToString("0.###");
                    }
                    // One entry per planet, keyed by its worst error. Later only the five largest
                    // are printed.
                    worst.Add(new KeyValuePair<double, string>(wErr, f.factory?.planetId + " " + SafeName(f.factory) + ": " + wTxt + " (activity " + (a.ActivitySum / a.Ticks).ToString("0.###") + ", wakes " + string.Join(",", a.Wakes) + (a.LastWake.Length > 0 ? ", last " + a.LastWake : "") + ")"));
            }
            // Averages fall back to 0 when no ticks or level samples were summed, so an empty
            // variant still prints a line.
            sb.AppendLine("== variant " + variant + ": " + factoryTicks + " factory ticks; hash " + Ratio(mHash, rHash).ToString("0.####") + "; receiver request " + Ratio(mReq, rReq).ToString("0.####") + "; mean activity " + (factoryTicks > 0 ? actSum / factoryTicks : 0).ToString("0.###") + "; level |model - real| mean " + (levN > 0 ? levSum / levN : 0).ToString("0.#") + " max " + levMax + "; would-be wakes " + string.Join(" ", Enum.GetValues(typeof(WakeReason)).Cast<WakeReason>().Where(r => wakes[(int)r] > 0).Select(r => r + "=" + wakes[(int)r])));
            // Time-weighted over big planets: the down ticks are summed first and divided once,
            // rather than averaging the per-planet shares.
            sb.AppendLine("   big planets (>= " + ReportBigSorters + " sorters): would-be frozen share (time-weighted) " + (ticksB > 0 ? 1.0 - (double)frozenB / ticksB : 0).ToString("0.####") + " over " + bigPlanets.Count + " planets" + (variant == 'F' && factoryTicks > 0 ? "; mean a " + (adaptSum / factoryTicks).ToString("0.###") : ""));
            foreach (string line in bigPlanets) sb.AppendLine("     " + line);
            foreach (string line in recv) sb.AppendLine("   receivers: " + line);
            // Prints reality before the model, index 1 before index 0, matching the "real / model"
            // header.
            sb.Append("   a minute, real / model: hash " + realHashPerMin.ToString("0") + " / " + modelHashPerMin.ToString("0"));
            // Labels shown next to the ids in EQ_ITEMS, position for position. The two arrays must
            // keep the same length.
            string[] names = { "宇宙矩阵", "反物质", "临界光子", "重氢", "氢" };
            for (int k = 0; k < EQ_ITEMS.Length; k++) sb.Append("; " + names[k] + " " + EQ_ITEMS[k] + " made " + equil[k, 1].ToString("0.#") + " / " + equil[k, 0].ToString("0.#") + ", used " + equilIn[k, 1].ToString("0.#") + " / " + equilIn[k, 0].ToString("0.#"));
            sb.AppendLine();
            // Picks the items with positive real production, largest first, up to topItems. Any
            // MODEL_ITEMS entry present but not chosen is appended after them.
            List<int> topProd = prod.Where(kv => kv.Value[1] > 0).OrderByDescending(kv => kv.Value[1]).Take(topItems).Select(kv => kv.Key).ToList();
            foreach (int k in MODEL_ITEMS) if (prod.ContainsKey(k) && !topProd.Contains(k)) topProd.Add(k);
            sb.AppendLine("   produced (statistics): " + string.Join(", ", topProd.Select(id => id + " " + Ratio(prod[id][0], prod[id][1]).ToString("0.###"))));
            // Orders items by the magnitude of their real flow, so negative and positive flows
            // rank together.
            List<int> topFlow = flow.OrderByDescending(kv => Math.Abs(kv.Value[1])).Take(topItems).Select(kv => kv.Key).ToList();
            sb.AppendLine("   station flow: " + string.Join(", ", topFlow.Select(id => id + " " + Ratio(flow[id][0], flow[id][1]).ToString("0.###"))));
            // Prints the five planets with the largest single error for this variant.
            foreach (KeyValuePair<double, string> w in worst.OrderByDescending(x => x.Key).Take(5))
                sb.AppendLine("   worst: " + w.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Records each receiver factory's current request and its Dyson sphere's response; with DysonLog on, logs
        /// the requests per sphere every 600 ticks.
        /// </summary>
        public static void CaptureReceiverRequests()
        {
            List<FactoryManager> factories = MainManager.Factories;
            for (int i = 0; i < factories.Count; i++)
            {
                FactoryManager fm = factories[i];
                // Factories without receivers take no part in either the capture or the log.
                if (!fm.HasReceivers) continue;
                // Only an active factory that is measuring or shadowing stores its receiver
                // request as the measured value. Other factories keep the last stored one.
                if (fm.IsActive && (fm.Mode == FactoryMode.Measuring || fm.Mode == FactoryMode.Shadow))
                    fm.MeasuredReceiverReq = fm.ReceiverRequest();
                DysonSphere ds = null;
                // The property read is wrapped in a try, so a factory whose sphere cannot be read
                // is treated as having none.
                try { ds = fm.factory?.dysonSphere; } catch { }
                if (ds != null)
                {
                    // Snapshot of the sphere's response coefficient and current generation. It is
                    // stamped with the tick so readers can tell how fresh it is.
                    fm.RespAt1301 = ds.energyRespCoef;
                    fm.GenAt1301 = ds.energyGenCurrentTick;
                    fm.RespTick = GameMain.gameTick;
                }
            }
            // The log runs only with DysonLog on and on ticks divisible by 600, for example tick
            // 1200 but not tick 1201.
            if (!DysonLog || GameMain.gameTick % 600L != 0L) return;

            // Factories that share one DysonSphere object are gathered into one log line. idle
            // sums the requests of their inactive, non-frozen members.
            Dictionary<DysonSphere, StringBuilder> lines = new Dictionary<DysonSphere, StringBuilder>();
            Dictionary<DysonSphere, long> idle = new Dictionary<DysonSphere, long>();
            for (int i = 0; i < factories.Count; i++)
            {
                FactoryManager fm = factories[i];
                if (!fm.HasReceivers || fm.factory == null) continue;
                DysonSphere ds = null;
                try { ds = fm.factory.dysonSphere; } catch { }
                if (ds == null) continue;
                StringBuilder sb;
                if (!lines.TryGetValue(ds, out sb)) lines[ds] = sb = new StringBuilder();
                // A frozen factory reports its average request, NumDysonReq / Den. The Den > 0
                // test avoids a division by zero before anything has been measured.
                if (fm.Mode == FactoryMode.Frozen && fm.Core != null && fm.Core.Den > 0)
                {
                    sb.Append(" [" + fm.factory.planetId + " " + SafeName(fm.factory) + " Frozen req " + fm.Core.NumDysonReq / fm.Core.Den + " (average, added at frame begin)]");
                }
                else if (fm.IsActive)
                {
                    sb.Append(" [" + fm.factory.planetId + " " + SafeName(fm.factory) + " " + fm.Mode + " req " + fm.EnergyReqCurrentTick + " (game; from the receivers " + fm.ReceiverRequest() + ")]");
                }
                else
                {
                    sb.Append(" [" + fm.factory.planetId + " " + SafeName(fm.factory) + " " + fm.Mode + " idle req " + fm.EnergyReqCurrentTick + " (game, replayed after this log)]");
                    long sum;
                    idle.TryGetValue(ds, out sum);
                    // The requests of idle factories are summed per sphere and printed as the
                    // replay added on top of the sphere's own request.
                    idle[ds] = sum + fm.EnergyReqCurrentTick;
                }
            }
            foreach (KeyValuePair<DysonSphere, StringBuilder> kv in lines)
            {
                long replay;
                idle.TryGetValue(kv.Key, out replay);
                // The replay term is shown only when non-zero, as the sphere request plus the
                // replay and their sum.
                Log.Info(string.Format("PlanetFreeze dyson @{0}: star {1} request {2}", GameMain.gameTick, kv.Key.starData?.index, kv.Key.energyReqCurrentTick)
                    + (replay != 0 ? string.Format(" + idle replay {0} = {1}", replay, kv.Key.energyReqCurrentTick + replay) : "")
                    + string.Format(" generation {0} response {1:0.####}:{2}", kv.Key.energyGenCurrentTick, kv.Key.energyRespCoef, kv.Value));
            }
        }

        /// <summary>The current technology's item points, or null while no lab tech is current.</summary>
        public static int[] CurrentPts { get; private set; }

        /// <summary>The highest of the current item points.</summary>
        public static long CurrentRefPts { get; private set; }

        /// <summary>
        /// Holds the tech whose points are loaded, or -1 after ResetTechPoints and at start, or -2
        /// after OverrideTechPoints. Whenever the current tech differs from it, UpdateTechPoints
        /// reloads the points.
        /// </summary>
        public static int CurrentTechId { get; private set; } = -1;

        /// <summary>Item points of a tech's lab items from LDB.techs; items outside the six matrices are skipped.</summary>
        private static int[] DefaultTechItemPoints(int techId)
        {
            // Non-positive ids, unknown techs and techs that are not lab techs give null.
            if (techId <= 0) return null;
            TechProto tp = LDB.techs.Select(techId);
            if (tp == null || !tp.IsLabTech) return null;
            int[] pts = new int[6];
            for (int i = 0; i < tp.Items.Length; i++)
            {
                // The slot is the item's offset from LabComponent.matrixIds[0]. Offsets outside
                // 0..5 are dropped, and absent matrices stay 0. For example, an item two ids past
                // the first matrix lands in pts[2].
                int idx = tp.Items[i] - LabComponent.matrixIds[0];
                if (idx >= 0 && idx < 6) pts[idx] = tp.ItemPoints[i];
            }
            return pts;
        }

        public static void ResetTechPoints()
        {
            CurrentTechId = -1;
        }

        /// <summary>Installs the given item points in place of the current technology's.</summary>
        public static void OverrideTechPoints(int[] pts)
        {
            // Marks the points as overridden so UpdateTechPoints treats any current tech as a
            // change.
            CurrentTechId = -2;
            CurrentPts = pts;
            long max = 0;
            // The reference is the highest single point value, or 0 for null points.
            if (pts != null) foreach (int q in pts) max = Math.Max(max, q);
            CurrentRefPts = max;
        }

        private static void UpdateTechPoints()
        {
            // A missing history counts as tech 0. The lookup below runs only when this value
            // changes.
            int tech = GameMain.history?.currentTech ?? 0;
            if (tech == CurrentTechId) return;
            CurrentTechId = tech;
            int[] pts = null;
            // A throwing hook is caught and yields null points, so CurrentRefPts becomes 0.
            try { pts = TechItemPoints(tech); } catch { pts = null; }
            CurrentPts = pts;
            long max = 0;
            if (pts != null) foreach (int q in pts) max = Math.Max(max, q);
            CurrentRefPts = max;
        }

        /// <summary>True when both point sets are proportional to each other.</summary>
        public static bool SamePattern(int[] a, int[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            long ma = 0, mb = 0;
            foreach (int q in a) ma = Math.Max(ma, q);
            foreach (int q in b) mb = Math.Max(mb, q);
            // Sets whose maximum is zero or negative never match, even each other.
            if (ma <= 0 || mb <= 0) return false;
            // Cross-multiplies by the other set's maximum instead of dividing, using long to avoid
            // int overflow. For example, {2,4,0} against {1,2,0} gives maxima 4 and 2, and 2*2 =
            // 1*4 and 4*2 = 2*4, so the sets match.
            for (int i = 0; i < a.Length; i++) if ((long)a[i] * mb != (long)b[i] * ma) return false;
            return true;
        }

        public static long BaseSig { get; private set; }

        public static long ResearchSig { get; private set; }

        public static long MiningSig { get; private set; }

        public static long ReceiverSig { get; private set; }

        public static void UpdateHistorySignature()
        {
            GameHistoryData h = GameMain.history;
            // Without history the signatures keep their last values.
            if (h == null) return;
            UpdateTechPoints();
            // Folds the inserter stack, bidirectional and piler upgrades into one long by
            // multiplying by 31 between fields. Comparing this single value then reveals a change
            // in any of them.
            BaseSig = (((h.inserterStackInput * 31L + h.inserterStackOutput) * 31L + h.inserterStackCountObsolete) * 31L + (h.inserterBidirectional ? 1 : 0)) * 31L + h.stationPilerLevel;
            ResearchSig = h.techSpeed;
            // Scales both rates to fixed point before combining. For example, a mining speed of
            // 1.5 contributes 1,500,000 * 1,000,003.
            MiningSig = (long)Math.Round(h.miningSpeedScale * 1e6) * 1000003L + (long)Math.Round(h.miningCostRate * 1e7);
            // The low bit holds useIonLayer and the rest holds the scaled loss rate. For example,
            // a rate of 0.3 and the ion layer on give 600,000,000 + 1.
            ReceiverSig = (long)Math.Round(h.solarEnergyLossRate * 1e9) * 2L + (h.useIonLayer ? 1 : 0);
        }

        /// <summary>
        /// Volatile, so a value set on one thread is seen by the pass that reads it.
        /// </summary>
        private static volatile int mineEveryTicks = DefaultMineEveryTicks;

        /// <summary>
        /// Ticks between the passes over frozen factories, clamped to 1..MaxMineEveryTicks.
        /// </summary>
        public static int MineEveryTicks
        {
            get { return mineEveryTicks; }
            // Out-of-range input is clamped rather than rejected, for example 0 becomes 1 and 100
            // becomes 60.
            set { mineEveryTicks = value < 1 ? 1 : value > MaxMineEveryTicks ? MaxMineEveryTicks : value; }
        }

        /// <summary>
        /// The largest multiple of the game's mining interval that does not exceed everyTicks, at least the interval
        /// itself.
        /// </summary>
        public static int MinePeriod(int interval, int everyTicks)
        {
            if (interval < 1) interval = 1;
            if (everyTicks <= interval) return interval;
            // Rounds down to a whole number of intervals. For example, interval 12 with everyTicks
            // 30 gives 24, and with everyTicks 10 it gives 12.
            return interval * (everyTicks / interval);
        }

        public const int DefaultMineEveryTicks = 10;

        public const int MaxMineEveryTicks = 60;

        /// <summary>
        /// Serializes the one-time reflection lookup. minerResolved is set only after it finishes,
        /// so later callers skip the lock.
        /// </summary>
        private static readonly object minerLock = new object();
        internal static bool minerResolved;
        /// <summary>
        /// Stays null when no matching method exists or after a failed call, which turns frozen
        /// mining off.
        /// </summary>
        private static Action<FactorySystem> minerEntry;
        internal static Func<int, Dictionary<int, long>, bool> minerTake;

        public static bool PlanetMinerPresent
        {
            // The first read triggers the assembly lookup.
            get { if (!minerResolved) ResolveMiner(); return minerEntry != null; }
        }

        /// <summary>
        /// Harmony postfix: each tech unlock bumps TechSerial, so readers that compare it notice
        /// unlocks.
        /// </summary>
        [HarmonyPatch(typeof(GameHistoryData), "NotifyTechUnlock")]
        [HarmonyPostfix]
        private static void OnTechUnlock()
        {
            Interlocked.Increment(ref techSerial);
        }

        /// <summary>Whether the PlanetMiner fork offers TakeMined.</summary>
        internal static bool MinerLogged
        {
            get { if (!minerResolved) ResolveMiner(); return minerTake != null; }
        }

        /// <summary>Takes a factory's mined counters from the PlanetMiner fork. False if no take exists or it failed.</summary>
        internal static bool TakeMined(int factoryIndex, Dictionary<int, long> into)
        {
            if (!minerResolved) ResolveMiner();
            // Copied to a local, so a concurrent disable between the check and the call cannot
            // null the delegate being invoked.
            var f = minerTake;
            if (f == null) return false;
            try { return f(factoryIndex, into); }
            catch (Exception e) { Log.Error("PlanetFreeze: PlanetMiner TakeMined failed, disabled: " + e); minerTake = null; return false; }
        }

        internal static void MineFrozenFactories()
        {
            if (!minerResolved) ResolveMiner();
            if (minerEntry == null) return;

            List<FactoryManager> factories = MainManager.Factories;
            float miningRate = GameMain.history?.miningSpeedScale ?? 0f;
            // Mining interval in ticks, 120 divided by the speed scale. For example, a scale of 2
            // gives 60, and a missing or zero scale gives 1.
            int interval = miningRate > 0 ? (int)(120 / miningRate) : 1;
            // Very high scales truncate to 0 (a scale of 200 gives 0.6, which becomes 0), so the
            // interval is forced back to 1.
            if (interval <= 0) interval = 1;
            int period = MinePeriod(interval, MineEveryTicks);
            long tick = GameMain.gameTick;

            for (int i = 0; i < factories.Count; i++)
            {
                FactoryManager fm = factories[i];
                // Only frozen factories that the game is not currently simulating are mined here.
                if (fm.Mode != FactoryMode.Frozen || fm.IsActive) continue;

                if (fm.factory?.factorySystem == null) continue;
                // Staggers factories by index. With period 20, factory 3 mines on ticks 17, 37, 57
                // and so on, spreading the calls. A pending MinerCatchUp forces one call and is
                // then cleared.
                if (SlowPath || fm.MinerCatchUp || (tick + fm.factory.index) % period == 0)
                {
                    fm.MinerCatchUp = false;
                    try { minerEntry(fm.factory.factorySystem); }
                    catch (Exception e) { Log.Error("PlanetFreeze: PlanetMiner frozen-factory call failed, disabled: " + e); minerEntry = null; break; }
                }
            }
        }

        private static void ResolveMiner()
        {
            lock (minerLock)
            {
                if (minerResolved) return;
                ResolveMinerLocked();
                // Set even when nothing was found, so the assembly scan is not repeated.
                minerResolved = true;
            }
        }

        private static void ResolveMinerLocked()
        {
                // Scans the loaded assemblies by simple name. The first assembly named PlanetMiner
                // decides the outcome, found or not.
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name != "PlanetMiner") continue;
                    var type = asm.GetType("PlanetMiner.MinerPatch", false);
                    // Both methods must be public, static and match the exact parameter types, or
                    // they count as absent.
                    var mineMethod = type?.GetMethod("MineFrozenFactory", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(FactorySystem) }, null);
                    var takeMethod = type?.GetMethod("TakeMined", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(int), typeof(Dictionary<int, long>) }, null);
                    // The take delegate is bound on its own, so it can exist even when
                    // MineFrozenFactory does not.
                    if (takeMethod != null) minerTake = (Func<int, Dictionary<int, long>, bool>)Delegate.CreateDelegate(typeof(Func<int, Dictionary<int, long>, bool>), takeMethod);
                    else if (mineMethod != null) Log.Warn("PlanetFreeze: PlanetMiner without TakeMined: frozen statistics of mined ore follow the measured average");
                    if (mineMethod != null)
                    {
                        minerEntry = (Action<FactorySystem>)Delegate.CreateDelegate(typeof(Action<FactorySystem>), mineMethod);
                        Log.Info("PlanetFreeze: PlanetMiner fork found, frozen planets keep mining");
                        return;
                    }
                    Log.Warn("PlanetFreeze: PlanetMiner without MineFrozenFactory: frozen planets will not mine");
                    return;
                }
                Log.Info("PlanetFreeze: no PlanetMiner loaded: frozen planets will not mine");
        }

        /// <summary>
        /// Clears the lookup, so the next access scans the assemblies again.
        /// </summary>
        public static void ResetMinerLookup()
        {
            minerResolved = false;
            minerEntry = null;
            minerTake = null;
        }

        /// <summary>
        /// Adds the Dyson sphere requests of every frozen, inactive factory.
        /// </summary>
        public static void AddFrozenDysonRequests()
        {
            List<FactoryManager> factories = MainManager.Factories;
            for (int i = 0; i < factories.Count; i++)
            {
                var fm = factories[i];
                // Frozen factories still take part in the sphere's request through
                // AddFrozenDysonRequest, since the game is not running them.
                if (fm.Mode == FactoryMode.Frozen && !fm.IsActive) fm.AddFrozenDysonRequest();
            }
        }

        /// <summary>
        /// Replays the launches of frozen launcher factories. A failed replay is recorded in LaunchHooks.ReplayBroken
        /// and stops the pass.
        /// </summary>
        public static void AddFrozenLaunches()
        {
            List<FactoryManager> factories = MainManager.Factories;
            for (int i = 0; i < factories.Count; i++)
            {
                FactoryManager fm = factories[i];
                if (fm.Mode == FactoryMode.Frozen && !fm.IsActive && fm.Core != null && fm.Core.HasLaunches)
                {
                    try { fm.FrozenLaunch(); }
                    catch (Exception e)
                    {
                        // Only the first failure is logged. Later failures just overwrite the
                        // stored message.
                        if (LaunchHooks.ReplayBroken == null)
                        {
                            Log.Error("PlanetFreeze: launch replay failed, launcher factories are no longer frozen this session: " + e);
                        }
                        LaunchHooks.ReplayBroken = e.GetType().Name + ": " + e.Message;
                        // Bumps the config serial so managers re-evaluate once replay is broken.
                        Interlocked.Increment(ref configSerial);
                        // Stops the pass, so the remaining launcher factories get no replay this
                        // time.
                        break;
                    }
                }
            }
        }

        public static long ReplayedSails => LaunchHooks.ReplayedSails;
        public static long ReplayedRockets => LaunchHooks.ReplayedRockets;

        /// <summary>
        /// Writes at the current tick. The reply shows FreezeState.LastWrite either way, prefixed
        /// by the outcome.
        /// </summary>
        public static string WriteStateNow()
        {
            return (FreezeState.TryWrite(GameMain.gameTick, out _) ? "written: " : "failed: ") + FreezeState.LastWrite;
        }

        public static string SetStateOptions(string file, bool ignoreTick)
        {
            // A null file becomes the empty string.
            FreezeState.StateFile = file ?? "";
            FreezeState.IgnoreTick = ignoreTick;
            SyncConfig();
            return "FreezeStateFile=[" + FreezeState.StateFile + "] FreezeStateIgnoreTick=" + FreezeState.IgnoreTick;
        }

        /// <summary>
        /// Changed only through Interlocked. Readers compare ConfigSerial against a remembered
        /// value to detect any change.
        /// </summary>
        private static int configSerial;

        /// <summary>
        /// Bumped on each tech unlock, see OnTechUnlock.
        /// </summary>
        private static int techSerial;

        public static int ConfigSerial => configSerial;

        public static int TechSerial => techSerial;

        /// <summary>
        /// Keyed by planet id, so a second request before the first is taken replaces its note. All
        /// access is under this dictionary's own lock.
        /// </summary>
        private static readonly Dictionary<int, string> wakeRequests = new Dictionary<int, string>();

        public static string RequestWake(int planetId, string note = null)
        {
            lock (wakeRequests)
            {
                // An empty note becomes "wake requested".
                wakeRequests[planetId] = string.IsNullOrEmpty(note) ? "wake requested" : note;
            }
            return "planet " + planetId + ": re-measure requested";
        }

        internal static string TakeWakeRequest(int planetId)
        {
            lock (wakeRequests)
            {
                string note;
                // Returns null when there is no request. Removing the entry makes each request
                // consumed exactly once.
                if (wakeRequests.Count == 0 || !wakeRequests.TryGetValue(planetId, out note)) return null;
                wakeRequests.Remove(planetId);
                return note;
            }
        }

        /// <summary>Installs a configuration and bumps the config serial.</summary>
        public static void Configure(FreezeMode mode, string planets, FreezeOptions options)
        {
            // Order: mode, planet list, then the sanitized clone, then the serial. Readers see
            // either the old or the new Options object, never a half-changed one.
            Mode = mode;
            ParsePlanets(planets);
            FreezeOptions o = options.Clone();
            o.Sanitize();
            Options = o;
            Interlocked.Increment(ref configSerial);
        }

        /// <summary>
        /// Persists the current configuration; a failure only logs a warning.
        /// </summary>
        private static void SyncConfig()
        {
            try
            {
                // Persists through the plugin instance. With no instance this does nothing.
                Plugin.instance?.SaveFreezeConfig();
            }
            catch (Exception e)
            {
                Log.Warn("PlanetFreeze: could not write the config: " + e.Message);
            }
        }

        private static void ParsePlanets(string text)
        {
            Planets.Clear();
            // A null text gives an empty list. For example, " 12; 7,12 x" yields Planets {12, 7}
            // and PlanetsText "12,7", with "x" and the second 12 dropped.
            string[] parts = (text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> normalized = new List<string>();
            foreach (string p in parts)
            {
                int id;
                if (int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && Planets.Add(id))
                    normalized.Add(id.ToString(CultureInfo.InvariantCulture));
            }
            PlanetsText = string.Join(",", normalized.ToArray());
        }

        public static bool TryParseMode(string s, out FreezeMode mode)
        {
            mode = FreezeMode.Off;
            if (string.IsNullOrEmpty(s)) return false;
            // Matches enum names case-insensitively after trimming. Unlike Enum.TryParse, numeric
            // strings are rejected.
            foreach (FreezeMode m in Enum.GetValues(typeof(FreezeMode)))
            {
                if (string.Equals(m.ToString(), s.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    mode = m;
                    return true;
                }
            }
            return false;
        }

        public static string SetMode(string mode)
        {
            FreezeMode parsed;
            if (!TryParseMode(mode, out parsed))
                throw new ArgumentException("FreezeMode must be Off, Listed or Auto");
            // Keeps the current planets and options, so only the mode changes.
            Configure(parsed, PlanetsText, Options);
            SyncConfig();
            return "FreezeMode = " + Mode;
        }

        public static string SetPlanets(string planets)
        {
            // Keeps the current mode and options, so only the planet list changes.
            Configure(Mode, planets, Options);
            SyncConfig();
            return "FreezePlanets = " + PlanetsText;
        }

        public static string SetOption(string name, double value)
        {
            FreezeOptions next = Options.Clone();
            string key = (name ?? "").Trim();
            // A leading "Freeze" prefix is stripped, so "FreezeRelTol" and "reltol" select the
            // same option.
            if (key.StartsWith("Freeze", StringComparison.OrdinalIgnoreCase)) key = key.Substring(6);
            switch (key.ToLowerInvariant())
            {
                // Integer options truncate, for example 2.9 becomes 2. Boolean options treat any
                // non-zero value as true.
                case "windowticks": next.WindowTicks = (int)value; break;
                case "stablewindows": next.StableWindows = (int)value; break;
                case "abstol": next.AbsTol = (long)value; break;
                case "reltol": next.RelTol = value; break;
                case "planetreltol": next.PlanetRelTol = value; break;
                case "trendtol": next.TrendTol = value; break;
                case "slackticks": next.SlackTicks = (int)value; break;
                case "regimeticks": next.RegimeTicks = (int)value; break;
                case "growafter": next.GrowAfter = (int)value; break;
                case "maxwindowmult": next.MaxWindowMult = (int)value; break;
                case "lowflowpermin": next.LowFlowPerMin = value; break;
                case "throttlewake": next.ThrottleWake = value; break;
                case "throttleavgwake": next.ThrottleAvgWake = value; break;
                case "unstableafter": next.UnstableAfter = (int)value; break;
                case "unstablen": next.UnstableN = (int)value; break;
                case "quickrefreeze": next.QuickRefreeze = value != 0; break;
                case "rayreceivers": next.RayReceivers = value != 0; break;
                case "dysontol": next.DysonTol = value; break;
                case "criticalminshare": next.CriticalMinShare = value; break;
                case "catchup": next.CatchUp = value != 0; break;
                case "dsigma": next.DSigma = value; break;
                case "maxticks": next.MaxTicks = (int)value; break;
                case "adaptstep": next.AdaptStep = value; break;
                case "adaptticks": next.AdaptTicks = (int)value; break;
                case "adaptmax": next.AdaptMax = value; break;
                case "adaptwakelow": next.AdaptWakeLow = value; break;
                case "balancereltol": next.BalanceRelTol = value; break;
                case "balanceabspermin": next.BalanceAbsPerMin = value; break;
                case "balancegate": next.BalanceGate = value != 0; break;
                case "launchers": next.Launchers = value != 0; break;
                case "maxticksbackoff": next.MaxTicksBackoff = (int)value; break;
                case "recoverwake": next.RecoverWake = value != 0; break;
                case "noisyreltol": next.NoisyRelTol = value; break;
                default:
                    // An unknown name throws before anything changes, so the stored options stay
                    // as they were.
                    throw new ArgumentException("unknown option " + name + " (WindowTicks, StableWindows, AbsTol, RelTol, PlanetRelTol, TrendTol, SlackTicks, MaxTicks, RegimeTicks, GrowAfter, MaxWindowMult, LowFlowPerMin, ThrottleWake, ThrottleAvgWake, UnstableAfter, UnstableN, QuickRefreeze, RayReceivers, Launchers, DysonTol, CriticalMinShare, CatchUp, DSigma, BalanceRelTol, BalanceAbsPerMin, BalanceGate, MaxTicksBackoff, NoisyRelTol, RecoverWake)");
            }
            Configure(Mode, PlanetsText, next);
            SyncConfig();
            return OptionsText();
        }

        /// <summary>
        /// Changes nothing but the serial, which makes managers react as they would to a
        /// configuration change.
        /// </summary>
        public static void RemeasureAll()
        {
            Interlocked.Increment(ref configSerial);
        }

        public static string OptionsText()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            FreezeOptions o = Options;
            // Doubles are written with the invariant culture, so decimals always use '.' whatever
            // the locale.
            return string.Format("FreezeMode={0} FreezePlanets=[{1}] WindowTicks={2} StableWindows={3} ", Mode, PlanetsText, o.WindowTicks, o.StableWindows)
                + string.Format("AbsTol={0} RelTol={1} PlanetRelTol={2} TrendTol={3} SlackTicks={4} MaxTicks={5} ", o.AbsTol, o.RelTol.ToString(inv), o.PlanetRelTol.ToString(inv), o.TrendTol.ToString(inv), o.SlackTicks, o.MaxTicks)
                + string.Format("RegimeTicks={0} GrowAfter={1} MaxWindowMult={2} LowFlowPerMin={3} ", o.RegimeTicks, o.GrowAfter, o.MaxWindowMult, o.LowFlowPerMin.ToString(inv))
                + string.Format("ThrottleWake={0} ThrottleAvgWake={1} UnstableAfter={2} UnstableN={3} QuickRefreeze={4} RayReceivers={5} Launchers={6} DysonTol={7} CriticalMinShare={8} ", o.ThrottleWake.ToString(inv), o.ThrottleAvgWake.ToString(inv), o.UnstableAfter, o.UnstableN, o.QuickRefreeze, o.RayReceivers, o.Launchers, o.DysonTol.ToString(inv), o.CriticalMinShare.ToString(inv))
                + string.Format("FreezeModel={0} CatchUp={1} DSigma={2} ", o.Model, o.CatchUp, o.DSigma.ToString(inv))
                + string.Format("AdaptStep={0} AdaptTicks={1} AdaptMax={2} AdaptWakeLow={3} ", o.AdaptStep.ToString(inv), o.AdaptTicks, o.AdaptMax.ToString(inv), o.AdaptWakeLow.ToString(inv))
                + string.Format("BalanceRelTol={0} BalanceAbsPerMin={1} BalanceGate={2} MaxTicksBackoff={3} NoisyRelTol={4} RecoverWake={5} ExcludePlanets=[{6}] MineEveryTicks={7} Shadow={8} KeepCombatAwake={9} CombatHoldTicks={10}", o.BalanceRelTol.ToString(inv), o.BalanceAbsPerMin.ToString(inv), o.BalanceGate, o.MaxTicksBackoff, o.NoisyRelTol.ToString(inv), o.RecoverWake, ExcludeText, MineEveryTicks, Shadow, FreezeCombat.Enabled, FreezeCombat.HoldTicks);
        }

        /// <summary>
        /// Replaced as a whole by Configure. Setters clone it before editing, so the published
        /// object is never changed in place.
        /// </summary>
        public static FreezeOptions Options { get; private set; } = new FreezeOptions();

        /// <summary>
        /// The normalized, comma-joined form of Planets, written by ParsePlanets.
        /// </summary>
        public static string PlanetsText { get; private set; } = "";

        // FreezeExclude: planets the list leaves normal, by id or by name compared whitespace free and case-insensitive.
        public static string ExcludeText { get; private set; } = "";

        /// <summary>
        /// Replaced as whole sets by SetExclude. Readers copy the reference to a local first.
        /// </summary>
        private static volatile HashSet<int> excludeIds = new HashSet<int>();

        private static volatile HashSet<string> excludeNames = new HashSet<string>();

        /// <summary>
        /// Per planet id, the last name match along with the inputs it was computed from.
        /// </summary>
        private static readonly Dictionary<int, ExcludeHit> excludeCache = new Dictionary<int, ExcludeHit>();

        /// <summary>
        /// Names, DisplayName and Name record the exclusion set and the name strings the Hit result
        /// was computed against.
        /// </summary>
        private sealed class ExcludeHit { public HashSet<string> Names; public string DisplayName, Name; public bool Hit; }

        /// <summary>
        /// Parses FreezeExclude (separated by ',' ';' or line breaks) into ids and normalized names.
        /// </summary>
        public static void SetExclude(string text)
        {
            HashSet<int> ids = new HashSet<int>();
            HashSet<string> names = new HashSet<string>();
            // Also splits on the full-width comma and semicolon.
            foreach (string part in (text ?? "").Split(new[] { ',', ';', '\n', '\r', '，', '；' },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                int id;
                // Integer parts become ids and everything else becomes a normalized name. For
                // example, "3, Ice World ;Lava" gives ids {3} and names {"iceworld", "lava"}.
                if (int.TryParse(p, out id)) ids.Add(id);
                else names.Add(NormName(p));
            }
            excludeIds = ids;
            excludeNames = names;
            ExcludeText = text ?? "";
            // Logs only when at least one id or name was given.
            if (ids.Count + names.Count > 0)
            {
                Log.Info("PlanetFreeze: FreezeExcludePlanets = " + ids.Count + " ids, " + names.Count + " names (" +
                    ExcludeText + ")");
            }
        }

        private static string NormName(string n)
        {
            // Removes all whitespace and lower-cases. Null and empty input give the empty string.
            return string.IsNullOrEmpty(n) ? "" : new string(n.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Whether a planet is excluded by id or by its display name or name; name matches are cached per planet.
        /// </summary>
        public static bool IsExcluded(PlanetData p)
        {
            if (p == null) return false;
            HashSet<int> ids = excludeIds;
            HashSet<string> names = excludeNames;
            // With no exclusions configured this returns early, before touching the planet's
            // names.
            if (ids.Count == 0 && names.Count == 0) return false;
            if (ids.Contains(p.id)) return true;
            if (names.Count == 0) return false;
            string displayName = null, name = null;
            // Name reads that throw count as null.
            try { displayName = p.displayName; } catch { }
            try { name = p.name; } catch { }
            ExcludeHit hit;
            // A cached result is reused only for the same names set and the very same name string
            // instances. A new SetExclude or a rename therefore forces a fresh check.
            if (excludeCache.TryGetValue(p.id, out hit) && hit.Names == names
                && object.ReferenceEquals(hit.DisplayName, displayName) && object.ReferenceEquals(hit.Name, name))
                return hit.Hit;
            bool excluded = names.Contains(NormName(displayName)) || names.Contains(NormName(name));
            excludeCache[p.id] = new ExcludeHit { Names = names, DisplayName = displayName, Name = name, Hit = excluded };
            return excluded;
        }

        /// <summary>
        /// Frozen factories give 1 when the miner take exists and 0 otherwise. Measuring factories
        /// give their slow period (at least 1), and shadowing factories give 1. Everything else
        /// gives the global UpdatePeriod, except the focus factory and gas planets, which give 1.
        /// For example, with UpdatePeriod 4, an unfocused rocky planet gives 4.
        /// </summary>
        public static int StatDivisor(int factoryIndex)
        {
            FactoryManager fm;
            if (MainManager.TryGet(factoryIndex, out fm))
            {
                if (fm.Mode == FactoryMode.Frozen) return MinerLogged ? 1 : 0;
                if (fm.Mode == FactoryMode.Measuring) return fm.SlowPeriod <= 1 ? 1 : fm.SlowPeriod;
                if (fm.Mode == FactoryMode.Shadow) return 1;
            }
            int period = MainManager.UpdatePeriod;
            if (period <= 1) return 1;
            if (factoryIndex == MainManager.FocusFactoryIndex) return 1;
            PlanetFactory[] factories = GameMain.data?.factories;
            if (factories != null && factoryIndex >= 0 && factoryIndex < factories.Length)
            {
                PlanetFactory f = factories[factoryIndex];
                if (f != null && f.planet?.type == EPlanetType.Gas) return 1;
            }
            return period;
        }

        /// <summary>
        /// Returns -1 for an index with no manager, otherwise the mode as its enum number.
        /// </summary>
        public static int GetFactoryMode(int factoryIndex)
        {
            FactoryManager fm;
            if (!MainManager.TryGet(factoryIndex, out fm)) return -1;
            return (int)fm.Mode;
        }

        public static List<FactoryFreezeInfo> GetDiagnostics(int topItems = 8)
        {
            List<FactoryFreezeInfo> list = new List<FactoryFreezeInfo>();
            // Iterates a copy of the factory list.
            foreach (FactoryManager fm in MainManager.Factories.ToArray())
            {
                PlanetFactory pf = fm.factory;
                FactoryFreezeInfo info = new FactoryFreezeInfo
                {
                    FactoryIndex = fm.Index,
                    PlanetId = pf?.planetId ?? 0,
                    PlanetName = SafeName(pf),
                    Mode = fm.Mode.ToString(),
                    TicksNormal = fm.TicksNormal,
                    TicksMeasuring = fm.TicksMeasuring,
                    TicksFrozen = fm.TicksFrozen,
                    ModeSince = fm.ModeSince,
                    Freezes = fm.Freezes,
                    MeasureRestarts = fm.MeasureRestarts,
                    QuickFreezes = fm.QuickFreezes,
                    QuickTried = fm.QuickTried,
                    QuickFailed = fm.QuickFailed,
                    LastQuickFail = fm.LastQuickFail,
                    MaxTicksMult = fm.MaxTicksMult,
                    NoisyFreezes = fm.NoisyFreezes,
                    HasReceivers = fm.HasReceivers,
                    RestoredFromFile = fm.RestoredFromFile,
                    HasEjectors = fm.HasEjectors,
                    HasSilos = fm.HasSilos,
                    SailsReplayed = fm.SailsReplayed,
                    RocketsReplayed = fm.RocketsReplayed,
                    LastWake = fm.LastWake,
                    EntityCount = SafeEntities(pf),
                    InserterCount = SafeInserters(pf),
                };
                // Copies LastWakes first so the loop reads a fixed set.
                foreach (WakeDetail wd in fm.LastWakes.ToArray()) info.LastWakes.Add(wd.ToString());
                info.BlockedPools = fm.BlockedPoolsText();
                if (fm.Mode == FactoryMode.Shadow)
                {
                    info.ActiveReason = "shadow: simulated, model variants " + new string(ShadowVariantList) + " running alongside";
                }
                else if (fm.Mode == FactoryMode.Normal)
                {
                    info.ActiveReason = Mode == FreezeMode.Off ? "FreezeMode Off" : string.IsNullOrEmpty(fm.NotCandidateReason) ? "Normal" : "Normal: " + fm.NotCandidateReason;
                }
                else if (fm.Mode == FactoryMode.Measuring && fm.Core != null)
                {
                    // Counts the window in progress as the next one, capped at StableWindows. For
                    // example, 1 completed window of 3 shows "2/3".
                    info.ActiveReason = "measuring window " + Math.Min(fm.Core.Recent.Count + 1, fm.Core.Opt.StableWindows) + "/" + fm.Core.Opt.StableWindows + " (" + fm.Core.TickInWindow + "/" + fm.Core.Window + " ticks)"
                        + (fm.Core.QuickRef != null ? ", quick refreeze armed" : "")
                        + (fm.SlowPeriod > 1 ? ", slow 1 in " + fm.SlowPeriod : "");
                }
                foreach (WakeReason r in Enum.GetValues(typeof(WakeReason))) info.Wakes[r.ToString()] = fm.Wakes[(int)r];
                FreezeCore core = fm.Core;
                if (core != null)
                {
                    info.WindowIndex = core.WindowIndex;
                    info.TickInWindow = core.TickInWindow;
                    info.LastUnstable = core.LastUnstable;
                    info.Slots = core.Layout.SlotCount;
                    info.WindowTicks = core.Window;
                    info.FailStreak = core.FailStreak;
                    info.LowFlowFreeze = core.LowFlowFreeze;
                    info.BalanceWorst = core.BalanceWorst ?? "";
                    info.BalanceOk = core.BalanceOk;
                    if (fm.Mode == FactoryMode.Frozen)
                    {
                        info.ThrottleB = core.CurB;
                        info.ThrottleS = core.CurS;
                        info.ThrottleAvgLoss = core.AverageLoss;
                        info.ThrottleFlows = core.FlowText();
                        info.ThrottleTop = core.ThrottleCause();
                    }
                    info.SlowPeriod = fm.SlowPeriod;
                    info.UnstableFails = fm.UnstableFails;
                    if (fm.Mode == FactoryMode.Measuring)
                    {
                        // Worst pair checks are listed only while measuring.
                        foreach (FreezeCore.PairCheck pc in core.LastWorst.ToArray()) info.WorstItems.Add(pc.ToString());
                    }
                    if (fm.Mode == FactoryMode.Frozen)
                        info.Launches = core.LaunchText();
                    else if (fm.Mode == FactoryMode.Measuring)
                        info.Launches = FreezeCore.WindowLaunchText(core.Recent.ToArray(), (long)core.Recent.Count * core.Window);
                    if (fm.Mode == FactoryMode.Frozen)
                    {
                        info.TopItemsPerMinute = core.TopItemsPerMinute(topItems);
                        // Scales the frozen rate to a minute in reference points. For example,
                        // NumPower[4] = 1,200,000, Den = 3600 and CurrentRefPts = 100 give 12,000.
                        // It falls back to 0 when either divisor is not positive.
                        info.FrozenHashPerMinute = core.Den > 0 && CurrentRefPts > 0 ? core.NumPower[4] * 3600L / core.Den / CurrentRefPts : 0;
                        info.MatrixLimited = fm.MatrixLimited;
                    }
                }
                list.Add(info);
            }
            return list;
        }

        private static int SafeInserters(PlanetFactory f)
        {
            try
            {
                FactorySystem fs = f?.factorySystem;
                if (fs?.inserterPool == null) return 0;
                int n = 0;
                // Counts live sorters: slot i counts only when its id equals i. Slot 0 is skipped,
                // and any exception gives 0.
                for (int i = 1; i < fs.inserterCursor; i++)
                    if (fs.inserterPool[i].id == i) n++;
                return n;
            }
            catch { return 0; }
        }

        private static int SafeEntities(PlanetFactory f)
        {
            // A missing factory, or a read that throws, counts as 0 entities.
            try { return f?.entityCount ?? 0; }
            catch { return 0; }
        }

        public static void Shares(List<FactoryFreezeInfo> infos, out double tickShare, out double entityShare)
        {
            long frozenTicks = 0, allTicks = 0, frozenEntities = 0, allEntities = 0;
            foreach (FactoryFreezeInfo info in infos)
            {
                frozenTicks += info.TicksFrozen;
                allTicks += info.TicksNormal + info.TicksMeasuring + info.TicksFrozen;
                allEntities += info.EntityCount;
                // The entity share counts the entities of factories that are frozen now, while the
                // tick share is over their whole history. For example, 300 frozen ticks out of
                // 1000 give a tick share of 0.3.
                if (info.Mode == "Frozen") frozenEntities += info.EntityCount;
            }
            tickShare = allTicks > 0 ? (double)frozenTicks / allTicks : 0;
            entityShare = allEntities > 0 ? (double)frozenEntities / allEntities : 0;
        }

        private static string WorstFlowText(ShadowAcc a, int k)
        {
            double big = 0;
            foreach (double v in a.RealFlow.Values) big = Math.Max(big, Math.Abs(v));
            List<KeyValuePair<double, string>> items = new List<KeyValuePair<double, string>>();
            foreach (KeyValuePair<int, double> kv in a.RealFlow)
            {
                // Flows below 1% of the largest real flow are skipped, and nothing is listed when
                // there is no real flow at all.
                if (Math.Abs(kv.Value) < 0.01 * big || big == 0) continue;
                double model;
                a.ModelFlow.TryGetValue(kv.Key, out model);
                double ratio = Ratio(model, kv.Value);
                double splitAbs;
                a.SplitAbs.TryGetValue(kv.Key, out splitAbs);
                double splitFlow;
                a.SplitFlow.TryGetValue(kv.Key, out splitFlow);
                string pools = "";
                double per = a.Ticks > 0 ? 3600.0 / a.Ticks : 0;
                foreach (int side in new[] { 1, 0 })
                {
                    // Pool keys pack item and side as item * 2 + side, with side 1 out and 0 in.
                    // For example, item 50 uses 101 for out and 100 for in.
                    long key = kv.Key * 2L + side;
                    double measured;
                    if (!a.PoolMeas.TryGetValue(key, out measured)) continue;
                    double real;
                    a.PoolReal.TryGetValue(key, out real);
                    double poolModel;
                    a.PoolModel.TryGetValue(key, out poolModel);
                    pools += string.Format("; pool {0} a minute measured {1:0.#} real {2:0.#} model {3:0.#}", side == 1 ? "out" : "in", measured * per, real * per, poolModel * per);
                    double[] diag;
                    // diag[0] is the sample count n. Rates are scaled to a minute with 3600 / n
                    // and levels are averaged over n, while diag[9] is printed as it stands, as a
                    // maximum.
                    if (a.PoolDiag.TryGetValue(key, out diag) && diag[0] > 0)
                    {
                        double n = diag[0];
                        double perMin = 3600.0 / n;
                        pools += string.Format(" [zero-room {0:0.###} of ticks, dropped at cap {1:0.#}/min, level virtual {2:0} real {3:0}, transport {4:0.#}/min, model {5:0.#}/min, over max {6:0}, below 0 {7:0}, bank mean {8:0} max {9:0}, of the transport outside the 1700-1800 window {10:0.#}/min]",
                            diag[1] / n, diag[2] * perMin, diag[3] / n, diag[4] / n, diag[5] * perMin, diag[11] * perMin, diag[6] / n, diag[7] / n, diag[8] / n, diag[9], diag[10] * perMin);
                    }
                }
                double[] outside;
                if (a.OutsideDiag.TryGetValue(kv.Key, out outside) && a.Ticks > 0)
                {
                    pools += string.Format("; outside the pools {0:0} slots: real belt {1:0.#}/min transport {2:0.#}/min model {3:0.#}/min", outside[3], outside[0] * per, outside[1] * per, outside[2] * per);
                }
                // Sorted by |ratio - 1|. The split value is SplitAbs / SplitFlow, or 0 when there
                // is no split flow.
                items.Add(new KeyValuePair<double, string>(Math.Abs(ratio - 1.0), string.Format("{0} {1:0.###} (split {2:0.###}{3})", kv.Key, ratio, splitFlow > 0 ? splitAbs / splitFlow : 0, pools)));
            }
            // Joins the k entries with the largest error.
            return string.Join(", ", items.OrderByDescending(x => x.Key).Take(k).Select(x => x.Value).ToArray());
        }

        public static double BigFrozenShare(List<FactoryFreezeInfo> infos, int minSorters = BigSorters)
        {
            long frozenTicks = 0, allTicks = 0;
            foreach (FactoryFreezeInfo info in infos)
            {
                // Only factories with at least minSorters sorters count. The result is 0 when none
                // qualify.
                if (info.InserterCount < minSorters) continue;
                frozenTicks += info.TicksFrozen;
                allTicks += info.TicksNormal + info.TicksMeasuring + info.TicksFrozen;
            }
            if (allTicks <= 0) return 0;
            return (double)frozenTicks / allTicks;
        }

        private static string SafeName(PlanetFactory f)
        {
            // A missing planet or a read that throws gives the empty name.
            try { return f?.planet?.displayName ?? ""; }
            catch { return ""; }
        }

        public static string Report(int topItems = 8)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("model " + Options.Model + "; " + OptionsText() + " UpdatePeriod=" + MainManager.UpdatePeriod + " tick=" + GameMain.gameTick + " techSerial=" + TechSerial);
            sb.AppendLine("state file: last write: " + FreezeState.LastWrite + "; last read: " + FreezeState.LastRead + (FreezeState.LastRejected > 0 ? "; rejected: " + FreezeState.LastRejectReasons : ""));
            int frozen = 0, measuring = 0, normal = 0;
            List<FactoryFreezeInfo> infos = GetDiagnostics(topItems);
            double tickShare, entityShare;
            Shares(infos, out tickShare, out entityShare);
            // Uses BigSorters, not ReportBigSorters, so this share and the shadow report's big
            // planets can use different thresholds.
            double bigShare = BigFrozenShare(infos, BigSorters);
            foreach (FactoryFreezeInfo m in infos)
            {
                if (m.Mode == "Frozen") frozen++;
                else if (m.Mode == "Measuring") measuring++;
                else normal++;
                sb.Append(string.Format("[{0}] {1} {2}: {3} since {4}; ticks N/M/F {5}/{6}/{7}; freezes {8} (quick {9} of {10} tried, {11} refused",
                        m.FactoryIndex, m.PlanetId, m.PlanetName, m.Mode, m.ModeSince, m.TicksNormal, m.TicksMeasuring, m.TicksFrozen, m.Freezes, m.QuickFreezes, m.QuickTried, m.QuickFailed)
                    + (m.QuickFailed > 0 ? ": " + m.LastQuickFail : "") + ")"
                    + (m.NoisyFreezes > 0 ? ", noisy " + m.NoisyFreezes : "")
                    + (m.MaxTicksMult > 1 ? ", next re-measure x" + m.MaxTicksMult : "")
                    + ", restarts " + m.MeasureRestarts + "; wakes");
                foreach (KeyValuePair<string, int> w in m.Wakes)
                    if (w.Value > 0) sb.Append(" " + w.Key + "=" + w.Value);
                if (!string.IsNullOrEmpty(m.LastWake)) sb.Append(" (last " + m.LastWake + ")");
                sb.Append("; entities " + m.EntityCount + ", sorters " + m.InserterCount);
                if (!string.IsNullOrEmpty(m.BlockedPools)) sb.Append("; pool blocked, not waking: " + m.BlockedPools);
                if (m.Mode == "Measuring")
                {
                    sb.Append("; window " + m.WindowIndex + " tick " + m.TickInWindow + " of " + m.WindowTicks + ", fails in a row " + m.FailStreak + " / " + m.UnstableFails
                        + (m.SlowPeriod > 1 ? ", slow 1 in " + m.SlowPeriod : "")
                        + (string.IsNullOrEmpty(m.LastUnstable) ? "" : ", not stable: " + m.LastUnstable)
                        + (m.WorstItems.Count > 0 ? "; worst " + string.Join(", ", m.WorstItems.ToArray()) : ""));
                }
                if (m.Mode == "Frozen")
                {
                    sb.Append("; hash/min " + m.FrozenHashPerMinute + (m.LowFlowFreeze ? " (low-flow freeze)" : "")
                        + string.Format("; throttle b {0:0.###} s {1:0.###} avg loss {2:0.###}", m.ThrottleB, m.ThrottleS, m.ThrottleAvgLoss)
                        + (m.ThrottleTop.Length > 0 ? " (" + m.ThrottleTop + ")" : "") + "; per min");
                    foreach (KeyValuePair<int, double> item in m.TopItemsPerMinute)
                        sb.Append(" " + item.Key + ":" + item.Value.ToString("0.#", CultureInfo.InvariantCulture));
                    if (!string.IsNullOrEmpty(m.BalanceWorst))
                        sb.Append("; balance " + (m.BalanceOk ? "ok" : "NOT steady") + ", worst " + m.BalanceWorst);
                }
                sb.AppendLine();
                foreach (string wake in m.LastWakes) sb.AppendLine("    wake " + wake);
            }
            long activeSorters = 0;
            foreach (FactoryFreezeInfo m in infos)
                if (m.Mode != "Frozen") activeSorters += m.InserterCount;
            sb.AppendLine(string.Format("factories: {0} frozen, {1} measuring, {2} normal; frozen share: ticks {3:P1}, entities {4:P1}, big planets since start {5:P1}; active sorters {6}",
                frozen, measuring, normal, tickShare, entityShare, bigShare, activeSorters));
            return sb.ToString();
        }

        /// <summary>
        /// A mutable threshold for big planets in ShadowReport, starting at BigSorters.
        /// </summary>
        internal static int ReportBigSorters = BigSorters;

        /// <summary>Item points of a lab tech by id, or null; replaceable hook.</summary>
        public static Func<int, int[]> TechItemPoints = DefaultTechItemPoints;
        /// <summary>
        /// The sorter count from which Report treats a planet as big.
        /// </summary>
        public const int BigSorters = 10000;
    }
}
