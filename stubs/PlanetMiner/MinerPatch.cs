/*
 * Stand-in for the optional PlanetMiner mod: a plug-in that mines the planets' miners itself, in
 * place of the game's miner step. At the start of each frame, before the factories' own step, it
 * mines the factories that the game simulated in the frame before; a factory the game does not
 * simulate it mines when MineFrozenFactory is called. Each miner mines for the ticks since it last
 * mined. What it mines is counted in the production statistics and recorded per factory until
 * TakeMined hands the record over.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace PlanetMiner
{
    [BepInPlugin("planetminer", "PlanetMiner", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("planetminer").CreateClassProcessor(typeof(MinerPatch)).Patch();
    }

    public static class MinerPatch
    {
        private static readonly Dictionary<int, Dictionary<int, long>> mined = new Dictionary<int, Dictionary<int, long>>();

        [HarmonyPrefix, HarmonyPatch(typeof(MinerComponent), nameof(MinerComponent.InternalUpdate))]
        private static bool SkipGameMiner() => false;

        /// <summary>At a frame's start, before their buildings run, the factories that the game keeps simulating.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(GameLogic), nameof(GameLogic.PrepareFactories))]
        private static void MineBeforeFrame(GameLogic __instance)
        {
            for (int i = 0; i < __instance.factoryCount; i++) Mine(__instance.factories[i].factorySystem);
        }

        public static void MineFrozenFactory(FactorySystem factorySystem) => Mine(factorySystem);

        private static void Mine(FactorySystem factorySystem)
        {
            var factory = factorySystem.factory;
            var stat = GameMain.statistics.production.factoryStatPool[factory.index];
            long now = GameMain.gameTick;
            float speed = GameMain.history?.miningSpeedScale ?? 1f;
            for (int i = 1; i < factorySystem.minerCursor; i++)
            {
                ref var miner = ref factorySystem.minerPool[i];
                if (miner.id != i) continue;
                miner.progress += (now - miner.lastTick) * (double)speed;
                miner.lastTick = now;
                var station = factory.transport.GetStation(miner.stationId);
                if (station == null || miner.period <= 0) continue;
                int n = (int)(miner.progress / miner.period);
                if (n <= 0) continue;
                lock (station) n = station.Add(miner.productId, n);
                miner.progress -= n * (double)miner.period;
                if (n == 0) continue;
                stat.AddProduct(miner.productId, n);
                lock (mined)
                {
                    if (!mined.TryGetValue(factory.index, out var record)) mined[factory.index] = record = new Dictionary<int, long>();
                    record.TryGetValue(miner.productId, out var v);
                    record[miner.productId] = v + n;
                }
            }
        }

        /// <summary>Hands over and clears what was mined for the factory; into may be null to only clear it.</summary>
        public static bool TakeMined(int factoryIndex, Dictionary<int, long> into)
        {
            lock (mined)
            {
                if (!mined.TryGetValue(factoryIndex, out var record) || record.Count == 0) return false;
                if (into != null) foreach (var kv in record) into[kv.Key] = (into.TryGetValue(kv.Key, out var v) ? v : 0) + kv.Value;
                record.Clear();
                return true;
            }
        }
    }
}
