/*
 * The plug-in's jobs as the loader starts it on the example's galaxy: its settings, the freeze of
 * a steady remote factory and its wakes, the planets it leaves alone, the state file around a save
 * and a load, shadow mode and combat holds.
 */
using System;
using System.IO;
using System.Linq;
using PlanetFreeze.Example;
using Xunit;

namespace PlanetFreeze.Tests
{
    /// <summary>
    /// Every test starts from Host.NewGame() and moves time only through Host.Run(n), so the tick
    /// counts passed to Run decide which mode a factory is in when it is asserted.
    /// </summary>
    public class FreezeJobTests
    {
        [Fact]
        public void ConfigKeysAreWrittenAndAChangedKeyIsAppliedAtStart()
        {
            Host.NewGame();
            // These are checked right after NewGame and before any tick runs, so they show what
            // was applied at start rather than anything a later update changed.
            Assert.Equal(120, Host.StartWindowTicks);
            Assert.Equal(2, Host.StartUpdatePeriod);
            var text = File.ReadAllText(Host.ConfigFile);
            // Each key must open a line and be followed by " = ", so a key name that appears only
            // inside another key or value does not pass.
            foreach (var key in new[] { "FreezeMode", "FreezePlanets", "FreezeExcludePlanets", "FreezeShadow", "FreezeShadowVariants",
                         "FreezeStateFile", "FreezeStateIgnoreTick", "FreezeModel", "FreezeRelTol", "FreezeLaunchers", "MineEveryTicks",
                         "KeepCombatAwake", "CombatHoldTicks", "UpdatePeriod" })
                Assert.Contains("\n" + key + " = ", text);
        }

        [Fact]
        public void ASetterPersistsToTheConfigFileAndABadOptionIsRefused()
        {
            Host.NewGame();
            // SetOption writes through to the config file at once; the file is read back with no
            // Run in between.
            FreezeManager.SetOption("FreezeRelTol", 0.25);
            // The newlines on both sides require the whole line to be exactly this, so a trailing
            // leftover after the value would fail.
            Assert.Contains("\nFreezeRelTol = 0.25\n", File.ReadAllText(Host.ConfigFile));
            FreezeManager.SetMode("Listed");
            Assert.Contains("\nFreezeMode = Listed\n", File.ReadAllText(Host.ConfigFile));
            // The snapshot is taken after both valid setters, so the refused calls below are shown
            // to leave both the file and the in-memory RelTol unchanged.
            var before = File.ReadAllText(Host.ConfigFile);
            Assert.Throws<ArgumentException>(() => FreezeManager.SetOption("NoSuchOption", 1));
            Assert.Throws<ArgumentException>(() => FreezeManager.SetMode("Sometimes"));
            Assert.Equal(0.25, FreezeManager.Options.RelTol);
            Assert.Equal(before, File.ReadAllText(Host.ConfigFile));
        }

        [Fact]
        public void ASteadyRemoteFactoryIsMeasuredFrozenAndReplaysItsRates()
        {
            Host.NewGame();
            var aurora = Host.Manager("Aurora");
            // One tick is enough to start measuring; the next 300 ticks let the measurement settle
            // and freeze in this galaxy.
            Host.Run(1);
            Assert.Equal(FactoryMode.Measuring, aurora.Mode);
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, aurora.Mode);
            Assert.False(aurora.IsActive);

