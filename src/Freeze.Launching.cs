/*
 * Routes ejector and silo launch events to the FactoryManager registered for that planet in
 * MainManager.Planets, and ignores untracked planets. Every launch is counted, but Dyson data is
 * added only when IsNextIdle is set.
 */
using System;
using UnityEngine;

namespace PlanetFreeze
{
    public static class LaunchHooks
    {
        public static bool EjectorHooked, SiloHooked;
        public static Action<FactoryManager, DysonSwarm, int, long> SailSink;
        public static Action<FactoryManager, DysonSphere, long> RocketSink;
        public static long ReplayedSails, ReplayedRockets;
        public static string ReplayBroken;

        public static void OnEjectorFired(int planetId, Vector3 localPos, int orbitId, int runtimeOrbitId)
        {
            if (!MainManager.Planets.TryGetValue(planetId, out FactoryManager mgr)) return;
            if (mgr.IsNextIdle) mgr.AddDysonData(planetId, -orbitId, in localPos);
            mgr.CountSail(runtimeOrbitId);
        }

        public static void OnSiloFired(int planetId, Vector3 localPos, DysonNode node)
        {
            if (!MainManager.Planets.TryGetValue(planetId, out FactoryManager mgr)) return;
            // The key packs the layer above the low 12 bits of the node id, so layer 2, node 5
            // gives 2<<12 | 5 = 8197.
            if (mgr.IsNextIdle) mgr.AddDysonData(planetId, node.layerId << 12 | node.id & 0xFFF, in localPos);
            mgr.CountRocket();
        }
    }
}
