/*
 * Stand-in for the optional PlanetMiner mod: it mines the miners of a factory the game does not
 * simulate into their stations, for the ticks since each miner last mined, and records per factory
 * what it mined until TakeMined hands the record over.
 */
using System;
using System.Collections.Generic;

namespace PlanetMiner
{
    public static class MinerPatch
    {
        private static readonly Dictionary<int, Dictionary<int, long>> mined = new Dictionary<int, Dictionary<int, long>>();

        public static void MineFrozenFactory(FactorySystem factorySystem)
        {
            var factory = factorySystem.factory;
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
