/*
 * Spreads the interstellar station tick of ship-heavy planets over worker threads. A transpiler
 * turns the single InternalTickRemote call in the transport tick into a call to TickRemote, which
 * skips planets in the deferred set while activeTick matches the game tick. Prepare runs before
 * transport: it replans every ReplanTicks ticks and copies the frame's arguments into static
 * fields, and Plan fills the deferred set and the chunk queue. Workers drain the queue through
 * RunChunks, which waits on each factory's done flag set by MarkDone and runs the chunks of one
 * planet one at a time. Finish runs any unclaimed chunks on the main thread and clears activeTick,
 * so TickRemote goes back to ticking every station.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace PlanetFreeze
{
    /// Deferred parallel dispatch of StationComponent.InternalTickRemote.
    ///
    /// The transpiler swaps the InternalTickRemote call in
    /// PlanetTransport.GameTick for TickRemote. On planets picked by Plan the
    /// call is skipped there; their stations are split into chunks that
    /// RunChunks drains from any thread and Finish completes on the main
    /// thread after transport returns.
    public static class ShipSplit
    {
        /// Ticks between two plans.
        public const int ReplanTicks = 60;

        /// <summary>
        /// Checked only in Prepare; when false, activeTick stays -1 and every station takes the
        /// vanilla path.
        /// </summary>
        public static bool Enabled = true;

        /// Minimum ship count before a planet is deferred.
        public static int MinShips = 256;

        /// Ship rows per queue entry.
        public static int ChunkShips = 160;

        /// <summary>
        /// Tick for which the split is live, or -1. TickRemote, MarkDone and RunChunks act only
        /// while it equals GameMain.gameTick, so a stale plan never suppresses station ticks in a
        /// later frame.
        /// </summary>
        private static long activeTick = -1;
        /// <summary>
        /// Tick of the last Plan. Starting at -1000 forces the first Prepare to plan, because tick
        /// - (-1000) is at least 60.
        /// </summary>
        private static long plannedTick = -1000;

        /// Current planet set, written only in Plan before any chunk is queued.
        private static bool[] deferred = Array.Empty<bool>();

        /// Commit flags by factory index.
        private static int[] done = Array.Empty<int>();

        // Queue entries
        private static int[] chunkFactory = new int[64];
        private static int[] chunkStart = new int[64];
        /// <summary>
        /// Exclusive end station id. int.MaxValue means the end of the pool, which is clipped to
        /// stationCursor when the chunk runs.
        /// </summary>
        private static int[] chunkEnd = new int[64];
        /// <summary>
        /// Reset only by Plan, so the same queue is reused every frame until the next replan.
        /// </summary>
        private static int chunkCount;
        /// <summary>
        /// Next unclaimed entry, reset by Prepare. Interlocked increments hand each index to a
        /// single caller per frame.
        /// </summary>
        private static int chunkCursor;
        /// <summary>
        /// False when the transpiler found other than one call site; Prepare then never activates a
        /// split.
        /// </summary>
        private static bool transpiled;

        // Per-frame constants, written by Prepare before the chunks run.
        private static int timeGene;
        /// <summary>
        /// Copied once per frame so that every chunk passes the values the vanilla call would have
        /// received.
        /// </summary>
        private static int shipCarries;
        private static float sailSpeed;
        private static float warpSpeed;
        private static StationComponent[] gStationPool;
        private static AstroData[] astros;
        private static VectorLF3 relPos;
        private static Quaternion relRot;
        private static bool starmap;

        /// <summary>
        /// Counters for the latest plan (planets, chunks), chunks run late on the main thread,
        /// waits that hit the time limit, and frames split.
        /// </summary>
        public static int DeferredPlanets;
        public static int Chunks;
        public static int LateChunks;
        public static int SpinTimeouts;
        public static long TicksSplit;

        /// <summary>
        /// Counts the call sites first and rewrites only when there is exactly one, so an
        /// unexpected method body is returned unchanged.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch(typeof(PlanetTransport), "GameTick")]
        private static IEnumerable<CodeInstruction> GameTick_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Station branch. Replace the inline station half with the scheduler.
            var internalTick = AccessTools.Method(typeof(StationComponent), nameof(StationComponent.InternalTickRemote));
            var dispatch = AccessTools.Method(typeof(ShipSplit), nameof(ShipSplit.TickRemote));
            var code = new List<CodeInstruction>(instructions);

            int sites = 0;
            foreach (var inst in code)
            {
                if (inst.opcode == OpCodes.Callvirt || inst.opcode == OpCodes.Call)
                {
                    var m = inst.operand as MethodInfo;
                    if (m != null && m == internalTick) sites++;
                }
            }
            // A failed method lookup lands here too: with internalTick null, nothing matches and
            // sites stays 0.
            if (sites != 1 || internalTick == null || dispatch == null)
            {
                Log.Warn($"ShipSplit: InternalTickRemote call sites in PlanetTransport.GameTick = {sites} (expected 1): ship split off");
                transpiled = false;
                return code;
            }

            foreach (var inst in code)
            {
                if (inst.opcode == OpCodes.Callvirt || inst.opcode == OpCodes.Call)
                {
                    var m = inst.operand as MethodInfo;
                    if (m != null && m == internalTick)
                    {
                        // Callvirt becomes Call because TickRemote is static. The receiver already
                        // on the stack becomes its st parameter, and the remaining arguments keep
                        // their order.
                        inst.opcode = OpCodes.Call;
                        inst.operand = dispatch;
                    }
                }
            }

            transpiled = true;
            return code;
        }

        /// Injected over the station branch. Non-deferred planets behave exactly
        /// like the vanilla call. Deferred planets are left to the chunk runners.
        public static void TickRemote(StationComponent st, PlanetFactory factory, int timeGene,
            float shipSailSpeed, float shipWarpSpeed, int shipCarries,
            StationComponent[] gStationPool, AstroData[] astroPoses,
            ref VectorLF3 relativePos, ref Quaternion relativeRot, bool starmap, int[] consumeRegister)
        {
            // The uint cast folds the negative-index check into the length check. Skipping is only
            // sound because a chunk later ticks the same station with the arguments captured in
            // Prepare.
            if (activeTick == GameMain.gameTick && (uint)factory.index < (uint)deferred.Length && deferred[factory.index])
                return;
            st.InternalTickRemote(factory, timeGene, shipSailSpeed, shipWarpSpeed,
                shipCarries, gStationPool, astroPoses, ref relativePos, ref relativeRot,
                starmap, consumeRegister);
        }

        /// Called before transport each frame: replans every ReplanTicks ticks
        /// and captures the arguments the chunks pass to InternalTickRemote.
        public static void Prepare(int workerThreads)
        {
            // Cleared first, so every early return below leaves this frame unsplit.
            activeTick = -1;
            if (!Enabled || !transpiled)
                return;

            GameData data = GameMain.data;
            if (data == null || data.factories == null)
                return;

            int n = data.factoryCount;
            long tick = GameMain.gameTick;

            // Grown with 16 spare slots. Resetting plannedTick forces a replan, since the old
            // plan's indices no longer cover every factory.
            if (deferred.Length < n)
            {
                deferred = new bool[n + 16];
                done = new int[n + 16];
                plannedTick = -1000;
            }

            // A tick that moved backwards also forces a replan.
            bool tickJumped = tick < plannedTick;
            if (tick - plannedTick >= ReplanTicks || tickJumped)
                Plan(data, n, Math.Max(1, workerThreads));

            if (chunkCount == 0)
                return;

            // Cleared each frame so chunks wait again for this frame's MarkDone.
            Array.Clear(done, 0, done.Length);
            chunkCursor = 0;

            // C# % keeps the sign of the dividend, so a negative remainder is shifted up: a tick
            // of -5 gives -5, then 55.
            int offset = (int)(tick % ReplanTicks);
            timeGene = offset >= 0 ? offset : offset + ReplanTicks;
            GameHistoryData hist = GameMain.history;
            sailSpeed = hist.logisticShipSailSpeedModified;
            // Without warp drive, the warp speed equals the sail speed.
            warpSpeed = hist.logisticShipWarpDrive ? hist.logisticShipWarpSpeedModified : sailSpeed;
            shipCarries = hist.logisticShipCarries;
            gStationPool = data.galacticTransport.stationPool;
            astros = data.galaxy.astrosData;
            relPos = data.relativePos;
            relRot = data.relativeRot;
            starmap = UIGame.viewMode == EViewMode.Starmap;
            // Set last, so activeTick matches the game tick only once every captured value is in
            // place.
            activeTick = tick;
            TicksSplit++;
        }

        /// <summary>
        /// A station counts when its slot is non-null, its id equals its index and it is stellar.
        /// Every frame reuses the chunks this builds until the next plan.
        /// </summary>
        private static void Plan(GameData data, int n, int workers)
        {
            plannedTick = GameMain.gameTick;
            Array.Clear(deferred, 0, deferred.Length);
            chunkCount = 0;

            var ships = new int[n];
            long remoteWork = 0;
            for (int f = 0; f < n; f++)
            {
                PlanetTransport tr = data.factories[f]?.transport;
                if (tr == null || tr.stationPool == null)
                    continue;
                int s = 0;
                for (int j = 1; j < tr.stationCursor; j++)
                {
                    StationComponent st = tr.stationPool[j];
                    if (st != null && st.id == j && st.isStellar)
                        s += st.workShipCount;
                }
                ships[f] = s;
                remoteWork += s;
            }

            // A factory is deferred when its ships reach the larger of MinShips and half an even
            // per-worker share. For example, 4 workers and 10000 ships give max(256, 10000/8 =
            // 1250) = 1250.
            long threshold = Math.Max(MinShips, remoteWork / (2L * workers));
            int count = 0;
            for (int f = 0; f < n; f++)
            {
                if (ships[f] < threshold)
                    continue;
                deferred[f] = true;
                count++;

                var tr = data.factories[f].transport;
                int start = 1, w = 0;
                for (int j = 1; j < tr.stationCursor; j++)
                {
                    StationComponent st = tr.stationPool[j];
                    if (st != null && st.id == j && st.isStellar)
                        w += st.workShipCount + 1;
                    // Closes the chunk after station j once the weight reaches ChunkShips. With
                    // 160, stations of 100 and 70 ships give 101 and then 172, so the chunk closes
                    // after the second station.
                    if (w >= ChunkShips)
                    {
                        AddChunk(f, start, j + 1);
                        start = j + 1;
                        w = 0;
                    }
                }
                // The trailing chunk runs to the end of the pool. It is empty when the last
                // station closed a chunk exactly.
                AddChunk(f, start, int.MaxValue);
            }

            DeferredPlanets = count;
            Chunks = chunkCount;
        }

        private static void AddChunk(int f, int start, int end)
        {
            // All three arrays are doubled together so entries stay aligned by index.
            if (chunkCount == chunkFactory.Length)
            {
                Array.Resize(ref chunkFactory, chunkCount * 2);
                Array.Resize(ref chunkStart, chunkCount * 2);
                Array.Resize(ref chunkEnd, chunkCount * 2);
            }
            chunkFactory[chunkCount] = f;
            chunkStart[chunkCount] = start;
            chunkEnd[chunkCount] = end;
            chunkCount++;
        }

        /// Marks a factory as ready for its chunks within the active tick.
        public static void MarkDone(int factoryIndex)
        {
            // done is read once, so the bounds check and the write use the same array.
            // Volatile.Write pairs with the Volatile.Read in RunChunk.
            var d = done;
            if (activeTick != GameMain.gameTick) return;
            if ((uint)factoryIndex >= (uint)d.Length) return;
            Volatile.Write(ref d[factoryIndex], 1);
        }

        /// Claims and runs chunks until the queue is empty.
        public static void RunChunks(int threadOrdinal)
        {
            if (activeTick != GameMain.gameTick)
                return;
            for (;;)
            {
                // Increment returns the new value, so subtracting one yields distinct indices
                // starting at 0.
                int c = Interlocked.Increment(ref chunkCursor) - 1;
                if (c >= chunkCount)
                    return;
                RunChunk(c, threadOrdinal, wait: true);
            }
        }

        /// Optionally waits for the factory's done flag (at most half a second),
        /// then runs the chunk's stations.
        private static void RunChunk(int c, int threadOrdinal, bool wait)
        {
            int f = chunkFactory[c];

            if (wait)
            {
                var spin = new SpinWait();
                long waitStart = 0;
                // Every 64 spins the clock is checked. The first check records a start time, and
                // later checks give up after Stopwatch.Frequency / 2 timestamps, half a second,
                // after which the chunk runs without the flag.
                while (Volatile.Read(ref done[f]) == 0)
                {
                    spin.SpinOnce();
                    if (spin.Count % 64 == 0)
                    {
                        long now = Stopwatch.GetTimestamp();
                        if (waitStart == 0)
                            waitStart = now;
                        else if (now - waitStart > Stopwatch.Frequency / 2)
                        {
                            // Give up waiting after half a second.
                            Interlocked.Increment(ref SpinTimeouts);
                            break;
                        }
                    }
                }
            }

            PlanetFactory factory = GameMain.data.factories[f];
            PlanetTransport transport = factory?.transport;
            if (transport == null)
                return;

            // Consumption is recorded into this factory's own statistics register.
            int[] consumeRegister = GameMain.statistics.production
                .factoryStatPool[f].consumeRegister;
            StationComponent[] pool = transport.stationPool;
            // Clipping to the live cursor covers int.MaxValue ends and stations removed since the
            // plan.
            int end = Math.Min(chunkEnd[c], transport.stationCursor);

            // Copies: the VectorLF3 and Quaternion parameters are taken by ref.
            VectorLF3 rp = relPos;
            Quaternion rr = relRot;

            // Profiling samples are taken only for worker calls; Finish passes -1.
            if (threadOrdinal >= 0)
                DeepProfiler.BeginSample(DPEntry.InternalTickRemote, threadOrdinal, factory.planetId);
            // The chunks of one planet share its consumption register and its stations' partners,
            // which InternalTickRemote writes unsynchronised, so they run one at a time.
            lock (transport)
            {
                for (int j = chunkStart[c]; j < end; j++)
                {
                    StationComponent st = pool[j];
                    if (st != null && st.id == j && st.isStellar)
                        st.InternalTickRemote(factory, timeGene, sailSpeed, warpSpeed,
                            shipCarries, gStationPool, astros, ref rp, ref rr, starmap, consumeRegister);
                }
            }
            if (threadOrdinal >= 0)
                DeepProfiler.EndSample(threadOrdinal);
        }

        /// Main thread, after transport returns. Runs anything not yet claimed.
        public static void Finish()
        {
            // Prepare did not activate this tick, so there is nothing to run.
            if (activeTick != GameMain.gameTick)
            {
                activeTick = -1;
                return;
            }
            for (;;)
            {
                int c = Interlocked.Increment(ref chunkCursor) - 1;
                if (c >= chunkCount)
                    break;
                // Chunks that no worker claimed run here without waiting and are counted as late.
                Interlocked.Increment(ref LateChunks);
                RunChunk(c, -1, wait: false);
            }
            // Cleared after the loop, so TickRemote ticks every station normally until the next
            // Prepare.
            activeTick = -1;
        }
    }
}
