/*
 * Runs one planet factory through the modes Normal, Measuring, Frozen and Shadow, and replays
 * measured rates while the factory is frozen. DecideMode runs each tick and picks the transitions.
 * The tick callbacks (MeasureEnd, then FrozenEnd, FrozenPrepareStats, AddFrozenDysonRequest and
 * FrozenLaunch) only raise the flags PendingFreeze, PendingRestart and PendingWake with
 * PendingDetail. DecideMode acts on those flags at the next decision, so mode changes never happen
 * inside a callback. Structural, tech and sphere signatures taken at freeze are compared later to
 * decide wakes; WriteState and TryRestore carry them through a save. The station hooks keep a
 * per-station StationData pool whose deltas feed both measurement and shadow comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace PlanetFreeze
{
    /// <summary>
    /// Per-factory management state: measures a remote factory, freezes it and replays the measured
    /// rates until something wakes it.
    /// </summary>
    public class FactoryManager
    {
        /// <summary>
        /// sailCounter is indexed by orbit id. CountSail drops orbit 0 and ids of 64 or more, so
        /// only orbits 1 to 63 are ever counted.
        /// </summary>
        public const int MaxLaunchOrbit = 64;
        /// <summary>
        /// Per-orbit sail launches since the last TakeLaunches. Launch hooks increment the entries
        /// with Interlocked and TakeLaunches drains them with Interlocked.Exchange.
        /// </summary>
        private readonly long[] sailCounter = new long[MaxLaunchOrbit];
        private long rocketCounter;
        /// <summary>
        /// Tells TakeLaunches whether anything was counted since its last drain, so an idle tick
        /// skips the walk over all 63 orbit entries.
        /// </summary>
        private volatile bool launchSeen;
        public bool HasEjectors, HasSilos;
        /// <summary>
        /// Ejector signature recorded by TakeSignature. It stays zero unless the factory has
        /// ejectors and launchers are allowed.
        /// </summary>
        private long sigEjectors;
        /// <summary>
        /// Orbit and layer signatures of the sphere at freeze time. LauncherChanged compares
        /// against them, and they are saved and restored with the frozen state.
        /// </summary>
        private long orbitSigAtFreeze, layerSigAtFreeze;
        /// <summary>
        /// Whether the sphere had an auto-build node at freeze time. Silos frozen with no rockets
        /// and no target are re-measured once a target appears.
        /// </summary>
        private bool targetsAtFreeze;
        /// <summary>
        /// Rotating index handed to GetAutoDysonNode. BuildRockets masks it to 30 bits so it never
        /// goes negative, and it is saved so a reload continues the same sequence.
        /// </summary>
        private int rocketIndex;
        /// <summary>
        /// Per-orbit scratch that core.SailStep fills with the sails due this tick. It is
        /// reallocated only when the number of orbits in the frozen rates changes.
        /// </summary>
        private long[] sailDue;
        /// <summary>
        /// Launcher-specific reason why the factory is excluded, set by RecheckBuildings. It is
        /// null when no launcher rule blocks the factory.
        /// </summary>
        private string launcherBlock;
        /// <summary>
        /// Running totals of replayed sails and rockets for this manager. They are logged when a
        /// launching factory wakes.
        /// </summary>
        public long SailsReplayed;
        public long RocketsReplayed;

        public FactoryMode Mode;
        /// <summary>
        /// Null in Normal mode. StartMeasuring creates a new core, DoFreeze freezes it in place,
        /// and TryRestore replaces it with the one read from the save.
        /// </summary>
        public FreezeCore Core;
        public long TicksNormal;
        public long TicksMeasuring;
        public long TicksFrozen;
        /// <summary>
        /// Counts measurements thrown away and restarted because of option, layout or signature
        /// changes.
        /// </summary>
        public int MeasureRestarts;
        /// <summary>
        /// Tick at which the current mode began. The MaxTicks deadline is measured from it, and
        /// TryRestore backdates it by the saved elapsed time.
        /// </summary>
        public long ModeSince;
        /// <summary>
        /// Raised by MeasureEnd inside the tick callback when a window settles. DecideMode clears
        /// it and commits the freeze at its next run.
        /// </summary>
        internal volatile bool PendingFreeze;
        /// <summary>
        /// Raised when MeasureEnd finds the layout no longer matches, or when a window was widened.
        /// MeasureEnd then does nothing until DecideMode restarts the measurement.
        /// </summary>
        internal volatile bool PendingRestart;

        public const int SignaturePeriod = 60;
        public int NoisyFreezes;
        /// <summary>
        /// Current run of consecutive empty ticks per slot during measurement. MeasureEnd folds
        /// each run into the window's MaxEmptyRun.
        /// </summary>
        private long[] measEmptyRun;
        /// <summary>
        /// Period of the slow-window mode; zero means the mode is off. ToNormal, Wake and DoFreeze
        /// reset it to zero.
        /// </summary>
        public int SlowPeriod;
        /// <summary>
        /// Consecutive windows that ended without settling. After UnstableAfter of them, the
        /// slow-window mode may switch on.
        /// </summary>
        public int UnstableFails;
        /// <summary>
        /// Window size multiplier handed to each new FreezeCore. MeasureEnd doubles it up to
        /// MaxWindowMult, and Wake keeps it only for tech, time-cap, option and bank wakes.
        /// </summary>
        public int WindowMult = 1;
        /// <summary>
        /// Entity count at the last building scan. int.MinValue forces the next IsCandidateCore
        /// call to rescan, which is how an option change triggers one.
        /// </summary>
        private int buildingsEntity = int.MinValue;
        /// <summary>
        /// Scratch map of item id to amount, filled by FreezeManager.TakeMined. The map is cleared
        /// after every use.
        /// </summary>
        private readonly Dictionary<int, long> minedBuf = new Dictionary<int, long>();
        /// <summary>
        /// Every item id ever seen in the mined feed. The same set object is handed to each core as
        /// MinedItems, so it keeps growing across measurements.
        /// </summary>
        private readonly HashSet<int> minedSeen = new HashSet<int>();

        /// <summary>
        /// True only when the factory has launch buildings and the Launchers option admits them.
        /// All launcher signatures and checks are skipped otherwise.
        /// </summary>
        private bool LauncherFactory => (HasEjectors || HasSilos) && FreezeManager.Options.Launchers;

        /// <summary>
        /// Called from the launch paths, possibly on worker threads. Launches are counted only
        /// while measuring, so frozen or normal launches never reach a window.
        /// </summary>
        internal void CountSail(int orbit)
        {
            if (Mode != FactoryMode.Measuring) return;
            // Keeps the index inside sailCounter and leaves slot 0 unused.
            if (orbit <= 0 || orbit >= MaxLaunchOrbit) return;
            System.Threading.Interlocked.Increment(ref sailCounter[orbit]);
            launchSeen = true;
        }

        internal void CountRocket()
        {
            if (Mode != FactoryMode.Measuring) return;
            System.Threading.Interlocked.Increment(ref rocketCounter);
            launchSeen = true;
        }

        /// <summary>
        /// Called when a measurement starts, so launches counted before the new window cannot leak
        /// into it.
        /// </summary>
        private void ResetLaunchCounters()
        {
            for (var a = 0; a < MaxLaunchOrbit; a++) System.Threading.Interlocked.Exchange(ref sailCounter[a], 0);
            System.Threading.Interlocked.Exchange(ref rocketCounter, 0);
            launchSeen = false;
        }

        /// <summary>
        /// Moves this tick's launch counts into the current window. The flag is cleared before the
        /// exchanges: a launch counted during the walk either lands in this drain or sets the flag
        /// again for the next one, so no count is lost.
        /// </summary>
        private void TakeLaunches(WindowRecord cur)
        {
            if (!launchSeen) return;
            launchSeen = false;
            // Reading the counter first avoids an interlocked write on every orbit that had no
            // launch.
            for (var a = 1; a < MaxLaunchOrbit; a++)
                if (System.Threading.Interlocked.Read(ref sailCounter[a]) != 0L)
                    cur.AddSails(a, System.Threading.Interlocked.Exchange(ref sailCounter[a], 0L));
            cur.Rockets += System.Threading.Interlocked.Exchange(ref rocketCounter, 0L);
        }

        /// <summary>Hash of the live EM-rail ejector state: cursor plus every live ejector's orbit target
        /// and auto-orbit flag.</summary>
        public static long EjectorSignature(PlanetFactory f)
        {
            var fs = f?.factorySystem;
            var pool = fs?.ejectorPool;
            if (pool == null) return 0;
            // Polynomial hash seeded with the cursor, so adding an ejector at the end changes it
            // even before any entry is mixed. Only live entries (id equal to the slot) contribute
            // their slot, orbit and auto-orbit flag. Equal hashes are strong evidence, but not
            // proof, of an unchanged state.
            long h = (long)fs.ejectorCursor * 1000003;
            for (var i = 1; i < fs.ejectorCursor; i++)
            {
                ref var e = ref pool[i];
                if (e.id != i) continue;
                h = h * 31 + i;
                h = h * 1000003 + e.orbitId;
                h = h * 31 + (e.autoOrbit ? 1 : 0);
            }
            return h;
        }

        /// <summary>Hash of the swarm's orbits: id, enabled flag, radius and plane of each orbit.</summary>
        public static long OrbitSignature(DysonSwarm sw)
        {
            var ar = sw?.orbits;
            if (ar == null) return 0;
            long h = (long)sw.orbitCursor * 1000003;
            // Walks at least the first 31 slots when the array is that long, whatever the cursor.
            // Cursor 3 with length 40 gives 31; cursor 50 with length 40 gives 40. Entries are not
            // filtered by id here, so unused slots are mixed in as well.
            var n = Math.Min(ar.Length, Math.Max(sw.orbitCursor, 31));
            for (var i = 1; i < n; i++)
            {
                var o = ar[i];
                h = h * 31 + o.id;
                h = h * 31 + (o.enabled ? 1 : 0);
                // The radius is scaled by 16 before rounding, so changes under about 1/32 are
                // invisible. The plane normal is compared at a resolution of 1e-5 per component.
                h = h * 1000003 + (long)Math.Round(o.radius * 16);
                h = h * 1000003 + (long)Math.Round(o.up.x * 1e5);
                h = h * 1000003 + (long)Math.Round(o.up.y * 1e5);
                h = h * 1000003 + (long)Math.Round(o.up.z * 1e5);
            }
            return h;
        }

        /// <summary>Hash of the sphere's layers: node, frame and shell cursors per layer plus orbit
        /// radius.</summary>
        public static long LayerSignature(DysonSphere s)
        {
            var ar = s?.layersIdBased;
            if (ar == null) return 0;
            // Seeded with the layer array length. Empty or non-matching slots are skipped, so only
            // live layers and their node, frame and shell cursors are mixed.
            long h = (long)ar.Length * 1000003;
            for (var i = 1; i < ar.Length; i++)
            {
                var ly = ar[i];
                if (ly == null || ly.id != i) continue;
                h = h * 31 + i;
                h = h * 1000003 + ly.nodeCursor;
                h = h * 1000003 + ly.frameCursor;
                h = h * 1000003 + ly.shellCursor;
                // The layer radius is rounded to a whole unit before mixing.
                h = h * 1000003 + (long)Math.Round(ly.orbitRadius);
            }
            return h;
        }

        /// <summary>Whether launching silos have anything to build toward.</summary>
        public static bool HasRocketTarget(DysonSphere s)
            => (s?.autoNodes != null) && s.GetAutoNodeCount() > 0;

        private void TakeLauncherFreezeState()
        {
            // Zeroing the recorded state when launchers do not apply keeps the saved values fixed.
            // LauncherChanged returns early in that case, so these values are never compared.
            if (!LauncherFactory) { orbitSigAtFreeze = 0; layerSigAtFreeze = 0; targetsAtFreeze = false; return; }
            var sph = SafeSphere();
            orbitSigAtFreeze = OrbitSignature(sph?.swarm);
            layerSigAtFreeze = LayerSignature(sph);
            targetsAtFreeze = HasRocketTarget(sph);
        }

        /// <summary>Check while frozen: did anything this factory launches into change since the
        /// freeze?</summary>
        private bool LauncherChanged(out string note)
        {
            note = "";
            // Called from DecideMode only on the factory's once-a-second tick. Ejectors are
            // checked against swarm orbits, silos against sphere layers, then the reappearance of
            // a build target.
            if (!LauncherFactory || Core == null) return false;
            var sph = SafeSphere();
            if (HasEjectors && OrbitSignature(sph?.swarm) != orbitSigAtFreeze)
            { note = "swarm orbits changed (added / removed / enabled / edited)"; return true; }
            if (HasSilos && LayerSignature(sph) != layerSigAtFreeze)
            { note = "sphere layers changed (layers / nodes / frames / shells added or removed)"; return true; }
            // Silos that were idle while measured because nothing was buildable must be measured again
            // once the sphere has something to build.
            if (HasSilos && Core.NumRockets == 0 && !targetsAtFreeze && HasRocketTarget(sph))
            { note = "the sphere has something to build again (silos idle while measured)"; return true; }
            return false;
        }

        /// <summary>Replays a frozen factory's launches once per game tick.</summary>
        internal void FrozenLaunch()
        {
            // Core is read once into a local so the whole tick uses one core, even if another path
            // replaces the field.
            var core = Core;
            if (core == null || !core.HasLaunches) return;
            var sphere = SafeSphere();
            if (sphere == null) return;

            if (core.NumSails != null)
            {
                var sw = sphere.swarm;
                // sailDue is sized to core.NumSails and handed to core.SailStep. Each entry is
                // then read as the whole number of sails due for that orbit this tick.
                if (sailDue == null || sailDue.Length != core.NumSails.Length) sailDue = new long[core.NumSails.Length];
                core.SailStep(sailDue);
                for (var o = 1; o < sailDue.Length; o++)
                {
                    var due = sailDue[o];
                    if (due <= 0) continue;
                    // The target orbit must lie inside both the cursor and the array, hold a live
                    // id and be enabled. Otherwise its sails are dropped and a Dyson wake is
                    // raised, but only when no other wake is pending, so the first reason is kept.
                    if (sw?.orbits == null || o >= sw.orbitCursor || o >= sw.orbits.Length || sw.orbits[o].id != o || !sw.orbits[o].enabled)
                    {
                        if (PendingWake < 0) { PendingDetail = new WakeDetail { Note = $"swarm orbit {o} gone or disabled ({core.SailsPerMinute(o):0.#} sails/min were going there)" }; PendingWake = (int)WakeReason.Dyson; }
                        continue;
                    }
                    // An installed SailSink takes the whole batch; otherwise the sails are built
                    // here with the swarm's own launch maths.
                    if (LaunchHooks.SailSink != null) LaunchHooks.SailSink(this, sw, o, due);
                    else AddSailsToSwarm(sw, o, (int)due);
                    SailsReplayed += due;
                    LaunchHooks.ReplayedSails += due;
                }
            }
            if (core.NumRockets > 0)
            {
                // RocketStep is told whether the sphere has a build target. It returns the rockets
                // due and reports noTarget once the missing target has lasted long enough to wake.
                var n = core.RocketStep(HasRocketTarget(sphere), out var noTarget);
                if (n > 0)
                {
                    var built = LaunchHooks.RocketSink != null ? Sink(sphere, n) : BuildRockets(sphere, n);
                    // Rockets that found no node go back into the bank for the next tick. With 3
                    // due and 1 built, the bank grows by 2.
                    if (built < n) core.RocketBank += n - built;    // retry the rest next tick
                    RocketsReplayed += built;
                    LaunchHooks.ReplayedRockets += built;
                }
                if (noTarget && PendingWake < 0)
                {
                    PendingDetail = new WakeDetail
                    {
                        Note = $"the sphere has nothing to build: no rocket target for {core.NoTargetRun} ticks ({core.RocketsPerMinute:0.#} rockets/min frozen, {core.RocketBank} waiting)",
                    };
                    PendingWake = (int)WakeReason.Dyson;
                }
            }
        }

        /// <summary>Opt-in sink: hand the whole replay to one dispatcher (see <see cref="LaunchHooks.RocketSink"/>).</summary>
        private long Sink(DysonSphere sph, long r) { LaunchHooks.RocketSink(this, sph, r); return r; }

        /// <summary>Appends sails with the swarm's own maths: launch point from the orbit, exit speed and
        /// random spread.</summary>
        private void AddSailsToSwarm(DysonSwarm sw, int orbit, int n)
        {
            // astrosData is indexed by the planet id, and also by that id with its last two digits
            // zeroed (1203 gives 1200), which is used as the star's entry.
            var adt = GameMain.data.galaxy.astrosData;
            var id = factory.planetId;
            var star = id / 100 * 100;
            var starPos = adt[star].uPos;
            var planetPos = adt[id].uPos;
            var orbitDir = (VectorLF3)sw.orbits[orbit].up;
            var radius = sw.orbits[orbit].radius;
            // Launch offset: perpendicular to both the orbit normal and the planet-to-star vector,
            // scaled to the orbit radius.
            var dir = VectorLF3.Cross(orbitDir, starPos - planetPos).normalized * radius;
            // Spread scale from the distance between the planet and the launch point. Above 1 it
            // is compressed logarithmically: 2.0 becomes ln 2 + 1, about 1.69.
            var spread = (starPos + dir - planetPos).magnitude / 5000f * 0.15;
            if (spread > 1.0) spread = Math.Log(spread) + 1.0;
            // Base velocity is perpendicular to the offset within the orbit plane, with magnitude
            // sqrt(gravity / radius).
            var v = VectorLF3.Cross(dir, orbitDir).normalized * Math.Sqrt(sw.dysonSphere.gravity / radius);
            for (var i = 0; i < n; i++)
            {
                // Each sail draws three values from sw.randSeed, so replayed sails move the
                // swarm's random sequence forward just as real launches would.
                var pos = dir + RandomTable.SphericNormal(ref sw.randSeed, spread * 150.0);
                var vel = v + RandomTable.SphericNormal(ref sw.randSeed, spread * 0.48) + RandomTable.SphericNormal(ref sw.randSeed, 0.5);
                DysonSail s;
                s.px = (float)pos.x; s.py = (float)pos.y; s.pz = (float)pos.z;
                s.vx = (float)vel.x; s.vy = (float)vel.y; s.vz = (float)vel.z;
                s.gs = 1f;
                sw.AddSolarSailList(ref s, orbit);
            }
        }

        /// <summary>Builds up to n rockets' worth of nodes directly on the sphere; returns how many were
        /// built.</summary>
        private long BuildRockets(DysonSphere sph, long n)
        {
            long built = 0;
            // Nodes are ordered and constructed while holding the sphere's own mutex, so other
            // code locking dysonSphere_mx sees each node change whole.
            lock (sph.dysonSphere_mx)
            {
                for (long i = 0; i < n; i++)
                {
                    // Building stops early when the sphere runs out of auto nodes or returns no
                    // node. The caller banks the shortfall.
                    if (sph.GetAutoNodeCount() <= 0) break;
                    // The mask keeps the index within 30 bits and non-negative while it wraps.
                    rocketIndex = (rocketIndex + 1) & 0x3fffffff;
                    var node = sph.GetAutoDysonNode(rocketIndex);
                    if (node == null) break;
                    sph.OrderConstructSp(node);
                    sph.ConstructSp(node);
                    built++;
                }
            }
            if (built > 0)
            {
                // Hatred is added for the number actually built. Any exception from that call is
                // swallowed, so built is still returned and counted.
                try { sph.gameData?.spaceSector?.AddHivePlanetHatred(sph.starData.index, factory.planetId, (int)built); } catch { }
            }
            return built;
        }

        /// <summary>Pools currently in a bank refreeze streak long enough to be blocked.</summary>
        public HashSet<long> BlockedPools()
        {
            // A pool counts as blocked once its refreeze streak reaches BlockAfterRefreezes (3).
            var r = new HashSet<long>();
            foreach (var kv in BankRefreezeRun)
                if (kv.Value >= BlockAfterRefreezes) r.Add(kv.Key);
            return r;
        }

        /// <summary>Compact text for the UI and wake reports: which pools are pinned, in which direction,
        /// after how many refreezes. Empty when nothing is blocked.</summary>
        public string BlockedPoolsText()
        {
            var core = Core;
            var parts = new List<string>();
            foreach (var kv in BankRefreezeRun)
            {
                if (kv.Value < BlockAfterRefreezes) continue;
                var ticks = 0L;
                // The over-half-cap tick count comes from the core pool whose key matches. It
                // stays 0 when the core has no pool data or no pool matches.
                if (core?.PoolSlots != null && core.PoolBlocked != null)
                    for (var p = 0; p < core.PoolSlots.Length; p++)
                        if (core.PoolKey(p) == kv.Key) ticks = core.PoolBlockedTicks[p];
                // A pool key packs the item and the direction: key / 2 is the item, and an odd key
                // means out. Key 7 reads as item 3 out; key 6 as item 3 in.
                parts.Add($"item {kv.Key / 2} {((kv.Key % 2) == 1 ? "out" : "in")} ({kv.Value} refreezes, {ticks} ticks over half its cap)");
            }
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>Per-factory mode decision, run every tick; the more expensive checks run once a second,
        /// staggered by factory index.</summary>
        internal void DecideMode(long time, bool isLocal)
        {
            // Comparing against the serial seen last time makes an option change visible for
            // exactly one decision per factory.
            var optionsChanged = configSerialSeen != FreezeManager.ConfigSerial;
            configSerialSeen = FreezeManager.ConfigSerial;
            if (optionsChanged) buildingsEntity = int.MinValue;    // the options decide which buildings exclude

            // (time + Index) % SignaturePeriod is true in exactly one tick of each 60 for any single
            // factory, so its per-second checks are spread over the ticks by its index.
            var checkNow = (time + Index) % SignaturePeriod == 0;
            // The expensive building rescan is allowed only on the factory's per-second tick or
            // right after an option change.
            var candidate = IsCandidate(isLocal, checkNow || optionsChanged, time);
            // The wake request is taken every tick, whatever the mode.
            var layoutWake = FreezeManager.TakeWakeRequest(factory.planetId);

            switch (Mode)
            {
                case FactoryMode.Normal:
                    // A Normal factory that qualifies starts measuring at once. There is no delay
                    // between becoming a candidate and the first window.
                    if (candidate) StartMeasuring(time);
                    break;
                case FactoryMode.Measuring:
                    // Losing candidacy during measurement drops back to Normal and discards the
                    // partial core.
                    if (!candidate) { ToNormal(time); break; }
                    // An option change resets the window size and the slow-window mode.
                    if (optionsChanged) { WindowMult = 1; SlowPeriod = 0; UnstableFails = 0; }
                    // A layout edit reported while measuring is turned into a restart, handled
                    // just below in the same decision.
                    if (LayoutChanged != null) { LayoutChanged = null; PendingRestart = true; }
                    if (optionsChanged || PendingRestart || layoutWake != null) { MeasureRestarts++; StartMeasuring(time); break; }
                    // PendingFreeze was set at the end of a clean window during the tick callback; freeze
                    // here at the next decision.
                    if (PendingFreeze)
                    {
                        PendingFreeze = false;
                        // The factory may have been edited after the window was taken, so re-check the
                        // structural signature before committing.
                        if (SignatureChanged()) { MeasureRestarts++; StartMeasuring(time); }
                        else DoFreeze(time);
                        break;
                    }
                    if (checkNow && SignatureChanged()) { MeasureRestarts++; StartMeasuring(time); }
                    break;
                case FactoryMode.Frozen:
                case FactoryMode.Shadow:
                    if (!candidate)
                    {
                        // Only the local-planet case passes isLocal. The lastFail flags from this
                        // tick's IsCandidate call choose between the combat, building and plain
                        // candidate reasons.
                        Wake(isLocal ? WakeReason.Local : lastFailCombat ? WakeReason.Combat
                                : lastFailBuildings ? WakeReason.Layout : WakeReason.Candidate, time, toNormal: true,
                             detail: new WakeDetail { Note = isLocal ? "local planet"
                                 : lastFailCombat ? NotCandidateReason
                                 : lastFailBuildings ? "ejector / silo / ray receiver built" : "no longer a candidate" });
                        break;
                    }
                    // The first cause that matches wins, in this order: layout request, option
                    // change, pending group wake, layout hook, base tech signature, tech, research
                    // speed, mining, receivers, launch targets, time cap, structural signature.
                    WakeReason? wake = null;
                    var detail = "";
                    var shadow = Mode == FactoryMode.Shadow;
                    // A shadow run never takes the pending wake of the real factory.
                    var groupWake = PendingWake;
                    if (shadow) groupWake = -1;
                    var layoutNote = LayoutChanged;
                    LayoutChanged = null;
                    // A layout request discards any pending group wake, so its own text is
                    // reported instead of PendingDetail.
                    if (layoutWake != null) { wake = WakeReason.Layout; detail = layoutWake; groupWake = -1; }
                    else if (optionsChanged) wake = WakeReason.Config;
                    else if (groupWake >= 0) wake = (WakeReason)groupWake;
                    // A structural edit reported by the layout hooks
                    else if (layoutNote != null) { wake = WakeReason.Layout; detail = layoutNote; }
                    // Tech state, plus the time cap
                    else if (FreezeManager.BaseSig != baseSigAtFreeze) { wake = WakeReason.Tech; detail = "sorter stack / station piler level changed"; }
                    else if (Core.MeasuredHash > 0 && TechWake(out var techDetail)) { wake = WakeReason.Tech; detail = techDetail; }
                    else if (Core.MeasuredHash > 0 && !MatrixLimited && FreezeManager.ResearchSig != researchSigAtFreeze)
                    { wake = WakeReason.Tech; detail = "research speed changed (labs speed-limited)"; }
                    else if (miningSensitive && FreezeManager.MiningSig != miningSigAtFreeze)
                    { wake = WakeReason.Tech; detail = "mining speed / cost changed"; }
                    else if (HasReceivers && FreezeManager.ReceiverSig != receiverSigAtFreeze)
                    { wake = WakeReason.Tech; detail = "ray receiver tech (solar energy loss / ion layer) changed"; }
                    // Dyson sphere targets of the launchers
                    else if (checkNow && LauncherChanged(out var dysonDetail)) { wake = WakeReason.Dyson; detail = dysonDetail; }
                    else if (time - ModeSince >= MaxTicksDeadline((long)Core.Opt.MaxTicks * MaxTicksMult)) wake = WakeReason.MaxTicks;
                    // Entity / station signature mismatch
                    else if (checkNow && SignatureChanged())
                    { wake = WakeReason.Layout;
                      detail = lastSigEjectors ? "ejector orbit setting changed" : "entity / prebuild / station signature changed"; }
                    if (wake != null)
                    {
                        // A pending wake's detail already names what actually changed.
                        var own = groupWake >= 0 && !optionsChanged ? PendingDetail : null;
                        Wake(wake.Value, time, toNormal: false, detail: own ?? new WakeDetail { Note = detail });
                    }
                    break;
            }
        }

        /// <summary>Tick at which a MaxTicks wake is due; staggered by factory index so the wakes for one
        /// time cap do not all land in the same tick.</summary>
        public long MaxTicksDeadline(long maxTicks)
        {
            // Deadlines fall in [maxTicks, 2 * maxTicks). With maxTicks 36000, Index 5 and 10
            // factories, the deadline is 36000 + 36000 * 5 / 10 = 54000.
            var cnt = Math.Max(1, MainManager.Factories.Count);
            return maxTicks + (maxTicks * (Index % cnt)) / cnt;
        }

        /// <summary>Tech while frozen: a changed current tech wakes the factory when the labs were
        /// speed-limited or the matrix point pattern differs; no tech at all wakes it after RegimeTicks.</summary>
        private bool TechWake(out string note)
        {
            // DecideMode calls this once per tick, and only while no earlier wake cause matched,
            // so noTechRun counts consecutive ticks without any tech.
            note = "";
            var t = CurrentTech();
            // Returning to the tech of the freeze also clears the no-tech run.
            if (t == techAtFreeze) { noTechRun = 0; return false; }
            if (t == 0)
            {
                noTechRun++;
                if (noTechRun < Core.Opt.RegimeTicks) return false;
                note = $"no tech researched for {noTechRun} ticks";
                return true;
            }
            noTechRun = 0;
            // When the labs ran below their ceiling, any tech change alters the measured flow, so
            // it wakes. When they were matrix-limited, only a different point pattern wakes.
            if (!MatrixLimited)
            {
                note = $"current tech {techAtFreeze} -> {t} (labs speed-limited)";
                return true;
            }
            if (!FreezeManager.SamePattern(ptsAtFreeze, FreezeManager.CurrentPts))
            {
                note = $"current tech {techAtFreeze} -> {t}: matrix kinds / point pattern differ";
                return true;
            }
            return false;
        }

        /// <summary>Whether the measured rate sits below what the researching labs allow.</summary>
        private static bool IsMatrixLimited(PlanetFactory f, double hashPerTick)
        {
            var fs = f.factorySystem;
            if (fs?.labPool == null) return false;
            var running = 0;
            for (var i = 1; i < fs.labCursor; i++)
                if (fs.labPool[i].id == i && fs.labPool[i].researchMode) running++;
            // The ceiling is the number of researching labs times the tech speed. With 10 labs at
            // speed 2 the cap is 20, and a measured 17 per tick counts as limited because 17 < 18.
            var cap = (double)running * (GameMain.history?.techSpeed ?? 0);
            return running > 0 && hashPerTick < 0.9 * cap;
        }

        /// <summary>Leaves freeze or measurement when freezing is switched off.</summary>
        internal void LeaveFreezeForOff(long time)
        {
            // Frozen and shadow factories go straight to Normal with a Config wake. A measuring
            // factory just drops its window. Normal needs nothing.
            if (Mode == FactoryMode.Frozen || Mode == FactoryMode.Shadow)
                Wake(WakeReason.Config, time, toNormal: true, detail: new WakeDetail { Note = "FreezeMode Off" });
            else if (Mode == FactoryMode.Measuring)
                ToNormal(time);
        }

        // The tech currently being researched (0 = none)
        private static int CurrentTech() => GameMain.history?.currentTech ?? 0;

        private bool IsCandidate(bool isLocal, bool recheckBuildings, long time = 0)
        {
            var c = IsCandidateCore(isLocal, recheckBuildings, time);
            if (c) NotCandidateReason = "";    // a candidate has no standing reason, whichever branch admitted it
            return c;
        }

        private bool IsCandidateCore(bool isLocal, bool recheckBuildings, long time)
        {
            // Both flags are reset first, so DecideMode's wake reason reflects this call only.
            lastFailBuildings = false; lastFailCombat = false;
            // The checks run from cheapest to most expensive. The combat check and the building
            // scan come last, so an early failure skips them.
            if (isLocal) { NotCandidateReason = "local planet"; return false; }
            if (factory?.planet == null || factory.transport == null) { NotCandidateReason = "no factory data"; return false; }
            if (factory.planet.type == EPlanetType.Gas) { NotCandidateReason = "gas giant"; return false; }
            if (FreezeManager.Mode == FreezeMode.Listed && !FreezeManager.Planets.Contains(factory.planetId))
            { NotCandidateReason = "not in FreezePlanets"; return false; }
            if (FreezeManager.IsExcluded(factory.planet))
            { NotCandidateReason = "in FreezeExcludePlanets"; return false; }
            // Combat gate: a planet with combat going on stays real.
            var blocker = FreezeCombat.Blocker(factory, time);
            if (blocker != null) { lastFailCombat = true; NotCandidateReason = blocker; return false; }
            // Building scan is a full pool walk; it only changes when the entity count changes or an
            // option is flipped, so otherwise reuse the last result
            if (buildingsEntity == int.MinValue || (recheckBuildings && factory.entityCount != buildingsEntity))
                RecheckBuildings();
            if (hasExcludedBuildings)
            {
                lastFailBuildings = true;
                // Prefer the launcher verdict: it says what to fix.
                NotCandidateReason = launcherBlock ?? (HasReceivers && !FreezeManager.Options.RayReceivers
                    ? "ray receivers (FreezeRayReceivers off) or ejector / silo"
                    : "EM-rail ejector / vertical launching silo");
                return false;
            }
            return true;
        }

        private void RecheckBuildings()
        {
            // The entity count is recorded before scanning, so the next rescan happens only when
            // it changes or buildingsEntity is reset.
            buildingsEntity = factory.entityCount;
            var opt = FreezeManager.Options;
            hasExcludedBuildings = HasExcludedBuildings(factory, opt.RayReceivers, opt.Launchers,
                out HasReceivers, out HasEjectors, out HasSilos);
            launcherBlock = null;
            // launcherBlock is filled only when launch buildings are what excluded the factory
            // while launchers are allowed. The first failing hook condition names the cause.
            if (!hasExcludedBuildings || !opt.Launchers) return;
            if (HasEjectors || HasSilos)
            {
                if (LaunchHooks.ReplayBroken != null)
                { launcherBlock = $"launch replay failed: {LaunchHooks.ReplayBroken}"; return; }
                if (HasEjectors && !LaunchHooks.EjectorHooked)
                { launcherBlock = "EM-rail ejector: launch hook not installed (another mod changes EjectorComponent.InternalUpdate)"; return; }
                if (HasSilos && !LaunchHooks.SiloHooked)
                { launcherBlock = "vertical launching silo: launch hook not installed"; return; }
            }
        }

        /// <summary>
        /// Neither receivers nor launchers are allowed here, so any ejector, silo or gamma
        /// generator excludes the factory.
        /// </summary>
        public static bool HasExcludedBuildings(PlanetFactory f) => HasExcludedBuildings(f, false, out _);

        /// <summary>allowReceivers lets a factory with ray receivers be frozen.</summary>
        public static bool HasExcludedBuildings(PlanetFactory f, bool allowReceivers, out bool hasReceivers)
            => HasExcludedBuildings(f, allowReceivers, false, out hasReceivers, out _, out _);

        /// <summary>allowLaunchers lets a factory with launch buildings be frozen when the launch hooks
        /// are installed: their sails and rockets are counted during measurement and replayed by
        /// FrozenLaunch.</summary>
        public static bool HasExcludedBuildings(PlanetFactory f, bool allowReceivers, bool allowLaunchers,
            out bool hasReceivers, out bool hasEjectors, out bool hasSilos)
        {
            hasReceivers = false; hasEjectors = false; hasSilos = false;
            var fs = f.factorySystem;
            if (fs != null)
            {
                // Each walk stops at the first live entry; only existence matters.
                for (var i = 1; i < fs.ejectorCursor; i++) if (fs.ejectorPool[i].id == i) { hasEjectors = true; break; }
                for (var i = 1; i < fs.siloCursor; i++) if (fs.siloPool[i].id == i) { hasSilos = true; break; }
                // Launch buildings pass only when launchers are allowed, the replay has not
                // failed, and the hook for that building kind is installed.
                var launchOk = allowLaunchers && LaunchHooks.ReplayBroken == null;
                if (hasEjectors && !(launchOk && LaunchHooks.EjectorHooked)) return true;
                if (hasSilos && !(launchOk && LaunchHooks.SiloHooked)) return true;
            }
            var ps = f.powerSystem;
            // Generators with the gamma flag are the ray receivers. They exclude the factory only
            // when allowReceivers is false, but hasReceivers is always reported.
            if (ps?.genPool != null)
                for (var i = 1; i < ps.genCursor; i++)
                    if (ps.genPool[i].id == i && ps.genPool[i].gamma) { hasReceivers = true; break; }
            return hasReceivers && !allowReceivers;
        }

        /// <summary>The sphere response and generation recorded for the current tick when there are any,
        /// else the live ones.</summary>
        private bool SphereNow(DysonSphere sph, out double coef, out double gen)
        {
            // The recorded values are used only when they were taken in this very tick; RespAt1301
            // of -1 means nothing was recorded. The method returns false only with no record and
            // no sphere, leaving both outputs 0.
            if (RespTick == GameMain.gameTick && RespAt1301 >= 0) { coef = RespAt1301; gen = GenAt1301; return true; }
            if (sph == null) { coef = 0; gen = 0; return false; }
            coef = sph.energyRespCoef;
            gen = sph.energyGenCurrentTick;
            return true;
        }

        /// <summary>Sum of the ray receivers' energy request: capacity divided by the receiver
        /// efficiency, rounded.</summary>
        public long ReceiverRequest()
        {
            var pw = factory.powerSystem;
            if (pw?.genPool == null) return 0;
            // loss is the solar energy loss rate turned into a kept fraction (1 minus the rate).
            // It is 1 when there is no history.
            var loss = 1f - (GameMain.history?.solarEnergyLossRate ?? 0f);
            long sum = 0;
            for (var i = 1; i < pw.genCursor; i++)
            {
                ref var g = ref pw.genPool[i];
                if (g.id != i || !g.gamma) continue;
                // Adding 0.49999999 and truncating rounds to nearest with exact halves going down:
                // 2.5 gives 2 and 2.6 gives 3.
                sum += (long)((double)g.capacityCurrentTick / g.EtaCurrent_Gamma(loss) + 0.49999999);
            }
            return sum;
        }

        private DysonSphere SafeSphere()
        {
            // A failing sphere lookup yields null; callers treat that as no sphere and skip their
            // work for the tick.
            try { return factory.dysonSphere; } catch { return null; }
        }

        /// <summary>Adds the frozen factory's measured Dyson energy request to the sphere.</summary>
        internal void AddFrozenDysonRequest()
        {
            var core = Core;
            if (core == null || core.NumDysonReq == 0) return;
            var sph = SafeSphere();
            if (sph == null) return;
            // Carry turns the measured rate NumDysonReq / Den into this tick's whole amount,
            // keeping its running total in AccDysonReq.
            var v = FreezeCore.Carry(ref core.AccDysonReq, core.NumDysonReq, core.Den);
            sph.energyReqCurrentTick += v;
        }

        /// <summary>Once a second while frozen: wakes a receiver factory when the sphere response or
        /// generation drifted from the frozen values.</summary>
        internal void FrozenDysonCheck(long time)
        {
            var core = Core;
            // Runs only for receiver factories whose frozen core has sphere samples, on the
            // per-second tick, and while no wake is pending. An earlier reason is never
            // overwritten.
            if (!HasReceivers || core == null || core.DysonSamples == 0 || (time + Index) % 60 != 0 || PendingWake >= 0)
                return;
            var sph = SafeSphere();
            if (sph == null) return;
            SphereNow(sph, out var now, out var gen);
            var tol = core.Opt.DysonTol;
            // Relative tolerance with a floor of 0.01. With tol 0.05 and a frozen response of 0.8,
            // the factory wakes once the live response moves more than 0.04.
            bool coefOff = Math.Abs(now - core.AvgDysonCoef) > tol * Math.Max(core.AvgDysonCoef, 0.01);
            // Generation drift counts only when the frozen response was below 0.999 and the frozen
            // generation was positive. With tol 0.05 and 1000 frozen, 1060 live wakes the factory.
            bool genOff = core.AvgDysonCoef < 0.999 && core.AvgDysonGen > 0
                          && Math.Abs(gen / core.AvgDysonGen - 1d) > tol;
            // The detail is set before the wake code, the same order used by the other wake
            // producers in this class.
            if (coefOff || genOff)
                PendingDetail = new WakeDetail
                {
                    Note = $"sphere response {now:0.####} (frozen at {core.AvgDysonCoef:0.####}), generation {gen:0} (frozen at {core.AvgDysonGen:0})",
                };
            if (coefOff || genOff)
                PendingWake = (int)WakeReason.Dyson;
        }

        // ---------------------------------------------------------------------
        // Save integration
        // ---------------------------------------------------------------------

        internal void WriteState(BinaryWriter w, long tick)
        {
            // The field order here must match TryRestore exactly. Launcher fields sit at the end,
            // after the core and the bank streaks.
            w.Write(factory.planetId);
            w.Write(sigEntity); w.Write(sigPrebuild); w.Write(sigStations);
            w.Write(baseSigAtFreeze); w.Write(researchSigAtFreeze); w.Write(miningSigAtFreeze); w.Write(receiverSigAtFreeze);
            w.Write(miningSensitive); w.Write(HasReceivers);
            w.Write(techAtFreeze);
            // The point pattern at freeze time, so a reload compares a changed tech the same way
            w.Write(ptsAtFreeze?.Length ?? -1);
            if (ptsAtFreeze != null) foreach (var p in ptsAtFreeze) w.Write(p);
            w.Write(MatrixLimited);
            // The elapsed time in the mode is stored, not the absolute tick, so TryRestore can
            // rebase it onto the loaded clock.
            w.Write(tick - ModeSince);
            w.Write(noTechRun);
            // Statistics that should survive a save reload
            w.Write(Freezes); w.Write(QuickFreezes); w.Write(WindowMult);
            Core.WriteFrozen(w);
            // Refreeze streaks must survive a reload, otherwise a pinned pool starts over after one.
            w.Write(BankRefreezeRun.Count);
            foreach (var kv in BankRefreezeRun) { w.Write(kv.Key); w.Write(kv.Value); }
            w.Write(HasEjectors); w.Write(HasSilos);
            w.Write(sigEjectors);
            w.Write(orbitSigAtFreeze); w.Write(layerSigAtFreeze);
            w.Write(targetsAtFreeze);
            w.Write(rocketIndex);
        }

        internal bool TryRestore(byte[] blob, long time, long tickShift, out string why)
        {
            why = "";
            try
            {
                // Only a manager that has never measured or frozen since load may take a saved
                // state.
                if (Mode != FactoryMode.Normal || Core != null) { why = "not fresh"; return false; }
                // Every field is read before anything is checked, so a short or corrupt blob ends
                // in the catch as unreadable.
                var r = new BinaryReader(new MemoryStream(blob));
                var pid = r.ReadInt32();
                var sigEnt = r.ReadInt32();
                var sigPre = r.ReadInt32();
                var sigSta = r.ReadInt64();
                var sigBase = r.ReadInt64();
                var sigRes = r.ReadInt64();
                var sigMine = r.ReadInt64();
                var sigRecv = r.ReadInt64();
                var mineSens = r.ReadBoolean();
                var hasRecv = r.ReadBoolean();
                var techAt = r.ReadInt32();
                var ptsN = r.ReadInt32();
                // Bounds the point-pattern length before allocating.
                if (ptsN < -1 || ptsN > MaxLaunchOrbit) throw new InvalidDataException("points");
                int[] pts = null;
                if (ptsN >= 0) { pts = new int[ptsN]; for (var i = 0; i < ptsN; i++) pts[i] = r.ReadInt32(); }
                var matrix = r.ReadBoolean();
                var runTicks = r.ReadInt64();
                var noTech = r.ReadInt32();
                var freezes = r.ReadInt32();
                var quickFreezes = r.ReadInt32();
                var win = r.ReadInt32();
                var core = FreezeCore.ReadFrozen(r, FreezeManager.Options);
                var nBanks = r.ReadInt32();
                // Bounds the streak count before looping.
                if (nBanks < 0 || nBanks > 10000) throw new InvalidDataException("bank refreeze runs");
                var bankRuns = new Dictionary<long, int>();
                for (var i = 0; i < nBanks; i++)
                {
                    var k = r.ReadInt64();
                    bankRuns[k] = r.ReadInt32();
                }
                var hasEj = r.ReadBoolean();
                var hasSi = r.ReadBoolean();
                var sigEj = r.ReadInt64();
                var sigOrbit = r.ReadInt64();
                var sigLayer = r.ReadInt64();
                var sigTargets = r.ReadBoolean();
                var rocket = r.ReadInt32();

                // The live factory must look exactly like the one frozen.
                if (pid != factory.planetId) { why = "other planet"; return false; }
                if (factory.entityCount != sigEnt || factory.prebuildCount != sigPre) { why = $"entities {factory.entityCount}/{sigEnt}, prebuilds {factory.prebuildCount}/{sigPre}"; return false; }
                if (StationSignature(factory.transport) != sigSta) { why = "station signature"; return false; }
                if (!FreezeCore.SameLayout(core.Layout, BuildLayout(), out var deviation)) { why = "layout: " + deviation; return false; }
                if (FreezeManager.BaseSig != sigBase) { why = "history signature (sorter stack / piler)"; return false; }
                // Research speed matters only under the same rule DecideMode uses: labs that were
                // not matrix-limited.
                if (core.MeasuredHash > 0 && !matrix && FreezeManager.ResearchSig != sigRes) { why = "history signature (research speed, labs speed-limited)"; return false; }
                if (mineSens && FreezeManager.MiningSig != sigMine) { why = "mining signature"; return false; }
                if (hasRecv && FreezeManager.ReceiverSig != sigRecv) { why = "receiver signature"; return false; }
                // Every per-factory eligibility rule, not just the entity walk.
                var isLocal = GameMain.localPlanet?.factory == factory;
                // IsCandidate may rescan buildings, which refreshes HasReceivers, HasEjectors and
                // HasSilos before they are compared just below.
                if (!IsCandidate(isLocal, true)) { why = "not a candidate"; return false; }
                if (hasRecv != HasReceivers) { why = "receivers"; return false; }
                if (hasEj != HasEjectors || hasSi != HasSilos) { why = "ejectors / silos"; return false; }
                // Launch targets must match the live factory too.
                if (LauncherFactory)
                {
                    var sph = SafeSphere();
                    if (HasEjectors && EjectorSignature(factory) != sigEj) { why = "ejector orbit settings"; return false; }
                    if (HasEjectors && OrbitSignature(sph?.swarm) != sigOrbit) { why = "swarm orbits"; return false; }
                    if (HasSilos && LayerSignature(sph) != sigLayer) { why = "sphere layers"; return false; }
                    if (HasSilos && core.NumRockets == 0 && !sigTargets && HasRocketTarget(sph)) { why = "sphere has something to build again"; return false; }
                }
                // MinedItems must be set before WindowsBalanced, which runs on the restored
                // windows.
                core.MinedItems = minedSeen;
                // An unbalanced restored window rejects the state when the freeze was low-flow or
                // when the balance gate option is on.
                if (!core.WindowsBalanced(core.Recent, out var balReason) && (core.LowFlowFreeze || core.Opt.BalanceGate))
                { why = (core.LowFlowFreeze ? "low-flow freeze" : "freeze") + " not steady: " + balReason; return false; }

                Core = core;
                Mode = FactoryMode.Frozen;
                // Backdating keeps the time cap running from the original freeze. With time 5000
                // and runTicks 1200, ModeSince becomes 3799.
                ModeSince = time - 1 - runTicks;
                baseSigAtFreeze = sigBase; researchSigAtFreeze = sigRes; miningSigAtFreeze = sigMine; receiverSigAtFreeze = sigRecv;
                miningSensitive = mineSens; techAtFreeze = techAt; ptsAtFreeze = pts; MatrixLimited = matrix;
                noTechRun = noTech;
                Freezes = freezes;
                QuickFreezes = quickFreezes;
                WindowMult = win;
                BankRefreezeRun.Clear();
                foreach (var kv in bankRuns) BankRefreezeRun[kv.Key] = kv.Value;
                Core.BlockedPoolKeys = BlockedPools();
                // Re-records the live structural signatures, which the checks above already showed
                // to match the saved ones.
                TakeSignature();
                orbitSigAtFreeze = sigOrbit; layerSigAtFreeze = sigLayer; targetsAtFreeze = sigTargets;
                rocketIndex = rocket;
                // Marks the current options as seen, so the next DecideMode does not take them for
                // a change and wake with Config.
                configSerialSeen = FreezeManager.ConfigSerial;
                PendingWake = -1; PendingFreeze = false; PendingRestart = false; PendingDetail = null;
                EnsureStationDataPoolSize(factory.transport.stationCursor);
                RestoredFromFile++;
                PowerWarmup = 1;
                MinerCatchUp = true;
                return true;
            }
            catch (Exception e)
            {
                why = "unreadable: " + e.Message;
                return false;
            }
        }

        private void StartMeasuring(long time)
        {
            // Each measurement starts with a new core built from the live station layout and the
            // current window multiplier.
            Core = new FreezeCore(BuildLayout(), FreezeManager.Options, WindowMult);
            Core.MinedItems = minedSeen;
            measEmptyRun = new long[Core.Layout.SlotCount];
            // Shadow runs belong to a frozen core and are flushed and dropped before the new one
            // takes over.
            StopShadows();
            Mode = FactoryMode.Measuring;
            ModeSince = time;
            PendingFreeze = false; PendingRestart = false; PendingWake = -1;
            // Drain this factory's mining register so the measurement starts from its own clock
            FreezeManager.TakeMined(factory.index, null);
            ResetLaunchCounters();
            // With UnstableAfter 0, the slow-window mode is on from the first window instead of
            // after failures.
            if (Core.Opt.UnstableAfter == 0 && SlowPeriod <= 1 && SlowPeriodSetting(Core.Opt) > 1)
                SlowPeriod = SlowPeriodSetting(Core.Opt);
            // The structural baseline is taken at the start, so SignatureChanged compares against
            // the factory as it was measured.
            TakeSignature();
            EnsureStationDataPoolSize(factory.transport.stationCursor);
        }

        /// <summary>Leaves measurement or freeze and runs the factory normally.</summary>
        private void ToNormal(long time)
        {
            // Drops the core, so all replay callbacks return early until the next measurement.
            StopShadows();
            SlowPeriod = 0;
            UnstableFails = 0;
            Mode = FactoryMode.Normal;
            ModeSince = time;
            Core = null;
            PendingFreeze = false; PendingRestart = false; PendingWake = -1;
        }

        private void DoFreeze(long time)
        {
            SlowPeriod = 0;
            UnstableFails = 0;
            // Item ids of this factory's production statistics
            var statItems = new int[1];
            var st = GameMain.data?.statistics?.production;
            if (st?.factoryStatPool != null && Index < st.factoryStatPool.Length && st.factoryStatPool[Index] != null)
            {
                var fs = st.factoryStatPool[Index];
                statItems = new int[Math.Max(1, fs.productCursor)];
                for (var j = 1; j < fs.productCursor; j++) statItems[j] = fs.productPool[j]?.itemId ?? 0;
            }
            Core.Freeze(statItems);
            MinerCatchUp = true;
            if (Core.QuickFrozen) QuickFreezes++;
            if (Core.NoisyFreeze) NoisyFreezes++;
            // A full measurement resets the time-cap multiplier. A quick refreeze right after a
            // MaxTicks wake doubles it, capped by MaxTicksBackoff. With backoff 8 the multiplier
            // runs 1, 2, 4, 8, 8.
            if (!Core.QuickFrozen) MaxTicksMult = 1;
            else if (lastWakeReason == WakeReason.MaxTicks)
                MaxTicksMult = Math.Min(MaxTicksMult * 2, Math.Max(1, Core.Opt.MaxTicksBackoff));
            // Pool refreeze streaks: a quick refreeze extends the streak, anything else resets it.
            if (bankWakePool >= 0)
            {
                BankRefreezeRun.TryGetValue(bankWakePool, out var runP);
                BankRefreezeRun[bankWakePool] = Core.QuickFrozen ? runP + 1 : 0;
                bankWakePool = -1;
            }
            Core.BlockedPoolKeys = BlockedPools();
            Mode = FactoryMode.Frozen;
            // In shadow mode the factory is marked Shadow instead of Frozen, and the model
            // variants start from this frozen core.
            if (FreezeManager.Shadow) { Mode = FactoryMode.Shadow; StartShadows(); }
            ModeSince = time;
            Freezes++;
            // Tech state for the next wake's comparisons
            techAtFreeze = CurrentTech();
            ptsAtFreeze = FreezeManager.CurrentPts;
            receiverSigAtFreeze = FreezeManager.ReceiverSig;
            noTechRun = 0;
            // The measured hash per tick is MeasuredHash / Den / CurrentRefPts. It is tested
            // against the lab ceiling only when both the hash and the reference points are
            // positive.
            MatrixLimited = Core.MeasuredHash > 0 && FreezeManager.CurrentRefPts > 0
                            && IsMatrixLimited(factory, (double)Core.MeasuredHash / Core.Den / FreezeManager.CurrentRefPts);
            baseSigAtFreeze = FreezeManager.BaseSig;
            researchSigAtFreeze = FreezeManager.ResearchSig;
            miningSigAtFreeze = FreezeManager.MiningSig;
            miningSensitive = IsMiningSensitive(factory);
            // Records the swarm and sphere state that LauncherChanged later compares.
            TakeLauncherFreezeState();
            if (Core.HasLaunches)
                Log.Info($"PlanetFreeze: {factory.planetId} frozen with launches: {Core.LaunchText()}");
            PendingWake = -1;
            PendingDetail = null;
        }

        /// <summary>Whether the factory has miners, whose output depends on the mining tech.</summary>
        public static bool IsMiningSensitive(PlanetFactory f)
        {
            var fs = f.factorySystem;
            if (fs != null)
                for (var i = 1; i < fs.minerCursor; i++)
                    if (fs.minerPool[i].id == i) return true;
            return false;
        }

        /// <summary>Slow-window period: the game's update period when above one, else the configured
        /// UnstableN.</summary>
        public static int SlowPeriodSetting(FreezeOptions o)
            => MainManager.UpdatePeriod > 1 ? MainManager.UpdatePeriod : o.UnstableN;

        /// <summary>Leaving <c>Frozen</c> hands back to <c>Measuring</c> (or to <c>Normal</c> when
        /// toNormal is set). Tech, time-cap, option and bank wakes keep the window size and may try a
        /// quick refreeze against the previous measurement.</summary>
        private void Wake(WakeReason reason, long time, bool toNormal, WakeDetail detail = null)
        {
            // Wakes is indexed by the WakeReason value; LastWakes keeps only the five most recent
            // details.
            Wakes[(int)reason]++;
            LastWake = $"{reason} @{time}";
            lastWakeReason = reason;
            detail = detail ?? new WakeDetail();
            detail.Reason = reason;
            detail.Tick = time;
            LastWakes.Add(detail);
            if (LastWakes.Count > WakeHistory) LastWakes.RemoveAt(0);
            PendingDetail = null;
            SlowPeriod = 0;
            UnstableFails = 0;
            // Station deltas gathered while frozen are cleared so they cannot count toward the
            // next measurement.
            ClearStationDeltas();
            var oldCore = Core;
            // Only a core that actually froze (rates present) counts as frozen for the carry and
            // quick-refreeze rules.
            var wasFrozen = (Mode == FactoryMode.Frozen || Mode == FactoryMode.Shadow) && oldCore?.NumCount != null;
            // A wake from a frozen state carries its window size into the next measurement
            var carry = wasFrozen
                        && !toNormal && (reason == WakeReason.Tech || reason == WakeReason.MaxTicks
                            || reason == WakeReason.Config || reason == WakeReason.Bank);
            // The carried multiplier is clamped to the current MaxWindowMult, since the option may
            // have dropped.
            WindowMult = carry ? Math.Max(1, Math.Min(oldCore.WindowMult, FreezeManager.Options.MaxWindowMult)) : 1;
            if (wasFrozen && oldCore.HasLaunches)
                Log.Info($"PlanetFreeze: {factory.planetId} (launches) woke: {detail}; replayed so far sails {SailsReplayed}, rockets {RocketsReplayed}");
            // A bank wake hands the pool found by FrozenEnd to DoFreeze's streak logic; any other
            // reason clears it.
            bankWakePool = reason == WakeReason.Bank ? pendingBankPool : -1;
            pendingBankPool = -1;
            // Any non-bank wake ends every pool streak, so only consecutive bank refreezes can
            // block a pool.
            if (reason != WakeReason.Bank) BankRefreezeRun.Clear();
            StopShadows();
            if (toNormal) ToNormal(time);
            else
            {
                StartMeasuring(time);
                // A quick refreeze is tried only from a real freeze and only for tech, time-cap,
                // option or bank wakes. SetQuickRef decides whether the old core can serve as
                // reference, and its second argument says whether the wake was tech.
                if (wasFrozen && Core.Opt.QuickRefreeze
                    && (reason == WakeReason.Tech || reason == WakeReason.MaxTicks
                        || reason == WakeReason.Config || bankWakePool >= 0)
                    && Core.SetQuickRef(oldCore, reason == WakeReason.Tech))
                {
                    QuickTried++;
                    // A low-flow reference starts the new measurement in slow-window mode right
                    // away.
                    if (oldCore.LowFlowFreeze && SlowPeriodSetting(Core.Opt) > 1)
                        SlowPeriod = SlowPeriodSetting(Core.Opt);
                }
            }
        }

        private SlotLayout BuildLayout()
        {
            var tr = factory.transport;
            var stationList = new List<int>();
            var veinList = new List<bool>();
            var itemsList = new List<int[]>();
            var maxList = new List<int[]>();
            var outputBeltList = new List<bool>();
            var portsList = new List<bool[]>();
            // Only live stations with storage enter the layout, the same filter StationSignature
            // and MeasureEnd rely on.
            for (var i = 1; i < tr.stationCursor; i++)
            {
                var sc = tr.stationPool[i];
                if (sc == null || sc.id != i || sc.storage == null) continue;
                stationList.Add(i);
                veinList.Add(sc.isVeinCollector);
                var items = new int[sc.storage.Length];
                var maxs = new int[sc.storage.Length];
                for (var j = 0; j < items.Length; j++)
                {
                    items[j] = sc.storage[j].itemId;
                    maxs[j] = sc.storage[j].max;
                }
                itemsList.Add(items);
                maxList.Add(maxs);
                // Belt ports: an output belt marks the station, an input belt marks the storage slot it
                // feeds.
                var hasOutputBelt = false;
                var ports = new bool[sc.storage.Length];
                if (sc.slots != null)
                {
                    foreach (var slot in sc.slots)
                    {
                        if (slot.beltId <= 0) continue;
                        if (slot.dir == IODir.Output) hasOutputBelt = true;
                        else if (slot.dir == IODir.Input && slot.storageIdx >= 1
                                 && slot.storageIdx - 1 < ports.Length) ports[slot.storageIdx - 1] = true;
                    }
                }
                outputBeltList.Add(hasOutputBelt);
                portsList.Add(ports);
            }
            var layout = SlotLayout.Build(stationList, veinList, itemsList, maxList);
            layout.SetPorts(outputBeltList, portsList);
            return layout;
        }

        public static long StationSignature(PlanetTransport t)
        {
            // Seeded with the cursor and walked in slot order. Missing stations mix a constant, so
            // one removed in the middle still shifts every later contribution.
            long h = t.stationCursor * 1000003L;
            for (var i = 1; i < t.stationCursor; i++)
            {
                var sc = t.stationPool[i];
                if (sc == null || sc.id != i || sc.storage == null) { h = h * 31 + 7; continue; }
                h = h * 31 + i;
                h = h * 31 + (sc.isVeinCollector ? 1 : 0);
                for (var j = 0; j < sc.storage.Length; j++)
                {
                    h = h * 1000003 + sc.storage[j].itemId;
                    h = h * 31 + sc.storage[j].max;
                    // Local and remote logic are packed into one value as local * 4 + remote.
                    h = h * 31 + ((int)sc.storage[j].localLogic * 4 + (int)sc.storage[j].remoteLogic);
                }
            }
            return h;
        }

        private void TakeSignature()
        {
            sigEntity = factory.entityCount;
            sigPrebuild = factory.prebuildCount;
            sigStations = StationSignature(factory.transport);
            sigEjectors = HasEjectors && LauncherFactory ? EjectorSignature(factory) : 0;
        }

        private bool SignatureChanged()
        {
            // lastSigEjectors tells DecideMode whether the ejector orbit settings were the cause,
            // so it can word the wake detail.
            lastSigEjectors = false;
            if (factory.entityCount != sigEntity) return true;
            if (factory.prebuildCount != sigPrebuild) return true;
            if (StationSignature(factory.transport) != sigStations) return true;
            if (HasEjectors && LauncherFactory && EjectorSignature(factory) != sigEjectors)
            { lastSigEjectors = true; return true; }
            return false;
        }

        private bool lastSigEjectors;

        // ---------------------------------------------------------------------
        // Per-tick replay
        // ---------------------------------------------------------------------

        // Reusable per-station scratch, so the steady state stays allocation free
        private StationComponent[] fzStations;
        private StationData[] fzDatas;
        private long[] fzCounts, fzInc, fzApplied, fzAppliedInc;

        /// <summary>
        /// Created on first use. ConcurrentBag lets AddDysonData be called from several threads;
        /// DysonCollectEnd drains it into dysonList.
        /// </summary>
        private ConcurrentBag<ProjectileData> dysonBag;
        private int idleCount;
        private readonly List<ProjectileData> dysonList = new List<ProjectileData>();
        /// <summary>
        /// Energy request gathered for this tick. DysonBeforeTick zeroes it, DysonIdleTick adds it
        /// to the sphere, and MeasureEnd uses it for factories without receivers.
        /// </summary>
        public long EnergyReqCurrentTick;

        /// <summary>
        /// The buffer is reused while the station count is unchanged, so the per-tick paths do not
        /// allocate.
        /// </summary>
        private StationComponent[] StationBuffer(int n)
            => fzStations != null && fzStations.Length == n ? fzStations : (fzStations = new StationComponent[n]);

        private StationData[] DataBuffer(int n)
            => fzDatas != null && fzDatas.Length == n ? fzDatas : (fzDatas = new StationData[n]);

        /// <summary>Items whose production or consumption registers are left out of the measurement and
        /// held at zero while frozen.</summary>
        private static bool ExcludedProd(int id) => id == 11901 || id == 11902 || id == 11903;
        /// <summary>
        /// Consumption side of the exclusions. PrepareStatsFor and PrepareStatsSlow zero the same
        /// registers while frozen.
        /// </summary>
        private static bool ExcludedCons(int id) => id == 1210 || id == 11901;

        internal void MeasureEnd(FactoryProductionStat stat, bool idle = false)
        {
            var core = Core;
            // Once a restart is pending, the window is not fed until DecideMode starts a fresh
            // measurement.
            if (core == null || PendingRestart) return;
            var lay = core.Layout;
            var cur = core.Current;
            var tr = factory.transport;

            // Station walk in layout order
            var scs = StationBuffer(lay.StationCount);
            var sds = DataBuffer(lay.StationCount);
            for (var s = 0; s < lay.StationCount; s++)
            {
                var id = lay.StationIds[s];
                var sc = id < tr.stationCursor ? tr.stationPool[id] : null;
                var data = stationDataPool != null && id < stationDataPool.Length ? stationDataPool[id] : null;
                // A station or its data that vanished mid-measurement invalidates the layout, so
                // the measurement restarts.
                if (sc == null || sc.storage == null || data == null) { PendingRestart = true; return; }
                scs[s] = sc; sds[s] = data;
                // On normal ticks warpers always count and minerals count for layout vein
                // collectors. On idle ticks only one counts: minerals when the live station
                // collects and has some, warpers otherwise.
                if (!idle)
                {
                    cur.Warp[s] += data.deltaWarperCount;
                    if (lay.VeinCollector[s]) cur.Mineral[s] += data.MineralCount;
                }
                else if (sc.isVeinCollector && data.MineralCount > 0) cur.Mineral[s] += data.MineralCount;
                else cur.Warp[s] += data.deltaWarperCount;
            }

            for (var j = 0; j < lay.SlotCount; j++)
            {
                var sc = scs[lay.SlotStation[j]];
                var data = sds[lay.SlotStation[j]];
                var ix = lay.StoreIndex[j];
                // A storage index past the live arrays means the station was rebuilt, so the
                // measurement restarts.
                if (ix >= sc.storage.Length || ix >= data.deltaCount.Length) { PendingRestart = true; return; }
                cur.Count[j] += data.deltaCount[ix];
                cur.Inc[j] += data.deltaInc[ix];
                // Positive deltas are also summed separately as inflow, with their inc.
                if (data.deltaCount[ix] > 0) { cur.InCount[j] += data.deltaCount[ix]; cur.InInc[j] += data.deltaInc[ix]; }
                var v = sc.storage[ix].count;
                // Level statistics per slot per tick: a sample, ticks at or above max, ticks at or
                // below zero, and the longest empty run. Empty for three ticks, then 5 items,
                // gives runs 1, 2, 3, 0 and a MaxEmptyRun of 3.
                cur.Sample(j, v);
                if (v >= lay.Max[j]) cur.FullTicks[j]++;
                if (v <= 0) cur.EmptyTicks[j]++;
                if (measEmptyRun != null && j < measEmptyRun.Length)
                {
                    measEmptyRun[j] = v <= 0 ? measEmptyRun[j] + 1 : 0;
                    if (measEmptyRun[j] > cur.MaxEmptyRun[j]) cur.MaxEmptyRun[j] = measEmptyRun[j];
                }
            }

            if (stat != null)
            {
                var pc = stat.productCursor;
                cur.EnsureStat(pc);
                var arr = stat.productPool;
                // The index-to-item map is rebuilt only when the product cursor changes.
                if (core.StatItemIds == null || core.StatItemIds.Length != pc)
                {
                    var si = new int[pc];
                    for (var i = 1; i < pc; i++) si[i] = arr[i]?.itemId ?? 0;
                    core.StatItemIds = si;
                }
                var prod = stat.productRegister;
                var con = stat.consumeRegister;
                for (var i = 1; i < pc; i++)
                {
                    // The registers are indexed by item id, while the window arrays are indexed by
                    // statistics slot.
                    var id = arr[i].itemId;
                    if (!ExcludedProd(id)) cur.Prod[i] += prod[id];
                    if (!ExcludedCons(id)) cur.Cons[i] += con[id];
                }
                // Directly mined items are taken out of the production register.
                if (FreezeManager.TakeMined(factory.index, minedBuf))
                {
                    var index = stat.productIndices;
                    foreach (var kv in minedBuf)
                    {
                        minedSeen.Add(kv.Key);
                        var ix = index != null && kv.Key > 0 && kv.Key < index.Length ? index[kv.Key] : 0;
                        if (ix > 0 && ix < pc && !ExcludedProd(kv.Key)) cur.Prod[ix] -= kv.Value;
                    }
                    minedBuf.Clear();
                }
                // Power slots 0 to 5 hold generation, consumption, charge, discharge, hash times
                // the reference points, and the last power register. PrepareStatsFor reads them
                // back in the same order.
                cur.Power[0] += stat.powerGenRegister;
                cur.Power[1] += stat.powerConRegister;
                cur.Power[2] += stat.powerChaRegister;
                cur.Power[3] += stat.powerDisRegister;
                // Hash is scaled by the current reference points, and the replay divides by them,
                // so a change of points between measuring and replay is accounted for.
                cur.Power[4] += stat.hashRegister * FreezeManager.CurrentRefPts;
                cur.Power[5] += stat.powerExpRegister;
            }

            // Dyson request
            long recvReq;
            // Without receivers the tick's collected request is used. Otherwise the priority is a
            // value measured this tick, then on idle ticks the last known value, then a fresh sum
            // over the receivers.
            if (!HasReceivers) recvReq = EnergyReqCurrentTick;
            else if (MeasuredReceiverReq >= 0) { recvReq = MeasuredReceiverReq; LastReceiverReq = recvReq; }
            else if (idle) recvReq = LastReceiverReq >= 0 ? LastReceiverReq : EnergyReqCurrentTick;
            else recvReq = ReceiverRequest();
            cur.DysonReq += recvReq;
            // Reset so a measured value is used for one tick only.
            MeasuredReceiverReq = -1;
            // Sphere response and generation, for the receiver drift checks during freeze
            if (HasReceivers)
            {
                var sph = SafeSphere();
                if (SphereNow(sph, out var cOf, out var gOf))
                {
                    cur.DysonCoefSum += cOf;
                    cur.DysonGenSum += gOf;
                    cur.DysonSamples++;
                }
            }

            // Launches counted this tick go into the window
            TakeLaunches(cur);
            // Read before EndTick, which moves the window position forward.
            var lastTick = core.TickInWindow == core.Window - 1;
            var quick = core.QuickRef != null;
            var done = core.EndTick();
            // A quick reference that EndTick dropped with a reason counts as a failed quick
            // refreeze.
            if (quick && core.QuickRef == null && core.QuickRefusedWhy != null) { QuickFailed++; LastQuickFail = core.QuickRefusedWhy; }
            // done means the windows settled; the freeze itself waits for DecideMode.
            if (done)
            {
                // Do not flip the mode here (we are inside the tick callback)
                PendingFreeze = true;
                UnstableFails = 0;
                return;
            }

            // A window that did not settle may switch to the slow-window mode or double the window
            // size; either restarts the measurement.
            if (lastTick && core.Recent.Count >= core.Opt.StableWindows)
            {
                var widened = false;
                if (++UnstableFails >= core.Opt.UnstableAfter && SlowPeriod == 0
                    && SlowPeriodSetting(core.Opt) > 1) { SlowPeriod = SlowPeriodSetting(core.Opt); widened = true; }
                if (core.FailStreak >= core.Opt.GrowAfter && WindowMult * 2 <= core.Opt.MaxWindowMult)
                { WindowMult *= 2; widened = true; }
                if (widened) PendingRestart = true;
            }
        }

        /// <summary>Per-tick frozen replay: warpers and slot counts from the frozen rates, then any wake
        /// the step or the throttle check reports.</summary>
        internal void FrozenEnd()
        {
            var core = Core;
            // Nothing is replayed until the core holds frozen rates.
            if (core == null || core.NumCount == null) return;
            var slow = FreezeManager.SlowPath;
            // Built on first use after a freeze or restore.
            if (core.ActiveSlots == null) core.BuildActiveSlots();
            var lay = core.Layout;
            var tr = factory.transport;
            var scs = StationBuffer(lay.StationCount);
            for (var s = 0; s < lay.StationCount; s++)
            {
                var id = lay.StationIds[s];
                var sc = id < tr.stationCursor ? tr.stationPool[id] : null;
                // A vanished station raises a Layout wake and stops before any slot changes, so no
                // partial replay happens.
                if (sc == null || sc.storage == null)
                {
                    if (PendingWake < 0)
                    {
                        PendingDetail = new WakeDetail { StationId = id, Note = "station gone" };
                        PendingWake = (int)WakeReason.Layout;
                    }
                    return;
                }
                scs[s] = sc;
                // The fast path skips stations with no warper rate and nothing accumulated.
                if (slow || core.NumWarp[s] != 0 || core.AccWarp[s] != 0)
                {
                    var warp = FreezeCore.Carry(ref core.AccWarp[s], core.NumWarp[s], core.Den);
                    // Warpers are clamped to free room or to the stock on hand. With max 60, count
                    // 55 and 8 due, only 5 are added; the rest of the amount is not carried.
                    if (warp > 0) warp = Math.Min(warp, (long)Math.Max(0, sc.warperMaxCount - sc.warperCount));
                    else if (warp < 0) warp = Math.Max(warp, -(long)Math.Max(0, sc.warperCount));
                    if (warp != 0) sc.warperCount += (int)warp;
                }
            }
            var n = lay.SlotCount;
            if (fzCounts == null || fzCounts.Length != n)
            {
                fzCounts = new long[n]; fzInc = new long[n]; fzApplied = new long[n]; fzAppliedInc = new long[n];
            }
            for (var j = 0; j < n; j++)
            {
                var sc = scs[lay.SlotStation[j]];
                var ix = lay.StoreIndex[j];
                // A slot whose item changed wakes the factory before Step runs, keeping the old
                // rates off the new item.
                if (ix >= sc.storage.Length || sc.storage[ix].itemId != lay.ItemId[j])
                {
                    if (PendingWake < 0)
                    {
                        PendingDetail = new WakeDetail
                        {
                            StationId = lay.StationIds[lay.SlotStation[j]], Slot = ix,
                            ItemId = ix < sc.storage.Length ? sc.storage[ix].itemId : 0,
                            Note = "slot item was " + lay.ItemId[j],
                        };
                        PendingWake = (int)WakeReason.Layout;
                    }
                    return;
                }
                fzCounts[j] = sc.storage[ix].count;
                fzInc[j] = sc.storage[ix].inc;
            }
            // Step reads live counts and inc, writes the changes to apply, and returns a wake
            // reason with the offending slot. The fast path passes only the stepping slots.
            var wake = core.Step(fzCounts, fzInc, fzApplied, fzAppliedInc, slow ? null : core.StepSlots, out var slot);
            for (var j = 0; j < n; j++)
            {
                var sc = scs[lay.SlotStation[j]];
                var ix = lay.StoreIndex[j];
                // In the fast path only active slots are written back; the slow path writes every
                // slot.
                if (slow || core.IsActiveSlot[j])
                {
                    sc.storage[ix].count += (int)fzApplied[j];
                    sc.storage[ix].inc += (int)fzAppliedInc[j];
                }
                // inc never goes below zero, whatever the applied change.
                if (sc.storage[ix].inc < 0) sc.storage[ix].inc = 0;
            }
            WakeDetail detail = null;
            var reason = -1;
            if (wake != null)
            {
                reason = (int)wake.Value;
                string note;
                if (wake.Value == WakeReason.Bank && core.Opt.Model == FreezeModel.F)
                {
                    note = $"activity a {core.Adapt:0.###} below {core.Opt.AdaptWakeLow} for {core.AdaptLowRun} ticks (steps down {core.AdaptDownSteps}, up {core.AdaptUpSteps})"
                           + (slot >= 0 ? $"; {(core.EffNum[slot] > 0 ? "output undeliverable" : "input missing")}: bank {core.Bank[slot]} cap {core.Cap[slot]}" : "");
                }
                else if ((core.Opt.Model == FreezeModel.G || core.Opt.Model == FreezeModel.H)
                         && slot >= 0 && core.PoolOf != null && core.PoolOf[slot] >= 0 && wake.Value != WakeReason.Regime)
                {
                    note = core.PoolText(slot, fzCounts);
                    if (wake.Value == WakeReason.Bank)
                    {
                        // The pool that woke: the outflow pool when its bank is past half its cap
                        var pool = core.PoolOutOf[slot] >= 0 && 2L * Math.Abs(core.PoolBank[core.PoolOutOf[slot]]) >= core.PoolCap[core.PoolOutOf[slot]]
                            ? core.PoolOutOf[slot] : core.PoolOf[slot];
                        // Kept until Wake, which hands it to DoFreeze's streak logic.
                        pendingBankPool = core.PoolKey(pool);
                    }
                }
                else if (wake.Value == WakeReason.Bank)
                    note = $"{(core.EffNum[slot] > 0 ? "output undeliverable" : "input missing")}: bank {core.Bank[slot]} at cap {core.Cap[slot]} for {core.BankRun[slot]} ticks";
                else
                    note = $"seen {core.MinSeen[slot]}..{core.MaxSeen[slot]}, slack {core.Slack[slot]}";
                if (wake.Value == WakeReason.Regime && core.RecoverNote != null)
                {
                    note = core.RecoverNote + "; " + note;
                    core.RecoverNote = null;
                }
                detail = slot < 0 ? new WakeDetail { Note = note } : SlotDetail(core, slot, fzCounts[slot] + fzApplied[slot], note);
            }
            // A persisting throttle wakes the factory only when Step reported nothing this tick.
            if (core.ThrottlePersisted(out var throttle) && reason < 0)
            {
                reason = (int)WakeReason.Throttle;
                var top = core.TopSlot;
                throttle = throttle + "; " + core.ThrottleCause();
                detail = top < 0 ? new WakeDetail { Note = throttle } : SlotDetail(core, top, fzCounts[top], throttle);
            }
            // The first wake reason raised is kept until DecideMode consumes it.
            if (reason >= 0 && PendingWake < 0)
            {
                PendingDetail = detail;
                PendingWake = reason;
            }
        }

        private static WakeDetail SlotDetail(FreezeCore core, int s, long count, string note)
        {
            var lay = core.Layout;
            return new WakeDetail
            {
                StationId = lay.StationIds[lay.SlotStation[s]],
                Slot = lay.StoreIndex[s],
                ItemId = lay.ItemId[s],
                Count = count,
                Max = lay.Max[s],
                RatePerMinute = core.EffNum[s] * 3600d / core.Den,
                Class = core.Class[s].ToString(),
                Note = note,
            };
        }

        internal void FrozenPrepareStats(FactoryProductionStat st)
        {
            PrepareStatsFor(Core, st, FreezeManager.SlowPath);
        }

        /// <summary>Fills the production statistics registers from the frozen rates.</summary>
        internal static void PrepareStatsFor(FreezeCore core, FactoryProductionStat st, bool slow)
        {
            // The fast path needs the stat item list and the item index map; without them, or when
            // forced, the slow path runs.
            if (slow || core == null || core.StatItems == null || core.ItemIndexOf == null)
            {
                PrepareStatsSlow(core, st);
                return;
            }
            st.itemChanged = false;
            if (core.StatItemIdx == null || core.StatItemIdx.Length != core.StatItems.Length) core.BuildStatCache();
            core.ComputeStatFactors(out var prodFactors, out var consFactors);
            var factor = core.StatFactor;
            // Factors carry a fixed-point scale of 4096, so the denominator is scaled to match: a
            // factor of 4096 replays the rate unchanged.
            var den = core.Den * FreezeCore.Q;
            var items = core.StatItems;
            var itemIdx = core.StatItemIdx;
            var nonZero = core.StatNonZero;
            var prod = st.productRegister;
            var cons = st.consumeRegister;
            for (var i = 1; i < items.Length; i++)
            {
                var id = items[i];
                if (id <= 0) continue;
                // Items with no measured flow are held at zero without touching their
                // accumulators.
                if (!nonZero[i]) { prod[id] = 0; cons[id] = 0; continue; }
                var ix = itemIdx[i];
                // Items with an index take their own factor; others use the shared StatFactor.
                prod[id] = (int)FreezeCore.Carry(ref core.AccProd[i], core.NumProd[i] * (ix >= 0 ? prodFactors[ix] : factor), den);
                cons[id] = (int)FreezeCore.Carry(ref core.AccCons[i], core.NumCons[i] * (ix >= 0 ? consFactors[ix] : factor), den);
            }
            cons[1210] = 0;
            cons[11901] = 0;
            prod[11901] = 0;
            prod[11902] = 0;
            prod[11903] = 0;
            st.powerGenRegister = FreezeCore.Carry(ref core.AccPower[0], core.NumPower[0] * factor, den);
            st.powerConRegister = FreezeCore.Carry(ref core.AccPower[1], core.NumPower[1] * factor, den);
            st.powerChaRegister = FreezeCore.Carry(ref core.AccPower[2], core.NumPower[2] * factor, den);
            st.powerDisRegister = FreezeCore.Carry(ref core.AccPower[3], core.NumPower[3] * factor, den);
            var refPts = FreezeManager.CurrentRefPts;
            // Divided by the current reference points to undo the scaling from MeasureEnd. Hash is
            // zero when there are no points.
            st.hashRegister = refPts > 0 ? FreezeCore.Carry(ref core.AccPower[4], core.NumPower[4] * factor, den * refPts) : 0;
            st.powerExpRegister = FreezeCore.Carry(ref core.AccPower[5], core.NumPower[5] * factor, den);
        }

        private static void PrepareStatsSlow(FreezeCore core, FactoryProductionStat st)
        {
            st.itemChanged = false;
            if (core == null || core.StatItems == null) return;
            var factor = core.StatFactor;
            var den = core.Den * FreezeCore.Q;
            var items = core.StatItems;
            var prod = st.productRegister;
            var cons = st.consumeRegister;
            for (var i = 1; i < items.Length; i++)
            {
                var id = items[i];
                if (id <= 0) continue;
                // ItemStatFactor is called per item and per side on every tick, instead of the
                // cached factor arrays.
                prod[id] = (int)FreezeCore.Carry(ref core.AccProd[i], core.NumProd[i] * core.ItemStatFactor(id, false), den);
                cons[id] = (int)FreezeCore.Carry(ref core.AccCons[i], core.NumCons[i] * core.ItemStatFactor(id, true), den);
            }
            cons[1210] = 0;
            cons[11901] = 0;
            prod[11901] = 0;
            prod[11902] = 0;
            prod[11903] = 0;
            st.powerGenRegister = FreezeCore.Carry(ref core.AccPower[0], core.NumPower[0] * factor, den);
            st.powerConRegister = FreezeCore.Carry(ref core.AccPower[1], core.NumPower[1] * factor, den);
            st.powerChaRegister = FreezeCore.Carry(ref core.AccPower[2], core.NumPower[2] * factor, den);
            st.powerDisRegister = FreezeCore.Carry(ref core.AccPower[3], core.NumPower[3] * factor, den);
            var refPts = FreezeManager.CurrentRefPts;
            st.hashRegister = refPts > 0 ? FreezeCore.Carry(ref core.AccPower[4], core.NumPower[4] * factor, den * refPts) : 0;
            st.powerExpRegister = FreezeCore.Carry(ref core.AccPower[5], core.NumPower[5] * factor, den);
        }

        // ---------------------------------------------------------------------
        // Shadow mode: model variants run beside the real factory and are compared against it
        // ---------------------------------------------------------------------

        internal ShadowRun[] Shadows;
        private long[] shPre, shPost, shPreInc, shPostInc;
        private long[] shReal, shRealInc, shTrans, shTransInc;
        private long[] shWin, shPrevEnd, shPrevEndInc;

        private void StartShadows()
        {
            byte[] blob;
            // The real core is serialised once, and every variant reads its own copy, so variants
            // never share replay state.
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms)) Core.WriteFrozen(w);
                blob = ms.ToArray();
            }
            var runs = new List<ShadowRun>();
            var n = Core.Layout.SlotCount;
            foreach (char variant in FreezeManager.ShadowVariantList)
            {
                // Each character of the variant list names a FreezeModel; characters that do not
                // parse are skipped.
                if (!Enum.TryParse<FreezeModel>(variant.ToString(), out var model)) continue;
                var opt = FreezeManager.Options.Clone();
                opt.Model = model;
                FreezeCore c;
                using (var r = new BinaryReader(new MemoryStream(blob))) c = FreezeCore.ReadFrozen(r, opt);
                // The variant shares the real core's StatItems array rather than holding its own.
                c.StatItems = Core.StatItems;
                // Accumulators persist per variant across the factory's freezes; each run takes a
                // baseline copy of the split and pool totals.
                if (!ShadowAccs.TryGetValue(variant, out var acc))
                {
                    acc = new ShadowAcc { Variant = variant };
                    ShadowAccs[variant] = acc;
                }
                var stat = new FactoryProductionStat();
                stat.Init();
                runs.Add(new ShadowRun
                {
                    Variant = variant,
                    Core = c,
                    Acc = acc,
                    Stat = stat,
                    V = new long[n],
                    VInc = new long[n],
                    Applied = new long[n],
                    AppliedInc = new long[n],
                    FlowModel = new double[c.ItemIds.Length],
                    FlowReal = new double[c.ItemIds.Length],
                    ProdModel = new double[c.StatItems.Length],
                    ProdReal = new double[c.StatItems.Length],
                    ConsModel = new double[c.StatItems.Length],
                    ConsReal = new double[c.StatItems.Length],
                    CumModel = new double[n],
                    CumReal = new double[n],
                    BaseAbs = new Dictionary<int, double>(acc.SplitAbs),
                    BaseFlow = new Dictionary<int, double>(acc.SplitFlow),
                    BaseMeas = new Dictionary<long, double>(acc.PoolMeas),
                    BaseReal = new Dictionary<long, double>(acc.PoolReal),
                    BaseModel = new Dictionary<long, double>(acc.PoolModel),
                });
            }
            shPre = new long[n];
            shPost = new long[n];
            shPreInc = new long[n];
            shPostInc = new long[n];
            shReal = new long[n];
            shRealInc = new long[n];
            shTrans = new long[n];
            shTransInc = new long[n];
            Shadows = runs.ToArray();
            // Variants start from the live slot levels. If a slot no longer matches, they start
            // from zero levels.
            if (ReadRealSlots(shReal, shRealInc))
                foreach (var sh in Shadows)
                {
                    Array.Copy(shReal, sh.V, n);
                    Array.Copy(shRealInc, sh.VInc, n);
                }
        }

        internal void StopShadows()
        {
            // Each run is flushed before being dropped, so its last partial totals reach the
            // accumulators.
            if (Shadows != null)
                foreach (var sh in Shadows) sh.Flush();
            Shadows = null;
        }

        internal void FlushShadows()
        {
            if (Shadows != null)
                foreach (var sh in Shadows) sh.Flush();
        }

        private bool ReadRealSlots(long[] count, long[] inc)
        {
            var core = Core;
            if (core == null) return false;
            var lay = core.Layout;
            var tr = factory.transport;
            for (var s = 0; s < lay.SlotCount; s++)
            {
                var id = lay.StationIds[lay.SlotStation[s]];
                var sc = id < tr.stationCursor ? tr.stationPool[id] : null;
                var ix = lay.StoreIndex[s];
                // Any missing station or changed item makes the read fail, leaving the arrays
                // partly filled.
                if (sc?.storage == null || ix >= sc.storage.Length || sc.storage[ix].itemId != lay.ItemId[s]) return false;
                count[s] = sc.storage[ix].count;
                inc[s] = sc.storage[ix].inc;
            }
            return true;
        }

        private double DeltaOf(int s)
        {
            var lay = Core.Layout;
            var stIdx = lay.SlotStation[s];
            var d = stationDataPool != null && lay.StationIds[stIdx] < stationDataPool.Length ? stationDataPool[lay.StationIds[stIdx]] : null;
            if (d == null || lay.StoreIndex[s] >= d.deltaCount.Length) return 0;
            double delta = d.deltaCount[lay.StoreIndex[s]];
            // Slot 0 of a vein collector also gets the minerals, the same way ShadowEnd accounts
            // them.
            if (lay.StoreIndex[s] == 0 && lay.VeinCollector[stIdx]) delta += d.MineralCount;
            return delta;
        }

        internal void ShadowCapture(bool before)
        {
            if (Shadows == null) return;
            if (before) ReadRealSlots(shPre, shPreInc);
            else ReadRealSlots(shPost, shPostInc);
        }

        /// <summary>Per-tick comparison of every shadow model against the real factory: each model is
        /// stepped from the real transitions, its error and wakes are accounted, and a woken model is
        /// resynchronised to the real state.</summary>
        internal void ShadowEnd(FactoryProductionStat real)
        {
            if (Shadows == null || Core == null) return;
            if (!ReadRealSlots(shReal, shRealInc)) return;
            var lay = Core.Layout;
            var n = lay.SlotCount;
            var tr = factory.transport;
            var gt = GameMain.gameTick;
            // New scratch arrays also reset the previous tick, so the first comparison uses the
            // window difference.
            if (shWin == null || shWin.Length != n) { shWin = new long[n]; shPrevEnd = new long[n]; shPrevEndInc = new long[n]; shPrevTick = -1; }
            // The exact transition needs the previous tick's end levels; after a gap the
            // before/after window is used.
            var adjacent = shPrevTick == gt - 1;
            for (var s = 0; s < n; s++)
            {
                // The window change excludes minerals, so mining is not counted as a transition.
                shWin[s] = shPost[s] - shPre[s];
                var stIdx = lay.SlotStation[s];
                var d = stationDataPool != null && lay.StationIds[stIdx] < stationDataPool.Length ? stationDataPool[lay.StationIds[stIdx]] : null;
                var vein = lay.StoreIndex[s] == 0 && lay.VeinCollector[stIdx];
                if (vein && d != null) shWin[s] -= d.MineralCount;
                // Transition = this tick's real end level - the previous tick's real end level - this
                // tick's station delta, so any change between two ticks is counted exactly once.
                if (adjacent && d != null && lay.StoreIndex[s] < d.deltaCount.Length)
                {
                    shTrans[s] = shReal[s] - shPrevEnd[s] - d.deltaCount[lay.StoreIndex[s]] - (vein ? d.MineralCount : 0);
                    shTransInc[s] = shRealInc[s] - shPrevEndInc[s] - d.deltaInc[lay.StoreIndex[s]];
                }
                else { shTrans[s] = shWin[s]; shTransInc[s] = shPostInc[s] - shPreInc[s]; }
            }
            // Stores this tick's real end levels for the next tick's transition.
            Array.Copy(shReal, shPrevEnd, n); Array.Copy(shRealInc, shPrevEndInc, n);
            shPrevTick = gt;
            // Real receiver request for this tick
            var realReceiverReq = HasReceivers ? (MeasuredReceiverReq >= 0 ? MeasuredReceiverReq : ReceiverRequest()) : 0L;
            var rProd = real.productRegister; var rCon = real.consumeRegister;
            // The mined-direct feed this very tick
            minedBuf.Clear();
            // Drains the factory's mined register once for all variants this tick.
            var hasMined = FreezeManager.TakeMined(factory.index, minedBuf);
            foreach (var sh in Shadows)
            {
                var c = sh.Core;
                for (var s = 0; s < n; s++)
                {
                    // Each model first takes the real transitions, then its own step, so only the
                    // replayed flow can diverge from the real one.
                    sh.V[s] += shTrans[s];
                    sh.VInc[s] += shTransInc[s];
                }
                PrepareStatsFor(c, sh.Stat, false);
                var pP = sh.Stat.productRegister; var pC = sh.Stat.consumeRegister;
                var items = c.StatItems;
                for (var i = 1; i < items.Length; i++)
                {
                    var id = items[i];
                    if (id <= 0) continue;
                    if (!ExcludedProd(id))
                    {
                        long mined = 0;
                        if (hasMined) minedBuf.TryGetValue(id, out mined);
                        // The model's production adds the mined amounts, which are measured
                        // outside the replayed rates.
                        sh.ProdModel[i] += pP[id] + mined;
                        sh.ProdReal[i] += rProd[id];
                    }
                    if (!ExcludedCons(id)) { sh.ConsModel[i] += pC[id]; sh.ConsReal[i] += rCon[id]; }
                }
                sh.Acc.ModelHash += sh.Stat.hashRegister;
                sh.Acc.RealHash += real.hashRegister;
                if (c.NumDysonReq != 0 || realReceiverReq != 0)
                {
                    sh.Acc.ModelReq += FreezeCore.Carry(ref c.AccDysonReq, c.NumDysonReq, c.Den);
                    sh.Acc.RealReq += realReceiverReq;
                }
                // A null slot list makes every slot step.
                var wake = c.Step(sh.V, sh.VInc, sh.Applied, sh.AppliedInc, null, out var failed);
                for (var s = 0; s < n; s++)
                {
                    sh.V[s] += sh.Applied[s]; sh.VInc[s] += sh.AppliedInc[s];
                    if (sh.VInc[s] < 0) sh.VInc[s] = 0;
                    var ix = c.ItemIdx[s];
                    sh.FlowModel[ix] += sh.Applied[s]; sh.CumModel[s] += sh.Applied[s];
                    var stIdx = lay.SlotStation[s];
                    var d = stationDataPool != null && lay.StationIds[stIdx] < stationDataPool.Length ? stationDataPool[lay.StationIds[stIdx]] : null;
                    if (d != null && lay.StoreIndex[s] < d.deltaCount.Length)
                    {
                        sh.FlowReal[ix] += d.deltaCount[lay.StoreIndex[s]];
                        sh.CumReal[s] += d.deltaCount[lay.StoreIndex[s]];
                        if (lay.StoreIndex[s] == 0 && lay.VeinCollector[stIdx]) { sh.FlowReal[ix] += d.MineralCount; sh.CumReal[s] += d.MineralCount; }
                    }
                    // Per-tick level error against the real factory
                    long lv = Math.Abs(sh.V[s] - shReal[s]);
                    sh.Acc.LevelAbsSum += lv;
                    sh.Acc.LevelSamples++;
                    if (lv > sh.Acc.LevelMax) sh.Acc.LevelMax = lv;
                }
                sh.Acc.ActivitySum += c.Activity;
                // Gives Diagnose a way to read a slot's real station delta, through DeltaOf.
                sh.OutsideDelta = DeltaOf;
                sh.Diagnose(shReal, shTrans, shWin);
                sh.Acc.AdaptSum += c.Adapt;
                sh.RunTicks++;
                if (gt < sh.DownUntil) sh.Acc.DownTicks++;
                sh.Acc.Ticks++;
                var mWhy = "";
                // A throttle counts only when Step reported no wake, as for the real factory.
                if (c.ThrottlePersisted(out var throttle) && wake == null)
                {
                    wake = WakeReason.Throttle;
                    mWhy = throttle + "; " + c.ThrottleCause();
                }
                else if (wake != null && failed >= 0)
                    mWhy = $"item {lay.ItemId[failed]} station {lay.StationIds[lay.SlotStation[failed]]} slot {lay.StoreIndex[failed]} model {sh.V[failed]} real {shReal[failed]}";
                // Dyson coefficient check on the factory's per-second tick
                if (wake == null && HasReceivers && c.DysonSamples > 0 && (gt + Index) % 60 == 0)
                {
                    var sph = SafeSphere();
                    if (sph != null)
                    {
                        SphereNow(sph, out var cNow, out var gNow);
                        var dysonTol = c.Opt.DysonTol;
                        sh.Acc.CoefMin = Math.Min(sh.Acc.CoefMin, cNow);
                        sh.Acc.CoefMax = Math.Max(sh.Acc.CoefMax, cNow);
                        sh.Acc.CoefRef = c.AvgDysonCoef;
                        sh.Acc.DysonChecks++;
                        if (Math.Abs(cNow - c.AvgDysonCoef) > dysonTol * Math.Max(c.AvgDysonCoef, 0.01)
                            || (c.AvgDysonCoef < 0.999 && c.AvgDysonGen > 0 && Math.Abs(gNow / c.AvgDysonGen - 1) > dysonTol))
                        {
                            wake = WakeReason.Dyson;
                            mWhy = $"sphere response {cNow:0.####} generation {gNow:0} (frozen at {c.AvgDysonCoef:0.####} / {c.AvgDysonGen:0})";
                            // After a Dyson wake, the model's frozen averages move to the live
                            // values, so it does not wake again every second.
                            c.AvgDysonCoef = cNow;
                            c.AvgDysonGen = gNow;
                        }
                    }
                }

                if (wake != null && wake.Value == WakeReason.Bank
                    && (c.Opt.Model == FreezeModel.G || c.Opt.Model == FreezeModel.H)
                    && failed >= 0 && c.PoolOf != null && c.PoolOf[failed] >= 0)
                {
                    // Refreeze streak per pool, as for the real factory
                    var key = c.PoolKey(c.PoolOf[failed]);
                    sh.BankRuns.TryGetValue(key, out var run);
                    sh.BankRuns[key] = run + 1;
                    // A pool blocks after BlockAfterRefreezes consecutive bank wakes, and the
                    // block takes effect on the model core immediately.
                    if (run + 1 >= BlockAfterRefreezes)
                    {
                        if (c.BlockedPoolKeys == null) c.BlockedPoolKeys = new HashSet<long>();
                        c.BlockedPoolKeys.Add(key);
                        c.PoolBlocked[c.PoolOf[failed]] = true;
                    }
                }
                if (wake != null && wake.Value != WakeReason.Bank) sh.BankRuns.Clear();
                if (wake != null)
                {
                    sh.Acc.Wakes[(int)wake.Value]++;
                    // Marks the model as down for StableWindows windows of WindowTicks each after
                    // the wake.
                    sh.DownUntil = Math.Max(sh.DownUntil, gt + (long)c.Opt.StableWindows * c.Opt.WindowTicks);
                    sh.Acc.LastWake = $"{wake.Value} @{gt}: {mWhy}";
                    // Resynchronise the model to the real state
                    Array.Copy(shReal, sh.V, n);
                    Array.Copy(shRealInc, sh.VInc, n);
                    c.ResetVirtual();
                }
                // Totals are flushed every 600 ticks of the accumulator.
                if (sh.Acc.Ticks % 600 == 0) sh.Flush();
            }
        }

        public void AddDysonData(int planetId, int targetId, in Vector3 localPos)
        {
            if (dysonBag == null)
            {
                Interlocked.CompareExchange(ref dysonBag, new ConcurrentBag<ProjectileData>(), null);
            }
            dysonBag.Add(new ProjectileData() { PlanetId = planetId, TargetId = targetId, LocalPos = localPos });
        }
        public void DysonBeforeTick()
        {
            EnergyReqCurrentTick = 0;
        }

        public void DysonCollectEnd()
        {
            if (dysonBag != null)
            {
                // A new batch resets idleCount, so DysonIdleTick numbers its replays from 1 again.
                idleCount = 0;
                dysonList.Clear();
                while (dysonBag.TryTake(out var d)) dysonList.Add(d);
            }
        }

        public void DysonIdleTick()
        {
            if (factory.dysonSphere != null)
            {
                // The collected request is added on every idle tick, not just once per batch.
                factory.dysonSphere.energyReqCurrentTick += EnergyReqCurrentTick;
                if (dysonList.Count > 0)
                {
                    idleCount++;
                    foreach (var d in dysonList)
                    {
                        // A negative target id sends a sail to orbit -TargetId; others are
                        // rockets. Each success is counted, but only while measuring.
                        if (d.TargetId < 0)
                        {
                            if (Dyson_Patch.AddBullet(factory.dysonSphere.swarm, in d)) CountSail(-d.TargetId);
                        }
                        else
                        {
                            if (Dyson_Patch.AddRocket(factory.dysonSphere, in d, idleCount)) CountRocket();
                        }
                    }
                }
            }
        }



        /// <summary>Shadow-mode accumulators per model variant; shared across the planet's freezes.</summary>
        public readonly Dictionary<char, ShadowAcc> ShadowAccs = new Dictionary<char, ShadowAcc>();

        private long shPrevTick = -1;

        /// <summary>Number of wake details kept in <see cref="LastWakes"/>.</summary>
        public const int WakeHistory = 5;
        /// <summary>
        /// One counter per WakeReason value, indexed by its integer value.
        /// </summary>
        public readonly int[] Wakes = new int[Enum.GetValues(typeof(WakeReason)).Length];
        public string LastWake = "";
        public string LastQuickFail = "";
        public readonly List<WakeDetail> LastWakes = new List<WakeDetail>();
        internal volatile WakeDetail PendingDetail;

        /// <summary>
        /// -1 means no wake pending; any other value is a WakeReason, first writer wins.
        /// </summary>
        internal volatile int PendingWake = -1;
        private int sigEntity, sigPrebuild;
        private long sigStations;
        private bool hasExcludedBuildings;
        public bool HasReceivers;
        private long receiverSigAtFreeze;
        /// <summary>
        /// Written by the layout hooks and read once by DecideMode, which clears it.
        /// </summary>
        internal volatile string LayoutChanged;

        public int PowerWarmup;
        public int RestoredFromFile;
        private bool lastFailBuildings, lastFailCombat;

        internal bool MinerCatchUp = true;

        /// <summary>Last seen <see cref="FreezeManager.ConfigSerial"/>; a change means the options
        /// changed since the last decision.</summary>
        private int configSerialSeen = int.MinValue;

        /// <summary>Consecutive Bank-wake refreezes per bank pool (see BlockAfterRefreezes).</summary>
        public readonly Dictionary<long, int> BankRefreezeRun = new Dictionary<long, int>();

        /// <summary>Pool of the most recent Bank wake.</summary>
        private long bankWakePool = -1, pendingBankPool = -1;

        /// <summary>Number of consecutive quick Bank refreezes of the same pool that blocks it.</summary>
        public const int BlockAfterRefreezes = 3;

        private long baseSigAtFreeze;
        // Tech state at this factory's last freeze, carried across saves
        private long researchSigAtFreeze;
        private long miningSigAtFreeze;
        private bool miningSensitive;
        private int techAtFreeze;
        private int[] ptsAtFreeze;
        private int noTechRun;
        /// <summary>Whether this factory's matrix throughput was measured below the lab ceiling.</summary>
        public bool MatrixLimited;
        public int QuickTried, QuickFailed;
        /// <summary>
        /// Sphere response and generation recorded for tick RespTick; SphereNow prefers them over
        /// the live values in that tick.
        /// </summary>
        public double GenAt1301;
        public double RespAt1301 = -1;
        public long RespTick = -1;

        /// <summary>Receiver request measured for the current tick (-1 = none); reset at every measure
        /// end.</summary>
        public long MeasuredReceiverReq = -1;
        public long LastReceiverReq = -1;

        public int Freezes;
        public int QuickFreezes;
        public int MaxTicksMult = 1;

        /// <summary>Reason of the last wake; a MaxTicks wake followed by a quick refreeze backs off the
        /// time cap.</summary>
        private WakeReason lastWakeReason = WakeReason.Config;
        public string NotCandidateReason = "";

        public FactoryManager(int index, PlanetFactory factory)
        {
            Index = index;
            this.factory = factory;
        }

        public void SetMineral(StationComponent station, int mineralCount)
        {
            // Stations beyond the pool, or without data yet, are ignored.
            if (stationDataPool == null || station.id >= stationDataPool.Length) return;
            var data = stationDataPool[station.id];
            if (data != null) StationData.SetMineral(data, mineralCount);
        }

        /// <summary>
        /// Snapshots are skipped for Normal factories only on the fast path with an update period
        /// of 1, and never for the factory shown in the station UI.
        /// </summary>
        private bool SkipSnapshots => !FreezeManager.SlowPath && Mode == FactoryMode.Normal && MainManager.UpdatePeriod <= 1 && Index != UIstation.ViewFactoryIndex;

        public void StationBeforeTick()
        {
            if (IsActive)
            {
                // Skipped factories record no snapshots. StationAfterTick clears their deltas
                // once, so old values cannot be read later.
                if (SkipSnapshots) return;
                snapshotsCleared = false;
                Traversal(StationData.ActiveBegin);
            }
        }

        public void StationBeforeTransport()
        {
            if (IsActive)
            {
                if (SkipSnapshots) return;
                Traversal(StationData.ActiveBeforeTransport);
                // Shadow mode also captures real slot levels around the transport step, giving
                // ShadowEnd its window.
                if (Mode == FactoryMode.Shadow) ShadowCapture(true);
            }
        }

        public void StationAfterTransport()
        {
            if (IsActive)
            {
                if (SkipSnapshots) return;
                Traversal(StationData.ActiveAfterTransport);
                if (Mode == FactoryMode.Shadow) ShadowCapture(false);
            }
        }

        public void StationAfterTick()
        {
            if (IsActive)
            {
                if (SkipSnapshots)
                {
                    if (!snapshotsCleared) { ClearStationDeltas(); snapshotsCleared = true; }
                    return;
                }
                // Only the factory shown in the UI records its viewed station.
                bool record = Index == UIstation.ViewFactoryIndex;
                Traversal(StationData.ActiveEnd, record);
            }
            else if (Mode == FactoryMode.Frozen)
            {
                // Inactive frozen factories replay their rates instead of walking station data;
                // other inactive factories take the idle walk.
                FrozenEnd();
            }
            else
            {
                Traversal(StationData.IdleEnd);
            }
        }

        public void EnsureStationDataPoolSize(int size)
        {
            if (stationDataPool == null || stationDataPool.Length < size)
            {
                // Grows with 32 entries of headroom, keeping the existing data.
                var tmp = new StationData[size + 32];
                if (stationDataPool != null)
                    Array.Copy(stationDataPool, tmp, stationDataPool.Length);
                stationDataPool = tmp;
            }
        }

        private void Traversal(Action<StationData, StationComponent> action, bool record = false)
        {
            var tr = factory.transport;
            if (stationDataPool == null || stationDataPool.Length <= tr.stationCursor)
                EnsureStationDataPoolSize(tr.stationCursor);
            for (var i = 1; i < tr.stationCursor; i++)
            {
                var sc = tr.stationPool[i];
                if (sc != null)
                {
                    // Data is created on first sight of a station and dropped when the station
                    // disappears, so a rebuilt slot starts with new data.
                    if (stationDataPool[i] == null)
                        stationDataPool[i] = new StationData(sc);
                    action(stationDataPool[i], sc);
                    if (record && i == UIstation.ViewStationId)
                        UIstation.Record(stationDataPool[i]);
                }
                else if (stationDataPool[i] != null)
                    stationDataPool[i] = null;
            }
        }

        /// <summary>Clears the station deltas of this factory.</summary>
        private void ClearStationDeltas()
        {
            if (stationDataPool == null) return;
            for (var i = 0; i < stationDataPool.Length; i++)
                stationDataPool[i]?.ClearDelta();
        }

        private bool snapshotsCleared = false;

        public bool IsActive;
        public bool IsNextIdle;
        public int Index;
        public PlanetFactory factory;
        private StationData[] stationDataPool;

        public delegate double StationDeltaReader(int s);
    }
}