            // Measured: one ingot a second into the station.
            Assert.Equal(60, aurora.Core.TopItemsPerMinute(8).Single(kv => kv.Key == Items.Ingot).Value, 3);
            // The smelter's progress and the Ingot production counter are recorded while frozen,
            // to be compared after 1200 more ticks.
            var assemblerTime = aurora.factory.factorySystem.assemblerPool[1].time;
            var stat = GameMain.statistics.production.factoryStatPool[aurora.Index];
            var ingots = stat.productPool[stat.productIndices[Items.Ingot]].produced;
            Host.Run(1200);
            // Not simulated: the smelter stands still, while the statistics go on at the measured
            // rate and transport still ships the replayed ingots to Boreas.
            Assert.Equal(assemblerTime, aurora.factory.factorySystem.assemblerPool[1].time);
            // At the measured 60 a minute, 1200 ticks are 20 seconds at 60 ticks a second, so 20
            // ingots; the range allows one either way for where the replay stands when the run
            // stops.
            Assert.InRange(stat.productPool[stat.productIndices[Items.Ingot]].produced - ingots, 19, 21);
            // The station stays near empty, so the replayed ingots are leaving it rather than
            // piling up.
            Assert.InRange(Host.Station("Aurora").CountOf(Items.Ingot), 0, 2);
            Assert.Equal(FactoryMode.Frozen, aurora.Mode);
        }

