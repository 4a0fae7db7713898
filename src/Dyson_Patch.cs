/*
 * Replays recorded launches on ticks a factory is not simulated: AddBullet sends a sail from its
 * planet to the recorded orbit, AddRocket a rocket to the recorded node. The launch hooks on the
 * game's ejector and silo report every real launch to LaunchHooks; MarkHooks sets
 * EjectorHooked and SiloHooked once both are installed.
 */
using System.Linq;
using HarmonyLib;

namespace PlanetFreeze
{
    public static class Dyson_Patch
    {
        /// <summary>False when the orbit is gone or disabled.</summary>
        public static bool AddBullet(DysonSwarm swarm, in ProjectileData data)
        {
            var orbit = -data.TargetId;
            if (swarm?.orbits == null || orbit <= 0 || orbit >= swarm.orbitCursor || swarm.orbits[orbit].id != orbit || !swarm.orbits[orbit].enabled)
                return false;
            swarm.AddBullet(new SailBullet
            {
                lBegin = data.LocalPos,
                uBegin = GameMain.data.galaxy.astrosData[data.PlanetId].uPos,
                maxt = 1f,
            }, orbit);
            return true;
        }

        /// <summary>
        /// Sends a rocket to the recorded node; once that node wants nothing more, to the node the
        /// sphere picks for this replay number. False when no node wants structure.
        /// </summary>
        public static bool AddRocket(DysonSphere sphere, in ProjectileData data, int idleCount)
        {
            if (sphere == null) return false;
            var layerId = data.TargetId >> 12;
            var layer = layerId > 0 && layerId < sphere.layersIdBased.Length ? sphere.layersIdBased[layerId] : null;
            var nodeId = data.TargetId & 0xFFF;
            var node = layer != null && nodeId < layer.nodeCursor ? layer.nodePool[nodeId] : null;
            if (node == null || node.sp + node.spOrdered >= node.spMax)
                node = sphere.GetAutoNodeCount() > 0 ? sphere.GetAutoDysonNode(idleCount) : null;
            if (node == null) return false;
            sphere.OrderConstructSp(node);
            sphere.AddDysonRocket(new DysonRocket { node = node, planetId = data.PlanetId, maxt = 2f });
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(EjectorComponent), nameof(EjectorComponent.InternalUpdate))]
        private static void AfterEjector(ref EjectorComponent __instance, uint __result)
        {
            if (__result != 0)
                LaunchHooks.OnEjectorFired(__instance.planetId, __instance.localPosN, __instance.orbitId, __instance.runtimeOrbitId);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SiloComponent), nameof(SiloComponent.InternalUpdate))]
        private static void AfterSilo(ref SiloComponent __instance, uint __result)
        {
            if (__result != 0) LaunchHooks.OnSiloFired(__instance.planetId, __instance.localPos, __instance.targetNode);
        }

        internal static void MarkHooks(Harmony harmony)
        {
            LaunchHooks.EjectorHooked = Hooked(harmony, AccessTools.Method(typeof(EjectorComponent), nameof(EjectorComponent.InternalUpdate)));
            LaunchHooks.SiloHooked = Hooked(harmony, AccessTools.Method(typeof(SiloComponent), nameof(SiloComponent.InternalUpdate)));
        }

        private static bool Hooked(Harmony harmony, System.Reflection.MethodBase method) =>
            Harmony.GetPatchInfo(method)?.Postfixes.Any(p => p.owner == harmony.Id) == true;
    }
}
