/*
 * Trims rendering work through Harmony patches that share the static flags and counters below. A
 * prefix on the ship renderer's update replaces the game's ship gathering with a distance or
 * view-based selection, and transpilers reroute each indirect draw through a wrapper that can
 * switch shadow casting off. Another transpiler trims animation pool uploads to each pool's
 * cursor. For spheres not on screen, the tick prefix advances only the layers and marks the star
 * in a dirty array, which the swarm draw and export prefixes consume. Install must run once and
 * patches nothing unless the fingerprint matches; Read and Set expose the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PlanetFreeze.Render
{
    public static class Core
    {
        /// <summary>
        /// Master switch: when false, ship selection, the shadow wrappers, upload trimming, lazy
        /// sphere ticks and swarm skipping all fall through to the game's own behavior.
        /// </summary>
        public static volatile bool Enabled = true;

        /// <summary>Off drops the shadows of the interstellar ship models.</summary>
        public static volatile bool ShipShadows;

        /// <summary>Cargo container models cast a shadow of their own.</summary>
        public static volatile bool CargoShadows;

        /// <summary>Shadows of the items drawn on belts and paths.</summary>
        public static volatile bool BeltShadows;

        /// <summary>Shadows of the logistic drone and courier models.</summary>
        public static volatile bool DroneShadows;

        /// <summary>Swarm compute dispatches skipped for spheres that are not drawn.</summary>
        public static long SwarmPassesSkipped;

        /// <summary>For a sphere that is not drawn, tick only its layers and leave the node
        /// buffer upload until the sphere is drawn or saved.</summary>
        public static volatile bool LazySphereUpload = true;

        /// <summary>Sphere ticks that left the node buffer stale.</summary>
        public static long SphereUploadsSkipped;

        /// <summary>Uploads forced because a sphere was drawn with a stale buffer.</summary>
        public static long SphereUploadsLate;

        /// <summary>Indexed by star index: whether that star's sphere has a stale node buffer.</summary>
        private static bool[] sphereDirty = new bool[0];

        /// <summary>
        /// Reads the renderer's private shipsBuffer so SelectNear can upload the selected ships
        /// itself after skipping the game's Update.
        /// </summary>
        private static readonly AccessTools.FieldRef<LogisticShipRenderer, ComputeBuffer> shipsBufferRef =
            AccessTools.FieldRefAccess<LogisticShipRenderer, ComputeBuffer>("shipsBuffer");

        /// <summary>Bytes not uploaded because pool uploads were trimmed to their cursor.</summary>
        public static long UploadBytesSaved;

        /// <summary>
        /// Set by DrawBatchesPrefix just before DrawInstancedBatches runs, so UploadPool, called
        /// from inside it, knows which factory's pools it is handed. When it is null, whole arrays
        /// are uploaded.
        /// </summary>
        private static PlanetFactory drawFactory;
        /// <summary>
        /// Moving ships kept by the last View selection; only GatherView sets it.
        /// </summary>
        public static int ShipsMoving;

        /// <summary>Extra distance beyond the near distance before a station with no working
        /// ship is skipped whole.</summary>
        public const float IdleSkipMargin = 5000f;
        /// <summary>
        /// Grows by one for each station GatherView counts but skips without looking at its ships.
        /// </summary>
        public static long IdleStationsSkipped;

        /// <summary>
        /// True only after the fingerprint matched and every patch was applied; any install failure
        /// sets it back to false.
        /// </summary>
        public static bool GuardOk;
        internal static ManualLogSource Log;

        public static int ShipsDrawn;
        public static int ShipsTotal;
        public static int StationsWithShips;
        public static long ShipFrames;

        /// <summary>
        /// Install compares Fingerprint() with this value and applies no patch on a mismatch.
        /// </summary>
        public const ulong ExpectedFingerprint = 3389682410585438415UL;

        /// <summary>The fingerprint covers the instructions of every patched method and of the
        /// game methods the ship selection relies on.</summary>
        internal static ulong Fingerprint()
        {
            // Methods are listed once each: DrawInstancedBatches appears twice in Targets, once
            // for its prefix and once for its transpiler.
            var methods = new List<MethodBase>();
            foreach (var (m, _, _) in Targets())
            {
                if (!methods.Contains(m)) methods.Add(m);
            }
            // These game methods are not patched but are copied or called by the selection code,
            // for example Gather calls Expand2x, so they are covered as well.
            methods.Add(AccessTools.Method(typeof(StationComponent), "ShipRenderersOnTick"));
            methods.Add(AccessTools.Method(typeof(ShipRenderingData), "SetPose"));
            methods.Add(AccessTools.Method(typeof(LogisticShipRenderer), "Expand2x"));
            methods.Add(AccessTools.Method(typeof(LogisticShipRenderer), "SetCapacity"));
            return IlFingerprint.Of(methods.ToArray());
        }

        /// <summary>Everything patched, in application order.</summary>
        public static (MethodBase, string, string)[] Targets()
        {
            // Entries are applied in this order. One wrapper can serve several targets: belts and
            // paths share one transpiler, drones and couriers another, and the swarm's DrawModel
            // and DrawPost share a prefix.
            return new (MethodBase, string, string)[]
            {
                (AccessTools.Method(typeof(LogisticShipRenderer), "Update"), "prefix", "ShipUpdatePrefix"),
                (AccessTools.Method(typeof(LogisticShipRenderer), "Draw"), "transpiler", "ShipDrawTranspiler"),
                (AccessTools.Method(typeof(CargoContainer), "Draw"), "transpiler", "CargoDrawTranspiler"),
                (AccessTools.Method(typeof(BeltRenderingBatch), "Draw"), "transpiler", "BeltDrawTranspiler"),
                (AccessTools.Method(typeof(PathRenderingBatch), "Draw"), "transpiler", "BeltDrawTranspiler"),
                (AccessTools.Method(typeof(LogisticDroneRenderer), "Draw"), "transpiler", "DroneDrawTranspiler"),
                (AccessTools.Method(typeof(LogisticCourierRenderer), "Draw"), "transpiler", "DroneDrawTranspiler"),
                (AccessTools.Method(typeof(FactoryModel), "DrawInstancedBatches"), "prefix", "DrawBatchesPrefix"),
                (AccessTools.Method(typeof(FactoryModel), "DrawInstancedBatches"), "transpiler", "DrawBatchesTranspiler"),
                (AccessTools.Method(typeof(DysonSphere), "GameTick"), "prefix", "SphereTickPrefix"),
                (AccessTools.Method(typeof(DysonSphere), "Export"), "prefix", "SphereExportPrefix"),
                (AccessTools.Method(typeof(DysonSwarm), "DrawModel"), "prefix", "SwarmDrawPrefix"),
                (AccessTools.Method(typeof(DysonSwarm), "DrawPost"), "prefix", "SwarmDrawPrefix"),
                (AccessTools.Method(typeof(DysonSwarm), "Dispatch_UpdateVel"), "prefix", "SwarmComputePrefix"),
                (AccessTools.Method(typeof(DysonSwarm), "Dispatch_UpdatePos"), "prefix", "SwarmComputePrefix")
            };
        }

        /// <summary>
        /// phase names the step in progress so that an exception's message says which patch failed.
        /// </summary>
        public static void Install(Harmony h, ManualLogSource log)
        {
            Log = log;
            var phase = "fingerprint";
            try
            {
                var fingerprint = Fingerprint();
                GuardOk = fingerprint == ExpectedFingerprint;
                GuardInfo = $"fingerprint {fingerprint:X16}, expected {ExpectedFingerprint:X16}";
                // On a mismatch it returns before any patch, leaving the game untouched and
                // GuardOk false.
                if (!GuardOk)
                {
                    log.LogWarning("Render Trim: the game's rendering code differs from the one checked; "
                        + "plugin inactive. " + GuardInfo);
                    return;
                }

                // DrawIndirect is resolved by reflection and is null when that 12-argument
                // overload is missing; the transpilers would then match nothing.
                if (DrawIndirect == null)
                    throw new MissingMethodException("Graphics.DrawMeshInstancedIndirect (12 arguments)");

                foreach (var (method, kind, wrapper) in Targets())
                {
                    phase = method.DeclaringType.Name + "." + method.Name;
                    // The wrapper string names a static method on Core, and kind picks whether it
                    // is applied as a prefix or a transpiler.
                    var hm = new HarmonyMethod(typeof(Core), wrapper);
                    if (kind == "prefix") h.Patch(method, prefix: hm);
                    else h.Patch(method, transpiler: hm);
                }
                phase = "";
            }
            catch (Exception exception)
            {
                // Any failure, including a transpiler throwing because its call count differed,
                // removes every patch this Harmony instance applied, so no half-patched set stays
                // active. A failure during unpatching is ignored.
                GuardOk = false;
                LastError = "install " + phase + ": " + exception;
                log.LogError(LastError);
                try { h.UnpatchSelf(); } catch { }
            }
        }

        /// <summary>
        /// One-line summary; the near distance is printed with invariant culture and no decimals,
        /// e.g. "near 20000 m".
        /// </summary>
        public static string Describe()
        {
            return $"enabled={Enabled}, ships={Mode} (near {NearDistance.ToString("0", CultureInfo.InvariantCulture)} m), "
                + $"shipShadows={ShipShadows}, cargoShadows={CargoShadows}, beltShadows={BeltShadows}, droneShadows={DroneShadows}";
        }

        /// <summary>Current settings and counters.</summary>
        public static Dictionary<string, object> Read()
        {
            // selectionActive repeats the condition under which ShipUpdatePrefix takes over, plus
            // the guard check.
            return new Dictionary<string, object>
            {
                ["version"] = "1.3.3",
                ["guardOk"] = GuardOk,
                ["guard"] = GuardInfo,
                ["lastError"] = LastError,
                ["enabled"] = Enabled,
                ["mode"] = Mode.ToString(),
                ["nearDistance"] = NearDistance,
                ["shipShadows"] = ShipShadows,
                ["cargoShadows"] = CargoShadows,
                ["beltShadows"] = BeltShadows,
                ["droneShadows"] = DroneShadows,
                ["shipsDrawnLastFrame"] = ShipsDrawn,
                ["shipsTotalLastFrame"] = ShipsTotal,
                ["stationsWithShips"] = StationsWithShips,
                ["selectionFrames"] = ShipFrames,
                ["selectionActive"] = GuardOk && Enabled && Mode != ShipMode.All,
                ["shipsMovingLastFrame"] = ShipsMoving,
                ["trimUploads"] = TrimUploads,
                ["uploadBytesSaved"] = UploadBytesSaved,
                ["idleStationsSkipped"] = IdleStationsSkipped,
                ["lazySphereUpload"] = LazySphereUpload,
                ["sphereUploadsSkipped"] = SphereUploadsSkipped,
                ["sphereUploadsLate"] = SphereUploadsLate,
                ["swarmDrawnOnly"] = SwarmDrawnOnly,
                ["swarmPassesSkipped"] = SwarmPassesSkipped
            };
        }

        /// <summary>
        /// The key is trimmed and matched case-insensitively, and the value is parsed into the
        /// matching Options entry. The stored value is returned as text; bad input throws. Example:
        /// Set(" Mode ", "view") parses with ignoreCase and returns "View".
        /// </summary>
        public static string Set(string key, string value)
        {
            // Throws until the Options entries exist, before any key is looked at.
            if (Options.Enabled == null) throw new InvalidOperationException("Render Trim options not bound");
            switch (key.Trim().ToLowerInvariant())
            {
                case "enabled": { Options.Enabled.Value = ParseBool(value); return Options.Enabled.Value.ToString(); }
                case "mode": { Options.Mode.Value = (ShipMode)Enum.Parse(typeof(ShipMode), value.Trim(), true); return Options.Mode.Value.ToString(); }
                case "neardistance": { Options.NearDistance.Value = float.Parse(value, CultureInfo.InvariantCulture); return Options.NearDistance.Value.ToString(CultureInfo.InvariantCulture); }
                case "shipshadows": { Options.ShipShadows.Value = ParseBool(value); return Options.ShipShadows.Value.ToString(); }
                case "cargoshadows": { Options.CargoShadows.Value = ParseBool(value); return Options.CargoShadows.Value.ToString(); }
                case "beltshadows": { Options.BeltShadows.Value = ParseBool(value); return Options.BeltShadows.Value.ToString(); }
                case "droneshadows": { Options.DroneShadows.Value = ParseBool(value); return Options.DroneShadows.Value.ToString(); }
                case "trimuploads": { Options.TrimUploads.Value = ParseBool(value); return Options.TrimUploads.Value.ToString(); }
                case "lazysphereupload": { Options.LazySphereUpload.Value = ParseBool(value); return Options.LazySphereUpload.Value.ToString(); }
                case "swarmdrawnonly": { Options.SwarmDrawnOnly.Value = ParseBool(value); return Options.SwarmDrawnOnly.Value.ToString(); }
                default: throw new ArgumentException("unknown option " + key
                    + " (enabled, mode, neardistance, shipshadows, cargoshadows, beltshadows, droneshadows, trimuploads, lazysphereupload, swarmdrawnonly)");
            }
        }

        /// <summary>
        /// Trims and lowercases, then accepts 1/true/on/yes and 0/false/off/no; any other text
        /// throws ArgumentException, and a null string throws on Trim.
        /// </summary>
        private static bool ParseBool(string v)
        {
            var s = v.Trim().ToLowerInvariant();
            if (s == "1" || s == "true" || s == "on" || s == "yes") return true;
            if (s == "0" || s == "false" || s == "off" || s == "no") return false;
            throw new ArgumentException("not a boolean: " + v);
        }

        // -- selection ------------------------------------------------------

        public static float NearDistance = 20000f;

        /// <summary>
        /// The SetData(Array) overload, whose calls DrawBatchesTranspiler looks for in
        /// DrawInstancedBatches.
        /// </summary>
        public static readonly MethodInfo SetDataArray = typeof(ComputeBuffer).GetMethod("SetData",
            new[] { typeof(Array) });

        /// <summary>
        /// All leaves ship gathering to the game, View uses GatherView, and any other mode uses the
        /// plain distance test in Gather.
        /// </summary>
        public static volatile ShipMode Mode = ShipMode.View;

        public static string GuardInfo = "";
        public static string LastError = "";

        /// <summary>
        /// Each Draw* wrapper has exactly this parameter list, so swapping a call's operand leaves
        /// the argument stack as it was.
        /// </summary>
        public static readonly MethodInfo DrawIndirect = typeof(Graphics).GetMethod(
            "DrawMeshInstancedIndirect", new[] {
                typeof(Mesh), typeof(int), typeof(Material), typeof(Bounds), typeof(ComputeBuffer),
                typeof(int), typeof(MaterialPropertyBlock), typeof(ShadowCastingMode), typeof(bool),
                typeof(int), typeof(Camera), typeof(LightProbeUsage) });

        // -- patches ---------------------------------------------------------

        public static bool ShipUpdatePrefix(LogisticShipRenderer __instance, ComputeBuffer ___shipsBuffer)
        {
            // Returning true runs the game's Update; SelectNear returns false to replace it.
            if (!Enabled || Mode == ShipMode.All) return true;
            return SelectNear(__instance, ___shipsBuffer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SelectNear(LogisticShipRenderer renderer, ComputeBuffer shipsBuffer)
        {
            var cam = GameCamera.main;
            if (cam == null) return true;   // nothing to measure against; draw everything

            // Distances are compared squared to avoid square roots, e.g. 20000 m gives 4e8.
            var near2 = NearDistance * NearDistance;
            if (Mode == ShipMode.View)
            {
                var t = cam.transform;
                // cone2 is twice the squared tangent of the frustum's corner angle. With a 60°
                // vertical FOV and 16:9 aspect, tanV ≈ 0.577 and tanH ≈ 1.026, so cone2 ≈
                // 2·(0.333+1.053) ≈ 2.77. That admits ships up to about 59° off the forward axis,
                // wider than the frustum corners.
                var tanV = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                var tanH = tanV * cam.aspect;
                var planet = GameMain.localPlanet;
                // Without a loaded local planet the radius passed is 0, which turns the planet
                // occlusion test off.
                GatherView(renderer, t.position, t.forward, (tanV * tanV + tanH * tanH) * 2f,
                    near2, planet != null && planet.loaded ? planet.realRadius : 0f,
                    out ShipsTotal, out StationsWithShips, out ShipsMoving);
            }
            else
            {
                Gather(renderer, cam.transform.position, near2, out ShipsTotal, out StationsWithShips);
            }
            // ShipsDrawn reflects the shipCount that Gather or GatherView left on the renderer.
            ShipsDrawn = renderer.shipCount;
            ShipFrames++;

            // what the game would have uploaded (GameUpdate passes shipCount as the length)
            var buffer = shipsBufferRef(renderer);
            // The length is clamped to buffer.count so the upload never exceeds the buffer's
            // element count, and nothing is uploaded when no ship was selected.
            if (buffer != null && renderer.shipCount > 0)
                buffer.SetData(renderer.shipsArr, 0, 0, Math.Min(renderer.shipCount, buffer.count));
            // Skips the game's Update, since ships were gathered and uploaded above.
            return false;
        }

        /// <summary>Keep the ships within <paramref name="maxDist2"/> of the camera, in station
        /// order, and count all ships in <paramref name="total"/>.</summary>
        public static int Gather(LogisticShipRenderer r, Vector3 cam, float maxDist2,
            out int total, out int stations)
        {
            // Outputs and the renderer's shipCount are reset first, so an early return leaves an
            // empty selection.
            total = 0; stations = 0;
            r.shipCount = 0;
            var tr = r.transport;
            if (tr == null) return 0;

            var pool = tr.stationPool;
            // Bounded by both the station cursor and the pool's length.
            var count = Math.Min(tr.stationCursor, pool != null ? pool.Length : 0);
            var arr = r.shipsArr;
            var cap = arr != null ? arr.Length : 0;
            var n = 0;
            float cx = cam.x, cy = cam.y, cz = cam.z;

            // Slot 0 is never read, and a station whose gid differs from its index is skipped.
            for (var i = 1; i < count; i++)
            {
                var st = pool[i];
                if (st == null || st.gid != i) continue;
                var k = st.renderShipCount;
                var stationShips = st.shipRenderers;
                if (k <= 0 || stationShips == null) continue;
                // renderShipCount is clamped to the renderer array's length before indexing.
                if (k > stationShips.Length) k = stationShips.Length;
                stations++;

                for (var s = 0; s < k; s++)
                {
                    // A gid of 0 marks an empty ship slot, which is neither counted nor drawn.
                    if (stationShips[s].gid == 0) continue;
                    total++;
                    var dx = stationShips[s].pos.x - cx;
                    var dy = stationShips[s].pos.y - cy;
                    var dz = stationShips[s].pos.z - cz;
                    // Ships beyond the limit still count toward total but are not copied.
                    if (dx * dx + dy * dy + dz * dz > maxDist2) continue;
                    // shipCount is set to n before Expand2x is called, and arr and cap are read
                    // again afterwards because shipsArr may then be a different array.
                    if (n >= cap)
                    {
                        r.shipCount = n;
                        r.Expand2x();
                        arr = r.shipsArr;
                        cap = arr.Length;
                    }
                    arr[n++] = stationShips[s];
                }
            }
            r.shipCount = n;
            return n;
        }

        /// <summary>View selection: parked ships near the camera, moving ships inside the view
        /// cone, and nothing hidden behind the local planet.</summary>
        public static int GatherView(LogisticShipRenderer r, Vector3 cam, Vector3 fwd, float cone2,
            float nearDist2, float planetR,
            out int total, out int stations, out int moving)
        {
            total = 0; stations = 0; moving = 0;
            r.shipCount = 0;
            var tr = r.transport;
            if (tr == null) return 0;

            var pool = tr.stationPool;
            var count = Math.Min(tr.stationCursor, pool != null ? pool.Length : 0);
            var arr = r.shipsArr;
            var cap = arr != null ? arr.Length : 0;
            var n = 0;
            float cx = cam.x, cy = cam.y, cz = cam.z;
            float fx = fwd.x, fy = fwd.y, fz = fwd.z;
            // The occlusion sphere uses 0.9604 times the squared radius, slightly smaller than the
            // planet, so a line grazing the surface is not treated as blocked; a radius of 0 turns
            // the test off. The test treats the origin as the planet's center.
            var horizon2 = planetR > 0f ? 0.9604f * planetR * planetR : 0f;
            var camR2 = cx * cx + cy * cy + cz * cz;

            // Idle threshold: near distance plus the margin, e.g. 20000 + 5000 = 25000 m, so idle2
            // = 6.25e8.
            var idleDist = (float)Math.Sqrt(nearDist2) + IdleSkipMargin;
            var idle2 = idleDist * idleDist;
            for (var i = 1; i < count; i++)
            {
                var st = pool[i];
                if (st == null || st.gid != i) continue;
                var k = st.renderShipCount;
                var stationShips = st.shipRenderers;
                if (k <= 0 || stationShips == null) continue;
                if (k > stationShips.Length) k = stationShips.Length;
                stations++;

                // A station with no working ship whose first ship is far away is only counted.
                if (st.workShipCount == 0)
                {
                    // Finds the first live ship; a station with none is skipped and adds nothing
                    // to total.
                    int first = 0;
                    while (first < k && stationShips[first].gid == 0) first++;
                    if (first >= k) continue;
                    var fp = stationShips[first].pos;
                    var ox = fp.x - cx;
                    var oy = fp.y - cy;
                    var oz = fp.z - cz;
                    // Only that first ship's distance is checked; when it is beyond the threshold,
                    // k − first slots are added to total and the station's ships are not examined.
                    if (ox * ox + oy * oy + oz * oz > idle2)
                    {
                        total = total + k - first;
                        IdleStationsSkipped++;
                        continue;
                    }
                }

                for (var s = 0; s < k; s++)
                {
                    if (stationShips[s].gid == 0) continue;
                    total++;
                    var pos = stationShips[s].pos;
                    var dx = pos.x - cx;
                    var dy = pos.y - cy;
                    var dz = pos.z - cz;
                    var dist2 = dx * dx + dy * dy + dz * dz;
                    if (!(dist2 >= 0f)) continue;   // NaN position

                    var vel = stationShips[s].vel;
                    // A ship counts as moving when anim.w is positive or its speed exceeds 0.01
                    // (squared speed above 0.0001).
                    var moved = stationShips[s].anim.w > 0f || vel.x * vel.x + vel.y * vel.y + vel.z * vel.z > 0.0001f;
                    // Parked ships are kept only within the near distance; moving ships go on to
                    // the cone and horizon tests at any distance.
                    if (!moved && dist2 > nearDist2) continue;
                    // The cone test applies only to moving ships farther than 2000 m (dist2 above
                    // 4e6), so ships close to the camera are never culled by direction.
                    if (moved && cone2 > 0f && dist2 > 4e6f)
                    {
                        // Outside the view cone around the camera's forward direction.
                        var along = dx * fx + dy * fy + dz * fz;
                        // along is the distance along the forward axis, and dist2 − along² is the
                        // squared distance off that axis. Ships behind the camera are dropped.
                        // Example: along = 10000, dist2 = 1.5e8 gives 5e7 off axis, below
                        // 2.77·1e8, so the ship is kept.
                        if (along <= 0f || dist2 - along * along > cone2 * along * along) continue;
                    }
                    if (horizon2 > 0f)
                    {
                        // The line of sight passes through the local planet.
                        var cdp = cx * dx + cy * dy + cz * dz;
                        // tt is where on the segment from camera to ship the point nearest the
                        // origin lies, and the next line evaluates |cam + tt·d|². Example: camera
                        // (0,0,300), ship (0,0,−300), R = 200: tt = 0.5, squared distance 0 <
                        // 38416, so the ship is hidden.
                        var tt = dist2 > 0f ? -cdp / dist2 : 0f;
                        if (tt > 0f && tt < 1f && camR2 + 2f * tt * cdp + tt * tt * dist2 < horizon2)
                            continue;
                    }
                    // Only ships that passed every test count as moving.
                    if (moved) moving++;
                    if (n >= cap)
                    {
                        r.shipCount = n;
                        r.Expand2x();
                        arr = r.shipsArr;
                        cap = arr.Length;
                    }
                    arr[n++] = stationShips[s];
                }
            }
            r.shipCount = n;
            return n;
        }

        /// <summary>Redirects the one indirect draw in the method to a wrapper that can turn
        /// its shadows off.</summary>
        public static IEnumerable<CodeInstruction> ShipDrawTranspiler(IEnumerable<CodeInstruction> ins)
        {
            return Redirect(ins, "DrawShip");
        }

        public static IEnumerable<CodeInstruction> CargoDrawTranspiler(IEnumerable<CodeInstruction> ins)
        {
            return Redirect(ins, "DrawCargo");
        }

        public static IEnumerable<CodeInstruction> BeltDrawTranspiler(IEnumerable<CodeInstruction> ins)
        {
            return Redirect(ins, "DrawBelt");
        }

        public static IEnumerable<CodeInstruction> DroneDrawTranspiler(IEnumerable<CodeInstruction> ins)
        {
            return Redirect(ins, "DrawDrone");
        }

        /// <summary>
        /// Every call to DrawIndirect gets the named static wrapper as its operand. The original
        /// call is static and the signatures match, so the opcode stays. Exactly one such call is
        /// required; otherwise the throw reaches Install, which unpatches everything.
        /// </summary>
        public static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> ins, string wrapper)
        {
            var replacement = AccessTools.Method(typeof(Core), wrapper);
            var list = new List<CodeInstruction>(ins);
            var calls = 0;
            foreach (var instruction in list)
            {
                if (instruction.Calls(DrawIndirect))
                {
                    instruction.operand = replacement;
                    calls++;
                }
            }
            if (calls != 1)
                throw new InvalidOperationException(
                    "expected one Graphics.DrawMeshInstancedIndirect call, found " + calls);
            return list;
        }

        /// <summary>
        /// Returns the game's mode when the plugin is off or the option allows shadows, otherwise
        /// Off. The four shadow options start false, so with Enabled on all four lose their shadows
        /// until set.
        /// </summary>
        public static ShadowCastingMode Cast(ShadowCastingMode game, bool allowed)
        {
            return !Enabled || allowed ? game : ShadowCastingMode.Off;
        }

        /// <summary>
        /// Passes every argument through unchanged except castShadows, which is filtered by
        /// ShipShadows; the three wrappers below differ only in the option they use.
        /// </summary>
        public static void DrawShip(Mesh mesh, int submesh, Material mat, Bounds bounds, ComputeBuffer args,
            int argsOffset, MaterialPropertyBlock props, ShadowCastingMode castShadows, bool receiveShadows,
            int layer, Camera camera, LightProbeUsage lightProbes)
        {
            Graphics.DrawMeshInstancedIndirect(mesh, submesh, mat, bounds, args, argsOffset, props,
                Cast(castShadows, ShipShadows), receiveShadows, layer, camera, lightProbes);
        }

        public static void DrawCargo(Mesh mesh, int submesh, Material mat, Bounds bounds, ComputeBuffer args,
            int argsOffset, MaterialPropertyBlock props, ShadowCastingMode castShadows, bool receiveShadows,
            int layer, Camera camera, LightProbeUsage lightProbes)
        {
            Graphics.DrawMeshInstancedIndirect(mesh, submesh, mat, bounds, args, argsOffset, props,
                Cast(castShadows, CargoShadows), receiveShadows, layer, camera, lightProbes);
        }

        public static void DrawBelt(Mesh mesh, int submesh, Material mat, Bounds bounds, ComputeBuffer args,
            int argsOffset, MaterialPropertyBlock props, ShadowCastingMode castShadows, bool receiveShadows,
            int layer, Camera camera, LightProbeUsage lightProbes)
        {
            Graphics.DrawMeshInstancedIndirect(mesh, submesh, mat, bounds, args, argsOffset, props,
                Cast(castShadows, BeltShadows), receiveShadows, layer, camera, lightProbes);
        }

        public static void DrawDrone(Mesh mesh, int submesh, Material mat, Bounds bounds, ComputeBuffer args,
            int argsOffset, MaterialPropertyBlock props, ShadowCastingMode castShadows, bool receiveShadows,
            int layer, Camera camera, LightProbeUsage lightProbes)
        {
            Graphics.DrawMeshInstancedIndirect(mesh, submesh, mat, bounds, args, argsOffset, props,
                Cast(castShadows, DroneShadows), receiveShadows, layer, camera, lightProbes);
        }

        /// <summary>
        /// Captures the factory of the model's planet before the batches draw; with no planet it
        /// stores null and UploadPool uploads whole arrays.
        /// </summary>
        public static void DrawBatchesPrefix(FactoryModel __instance)
        {
            drawFactory = __instance.planet != null ? __instance.planet.factory : null;
        }

        /// <summary>
        /// SetData(Array) is an instance method; it is rewritten to a plain call of the static
        /// UploadPool, whose first two parameters take the same buffer and array already on the
        /// stack. Exactly five such calls must be found, or the throw makes Install unpatch.
        /// </summary>
        public static IEnumerable<CodeInstruction> DrawBatchesTranspiler(IEnumerable<CodeInstruction> ins)
        {
            var replacement = AccessTools.Method(typeof(Core), "UploadPool");
            var list = new List<CodeInstruction>(ins);
            var calls = 0;
            foreach (var instruction in list)
            {
                if (instruction.Calls(SetDataArray))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    calls++;
                }
            }
            if (calls != 5)
                throw new InvalidOperationException(
                    "expected five ComputeBuffer.SetData(Array) calls in DrawInstancedBatches, found " + calls);
            return list;
        }

        /// <summary>
        /// Chooses an element count by matching the array by reference against the factory's pools,
        /// and uploads only that prefix. An array that matches no pool keeps its full length and is
        /// uploaded whole.
        /// </summary>
        public static void UploadPool(ComputeBuffer buffer, Array data)
        {
            var factory = drawFactory;
            if (!Enabled || !TrimUploads || factory == null || data == null)
            {
                buffer.SetData(data);
                return;
            }
            var length = data.Length;
            var count = length;
            // The entity animation and sign pools share entityCursor.
            if (ReferenceEquals(data, factory.entityAnimPool) || ReferenceEquals(data, factory.entitySignPool))
                count = factory.entityCursor;
            else if (ReferenceEquals(data, factory.craftAnimPool))
                count = factory.craftCursor;
            else if (ReferenceEquals(data, factory.veinAnimPool))
                count = factory.veinCursor;
            else if (ReferenceEquals(data, factory.enemyAnimPool))
                count = factory.enemyCursor;

            // Upload up to the pool's cursor, and at least one element.
            if (count > length) count = length;
            if (count > buffer.count) count = buffer.count;
            if (count < 1) count = Math.Min(1, length);
            // When nothing would be trimmed, the plain full upload is used.
            if (count >= length)
            {
                buffer.SetData(data);
                return;
            }
            buffer.SetData(data, 0, 0, count);
            UploadBytesSaved += (long)(length - count) * buffer.stride;
        }

        // -- sphere nodes ----------------------------------------------------

        public static volatile bool TrimUploads = true;
        public static volatile bool SwarmDrawnOnly = true;

        /// <summary>
        /// A drawn sphere, or a disabled option, runs the game's full tick and clears the star's
        /// dirty flag. Otherwise only the steps below run, and the original is skipped.
        /// </summary>
        public static bool SphereTickPrefix(DysonSphere __instance, long gameTick)
        {
            if (!Enabled || !LazySphereUpload || IsDrawnSphere(__instance))
            {
                SetDirty(__instance, false);
                return true;
            }

            var data = GameMain.data;
            // Runs AutoConstruct only when sandbox tools are on and the history holds feature key
            // 1100002.
            if (data != null && GameMain.sandboxToolsEnabled && data.history.HasFeatureKey(1100002))
                __instance.AutoConstruct();

            // Tick the layers only; the node buffer is refreshed when the sphere is drawn.
            var layers = __instance.layersSorted;
            // Walks a fixed ten entries of layersSorted and skips null ones.
            for (var i = 0; i < 10; i++)
            {
                if (layers[i] != null) layers[i].GameTick(gameTick);
            }
            // Marks the star stale so the next swarm draw or export refreshes the nodes first.
            SetDirty(__instance, true);
            SphereUploadsSkipped++;
            return false;
        }

        /// <summary>Copy each layer's current rotation into the node records of that layer, and
        /// upload the node buffer when asked.</summary>
        public static void RefreshNodes(DysonSphere s, bool upload)
        {
            // For each node from index 1 up to nrdCursor, copies its layer's current rotation,
            // using identity when the layer is missing. The buffer is uploaded only when upload is
            // true and the buffer exists.
            var nodes = s.nrdPool;
            var layers = s.layersIdBased;
            if (nodes == null || layers == null) return;
            for (var i = 1; i < s.nrdCursor; i++)
            {
                var layer = layers[nodes[i].layerId];
                nodes[i].layerRot = layer != null ? layer.currentRotation : Quaternion.identity;
            }
            if (upload && s.nrdBuffer != null) s.nrdBuffer.SetData(nodes);
        }

        /// <summary>
        /// A sphere without star data counts as drawn, so it is never skipped. Otherwise the render
        /// place decides which star is on screen: the local star, the starmap's viewed system, or
        /// the Dyson editor's viewed star. A null anywhere in those chains yields false, and any
        /// other place counts as drawn.
        /// </summary>
        public static bool IsDrawnSphere(DysonSphere sphere)
        {
            var star = sphere.starData;
            if (star == null) return true;
            switch (DysonSphere.renderPlace)
            {
                case ERenderPlace.Universe:
                    return GameMain.data?.localStar == star;
                case ERenderPlace.Starmap:
                    return UIRoot.instance?.uiGame?.starmap?.viewStarSystem == star;
                case ERenderPlace.Dysonmap:
                    return UIRoot.instance?.uiGame?.dysonEditor?.selection?.viewStar == star;
                default:
                    return true;
            }
        }

        /// <summary>
        /// A missing star index does nothing. The array grows, with 16 slots of slack, only when a
        /// flag is set true. Clearing beyond its length needs no growth, since slots never set read
        /// as false.
        /// </summary>
        private static void SetDirty(DysonSphere sphere, bool value)
        {
            var i = sphere?.starData?.index ?? -1;
            if (i < 0) return;
            if (i >= sphereDirty.Length)
            {
                if (!value) return;
                Array.Resize(ref sphereDirty, i + 16);
            }
            sphereDirty[i] = value;
        }

        /// <summary>Before the swarm draws a sphere whose node buffer was left stale, refresh
        /// and upload it.</summary>
        public static void SwarmDrawPrefix(DysonSwarm __instance)
        {
            // Runs before both DrawModel and DrawPost; the first call clears the flag, so the
            // buffer is uploaded once per stale period. It does not check Enabled, so a buffer
            // left stale before the plugin was switched off is still refreshed.
            var sphere = __instance?.dysonSphere;
            var i = sphere?.starData?.index ?? -1;
            if (i < 0 || i >= sphereDirty.Length || !sphereDirty[i]) return;
            sphereDirty[i] = false;
            RefreshNodes(sphere, true);
            SphereUploadsLate++;
        }

        /// <summary>
        /// Skips the velocity and position dispatches for spheres not on screen; a swarm without a
        /// sphere always runs.
        /// </summary>
        public static bool SwarmComputePrefix(DysonSwarm __instance)
        {
            if (!Enabled || !SwarmDrawnOnly) return true;
            var sphere = __instance?.dysonSphere;
            if (sphere == null || IsDrawnSphere(sphere)) return true;
            SwarmPassesSkipped++;
            return false;
        }

        /// <summary>Export reads each node's layer rotation. Refresh first so a save written
        /// while this sphere waits holds the current rotations.</summary>
        public static void SphereExportPrefix(DysonSphere __instance)
        {
            // Refreshes rotations without uploading and leaves the dirty flag set, so the next
            // draw still uploads the buffer.
            var i = __instance?.starData?.index ?? -1;
            if (i < 0 || i >= sphereDirty.Length || !sphereDirty[i]) return;
            RefreshNodes(__instance, false);
        }
    }
}