        [Fact]
        public void ABuildWakesTheFrozenFactoryWhichMeasuresAndFreezesAgain()
        {
            Host.NewGame();
            var aurora = Host.Manager("Aurora");
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, aurora.Mode);
            // Adding a building changes the factory's layout; one tick later the frozen factory
            // must have woken for that reason.
            DemoGalaxy.Build(aurora.factory, 1, DemoGalaxy.Recipe(60, (Items.Ore, 1), (Items.Ingot, 1)));
            Host.Run(1);
            Assert.Equal(FactoryMode.Measuring, aurora.Mode);
            // Wakes is a counter array indexed by the WakeReason cast to int.
            Assert.Equal(1, aurora.Wakes[(int)WakeReason.Layout]);
            Assert.StartsWith("Layout", aurora.LastWake);
            Host.Run(400);
            Assert.Equal(FactoryMode.Frozen, aurora.Mode);
            // Freezes counts every freeze, so 2 is the first freeze plus the freeze again after
            // the 400 ticks of new measurement.
            Assert.Equal(2, aurora.Freezes);
        }

        [Fact]
        public void TheLocalPlanetIsNeverFrozen()
        {
            // NewGame returns the game data, whose localPlanet is reassigned below to move the
            // player onto Aurora.
            var data = Host.NewGame();
            Host.Run(300);
            Assert.Equal(FactoryMode.Normal, Host.Manager("Home").Mode);
            Assert.Equal("local planet", Host.Manager("Home").NotCandidateReason);
            var aurora = Host.Manager("Aurora");
            Assert.Equal(FactoryMode.Frozen, aurora.Mode);
            // Once Aurora is the local planet it wakes with a Local wake and stays Normal rather
            // than measuring again, as Home does above.
            data.localPlanet = aurora.factory.planet;
            Host.Run(300);
            Assert.Equal(FactoryMode.Normal, aurora.Mode);
            Assert.Equal(1, aurora.Wakes[(int)WakeReason.Local]);
            Assert.True(aurora.IsActive);
        }

        [Fact]
        public void TheLocalPlanetsLabOutputReachesItsStationWhenFactoriesAreLeftOut()
        {
            Host.NewGame();
            Host.Run(300);
            var home = Host.Manager("Home");
            // The rest of the test relies on Home's factory not being the one at the logic's local
            // position.
            Assert.NotEqual(home.factory, GameMain.logic.factories[GameMain.logic.localFactoryPos]);
            var stat = GameMain.statistics.production.factoryStatPool[home.Index];
            var hash = stat.hashTotal;
            Host.Run(600);
            // Lab slot 1's own counter stays at 0 over the 600 ticks, while the factory's
            // statistics below still count matrices and hashes.
            Assert.Equal(0, home.factory.factorySystem.labPool[1].produced);
            // Boreas's gears come one in two seconds: seven matrices, each researched.
            Assert.InRange(stat.productPool[stat.productIndices[Items.Matrix]].produced, 6, 8);
            // The hash total is read as a difference from the value recorded before the 600 ticks.
            Assert.True(stat.hashTotal - hash >= 240);
        }

        [Fact]
        public void ListedModeAndExcludedPlanetsKeepTheOthersNormal()
        {
            // Only the listed planet ids are candidates; Boreas freezing while Aurora stays Normal
            // with "not in FreezePlanets" is how the list is checked.
            Host.NewGame(FreezeMode.Listed, "103, 202");
            // The exclusion is given in lower case and still matches Cinder.
            FreezeManager.SetExclude("cinder");
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, Host.Manager("Boreas").Mode);
            Assert.Equal(FactoryMode.Normal, Host.Manager("Aurora").Mode);
            Assert.Equal("not in FreezePlanets", Host.Manager("Aurora").NotCandidateReason);
            Assert.Equal(FactoryMode.Normal, Host.Manager("Cinder").Mode);
            Assert.Equal("in FreezeExcludePlanets", Host.Manager("Cinder").NotCandidateReason);
            Assert.Equal(FactoryMode.Normal, Host.Manager("Gaia").Mode);
            // Switching the mode to Off wakes the frozen Boreas within a single tick and counts it
            // as a Config wake.
            FreezeManager.SetMode("Off");
            Host.Run(1);
            Assert.Equal(FactoryMode.Normal, Host.Manager("Boreas").Mode);
            Assert.Equal(1, Host.Manager("Boreas").Wakes[(int)WakeReason.Config]);
        }

        [Fact]
        public void AFrozenReceiverFactoryKeepsItsMeasuredRequestOnTheSphere()
        {
            var data = Host.NewGame();
            var helios = Host.Manager("Helios");
            Host.Run(300);
            Assert.Equal(FactoryMode.Normal, helios.Mode);
            // By default, ray receivers keep Helios from being a candidate, so the request below
            // comes from the running factory.
            Assert.StartsWith("ray receivers", helios.NotCandidateReason);
            // Two receivers of 1000 at an efficiency of 0.7 ask the sphere for 2857 a tick.
            var asked = data.dysonSpheres[0].energyReqCurrentTick;
            Assert.InRange(asked, 2856, 2858);

            // Setting RayReceivers to 1 lets a receiver planet freeze; it is set back to 0 at the
            // end of the test.
            FreezeManager.SetOption("RayReceivers", 1);
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, helios.Mode);
            Assert.True(helios.HasReceivers);
            Host.Run(61);
            // While frozen, Helios keeps asking sphere 0 for the measured amount to within one
            // unit.
            Assert.InRange(data.dysonSpheres[0].energyReqCurrentTick, asked - 1, asked + 1);

            // Sails reach Sol's sphere: its response drifts from the frozen one and Helios wakes.
            data.dysonSpheres[0].swarm.sailCount = 100;
            // needRecalculatePower is set together with the sail count so that the sphere
            // recomputes its response, which the frozen factory then sees drift.
            data.dysonSpheres[0].needRecalculatePower = true;
            Host.Run(61);
            Assert.Equal(1, helios.Wakes[(int)WakeReason.Dyson]);
            // A Dyson wake sends the factory back to measuring, not to Normal.
            Assert.Equal(FactoryMode.Measuring, helios.Mode);
            FreezeManager.SetOption("RayReceivers", 0);
        }

        [Fact]
        public void RequestWakeMeasuresAgain()
        {
            Host.NewGame();
            var boreas = Host.Manager("Boreas");
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, boreas.Mode);
            // RequestWake takes a planet id and a note; the note becomes the Note of the last
            // entry in LastWakes.
            FreezeManager.RequestWake(boreas.factory.planetId, "test");
            Host.Run(1);
            Assert.Equal(FactoryMode.Measuring, boreas.Mode);
            Assert.Equal("test", boreas.LastWakes.Last().Note);
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, boreas.Mode);
        }

        [Fact]
        public void SaveThenLoadRestoresTheFrozenFactoriesFromTheStateFile()
        {
            Host.NewGame();
            Host.Run(300);
            var frozen = MainManager.Factories.Count(m => m.Mode == FactoryMode.Frozen);
            Assert.True(frozen >= 2);
            Assert.True(GameSave.SaveCurrentGame("jobs"));
            // The state file's path depends on the game tick, so it is computed right after the
            // save and before any Run.
            var file = FreezeState.PathFor(GameMain.gameTick);
            Assert.True(File.Exists(file));

            // A load followed by one tick restores from the file; LastRestored must match the
            // number frozen at save time.
            Assert.True(GameSave.LoadCurrentGame("jobs"));
            Host.Run(1);
            Assert.Equal(frozen, FreezeState.LastRestored);
            Assert.Equal(FactoryMode.Frozen, Host.Manager("Aurora").Mode);
            Assert.Equal(1, Host.Manager("Aurora").RestoredFromFile);

            var bytes = File.ReadAllBytes(file);
            // Flipping bits in one byte in the middle of the file damages it without changing its
            // length.
            bytes[bytes.Length / 2] ^= 0x55;
            File.WriteAllBytes(file, bytes);
            Assert.True(GameSave.LoadCurrentGame("jobs"));
            Host.Run(1);
            Assert.Equal(0, FreezeState.LastRestored);
            // The damaged file is refused, nothing is restored, and Aurora measures again instead
            // of resuming frozen.
            Assert.Contains("checksum", FreezeState.LastRead);
            Assert.Equal(FactoryMode.Measuring, Host.Manager("Aurora").Mode);
        }

        [Fact]
        public void ShadowModeKeepsTheFactorySimulatedAndComparesTheVariants()
        {
            Host.NewGame();
            // Shadow mode is turned on with variants E and G; ShadowAccs is keyed by those same
            // letters.
            FreezeManager.InitShadow(true, "E,G");
            var aurora = Host.Manager("Aurora");
            Host.Run(300);
            Assert.Equal(FactoryMode.Shadow, aurora.Mode);
            Assert.True(aurora.IsActive);
            var time = aurora.factory.factorySystem.assemblerPool[1].time;
            Host.Run(30);
            // Unlike the frozen case, the smelter's time keeps moving, because the shadowed
            // factory is still simulated.
            Assert.NotEqual(time, aurora.factory.factorySystem.assemblerPool[1].time);
            Assert.True(aurora.ShadowAccs['E'].Ticks > 0 && aurora.ShadowAccs['G'].Ticks > 0);
            Assert.Equal(0, aurora.TicksFrozen);
            // The report holds one section for each variant.
            var report = FreezeManager.ShadowReport();
            Assert.Contains("== variant E", report);
            Assert.Contains("== variant G", report);
        }

        [Fact]
        public void ALancerAssaultHoldsThePlanetAwakeUntilTheHoldEnds()
        {
            Host.NewGame();
            // The hold is set directly on FreezeCombat, before the factory freezes.
            FreezeCombat.HoldTicks = 200;
            var aurora = Host.Manager("Aurora");
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, aurora.Mode);
            new EnemyDFHiveSystem().LaunchLancerAssault(12, aurora.factory.planetId);
            Host.Run(1);
            // One tick after the assault is launched on Aurora's planet id, the factory is woken
            // to Normal, not to measuring.
            Assert.Equal(FactoryMode.Normal, aurora.Mode);
            Assert.Equal(1, aurora.Wakes[(int)WakeReason.Combat]);
            Assert.StartsWith("combat (lancer assault", aurora.NotCandidateReason);
            // After 150 ticks it is still inside the 200-tick hold, so it stays Normal.
            Host.Run(150);
            Assert.Equal(FactoryMode.Normal, aurora.Mode);
            // The next 300 ticks pass the end of the hold and leave room for a new measurement
            // that freezes it again.
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, aurora.Mode);
        }
    }
}
