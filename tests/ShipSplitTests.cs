/*
 * The ship split of the transport step: the interstellar stations of a ship-heavy planet are
 * ticked in chunks by the worker threads of the stand-in game, once a tick, with the same outcome
 * as the plain path.
 */
using System.Linq;
using System.Threading;
using HarmonyLib;
using PlanetFreeze.Example;
using Xunit;

namespace PlanetFreeze.Tests
{
    public class ShipSplitTests
    {
        private static int[] CinderOre() => Enumerable.Range(1, 4).Select(i => Host.Station("Cinder", i).CountOf(Items.Ore)).ToArray();

        [Fact]
        public void AShipHeavyPlanetIsTickedOnTheWorkersOnceATickWithTheSameOutcomeAsThePlainPath()
        {
            try
            {
                Host.NewGame(FreezeMode.Off);
                long split = ShipSplit.TicksSplit, late = ShipSplit.LateChunks;
                Host.Run(300);
                Assert.Equal(1, ShipSplit.DeferredPlanets);
                Assert.Equal(3, ShipSplit.Chunks);
                Assert.Equal(split + 300, ShipSplit.TicksSplit);
                // Every chunk was claimed by a worker; none was left for the main thread.
                Assert.Equal(late, ShipSplit.LateChunks);
                for (int i = 1; i <= 4; i++) Assert.Equal(300, Host.Station("Cinder", i).remoteTicks);
                var withSplit = CinderOre();

                ShipSplit.Enabled = false;
                Host.NewGame(FreezeMode.Off);
                split = ShipSplit.TicksSplit;
                Host.Run(300);
                Assert.Equal(split, ShipSplit.TicksSplit);
                for (int i = 1; i <= 4; i++) Assert.Equal(300, Host.Station("Cinder", i).remoteTicks);
                Assert.Equal(withSplit, CinderOre());
            }
            finally { ShipSplit.Enabled = true; }
        }

        private static int cinderId, cinderInFlight, cinderOverlaps;
        private static void EnterRemote(StationComponent __instance)
        {
            if (__instance.planetId != cinderId) return;
            if (Interlocked.Increment(ref cinderInFlight) > 1) Interlocked.Increment(ref cinderOverlaps);
            Thread.Sleep(1);
        }
        private static void LeaveRemote(StationComponent __instance)
        {
            if (__instance.planetId == cinderId) Interlocked.Decrement(ref cinderInFlight);
        }

        [Fact]
        public void TheChunksOfOnePlanetRunOneAtATime()
        {
            // The chunks of a planet share its consumption register, so no two may tick at once.
            var h = new Harmony("planetfreeze.tests.chunks");
            try
            {
                h.Patch(AccessTools.Method(typeof(StationComponent), nameof(StationComponent.InternalTickRemote)),
                    prefix: new HarmonyMethod(typeof(ShipSplitTests), nameof(EnterRemote)),
                    postfix: new HarmonyMethod(typeof(ShipSplitTests), nameof(LeaveRemote)));
                Host.NewGame(FreezeMode.Off);
                cinderId = Host.Station("Cinder").planetId;
                cinderOverlaps = 0;
                Host.Run(60);
                Assert.Equal(3, ShipSplit.Chunks);
                Assert.Equal(0, cinderOverlaps);
            }
            finally { h.UnpatchAll("planetfreeze.tests.chunks"); }
        }
    }
}
