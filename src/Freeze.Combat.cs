/*
 * Keeps planets awake while combat touches them by giving each planet a timed hold with a reason.
 * Holds come from three places: a scan every ScanPeriod ticks that fingerprints combat-stat hit
 * points per planet, a check for engaged turrets made inside Blocker, and a postfix on lancer
 * assault launches. Blocker returns a text reason the planet must stay awake, or null, and drops
 * expired holds as it reads them. The hold tables are shared under holdLock, while the fingerprint
 * dictionaries are used without a lock.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace PlanetFreeze
{
    public static class FreezeCombat
    {
        /// <summary>
        /// Tick scans only when the tick is a multiple of this, so ticks 0, 60 and 120 scan and
        /// tick 61 returns at once.
        /// </summary>
        public const int ScanPeriod = 60;

        public static void Reset()
        {
            lock (holdLock) { holdUntil.Clear(); holdWhy.Clear(); }
            statSig.Clear();
            statSigNext.Clear();
        }

        public static void Hold(int planetId, long now, string why)
        {
            if (planetId <= 0) return;
            // A later hold overwrites the expiry and reason, so repeated holds extend the wake
            // time instead of stacking.
            lock (holdLock) { holdUntil[planetId] = now + HoldTicks; holdWhy[planetId] = why; }
        }

        public static void Tick(long time)
        {
            if (!Enabled || time % ScanPeriod != 0) return;
            var ss = GameMain.data?.spaceSector?.skillSystem;
            var combat = ss?.combatStats;
            if (combat == null) return;

            statSigNext.Clear();
            var buf = combat.buffer;
            int n = combat.cursor;
            if (buf != null)
                for (int i = 1; i < n && i < buf.Length; i++)
                {
                    ref CombatStat u = ref buf[i];
                    // Buffer slots whose id differs from their index are skipped.
                    if (u.id != i) continue;
                    int astro = u.originAstroId;
                    if (!SpaceSector.IsPlanetAstro(astro)) continue;
                    // Each planet's fingerprint starts at 17 and folds in every stat's id and hp
                    // in buffer order. One stat with id 5 and hp 100 gives 17*1000003 + 655 + 100
                    // = 17000806.
                    long h = statSigNext.TryGetValue(astro, out long p) ? p : 17L;
                    h = h * 1000003L + u.id * 131L + u.hp;
                    statSigNext[astro] = h;
                }
            // A changed or new fingerprint holds the planet. Right after Reset, statSig is empty,
            // so the first scan holds every planet that has stats.
            foreach (var kv in statSigNext)
                if (!statSig.TryGetValue(kv.Key, out long was) || was != kv.Value) { Hold(kv.Key, time, "hit points changed"); HeldByDamage++; }
            // A planet that had stats last scan but has none now is also held.
            foreach (var kv in statSig)
                if (!statSigNext.ContainsKey(kv.Key)) { Hold(kv.Key, time, "hit points changed"); HeldByDamage++; }
            // Swapping reuses both dictionaries; the stale one is cleared at the start of the next
            // Tick.
            var swap = statSig; statSig = statSigNext; statSigNext = swap;
        }

        public static string Blocker(PlanetFactory f, long time)
        {
            if (!Enabled || f == null) return null;
            var ground = f.enemySystem;
            if (ground != null)
            {
                int bases = ground.bases?.count ?? 0, units = ground.units?.count ?? 0, turrets = ground.turrets?.count ?? 0;
                // Ground Dark Fog blocks freezing only while it is present and sets no hold.
                if (bases > 0 || units > 0 || turrets > 0)
                {
                    GroundBlocks++;
                    return $"Dark Fog on the ground ({bases} bases, {turrets} turrets, {units} units)";
                }
            }
            var ds = f.defenseSystem;
            // Engaged turrets set or extend the hold before it is checked, so this same call
            // reports combat.
            if (ds != null && ds.engagingTurretTotalCount > 0) { Hold(f.planetId, time, "turrets engaged"); HeldByTurrets++; }
            lock (holdLock)
            {
                if (holdUntil.Count > 0 && holdUntil.TryGetValue(f.planetId, out long until))
                {
                    if (time < until) return $"combat ({holdWhy[f.planetId]}, awake {until - time} more ticks)";
                    // Expired holds are removed only when their planet is queried here.
                    holdUntil.Remove(f.planetId); holdWhy.Remove(f.planetId);
                }
            }
            return null;
        }

        [HarmonyPatch(typeof(EnemyDFHiveSystem), "LaunchLancerAssault")]
        [HarmonyPostfix]
        private static void AfterLancerAssault(int targetAstroId)
        {
            if (!Enabled || !SpaceSector.IsPlanetAstro(targetAstroId)) return;
            Hold(targetAstroId, GameMain.gameTick, "lancer assault launched at it");
            HeldByAssault++;
        }

        public static string Report() =>
            $"combat: keep awake {(Enabled ? "on" : "off")}, hold {HoldTicks} ticks, planets held now {HeldPlanetCount()}; " +
            $"holds by turrets {HeldByTurrets}, assaults {HeldByAssault}, hit points {HeldByDamage}; " +
            $"ground-Dark-Fog checks failing {GroundBlocks}";

        private static int HeldPlanetCount() { lock (holdLock) return holdUntil.Count; }

        /// <summary>
        /// Enabled is volatile. The counters below are plain fields with no synchronisation.
        /// </summary>
        public static volatile bool Enabled = true;
        public static int HoldTicks = 18000;
        private static readonly Dictionary<int, long> holdUntil = new Dictionary<int, long>();
        private static readonly Dictionary<int, string> holdWhy = new Dictionary<int, string>();
        private static Dictionary<int, long> statSig = new Dictionary<int, long>();
        private static Dictionary<int, long> statSigNext = new Dictionary<int, long>();
        private static readonly object holdLock = new object();
        public static long HeldByTurrets, HeldByAssault, HeldByDamage, GroundBlocks;
    }
}
