/*
 * One recorded launch: the planet it left, its target (a negative id is a sail to orbit -TargetId,
 * otherwise a rocket to the node key layer << 12 | node id) and the launcher's local position.
 */
using UnityEngine;

namespace PlanetFreeze
{
    public struct ProjectileData
    {
        public int PlanetId;
        public int TargetId;
        public Vector3 LocalPos;
    }
}
