/*
 * Factories the game does not simulate on a tick: the sample-and-hold update with its replayed
 * station changes and launches, the launches of frozen ejectors and silos, the minerals of vein
 * collectors, and frozen planets mined by the PlanetMiner mod.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using PlanetFreeze.Example;
using Xunit;

namespace PlanetFreeze.Tests
{
    public class IdleLaunchMiningTests
    {
        private static long NodeStructure(DysonSphere sphere) =>
            sphere.layersIdBased[1].nodePool.Where(n => n != null).Sum(n => (long)n.sp);

        /// <summary>Runs the galaxy with Aurora's ingots kept at home; returns Aurora's ingots, Vega's sails and node structure.</summary>
        private static (int ingots, long sails, long sp) RunFreezeOff(int updatePeriod, int ticks)
        {
            var data = Host.NewGame(FreezeMode.Off);
            MainManager.UpdatePeriod = updatePeriod;
            var boreas = Host.Manager("Boreas").factory.transport;
            boreas.SetStationStorage(1, 0, Items.Ingot, 200, ELogisticStorage.None, ELogisticStorage.None);
            Host.Run(ticks);
            var vega = data.dysonSpheres[1];
            return (Host.Station("Aurora").CountOf(Items.Ingot), vega.swarm.sailCount, NodeStructure(vega));
        }

        [Fact]
        public void WithUpdatePeriodThreeARemoteFactoryRunsOneTickInThreeAndFollowsTheFullRatePath()
        {
            var full = RunFreezeOff(1, 1800);
            var held = RunFreezeOff(3, 1800);
            var aurora = Host.Manager("Aurora");
            int active = 0;
            // Sol's sphere makes 2000 a tick; Helios' receivers ask it for 2857 on idle ticks too,
            // before its energy tick answers them.
            var sol = GameMain.data.dysonSpheres[0];
            sol.swarm.sailCount = 10;
            sol.needRecalculatePower = true;
            var solResponses = new System.Collections.Generic.HashSet<double>();
            for (int i = 0; i < 6; i++)
            {
                Host.Run(1);
                if (aurora.IsActive) active++;
                solResponses.Add(Math.Round(sol.energyRespCoef, 3));
                Assert.True(Host.Manager("Home").IsActive && Host.Manager("Gaia").IsActive);
                Assert.Equal(aurora.IsActive, GameMain.logic.factories.Take(GameMain.logic.factoryCount).Contains(aurora.factory));
            }
            Assert.Equal(2, active);
            Assert.Equal(0.7, solResponses.Single());
            Assert.Equal(Host.Manager("Home").Index, MainManager.FocusFactoryIndex);
            // The held station changes and the replayed launches keep the full rate.
            Assert.InRange(held.ingots, full.ingots - 3, full.ingots + 3);
            Assert.True(full.sails > 40);
            Assert.InRange(held.sails, full.sails * 0.9, full.sails * 1.1);
            Assert.True(full.sp > 5);
            Assert.InRange(held.sp, full.sp - 3, full.sp + 3);
        }

        private static FactoryManager FrozenForge()
        {
            Host.NewGame();
            FreezeManager.SetOption("Launchers", 1);
            var forge = Host.Manager("Forge");
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, forge.Mode);
            return forge;
        }

        [Fact]
        public void AFrozenEjectorFactoryKeepsLaunchingItsMeasuredSailsAndWakesWhenTheOrbitIsDisabled()
        {
            var forge = FrozenForge();
            Assert.True(LaunchHooks.EjectorHooked);
            Assert.Equal(120, forge.Core.SailsPerMinute(1), 1);
            var swarm = forge.factory.dysonSphere.swarm;
            var sails = swarm.sailCount;
            var ejectorTime = forge.factory.factorySystem.ejectorPool[1].time;
            Host.Run(600);
            Assert.Equal(ejectorTime, forge.factory.factorySystem.ejectorPool[1].time);
            Assert.InRange(swarm.sailCount - sails, 19, 21);
            Assert.True(forge.SailsReplayed >= 19);

            swarm.orbits[1].enabled = false;
            Host.Run(31);
            Assert.Equal(1, forge.Wakes[(int)WakeReason.Dyson]);
            Assert.Equal(FactoryMode.Measuring, forge.Mode);
            FreezeManager.SetOption("Launchers", 0);
        }

        [Fact]
        public void AFrozenSiloFactoryKeepsBuildingSphereNodes()
        {
            var forge = FrozenForge();
            Assert.True(LaunchHooks.SiloHooked);
            Assert.Equal(30, forge.Core.RocketsPerMinute, 1);
            var sphere = forge.factory.dysonSphere;
            var sp = NodeStructure(sphere);
            Host.Run(600);
            Assert.InRange(NodeStructure(sphere) - sp, 4, 6);
            Assert.True(forge.RocketsReplayed >= 4);
            FreezeManager.SetOption("Launchers", 0);
        }

        [Fact]
        public void VeinCollectorOreIsCountedAsMineralsAndReplayedOnceWhileFrozen()
        {
            Host.NewGame();
            var cinder = Host.Manager("Cinder");
            Host.Run(300);
            Assert.Equal(FactoryMode.Frozen, cinder.Mode);
            // Station 2 only collects: its measured change is all minerals, 0.2 a tick.
            Assert.Equal(0, cinder.Core.NumCount[2]);
            Assert.Equal(0.2, (double)cinder.Core.NumMineral[1] / cinder.Core.Den, 3);
            var ore = Host.Station("Cinder", 2).CountOf(Items.Ore);
            Host.Run(600);
            Assert.InRange(Host.Station("Cinder", 2).CountOf(Items.Ore) - ore, 115, 125);
        }

        /// <summary>A planet's ore made, ore used and ingots made so far, and the ore in its station.</summary>
        private static long[] Totals(string planet)
        {
            var stat = GameMain.statistics.production.factoryStatPool[Host.Manager(planet).Index];
            ProductStat Of(int item) => stat.productPool[stat.productIndices[item]];
            return new[] { Of(Items.Ore).produced, Of(Items.Ore).consumed, Of(Items.Ingot).produced, Host.Station(planet).CountOf(Items.Ore) };
        }

        [Fact]
        public void FrozenPlanetsMineOnlyWithPlanetMinerLoaded()
        {
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                Host.NewGame();
                var aurora = Host.Manager("Aurora");
                Host.Run(300);
                Assert.Equal(FactoryMode.Frozen, aurora.Mode);
                var lastMined = aurora.factory.factorySystem.minerPool[1].lastTick;
                Host.Run(300);
                Assert.False(FreezeManager.PlanetMinerPresent);
                Assert.Contains("frozen planets will not mine", log.ToString());
                Assert.Equal(lastMined, aurora.factory.factorySystem.minerPool[1].lastTick);

                // The mod mines every planet from now on; Aurora measures again with it.
                Chainloader.LoadPlugins(Assembly.Load("PlanetMiner"));
                FreezeManager.ResetMinerLookup();
                FreezeManager.RequestWake(aurora.factory.planetId, "PlanetMiner loaded");
                Host.Run(300);
                Assert.True(FreezeManager.PlanetMinerPresent);
                Assert.Equal(FactoryMode.Frozen, aurora.Mode);

                // Frozen Aurora keeps the rates of Helios, the same miner and smelter simulated:
                // the mined ore taken out of its measurement comes back from the mod's own mining.
                var (aurora0, helios0) = (Totals("Aurora"), Totals("Helios"));
                Host.Run(1200);
                var frozen = Totals("Aurora").Zip(aurora0, (now, was) => now - was).ToArray();
                var live = Totals("Helios").Zip(helios0, (now, was) => now - was).ToArray();
                Assert.Equal(FactoryMode.Frozen, aurora.Mode);
                Assert.InRange(live[0], 38, 42);
                // Ore made, ore used, ingots made and ore stored: within 4, 4, 2 and 4 of the live planet's.
                var slack = new long[] { 4, 4, 2, 4 };
                for (int k = 0; k < slack.Length; k++) Assert.InRange(frozen[k], live[k] - slack[k], live[k] + slack[k]);
            }
            finally
            {
                // The other tests run on the game's own miners.
                new HarmonyLib.Harmony("planetminer").UnpatchAll("planetminer");
                Console.SetOut(console);
            }
        }
    }
}
