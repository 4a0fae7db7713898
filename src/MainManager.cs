/*
 * Holds one FactoryManager per game factory, by factory index and by planet id, and drives them
 * each tick from the hooks in GameTick_Patch: at frame begin it restores a pending state file,
 * refreshes the history signatures and combat holds, checks the frozen receivers' sphere drift,
 * lets every manager decide its mode, fills the frozen factories' statistics, and leaves in
 * GameLogic.factories only the factories the game simulates this tick; after the power step it
 * adds the frozen factories' Dyson requests and runs the idle Dyson tick (request, sails and
 * rockets) of the factories not simulated; after the spheres it replays the frozen launches
 * and ends the station tick; at the statistics tick it measures or shadows each factory's
 * statistics.
 */
using System.Collections.Generic;

namespace PlanetFreeze
{
    public static class MainManager
    {
        public static readonly List<FactoryManager> Factories = new List<FactoryManager>();
        public static readonly Dictionary<int, FactoryManager> Planets = new Dictionary<int, FactoryManager>();

        /// <summary>A Normal factory is simulated one tick in UpdatePeriod (1 = every tick).</summary>
        public static int UpdatePeriod = 1;

        /// <summary>Index of the local planet's factory, which is simulated every tick; -1 when none.</summary>
        public static int FocusFactoryIndex = -1;

        public static bool TryGet(int index, out FactoryManager manager)
        {
            manager = index >= 0 && index < Factories.Count ? Factories[index] : null;
            return manager != null;
        }

        internal static void OnGameBegin()
        {
            Factories.Clear();
            Planets.Clear();
            AddNewFactories();
            FreezeCombat.Reset();
            FreezeManager.ResetTechPoints();
            FreezeState.OnGameBegin();
        }

        private static void AddNewFactories()
        {
            var data = GameMain.data;
            for (int i = Factories.Count; data != null && i < data.factoryCount; i++)
            {
                var manager = new FactoryManager(i, data.factories[i]);
                Factories.Add(manager);
                Planets[manager.factory.planetId] = manager;
            }
        }

        internal static void FrameBegin(long time)
        {
            AddNewFactories();
            // The signatures come first, so a restored factory compares against this game's tech.
            FreezeManager.UpdateHistorySignature();
            if (FreezeState.LoadPending) FreezeState.RestorePending(time);
            FreezeCombat.Tick(time);
            var local = GameMain.localPlanet?.factory;
            FocusFactoryIndex = local?.index ?? -1;
            var logic = GameMain.logic;
            int active = 0;
            foreach (var fm in Factories)
            {
                var isLocal = fm.factory == local;
                if (fm.Mode == FactoryMode.Frozen) fm.FrozenDysonCheck(time);
                if (FreezeManager.Mode == FreezeMode.Off) fm.LeaveFreezeForOff(time);
                else fm.DecideMode(time, isLocal);
                if (fm.Mode == FactoryMode.Normal || fm.Mode == FactoryMode.Shadow) fm.TicksNormal++;
                else if (fm.Mode == FactoryMode.Measuring) fm.TicksMeasuring++;
                else fm.TicksFrozen++;
                var period = fm.Mode == FactoryMode.Normal ? UpdatePeriod : fm.Mode == FactoryMode.Measuring ? fm.SlowPeriod : 1;
                var always = isLocal || fm.factory.planet?.type == EPlanetType.Gas || period <= 1;
                fm.IsActive = fm.Mode != FactoryMode.Frozen && (always || (time + fm.Index) % period == 0);
                fm.IsNextIdle = fm.IsActive && !always;
                if (fm.IsActive) logic.factories[active++] = fm.factory;
                fm.StationBeforeTick();
                if (fm.IsActive) fm.DysonBeforeTick();
                // A frozen factory's statistics are filled before the tick, so that what the
                // PlanetMiner mod mines for it this tick adds to them.
                else if (fm.Mode == FactoryMode.Frozen) fm.FrozenPrepareStats(GameMain.statistics.production.factoryStatPool[fm.Index]);
            }
            logic.factoryCount = active;
        }

        /// <summary>After the power step: the frozen factories' requests, and each idle factory's idle Dyson tick.</summary>
        internal static void AfterPowerSystems()
        {
            if (FreezeManager.Mode != FreezeMode.Off) FreezeManager.AddFrozenDysonRequests();
            foreach (var fm in Factories)
                if (!fm.IsActive && fm.Mode != FactoryMode.Frozen) fm.DysonIdleTick();
        }

        internal static void AfterSpheres()
        {
            FreezeManager.AddFrozenLaunches();
            foreach (var fm in Factories)
            {
                if (fm.IsActive) fm.DysonCollectEnd();
                fm.StationAfterTick();
            }
        }

        internal static void StatisticsTick()
        {
            var pool = GameMain.statistics.production.factoryStatPool;
            foreach (var fm in Factories)
            {
                var stat = pool[fm.Index];
                if (fm.Mode == FactoryMode.Measuring) fm.MeasureEnd(stat, !fm.IsActive);
                else if (fm.Mode == FactoryMode.Shadow) fm.ShadowEnd(stat);
            }
        }
    }
}
