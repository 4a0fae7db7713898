/*
 * The rules the freeze rests on, through its own classes: the option ranges, the slot layout, the
 * window record and its launch keys, FreezeCore measuring a synthetic station window by window
 * until it is stable, replaying the measured rates once frozen and waking on a slot that leaves its
 * regime, the frozen core's save image, and the state file refusing a damaged image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PlanetFreeze.Tests
{
    /// <summary>
    /// These tests drive FreezeCore, SlotLayout, WindowRecord and FreezeOptions directly; only the
    /// last test goes through Host and FreezeState.
    /// </summary>
    public class FreezeRulesTests
    {
        /// <summary>
        /// Made, Used and Idle are item ids, which the messages quote as numbers, such as "item
        /// 1101".
        /// </summary>
        private const int Made = 1101, Used = 1201, Idle = 1001;

        /// <summary>One station with three stores of Max 1000: Made at 500, Used at 500, Idle at 5 (a Low slot).</summary>
        private static FreezeCore NewCore(FreezeOptions opt = null)
        {
            var lay = SlotLayout.Build(new[] { 7 }, new[] { false }, new[] { new[] { Made, Used, Idle } },
                new[] { new[] { 1000, 1000, 1000 } });
            lay.SetPorts(new[] { false }, new bool[][] { null });
            // The layout has station id 7, which is not a vein collector and has no belt ports.
            // The options make a window 60 ticks long, grant a freeze after 2 stable windows, and
            // wake after 30 ticks out of regime.
            return new FreezeCore(lay, opt ?? new FreezeOptions { WindowTicks = 60, StableWindows = 2, RegimeTicks = 30 });
        }

        /// <summary>
        /// Feeds one window as FactoryManager.MeasureEnd does: `made` units of Made (inc 2 each) and
        /// 30 of Used spread evenly over the ticks, the stores' levels, production and consumption
        /// when `stats` is set, and `hash` per tick. Returns EndTick of the last tick.
        /// </summary>
        private static bool Window(FreezeCore core, long made = 20, long hash = 0, bool stats = true)
        {
            // The window length comes from the core, so the helper feeds exactly one full window.
            int n = core.Window;
            // Positions 1 and 2 name the items whose Prod[1] and Cons[2] are added below; this is
            // how a ramp in product statistics is reported as "made 1101".
            core.StatItemIds = new[] { 0, Made, Used };
            for (int t = 0; t < n; t++)
            {
                var cur = core.Current;
                // Integer division spreads the amount over the ticks in whole units and telescopes
                // to exactly `made` per window: with 20 over 60 ticks, ticks 0 and 1 get 0 and
                // tick 2 gets 1 (60/60 - 40/60).
                long a = made * (t + 1) / n - made * t / n, u = 30L * (t + 1) / n - 30L * t / n;
                cur.Count[0] += a; cur.Inc[0] += 2 * a;
                // InCount and InInc grow only on ticks where a unit arrived; these are the units
                // counted as having entered the towers.
                if (a > 0) { cur.InCount[0] += a; cur.InInc[0] += 2 * a; }
                // Made carries an inc of 2 per unit, while Used loses one inc for each unit it
                // drains.
                cur.Count[1] -= u; cur.Inc[1] -= u;
                // The samples set Made and Used at 500 of 1000 and Idle at 5, which fixes the slot
                // classes seen after freezing.
                cur.Sample(0, 500); cur.Sample(1, 500); cur.Sample(2, 5);
                cur.EnsureStat(3);
                if (stats) { cur.Prod[1] += a; cur.Cons[2] += u; }
                // At 1000 a tick for 60 ticks, the hash sums to 60000 per window, the figure
                // quoted in the ramp message.
                cur.Power[4] += hash;
                bool done = core.EndTick();
                // Every tick before the last one in the window must return false; only the closing
                // tick can grant.
                if (t < n - 1) Assert.False(done);
                else return done;
            }
            // This is reached only when the window length is not positive and the loop never runs.
            return false;
        }

        private static FreezeCore Frozen()
        {
            var core = NewCore();
            Window(core);
            // The second identical window grants the freeze, since StableWindows is 2.
            Assert.True(Window(core));
            core.Freeze(new[] { 0, Made, Used });
            // BuildActiveSlots must run after Freeze and before any Step reads StepSlots;
            // ReadFrozen's result needs the same call.
            core.BuildActiveSlots();
            return core;
        }

        [Fact]
        public void Sanitize_ClampsEveryOptionIntoItsRange()
        {
            // Every field here lies outside its range, some below and some above.
            var o = new FreezeOptions
            {
                WindowTicks = 30, MaxTicks = 40, StableWindows = 1, AbsTol = -1, RelTol = -0.1, PlanetRelTol = -1,
                TrendTol = -1, SlackTicks = -5, RegimeTicks = 0, AdaptStep = 2, AdaptTicks = 0, AdaptMax = 0.5,
                AdaptWakeLow = -1, GrowAfter = 0, MaxWindowMult = 0, LowFlowPerMin = -1, ThrottleWake = -1,
                ThrottleAvgWake = -1, UnstableAfter = -1, UnstableN = 4, DysonTol = -1, CriticalMinShare = -1,
                BalanceRelTol = -1, BalanceAbsPerMin = -1, MaxTicksBackoff = 0, NoisyRelTol = -1,
            };
            o.Sanitize();
            Assert.Equal(60, o.WindowTicks);
            Assert.Equal(60, o.MaxTicks);           // raised after WindowTicks was
            Assert.Equal(2, o.StableWindows);
            Assert.Equal(5, o.UnstableN);           // an even count becomes odd
            Assert.Equal(1.0, o.AdaptStep);
            Assert.Equal(1.0, o.AdaptMax);
            // Each of these counts was 0 and is raised to 1.
            Assert.Equal((1, 1, 1, 1, 1), (o.RegimeTicks, o.AdaptTicks, o.GrowAfter, o.MaxWindowMult, o.MaxTicksBackoff));
            // AbsTol, SlackTicks and UnstableAfter cannot go below 0, so a sum of 0 means each one
            // was clamped from its negative value to 0.
            Assert.Equal(0, o.AbsTol + o.SlackTicks + o.UnstableAfter);
            foreach (double v in new[] { o.RelTol, o.PlanetRelTol, o.TrendTol, o.AdaptWakeLow, o.LowFlowPerMin, o.ThrottleWake,
                         o.ThrottleAvgWake, o.DysonTol, o.CriticalMinShare, o.BalanceRelTol, o.BalanceAbsPerMin, o.NoisyRelTol })
                Assert.Equal(0.0, v);

            // Upper bounds are tested here: 21 becomes 20, 2 becomes 1.0, 17 becomes 16, UnstableN
            // 0 becomes 1, and MaxTicks 599 is raised to the 600 of WindowTicks.
            var hi = new FreezeOptions { StableWindows = 21, AdaptWakeLow = 2, MaxTicksBackoff = 17, UnstableN = 0, WindowTicks = 600, MaxTicks = 599 };
            hi.Sanitize();
            Assert.Equal((20, 1.0, 16, 1, 600), (hi.StableWindows, hi.AdaptWakeLow, hi.MaxTicksBackoff, hi.UnstableN, hi.MaxTicks));

            // The defaults are all in range, so Sanitize leaves every one of them alone.
            var d = new FreezeOptions();
            var s = d.Clone();
            s.Sanitize();
            // Reflection compares every public field of the untouched defaults with the sanitized
            // clone.
            foreach (var f in typeof(FreezeOptions).GetFields()) Assert.Equal(f.GetValue(d), f.GetValue(s));
        }

        [Fact]
        public void SlotLayout_NumbersSlotsStationByStationAndPortsFollowThem()
        {
            // There are two stations, ids 10 and 20, with 2 and 3 stores; only the second is a
            // vein collector.
            var l = SlotLayout.Build(new[] { 10, 20 }, new[] { false, true },
                new[] { new[] { 1, 2 }, new[] { 3, 4, 5 } }, new[] { new[] { 100, 200 }, new[] { 300, 400, 500 } });
            Assert.Equal((5, 2), (l.SlotCount, l.StationCount));
            // SlotStation holds the station's position in the layout, not its id.
            Assert.Equal(new[] { 0, 0, 1, 1, 1 }, l.SlotStation);
            // StoreIndex starts again at 0 for each station.
            Assert.Equal(new[] { 0, 1, 0, 1, 2 }, l.StoreIndex);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, l.ItemId);
            Assert.Equal(new[] { 100, 200, 300, 400, 500 }, l.Max);
            Assert.Equal(new[] { false, true }, l.VeinCollector);

            // Input is per station; output per store, false for a missing or too short array.
            l.SetPorts(new[] { true, false }, new[] { null, new[] { false, true } });
            // Station 0's input flag covers both of its slots.
            Assert.Equal(new[] { true, true, false, false, false }, l.BeltIn);
            // Station 0's null array gives false; station 1's two-entry array sets store 1, which
            // is slot 3, and leaves store 2 false.
            Assert.Equal(new[] { false, false, false, true, false }, l.BeltOut);
        }

        [Fact]
        public void WindowRecord_CloseTotalsSlotsPerItemAndReplacesEarlierTotals()
        {
            // Slots 0 and 2 share item 7, and ids 0 and -3 are not real items.
            var l = SlotLayout.Build(new[] { 1 }, new[] { false }, new[] { new[] { 7, 0, 7, -3, 9 } }, new[] { new int[5] });
            var r = new WindowRecord(l) { Count = new long[] { 100, 5, 50, 8, -20 } };
            r.Close(l);
            // Item 7 totals 100 + 50 = 150, item 9 keeps -20, and the slots with ids 0 and -3 are
            // left out.
            Assert.Equal(new Dictionary<int, long> { [7] = 150, [9] = -20 }, r.ItemTotals);
            r.Count[0] = 1;
            // The second Close recomputes from the counts: 1 + 50 = 51, replacing 150 instead of
            // adding to it.
            r.Close(l);
            Assert.Equal(51, r.ItemTotals[7]);
        }

        [Fact]
        public void WindowRecord_LaunchesGrowByOrbitAndKeySailsBelowRockets()
        {
            var r = new WindowRecord(SlotLayout.Build(new int[0], new bool[0], new int[0][], new int[0][]));
            r.AddSails(0, 5);
            r.AddSails(-1, 5);
            r.AddSails(3, 0);
            // Orbit 0, a negative orbit and a zero count record nothing, so no array is allocated.
            Assert.Null(r.Sails);
            Assert.False(r.HasLaunches);
            r.AddSails(3, 4);
            r.AddSails(3, 1);
            // Orbit 3 sums to 4 + 1 = 5; the first real add allocates 32 entries, and orbit 40
            // grows the array to 64.
            Assert.Equal(32, r.Sails.Length);
            r.AddSails(40, 2);
            Assert.Equal(64, r.Sails.Length);
            // Orbits outside the array, such as 64 and -1, read as 0.
            Assert.Equal((5L, 2L, 0L, 0L), (r.SailsTo(3), r.SailsTo(40), r.SailsTo(64), r.SailsTo(-1)));
            r.Rockets = 6;
            // SailKey(orbit) is -(100 + orbit), so orbit 3 gives -103 and orbit 40 gives -140;
            // sails are listed in orbit order and followed by the rocket entry.
            Assert.Equal(new[] { new KeyValuePair<int, long>(-103, 5), new KeyValuePair<int, long>(-140, 2),
                new KeyValuePair<int, long>(WindowRecord.RocketKey, 6) }, r.LaunchTotals().ToArray());
            for (int o = 1; o < 64; o++)
            {
                Assert.True(WindowRecord.SailKey(o) < WindowRecord.RocketKey);
                Assert.Equal("sails to orbit " + o, WindowRecord.LaunchKeyText(WindowRecord.SailKey(o)));
            }
            Assert.Equal("rockets", WindowRecord.LaunchKeyText(WindowRecord.RocketKey));
            // Any other key is shown as a plain item id.
            Assert.Equal("item 1101", WindowRecord.LaunchKeyText(1101));
        }

        [Fact]
        public void EndTick_JudgesFullWindowsOnlyAndGrantsOnStableWindows()
        {
            var core = NewCore();
            Assert.False(Window(core));
            // With StableWindows 2, one window is not enough, and the reason reports progress as
            // windows seen over windows needed.
            Assert.Equal("windows 1/2", core.LastUnstable);
            // Closing a window advances WindowIndex and resets TickInWindow to 0.
            Assert.Equal((1, 0), (core.WindowIndex, core.TickInWindow));
            Assert.True(Window(core));
            Assert.Equal("", core.LastUnstable);
            Assert.Equal(2, core.Recent.Count);
            // The totals follow from the helper: Made gains 20 and Used loses 30 per window, while
            // Idle stays at 0.
            Assert.Equal(new Dictionary<int, long> { [Made] = 20, [Used] = -30, [Idle] = 0 }, core.Recent[1].ItemTotals);
        }

        [Fact]
        public void EndTick_RefusesAJumpAndARampButNotADip()
        {
            // LowFlowPerMin 0 stops the low-flow grant of the next test, so these windows are
            // judged on their stability alone.
            var opt = new FreezeOptions { WindowTicks = 60, StableWindows = 2, LowFlowPerMin = 0 };
            var core = NewCore(opt);
            Window(core);
            Assert.False(Window(core, made: 120));
            // The jump from 20 to 120 made per window is refused and counted as one failure in a
            // row.
            Assert.StartsWith("item 1101: 20 vs 120", core.LastUnstable);
            Assert.Equal(1, core.FailStreak);
            // The oldest window slides out, so the new rate is judged on its own windows.
            Assert.True(Window(core, made: 120));

            // 60000 then 66000 is within RelTol but rises by more than TrendTol.
            var ramp = NewCore(opt);
            Window(ramp, hash: 1000);
            // The hash rises from 60000 to 66000, 10% between the two windows.
            Assert.False(Window(ramp, hash: 1100));
            Assert.StartsWith("still rising: hash 60000 -> 66000", ramp.LastUnstable);
            Assert.Equal(1, ramp.TrendRefusals);
            // A product's ramp is named by its item, read from the measured statistics.
            var product = NewCore(opt);
            Window(product, made: 1000);
            Assert.False(Window(product, made: 1100));
            // The product ramp is 1000 to 1100 made, reported under Made's item id through
            // StatItemIds.
            Assert.StartsWith("still rising: made " + Made, product.LastUnstable);

            // A series that falls anywhere is no ramp, though 60000 -> 63000 ends beyond TrendTol.
            var dip = NewCore(new FreezeOptions { WindowTicks = 60, StableWindows = 3, LowFlowPerMin = 0 });
            Window(dip, hash: 1000);
            Window(dip, hash: 985);
            // The series is 60000, 59100 and 63000: it falls before it rises, so the freeze is
            // granted.
            Assert.True(Window(dip, hash: 1050));
        }

        [Fact]
        public void EndTick_LowFlowFreezesUnstableWindowsOnlyWhenBalanced()
        {
            var core = NewCore();
            Window(core);
            // The same 20-to-120 jump that was refused above is granted here under the default
            // low-flow setting.
            Assert.True(Window(core, made: 120));
            Assert.True(core.LowFlowFreeze);
            Assert.StartsWith("low flow (", core.LastUnstable);

            // Without the production that made them, the units that entered the towers pile up.
            var unbalanced = NewCore();
            // With stats off, no production or consumption is recorded for either window.
            Window(unbalanced, stats: false);
            Assert.False(Window(unbalanced, made: 120, stats: false));
            Assert.False(unbalanced.LowFlowFreeze);
            // The 140 is the units that entered: 20 in the first window plus 120 in the second.
            Assert.Contains("but not steady: item 1101 entered towers 140", unbalanced.LastUnstable);
        }

        [Fact]
        public void Step_ReplaysTheMeasuredRatesExactlyOverDen()
        {
            var core = Frozen();
            // Den is 120 ticks, the two measured windows of 60, so one replay cycle gives back
            // their combined flow.
            Assert.Equal(120, core.Den);
            // Made and Used, sampled at half of their 1000, are Mid; Idle, sampled at 5, is Low.
            Assert.Equal(new[] { SlotClass.Mid, SlotClass.Mid, SlotClass.Low }, core.Class);
            long[] count = { 500, 500, 5 }, inc = { 1000, 500, 0 }, applied = new long[3], appliedInc = new long[3];
            long made = 0, madeInc = 0, used = 0;
            for (int t = 0; t < core.Den; t++)
            {
                // Step reports no wake on any tick while every slot stays inside its regime.
                Assert.Null(core.Step(count, inc, applied, appliedInc, core.StepSlots, out _));
                // A third of a unit per tick arrives as whole units, never as a lump.
                Assert.InRange(applied[0], 0, 1);
                // Idle had no flow in the measured windows, so nothing is ever applied to it.
                Assert.Equal(0, applied[2]);
                made += applied[0]; madeInc += appliedInc[0]; used += applied[1];
                // The applied amounts are added back to the levels, as a caller would, so the next
                // Step sees the updated stores.
                for (int s = 0; s < 3; s++) { count[s] += applied[s]; inc[s] += appliedInc[s]; }
            }
            // Over one Den: 2 × 20 made, with inc 2 × 40, and 2 × 30 used.
            Assert.Equal((40L, 80L, -60L), (made, madeInc, used));
        }

        [Fact]
        public void Step_LowSlotPastHalfItsMaxWakesAfterRegimeTicksInARow()
        {
            var core = Frozen();
            long[] count = { 500, 500, 500 }, inc = new long[3], applied = new long[3], appliedInc = new long[3];
            // The helper returns a wake only if it comes from slot 2, and throws if any other slot
            // woke.
            WakeReason? Tick(long idle)
            {
                count[2] = idle;
                return core.Step(count, inc, applied, appliedInc, core.StepSlots, out var slot) is { } w
                    ? (slot == 2 ? w : throw new Exception("woke on slot " + slot)) : null;
            }
            // Exactly half is still inside.
            for (int t = 0; t < 100; t++) Assert.Null(Tick(500));
            // 29 ticks above half is one short of RegimeTicks 30, so no wake yet.
            for (int t = 0; t < 29; t++) Assert.Null(Tick(501));
            // One tick back inside starts the run over.
            Assert.Null(Tick(5));
            for (int t = 0; t < 29; t++) Assert.Null(Tick(600));
            // The 30th tick in a row above half wakes the core with Regime.
            Assert.Equal(WakeReason.Regime, Tick(600));
        }

        [Fact]
        public void WriteReadFrozen_RestoredCoreContinuesTheSameReplay()
        {
            var core = Frozen();
            long[] c1 = { 500, 500, 5 }, i1 = { 1000, 500, 0 }, a1 = new long[3], ai1 = new long[3];
            // The core stops 37 ticks into its 120-tick cycle, so the restored copy must resume
            // mid-replay.
            for (int t = 0; t < 37; t++) core.Step(c1, i1, a1, ai1, core.StepSlots, out _);
            var ms = new MemoryStream();
            core.WriteFrozen(new BinaryWriter(ms));
            ms.Position = 0;
            var back = FreezeCore.ReadFrozen(new BinaryReader(ms), core.Opt);
            // The reader must consume the whole image, no more and no less.
            Assert.Equal(ms.Length, ms.Position);
            Assert.True(FreezeCore.SameLayout(core.Layout, back.Layout, out _));
            Assert.Equal(core.Layout.BeltOut, back.Layout.BeltOut);
            Assert.Equal((core.Den, core.Recent.Count), (back.Den, back.Recent.Count));
            Assert.Equal(core.Class, back.Class);
            back.BuildActiveSlots();
            long[] c2 = (long[])c1.Clone(), i2 = (long[])i1.Clone(), a2 = new long[3], ai2 = new long[3];
            // 37 + 250 ticks crosses the end of the cycle twice, so the wrap is compared as well.
            for (int t = 0; t < 250; t++)
            {
                // On every tick, the wake result and the applied counts and incs must match
                // between the original and the restored core.
                Assert.Equal(core.Step(c1, i1, a1, ai1, core.StepSlots, out _), back.Step(c2, i2, a2, ai2, back.StepSlots, out _));
                Assert.Equal(a1, a2);
                Assert.Equal(ai1, ai2);
            }
        }

        [Fact]
        public void ReadFrozen_RefusesAForeignVersionAndADamagedLength()
        {
            // Writing a core that was never frozen throws.
            Assert.Throws<InvalidOperationException>(() => NewCore().WriteFrozen(new BinaryWriter(new MemoryStream())));
            var ms = new MemoryStream();
            Frozen().WriteFrozen(new BinaryWriter(ms));
            byte[] image = ms.ToArray();
            FreezeCore Read(int at, int value)
            {
                var b = (byte[])image.Clone();
                // The four bytes at `at` are overwritten with `value`.
                BitConverter.GetBytes(value).CopyTo(b, at);
                return FreezeCore.ReadFrozen(new BinaryReader(new MemoryStream(b)), new FreezeOptions());
            }
            // Offset 0 holds the core version; the next version up is refused by name.
            Assert.Equal("core version " + (FreezeCore.IOVersion + 1), Assert.Throws<InvalidDataException>(() => Read(0, FreezeCore.IOVersion + 1)).Message);
            // The first array length, the station ids'.
            Assert.Equal("bad length -2", Assert.Throws<InvalidDataException>(() => Read(4, -2)).Message);
        }

        [Fact]
        public void FreezeState_RefusesADamagedFileOnTheChecksum()
        {
            // A unique temporary directory keeps runs apart; it is deleted in the finally block.
            string dir = Path.Combine(Path.GetTempPath(), "planetfreeze-rules-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(dir, "pinned.pfz");
            // A new game restores on its first frame, at tick 1, from the file written at tick 0.
            string Restore(Action<byte[]> damage, int keep = int.MaxValue)
            {
                Host.NewGame();
                // StateFile is pinned after NewGame and cleared again in the finally block.
                FreezeState.StateFile = file;
                Assert.True(FreezeState.TryWrite(0, out _));
                var bytes = File.ReadAllBytes(file);
                damage(bytes);
                // Take(keep) cuts the file short when keep is given; by default, the whole damaged
                // file is written.
                File.WriteAllBytes(file, bytes.Take(keep).ToArray());
                Host.Run(1);
                return FreezeState.LastRead;
            }
            try
            {
                // An intact file written at tick 0 restores, but nothing is frozen yet, so it
                // reports 0 of 0.
                Assert.StartsWith("0 of 0 frozen factories restored from " + file, Restore(b => { }));
                string refused = "state file ignored (" + file + "): checksum (damaged file)";
                // The seed byte: without the checksum this would read as another galaxy.
                Assert.Equal(refused, Restore(b => b[8] ^= 1));
                // The refused file restores no factories.
                Assert.Equal(0, FreezeState.LastRestored);
                // Too short to hold a checksum is refused the same way.
                Assert.Equal(refused, Restore(b => { }, 7));
            }
            finally
            {
                FreezeState.StateFile = "";
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
