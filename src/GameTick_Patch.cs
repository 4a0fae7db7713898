/*
 * The hooks on the game loop that drive MainManager: game begin, frame begin, the power step (the
 * frozen factories' Dyson requests, each simulated factory's own request for its idle ticks, and
 * the idle factories' Dyson tick), the end of the spheres' tick, the statistics tick, the vein
 * collectors' mining, and the transport workers that hand each planet and their spare time to
 * ShipSplit. FixLocalLabOutput runs once a frame after transport.
 */
using HarmonyLib;

namespace PlanetFreeze
{
    public static class GameTick_Patch
    {
        [HarmonyPostfix, HarmonyPatch(typeof(GameMain), nameof(GameMain.Begin))]
        private static void AfterGameBegin() => MainManager.OnGameBegin();

        [HarmonyPostfix, HarmonyPatch(typeof(GameLogic), nameof(GameLogic.PrepareFactories))]
        private static void AfterPrepareFactories() => MainManager.FrameBegin(GameMain.gameTick);

        [HarmonyPrefix, HarmonyPatch(typeof(PowerSystem), nameof(PowerSystem.GameTick))]
        private static void BeforePower(PowerSystem __instance, out long __state) =>
            __state = __instance.factory.dysonSphere?.energyReqCurrentTick ?? 0;

        [HarmonyPostfix, HarmonyPatch(typeof(PowerSystem), nameof(PowerSystem.GameTick))]
        private static void AfterPower(PowerSystem __instance, long __state)
        {
            if (MainManager.TryGet(__instance.factory.index, out var fm))
                fm.EnergyReqCurrentTick += (__instance.factory.dysonSphere?.energyReqCurrentTick ?? 0) - __state;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameLogic), nameof(GameLogic.PowerSystemGameTick))]
        private static void AfterPowerSystems() => MainManager.AfterPowerSystems();

        [HarmonyPostfix, HarmonyPatch(typeof(GameLogic), nameof(GameLogic.DysonSphereGameTick))]
        private static void AfterSpheres() => MainManager.AfterSpheres();

        [HarmonyPrefix, HarmonyPatch(typeof(ProductionStatistics), nameof(ProductionStatistics.GameTick))]
        private static void BeforeStatistics() => MainManager.StatisticsTick();

        [HarmonyPostfix, HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateVeinCollection))]
        private static void AfterVeinCollection(StationComponent __instance, PlanetFactory factory, int __result)
        {
            if (MainManager.TryGet(factory.index, out var fm)) fm.SetMineral(__instance, __result);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.GameTick))]
        private static void AfterTransport(PlanetTransport __instance) => ShipSplit.MarkDone(__instance.factory.index);

        [HarmonyPostfix, HarmonyPatch(typeof(GameLogic), nameof(GameLogic.TransportWorker))]
        private static void AfterTransportWorker(int threadOrdinal) => ShipSplit.RunChunks(threadOrdinal);

        /// <summary>
        /// The game hands the local planet's lab output on by the factory's position in
        /// GameLogic.factories, which leaving out idle factories shifts; hand it on here.
        /// </summary>
        public static void FixLocalLabOutput()
        {
            GameMain.localPlanet?.factory?.factorySystem.GameTickLabOutputToNext(GameMain.gameTick);
        }
    }
}
