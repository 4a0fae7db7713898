/*
 * Every EveryTicks logic frames, a prefix on the game's logic frame walks all Dyson spheres. It
 * resets a swarm's bullet cursors to the empty state once every slot handed out has been recycled.
 * SlotsTrimmed and PoolsTrimmed keep running totals of what was reset.
 */
using HarmonyLib;

namespace PlanetFreeze
{
    // Gives a swarm's bullet pool back once every slot below the cursor has been
    // recycled: bulletCursor and bulletRecycleCursor are reset to the state of an
    // empty swarm. This runs every EveryTicks logic frames.
    public static class BulletTrim
    {
        public static volatile bool Enabled = true;
        public static int EveryTicks = 60;
        public static long SlotsTrimmed;
        public static long PoolsTrimmed;

        [HarmonyPrefix, HarmonyPatch(typeof(GameLogic), nameof(GameLogic.LogicFrame))]
        private static void Prefix()
        {
            if (!Enabled) return;
            var gd = GameMain.data;
            if (gd is null || gd.dysonSpheres is null) return;
            // With EveryTicks at 1 or less this runs every frame; at 60 it runs on ticks 0, 60,
            // 120 and so on.
            if (EveryTicks > 1 && GameMain.gameTick % EveryTicks != 0) return;
            Trim(gd.dysonSpheres);
        }

        // No row walk: one compare and one store per swarm, under the swarm's
        // bullet_pool_lock.
        public static int Trim(DysonSphere[] spheres)
        {
            int pools = 0;
            for (int i = 0; i < spheres.Length; i++)
            {
                var sw = spheres[i]?.swarm;
                // A cursor of 1 already means an empty pool. This unlocked test only skips that
                // case cheaply; the test is repeated under the lock.
                if (sw is null || sw.bulletCursor <= 1) continue;
                lock (sw.bullet_pool_lock)
                {
                    // The pool is reset only when the recycle cursor sits just below the cursor.
                    // Example: cursor 41 and recycle cursor 40 add 40 to SlotsTrimmed and leave
                    // cursor 1 and recycle cursor 0.
                    if (sw.bulletCursor <= 1 || sw.bulletCursor - 1 != sw.bulletRecycleCursor) continue;
                    SlotsTrimmed += sw.bulletCursor - 1;
                    sw.bulletCursor = 1;
                    sw.bulletRecycleCursor = 0;
                    PoolsTrimmed++;
                    pools++;
                }
            }
            return pools;
        }
    }
}
