/*
 * The ship split of the transport step: the interstellar stations of a ship-heavy planet are
 * ticked in chunks by the worker threads of the stand-in game, once a tick, with the same outcome
 * as the plain path.
 */
using System.Linq;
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
    }
}
