/*
 * The station window's delta tip (UIstation, UItooltip), the belt stack check, the
 * bullet pool trim, the sphere power recalculation throttle, and the render part: its settings
 * and code check as the plug-in starts it, and Core's ship selection, draw redirection, pool
 * upload trimming, shadow wrappers and lazy sphere ticks, called directly on stand-in objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using PlanetFreeze.Render;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PlanetFreeze.Tests
{
    /// <summary>
    /// Checks the render part and several game patches by saving every static setting they touch in
    /// the constructor, then driving game ticks or calling Core's prefixes, wrappers and
    /// transpilers directly, and writing the saved values back in Dispose. xUnit builds a new
    /// instance for each test, so every test starts on a fresh demo game with freezing off and
    /// leaves the statics as it found them. The assembly turns off parallel runs, which this
    /// sharing of statics depends on. Tests that patch a method use their own Harmony id and
    /// unpatch it in a finally block, so later tests see the unpatched game.
    /// </summary>
    public class RenderAndPatchTests : IDisposable
    {
        /// <summary>
        /// Values taken from Core, BeltStackCheck, BulletTrim, SphereRecalc and the game's statics
        /// before the test changes them; Dispose assigns each one back.
        /// </summary>
        private readonly bool enabled, shipSh, cargoSh, beltSh, droneSh, trim, lazy, swarmOnly, beltCheck, sandbox;
        private readonly ShipMode mode;
        private readonly float near;
        private readonly int trimTicks, recalcTicks;
        private readonly ERenderPlace place;
        /// <summary>
        /// Boxed values of the config entries, kept in the same order as Entries() returns them.
        /// </summary>
        private readonly object[] options;

        /// <summary>
        /// Freezing is off, so every factory is simulated each tick and the station and patch
        /// results below come from the game's own update.
        /// </summary>
        public RenderAndPatchTests()
        {
            Host.NewGame(FreezeMode.Off);
            (enabled, shipSh, cargoSh, beltSh, droneSh) = (Core.Enabled, Core.ShipShadows, Core.CargoShadows, Core.BeltShadows, Core.DroneShadows);
            (trim, lazy, swarmOnly, mode, near) = (Core.TrimUploads, Core.LazySphereUpload, Core.SwarmDrawnOnly, Core.Mode, Core.NearDistance);
            (beltCheck, trimTicks, recalcTicks) = (BeltStackCheck.Enabled, BulletTrim.EveryTicks, SphereRecalc.EveryTicks);
            (place, sandbox) = (DysonSphere.renderPlace, GameMain.sandboxToolsEnabled);
            // Dispose pairs these values with a second Entries() call by index, so Entries must
            // keep its order.
            options = Entries().Select(e => e.BoxedValue).ToArray();
        }

        public void Dispose()
        {
            // A window left open would keep UIstation's viewed factory for the next test; closing
            // it sets ViewFactoryIndex back to -1, as the station test asserts.
            if (UIstation.ViewFactoryIndex != -1) UIRoot.instance.uiGame.stationWindow.Close();
            var entries = Entries();
            // The entries are written before the direct Core assignments below. If writing an
            // entry also pushes its value into Core, the saved Core values still have the last
            // word.
            for (int i = 0; i < entries.Length; i++) entries[i].BoxedValue = options[i];
            (Core.Enabled, Core.ShipShadows, Core.CargoShadows, Core.BeltShadows, Core.DroneShadows) = (enabled, shipSh, cargoSh, beltSh, droneSh);
            (Core.TrimUploads, Core.LazySphereUpload, Core.SwarmDrawnOnly, Core.Mode, Core.NearDistance) = (trim, lazy, swarmOnly, mode, near);
            (BeltStackCheck.Enabled, BulletTrim.EveryTicks, SphereRecalc.EveryTicks) = (beltCheck, trimTicks, recalcTicks);
            (DysonSphere.renderPlace, GameMain.sandboxToolsEnabled) = (place, sandbox);
            // Clearing both viewed stars means IsDrawnSphere in the next test does not see a star
            // that this test picked.
            UIRoot.instance.uiGame.starmap.viewStarSystem = null;
            UIRoot.instance.uiGame.dysonEditor.selection.viewStar = null;
            // A model without a planet makes UploadPool send pools whole, as the upload test
            // shows, so the next test does not trim against this test's factory.
            Core.DrawBatchesPrefix(new FactoryModel());
        }

        private static BepInEx.Configuration.ConfigEntryBase[] Entries() => new BepInEx.Configuration.ConfigEntryBase[]
        {
            Options.Enabled, Options.Mode, Options.NearDistance, Options.ShipShadows, Options.CargoShadows,
            Options.BeltShadows, Options.DroneShadows, Options.TrimUploads, Options.LazySphereUpload, Options.SwarmDrawnOnly,
        };

        /// <summary>
        /// Reads one section of the plug-in's config file as raw text. Lines before any header,
        /// comment lines starting with "#" and lines without "=" are skipped. Keys and values are
        /// trimmed at the first "=", and a repeated key keeps its last value. For example,
        /// "NearDistance = 20000" under [Render] gives the key "NearDistance" with the value
        /// "20000".
        /// </summary>
        private static Dictionary<string, string> ConfigSection(string name)
        {
            var keys = new Dictionary<string, string>();
            string section = null;
            foreach (var line in File.ReadAllLines(Host.ConfigFile).Select(l => l.Trim()))
            {
                // Trim strips brackets from both ends, so "[Render]" sets the current section to
                // "Render".
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (section == name && !line.StartsWith("#") && line.Contains('='))
                    keys[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return keys;
        }

        /// <summary>
        /// Reads the tooltip's private tip field. It is null when no tip is shown, as the station
        /// test asserts after the window closes.
        /// </summary>
        private static UIButtonTip Tip(UItooltip t) => AccessTools.FieldRefAccess<UItooltip, UIButtonTip>("tip")(t);

        [Fact]
        public void StationWindow_ShowsViewedStationsLastTickInTip_UntilPointerLeavesOrWindowCloses()
        {
            var window = UIRoot.instance.uiGame.stationWindow;
            var aurora = Host.Manager("Aurora").factory;
            window.Open(aurora, 1);
            Assert.Equal((aurora.index, 1), (UIstation.ViewFactoryIndex, UIstation.ViewStationId));
            var tooltip = window.gameObject.GetComponent<UItooltip>();

            Host.Run(30); // Aurora's miner brings its first ore on tick 30
            // Each store lists the item and inc change the factory made in the last tick, then
            // warpers. Store 1 shows +1 because of the miner's first ore.
            Assert.Equal("store 1: +1 items, 0 inc\nstore 2: 0 items, 0 inc\nwarpers 0", tooltip.Text);
            tooltip.OnPointerEnter(null);
            var tip = Tip(tooltip);
            Assert.Equal(("Station 1: change made by the factory in the last tick", tooltip.Text), (tip.title, tip.text));
            Host.Run(1); // only the last tick is kept
            Assert.Equal("store 1: 0 items, 0 inc\nstore 2: 0 items, 0 inc\nwarpers 0", tooltip.Text);
            tooltip.OnPointerExit(null);
            // Leaving the tooltip destroys the tip's object.
            Assert.True(tip.gameObject.destroyed);

            tooltip.OnPointerEnter(null);
            tip = Tip(tooltip);
            // Closing the window with a tip shown must destroy the tip and clear the field, as
            // well as reset the viewed ids.
            window.Close();
            Assert.Equal((-1, -1), (UIstation.ViewFactoryIndex, UIstation.ViewStationId));
            Assert.True(tip.gameObject.destroyed);
            Assert.Null(Tip(tooltip));

            // A vein collector's mined ore is named; it is transport's change, not the factory's.
            var gaia = Host.Manager("Gaia").factory;
            // With collectSpeed 1, Gaia's station 1 collects one ore each tick, which the tip
            // lists as mined 1 while store 1 stays at 0.
            gaia.transport.stationPool[1].collectSpeed = 1;
            window.Open(gaia, 1);
            // Before any tick has run for the newly viewed station there is nothing recorded, so
            // the text is empty.
            Assert.Equal("", tooltip.Text);
            Host.Run(1);
            Assert.Equal("store 1: 0 items, 0 inc\nwarpers 0, mined 1", tooltip.Text);
        }

        [Fact]
        public void BeltStackCheck_AddsOnlyToSameItemBelowMaxStack_UnlessDisabled()
        {
            var cargo = new CargoContainer();
            // The slot starts with 2 of item 1101; the last argument of each add below is the max
            // stack.
            cargo.cargoPool[1] = new Cargo { item = 1101, stack = 2 };
            cargo.AddItemStackToCargo(1, 1201, 4); // another item
            cargo.AddItemStackToCargo(1, 1101, 2); // already at maxStack
            Assert.Equal((1101, 2), (cargo.cargoPool[1].item, cargo.cargoPool[1].stack));
            cargo.AddItemStackToCargo(1, 1101, 4);
            // Under max stack 4 the same item is added one at a time, so the stack grows from 2 to
            // 3.
            Assert.Equal((1101, 3), (cargo.cargoPool[1].item, cargo.cargoPool[1].stack));

            BeltStackCheck.Enabled = false;
            cargo.AddItemStackToCargo(1, 1201, 3);
            // With the check off, the add goes through for another item: the slot takes item 1201
            // and its stack rises from 3 to 4.
            Assert.Equal((1201, 4), (cargo.cargoPool[1].item, cargo.cargoPool[1].stack));
        }

        [Fact]
        public void BulletTrim_ResetsFullyRecycledSwarmOnItsTick_LeavesOneInFlight()
        {
            // Trims run on ticks that are multiples of 60, so tick 0 and tick 60 are trim ticks
            // here.
            BulletTrim.EveryTicks = 60;
            var swarm = GameMain.data.dysonSpheres[0].swarm; // Sol's: no launcher aims at it
            long slots = BulletTrim.SlotsTrimmed, pools = BulletTrim.PoolsTrimmed;
            swarm.bulletCursor = 5;
            swarm.bulletRecycleCursor = 3; // slots 1-4 handed out, one still in flight
            Host.Run(1); // the frame of tick 0 trims
            // One bullet is still in flight, so the pool is left as it is even on a trim tick.
            Assert.Equal((5, 3), (swarm.bulletCursor, swarm.bulletRecycleCursor));

            swarm.bulletRecycleCursor = 4; // the last one came back
            Host.Run(59); // ticks 1 to 59
            Assert.Equal((5, 4), (swarm.bulletCursor, swarm.bulletRecycleCursor));
            Host.Run(1); // tick 60
            // Every handed-out slot has come back, so both cursors reset: bulletCursor goes back
            // to 1 and the recycle cursor to 0.
            Assert.Equal((1, 0), (swarm.bulletCursor, swarm.bulletRecycleCursor));
            // The slots counted are bulletCursor minus one: 5 - 1 = 4 slots freed in one pool.
            Assert.Equal((slots + 4, pools + 1), (BulletTrim.SlotsTrimmed, BulletTrim.PoolsTrimmed));
        }

        [Fact]
        public void SphereRecalc_ServesEachStarOnceInEveryTicks_SkippedCallsZeroTheRequest()
        {
            SphereRecalc.EveryTicks = 30;
            var spheres = GameMain.data.dysonSpheres;
            // Sets up a pending request and returns how many recalculations BeforeGameTick made
            // for that tick, either 0 or 1.
            long Recalcs(DysonSphere s, long tick)
            {
                s.needRecalculatePower = true;
                s.energyReqCurrentTick = 500;
                var before = s.recalculations;
                s.BeforeGameTick(tick);
                return s.recalculations - before;
            }
            const long T = 1_000_000; // ahead of every tick an earlier game served

            Assert.Equal(1, Recalcs(spheres[0], T));
            // A call within 30 ticks of the last served tick is skipped. It zeroes the tick's
            // request but leaves needRecalculatePower set, so a later tick can serve it.
            Assert.Equal(0, Recalcs(spheres[0], T + 1));
            Assert.Equal(0L, spheres[0].energyReqCurrentTick);
            Assert.True(spheres[0].needRecalculatePower);
            Assert.Equal(0, Recalcs(spheres[0], T + 29));
            // T + 30 is exactly EveryTicks after T, so it is served; T + 29 was still inside the
            // window.
            Assert.Equal(1, Recalcs(spheres[0], T + 30));
            Assert.Equal(1, Recalcs(spheres[1], T + 31)); // another star keeps its own tick
            Assert.Equal(1, Recalcs(spheres[0], T - 100)); // a tick behind (an earlier save) recalculates at once
        }

        [Fact]
        public void RenderSettings_BoundInRenderSection_CheckFailsOnStandIn_SetReachesCoreAndConfig()
        {
            var saved = ConfigSection("Render");
            // The ship mode option is stored under the key ShipMode, not Mode; keys are compared
            // in ordinal order.
            Assert.Equal(new[] { "BeltShadows", "CargoShadows", "DroneShadows", "Enabled", "LazySphereUpload", "NearDistance",
                "ShipMode", "ShipShadows", "SwarmDrawnOnly", "TrimUploads" }, saved.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(("View", "20000"), (saved["ShipMode"], saved["NearDistance"]));

            // Fingerprint is private and read by reflection. Because it differs from
            // ExpectedFingerprint, the guard fails, the module stays inactive and the render
            // Harmony id holds no patches.
            var fingerprint = (ulong)AccessTools.Method(typeof(Core), "Fingerprint").Invoke(null, null);
            Assert.NotEqual(Core.ExpectedFingerprint, fingerprint);
            Assert.False(Core.GuardOk);
            Assert.False(RenderModule.Active);
            Assert.False(Harmony.HasAnyPatches("com.github.cybetec.planetfreeze.render"));
            // Both values are written as 16 upper-case hex digits.
            Assert.Equal($"fingerprint {fingerprint:X16}, expected {Core.ExpectedFingerprint:X16}", Core.GuardInfo);
            var read = Core.Read();
            Assert.Equal((false, Core.GuardInfo, false), ((bool)read["guardOk"], (string)read["guard"], (bool)read["selectionActive"]));

            // Set trims the key and ignores its case, maps Mode to the ShipMode option, and
            // returns the value in its canonical spelling.
            Assert.Equal("Near", Core.Set(" Mode ", "near"));
            // Set returns and stores the text as given, "-500", while Core gets the clamped 0
            // asserted below.
            Assert.Equal("-500", Core.Set("NearDistance", "-500"));
            // "on" is accepted as true. Set returns "True", and the file records "true".
            Assert.Equal("True", Core.Set("cargoshadows", "on"));
            Assert.Equal((ShipMode.Near, 0f, true), (Core.Mode, Core.NearDistance, Core.CargoShadows)); // Apply raises a negative distance to 0
            read = Core.Read();
            Assert.Equal(("Near", 0f, true), ((string)read["mode"], (float)read["nearDistance"], (bool)read["cargoShadows"]));
            saved = ConfigSection("Render");
            Assert.Equal(("Near", "-500", "true"), (saved["ShipMode"], saved["NearDistance"], saved["CargoShadows"]));

            // An unknown key, an unparsable bool and an unknown mode throw ArgumentException; a
            // non-numeric distance throws FormatException.
            Assert.Throws<ArgumentException>(() => Core.Set("speed", "1"));
            Assert.Throws<ArgumentException>(() => Core.Set("enabled", "maybe"));
            Assert.Throws<ArgumentException>(() => Core.Set("mode", "sideways"));
            Assert.Throws<FormatException>(() => Core.Set("neardistance", "far"));
            // Failed sets leave the values from the earlier successful sets.
            Assert.Equal((true, ShipMode.Near, 0f), (Core.Enabled, Core.Mode, Core.NearDistance));
        }

        /// <summary>
        /// vz sets the velocity along z and w the fourth component of anim. In the GatherView
        /// cases, ship 13 is marked as moving by vz and ship 14 by w.
        /// </summary>
        private static ShipRenderingData Ship(int gid, float x, float y, float z, float vz = 0f, float w = 0f)
            => new ShipRenderingData { gid = gid, pos = new Vector3(x, y, z), vel = new Vector3(0, 0, vz), anim = new Vector4(0, 0, 0, w) };

        private static StationComponent Station(int gid, int working, params ShipRenderingData[] ships)
            => new StationComponent { gid = gid, workShipCount = working, renderShipCount = ships.Length, shipRenderers = ships };

        /// <summary>
        /// Slot 0 of stationPool stays empty and the stations fill slots 1 and up, with the cursor
        /// one past the last. shipsArr starts with a single slot, so Gather must grow it.
        /// </summary>
        private static LogisticShipRenderer Renderer(params StationComponent[] stations)
        {
            var tr = new GalacticTransport { stationPool = new StationComponent[stations.Length + 1], stationCursor = stations.Length + 1 };
            stations.CopyTo(tr.stationPool, 1);
            return new LogisticShipRenderer(tr) { shipsArr = new ShipRenderingData[1] };
        }

        /// <summary>
        /// The gids of the ships Gather kept, in the order it wrote them.
        /// </summary>
        private static int[] Selected(LogisticShipRenderer r) => r.shipsArr.Take(r.shipCount).Select(s => s.gid).ToArray();

        [Fact]
        public void Gather_KeepsShipsWithinDistanceInStationOrder_CountsAllLiveShips()
        {
            // Ship 12 is 5000 m out, beyond the 1000 m limit; the ship with gid 0 is not live.
            var first = Station(1, 0, Ship(11, 0, 0, 100), Ship(0, 0, 0, 50), Ship(12, 0, 0, 5000), Ship(13, 0, 100, 0));
            // Only the renderers that exist are read, even though the count claims nine.
            first.renderShipCount = 9; // more than its renderers
            var moved = Station(7, 0, Ship(21, 0, 0, 0)); // gid differs from its slot
            var third = Station(3, 0, Ship(31, 100, 0, 0), Ship(32, 0, 0, 0));
            var r = Renderer(first, moved, third);

            var n = Core.Gather(r, Vector3.zero, 1000f * 1000f, out var total, out var stations);
            Assert.Equal(new[] { 11, 13, 31, 32 }, Selected(r)); // grown from one slot, keeping earlier ships
            // The station in slot 2 has gid 7, so it is neither kept nor counted: total 5 is three
            // live ships of the first station plus two of the third, from 2 stations.
            Assert.Equal((4, 5, 2), (n, total, stations));
        }

        [Fact]
        public void GatherView_ParkedNear_MovingInViewAndNotBehindPlanet_FarIdleStationOnlyCounted()
        {
            var busy = Station(1, 3,
                Ship(11, 0, 500, 1000),              // parked, near: kept
                Ship(12, 0, 5000, 1000),             // parked, beyond near
                Ship(13, 50000, 0, -99000, vz: 10),  // moving, far, in the cone: kept
                Ship(14, 0, 0, -100000, w: 1),       // moving, in the cone but behind the planet
                Ship(15, 0, 0, 2000, vz: 5),         // moving behind the camera but within 2000 m: kept
                Ship(16, 0, 0, 101000, vz: 5),       // moving, far behind the camera
                Ship(17, 100000, 0, 0, vz: 5),       // moving, far off the view axis
                Ship(0, 0, 0, 0));
            // idleFar has ship 22 only 500 m from the camera, yet as asserted below none of its
            // ships is kept. Its ships still count toward the total, and IdleStationsSkipped rises
            // by one.
            var idleFar = Station(2, 0, Ship(0, 0, 0, 0), Ship(21, 0, 10000, 1000), Ship(22, 0, 500, 1000));
            var idleNear = Station(3, 0, Ship(31, 0, 3000, 1000), Ship(32, 0, 800, 1000));
            var r = Renderer(busy, idleFar, idleNear);
            var skipped = Core.IdleStationsSkipped;

            // Camera 1000 m above the centre of a 200 m planet, looking at it; near distance 1000 m.
            var n = Core.GatherView(r, new Vector3(0, 0, 1000), new Vector3(0, 0, -1), 2.77f, 1000f * 1000f, 200f,
                out var total, out var stations, out var moving);
            Assert.Equal(new[] { 11, 13, 15, 32 }, Selected(r));
            // total 11 = 7 live ships of busy + 2 + 2. moving 2 counts the kept moving ships, 13
            // and 15.
            Assert.Equal((4, 11, 3, 2), (n, total, stations, moving));
            Assert.Equal(skipped + 1, Core.IdleStationsSkipped);
        }

        [Fact]
        public void Redirect_SendsTheOneIndirectDrawToTheWrapper_ThrowsOnNoneOrTwo()
        {
            var draw = AccessTools.Method(typeof(LogisticShipRenderer), "Draw");
            var wrapper = AccessTools.Method(typeof(Core), nameof(Core.DrawShip));
            var code = Core.Redirect(PatchProcessor.GetOriginalInstructions(draw), nameof(Core.DrawShip)).ToList();
            // The call is replaced in place, so the instruction count does not change.
            Assert.Equal(PatchProcessor.GetOriginalInstructions(draw).Count, code.Count);
            Assert.Single(code, i => i.Calls(wrapper));
            Assert.DoesNotContain(code, i => i.Calls(Core.DrawIndirect));

            var update = AccessTools.Method(typeof(LogisticShipRenderer), "Update");
            // Update has no indirect draw call and two copies of Draw have two, so Redirect
            // accepts only exactly one.
            Assert.Throws<InvalidOperationException>(() => Core.Redirect(PatchProcessor.GetOriginalInstructions(update), "DrawShip"));
            var twice = PatchProcessor.GetOriginalInstructions(draw).Concat(PatchProcessor.GetOriginalInstructions(draw));
            Assert.Throws<InvalidOperationException>(() => Core.Redirect(twice, "DrawShip"));

            // Applied as Install applies it, the rewritten method runs and its draw loses the shadow.
            var h = new Harmony("planetfreeze.tests.redirect");
            try
            {
                // The belt transpiler is applied the way Install applies it. With BeltShadows off,
                // the one recorded draw casts no shadow.
                h.Patch(AccessTools.Method(typeof(BeltRenderingBatch), "Draw"), transpiler: new HarmonyMethod(typeof(Core), nameof(Core.BeltDrawTranspiler)));
                Core.Enabled = true;
                (Core.ShipShadows, Core.CargoShadows, Core.BeltShadows, Core.DroneShadows) = (true, true, false, true);
                Graphics.Draws.Clear();
                new BeltRenderingBatch().Draw();
                Assert.Equal(new[] { ShadowCastingMode.Off }, Graphics.Draws);
            }
            finally { h.UnpatchAll(h.Id); }
        }

        /// <summary>
        /// Calls each wrapper once with the game's shadow mode. Graphics.Draws records the mode
        /// each one passed on, in the order ship, cargo, belt, drone.
        /// </summary>
        private static ShadowCastingMode[] DrawAll(ShadowCastingMode game)
        {
            Graphics.Draws.Clear();
            Core.DrawShip(null, 0, null, default, null, 0, null, game, true, 0, null, LightProbeUsage.Off);
            Core.DrawCargo(null, 0, null, default, null, 0, null, game, true, 0, null, LightProbeUsage.Off);
            Core.DrawBelt(null, 0, null, default, null, 0, null, game, true, 0, null, LightProbeUsage.Off);
            Core.DrawDrone(null, 0, null, default, null, 0, null, game, true, 0, null, LightProbeUsage.Off);
            return Graphics.Draws.ToArray();
        }

        [Fact]
        public void DrawWrappers_KeepTheGamesShadowOnlyWhereTheirOwnOptionAllows_OrWhenOff()
        {
            const ShadowCastingMode On = ShadowCastingMode.On, Off = ShadowCastingMode.Off, Two = ShadowCastingMode.TwoSided;
            Core.Enabled = true;
            (Core.ShipShadows, Core.CargoShadows, Core.BeltShadows, Core.DroneShadows) = (true, true, false, false);
            // A wrapper whose option is on keeps the game's mode, here TwoSided; one whose option
            // is off draws with shadows Off.
            Assert.Equal(new[] { Two, Two, Off, Off }, DrawAll(Two));
            (Core.ShipShadows, Core.CargoShadows, Core.BeltShadows, Core.DroneShadows) = (true, false, true, false);
            Assert.Equal(new[] { On, Off, On, Off }, DrawAll(On));

            Core.Enabled = false;
            // With the render part disabled, every wrapper passes the game's mode through,
            // whatever its own option says.
            Assert.Equal(new[] { On, On, On, On }, DrawAll(On));
        }

        [Fact]
        public void UploadPool_TrimsEachPoolToItsCursor_WholeArrayOtherwise()
        {
            var home = GameMain.data.localPlanet;
            var f = home.factory;
            (f.entityCursor, f.craftCursor, f.veinCursor, f.enemyCursor) = (10, 0, 100, 3);
            var model = new FactoryModel { planet = home };
            var saved = Core.UploadBytesSaved;
            var h = new Harmony("planetfreeze.tests.upload");
            try
            {
                var method = AccessTools.Method(typeof(FactoryModel), "DrawInstancedBatches");
                h.Patch(method, prefix: new HarmonyMethod(typeof(Core), nameof(Core.DrawBatchesPrefix)),
                    transpiler: new HarmonyMethod(typeof(Core), nameof(Core.DrawBatchesTranspiler)));
                Core.Enabled = Core.TrimUploads = true;
                model.DrawInstancedBatches();
            }
            finally { h.UnpatchAll(h.Id); }
            // Entity animation and signs share entityCursor; a cursor of 0 still sends one; one beyond the pool sends it whole.
            Assert.Equal(new[] { 10, 10, 1, 64, 3 }, model.Buffers.Select(b => b.lastCount));
            // Each of the four trimmed uploads skips 64 minus its count elements of 16 bytes:
            // (64-10) + (64-10) + (64-1) + (64-3) elements.
            Assert.Equal(saved + (54 + 54 + 63 + 61) * 16, Core.UploadBytesSaved);

            var small = new ComputeBuffer(4, 16);
            Core.UploadPool(small, f.entityAnimPool);
            // A cursor of 10 against a buffer of 4 sends only 4.
            Assert.Equal(4, small.lastCount); // never more than the buffer holds
            var buffer = new ComputeBuffer(64, 16);
            Core.UploadPool(buffer, new Vector4[64]);
            Assert.Equal(64, buffer.lastCount); // not a pool of the factory
            Core.TrimUploads = false;
            Core.UploadPool(buffer, f.entityAnimPool);
            Assert.Equal(64, buffer.lastCount);
            Core.TrimUploads = true;
            // After a model without a planet, the entity pool is no longer matched to a factory,
            // so it is sent whole.
            Core.DrawBatchesPrefix(new FactoryModel()); // a model without a planet
            Core.UploadPool(buffer, f.entityAnimPool);
            Assert.Equal(64, buffer.lastCount);

            var update = AccessTools.Method(typeof(LogisticShipRenderer), "Update");
            // A method without the draw-batch code the transpiler looks for makes it throw instead
            // of returning unchanged code.
            Assert.Throws<InvalidOperationException>(() => Core.DrawBatchesTranspiler(PatchProcessor.GetOriginalInstructions(update)));
        }

        [Fact]
        public void LazySphereTick_LeavesNodesStale_ExportRefreshes_NextDrawUploadsOnce()
        {
            var data = GameMain.data;
            var vega = data.dysonSpheres[1]; // not drawn: the local star is Sol
            // In Universe view only the local star's sphere is drawn. Sandbox tools with this
            // feature key make the tick also auto-build the nodes, as checked below.
            DysonSphere.renderPlace = ERenderPlace.Universe;
            GameMain.sandboxToolsEnabled = true;
            data.history.featureKeys.Add(1100002);
            var layer = vega.layersSorted[0];
            var stale = vega.nrdPool[1].layerRot.y;
            var uploads = vega.nrdBuffer.uploads;

            // false skips the game's tick, yet the layers turn and the nodes are built, while
            // nrdPool keeps its stale rotation.
            Assert.False(Core.SphereTickPrefix(vega, 1));
            Assert.NotEqual(stale, layer.currentRotation.y); // the layers turned
            Assert.Equal(stale, vega.nrdPool[1].layerRot.y);
            Assert.All(layer.nodePool.Skip(1).Take(layer.nodeCursor - 1), n => Assert.Equal(n.spMax, n.sp)); // sandbox auto-build

            Core.SphereExportPrefix(vega); // a save sees current rotations, nothing is uploaded
            Assert.Equal(layer.currentRotation.y, vega.nrdPool[1].layerRot.y);
            Assert.Equal(uploads, vega.nrdBuffer.uploads);
            Core.SwarmDrawPrefix(vega.swarm);
            Core.SwarmDrawPrefix(vega.swarm);
            // The first draw uploads once and clears the stale mark, so the second draw uploads
            // nothing.
            Assert.Equal(uploads + 1, vega.nrdBuffer.uploads);
            // The upload sends nrdPool itself.
            Assert.Same(vega.nrdPool, vega.nrdBuffer.lastData);

            // Once it is drawn its own tick runs and the stale mark is dropped.
            Assert.False(Core.SphereTickPrefix(vega, 2));
            DysonSphere.renderPlace = ERenderPlace.Starmap;
            UIRoot.instance.uiGame.starmap.viewStarSystem = vega.starData;
            // In the starmap, with Vega's system viewed, Vega is drawn and the game's own tick
            // runs.
            Assert.True(Core.SphereTickPrefix(vega, 3));
            Core.SwarmDrawPrefix(vega.swarm);
            // The stale mark was dropped, so the draw after the game's tick adds no upload.
            Assert.Equal(uploads + 1, vega.nrdBuffer.uploads);
        }

        [Fact]
        public void DrawnSphere_FollowsRenderPlace_HiddenSwarmSkipsCompute_OptionsRestoreTheGame()
        {
            var spheres = GameMain.data.dysonSpheres;
            DysonSphere sol = spheres[0], vega = spheres[1];
            var ui = UIRoot.instance.uiGame;
            DysonSphere.renderPlace = ERenderPlace.Universe;
            // The drawn sphere follows the render place: the local star in Universe view, the
            // viewed system in the starmap and the editor's viewStar in the Dyson map.
            Assert.Equal((true, false), (Core.IsDrawnSphere(sol), Core.IsDrawnSphere(vega)));
            DysonSphere.renderPlace = ERenderPlace.Starmap;
            ui.starmap.viewStarSystem = vega.starData;
            Assert.Equal((false, true), (Core.IsDrawnSphere(sol), Core.IsDrawnSphere(vega)));
            DysonSphere.renderPlace = ERenderPlace.Dysonmap;
            ui.dysonEditor.selection.viewStar = sol.starData;
            Assert.Equal((true, false), (Core.IsDrawnSphere(sol), Core.IsDrawnSphere(vega)));
            // A sphere with no star data counts as drawn.
            Assert.True(Core.IsDrawnSphere(new DysonSphere(GameMain.data, null)));

            var skipped = Core.SwarmPassesSkipped;
            // Only the drawn star's swarm runs its compute pass; the skipped pass is counted.
            Assert.Equal((true, false), (Core.SwarmComputePrefix(sol.swarm), Core.SwarmComputePrefix(vega.swarm)));
            Assert.Equal(skipped + 1, Core.SwarmPassesSkipped);
            // Turning each option off gives the game's behaviour back: the swarm computes and the
            // sphere tick runs.
            Core.SwarmDrawnOnly = false;
            Assert.True(Core.SwarmComputePrefix(vega.swarm));
            Core.LazySphereUpload = false;
            Assert.True(Core.SphereTickPrefix(vega, 1));
            (Core.SwarmDrawnOnly, Core.LazySphereUpload, Core.Enabled) = (true, true, false);
            Assert.Equal((true, true), (Core.SwarmComputePrefix(vega.swarm), Core.SphereTickPrefix(vega, 2)));
        }
    }
}
