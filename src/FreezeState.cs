/*
 * Saves the state of every frozen factory to a checksummed binary file after each successful game
 * save and reads it back once a game begins. AfterSave calls TryWrite with the saved tick.
 * OnGameBegin only sets LoadPending, and RestorePending clears it, finds the file for the tick
 * before the given time, validates it and hands each record to its factory's TryRestore. Rolling
 * files are named by seed and tick and pruned to the newest KeepFiles, while a set StateFile
 * replaces that scheme with one fixed path. Outcomes are left in the Last* fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace PlanetFreeze
{
    // The frozen factories are written to a file after every successful save and restored
    // from it when a game begins.
    //
    // The file is keyed by the galaxy seed and the tick it was written at.
    //
    // Format, little-endian:
    //   magic:int 'PFZS'  version:int  galaxySeed:long  tick:long  totalFactories:int  count:int
    //   count * { factoryIndex:int  length:int  bytes }     FactoryManager.WriteState
    //   magic:int  checksum:ulong (FNV-1a of everything before it)
    // A file written at another tick than the save's restore is refused unless IgnoreTick is
    // set, and a file of another version restores nothing and is refused with a reason.
    public static class FreezeState
    {
        public const int Magic = 0x535A4650;  // 'PFZS'
        public const int Version = 10;
        // How many recent state files of this galaxy are kept. Only the rolling files are
        // pruned; StateFile pins one path and is never pruned.
        public const int KeepFiles = 20;

        /// <summary>
        /// When set, a file written at a different tick is still restored, with the tick difference
        /// passed to TryRestore. A missing exact file also falls back to the galaxy's newest one.
        /// </summary>
        public static bool IgnoreTick;

        // null is the real location.
        public static string DirectoryOverride;

        /// <summary>
        /// Set by OnGameBegin and cleared first thing in RestorePending, whatever its outcome.
        /// </summary>
        internal static bool LoadPending;
        public static int LastRestored;
        public static int LastRejected;

        /// <summary>
        /// Rolling files live under BepInEx's config path unless DirectoryOverride is set.
        /// </summary>
        private static string Dir => DirectoryOverride ?? Path.Combine(Paths.ConfigPath, "PlanetFreeze");
        /// <summary>
        /// 0 when no game data is loaded, so files then carry seed 0 in their name and header.
        /// </summary>
        private static long Seed => GameMain.data?.gameDesc?.galaxySeed ?? 0;

        /// <summary>
        /// Example: seed 42 and tick 999 give state-42-999.pfz in Dir. With StateFile set the tick
        /// is ignored and every tick maps to that one path.
        /// </summary>
        public static string PathFor(long tick)
        {
            if (!string.IsNullOrEmpty(StateFile)) return StateFile;  // one exact file, never pruned
            return Path.Combine(Dir, "state-" + Seed + "-" + tick + ".pfz");
        }

        // After a successful save the state is written for the tick just saved.
        [HarmonyPostfix, HarmonyPatch(typeof(GameSave), nameof(GameSave.SaveCurrentGame))]
        static void AfterSave(bool __result)
        {
            // A failed save writes nothing, and Off mode never writes.
            if (__result && FreezeManager.Mode != FreezeMode.Off)
                TryWrite(GameMain.gameTick, out _);
        }

        internal static void OnGameBegin()
        {
            // The main-menu background game restores nothing.
            LoadPending = !DSPGame.IsMenuDemo;
        }

        public static bool TryWrite(long tick, out string path)
        {
            path = "";
            try
            {
                path = PathFor(tick);
                var dir = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(dir);
                // Only factories marked Frozen whose core has a NumCount array are written; the
                // header's count comes from this list, not from all factories.
                var frozen = MainManager.Factories.Where(m => m.Mode == FactoryMode.Frozen && m.Core?.NumCount != null).ToList();
                var ms = new MemoryStream();
                // leaveOpen is true so disposing the writer flushes it without closing ms, which
                // is reused below for the checksum.
                using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
                {
                    w.Write(Magic);
                    w.Write(Version);
                    w.Write(Seed);
                    w.Write(tick);
                    w.Write(MainManager.Factories.Count);
                    w.Write(frozen.Count);
                    foreach (var m in frozen)
                    {
                        byte[] rec;
                        // Each record is serialized into its own buffer first so its byte length
                        // can precede it. The reader can then take exactly that many bytes per
                        // factory.
                        using (var rms = new MemoryStream())
                        using (var rw = new BinaryWriter(rms))
                        {
                            m.WriteState(rw, tick);
                            rec = rms.ToArray();
                        }
                        w.Write(m.Index);
                        w.Write(rec.Length);
                        w.Write(rec);
                    }
                    w.Write(Magic);
                }
                // Checksum over everything before it.
                var body = ms.ToArray();
                using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
                {
                    // The second writer is moved to the end so the 8-byte checksum is appended
                    // after the trailing magic instead of overwriting the start.
                    ms.Seek(0, SeekOrigin.End);
                    w.Write(Fnv(body, body.Length));
                }
                // The image goes to a .tmp file and is moved into place only when fully written,
                // so a partly written file never sits under the real name.
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, ms.ToArray());
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                LastWrite = frozen.Count + " frozen factories at tick " + tick + " -> " + path;
                // Pruning runs only for rolling files; a pinned StateFile leaves the directory
                // untouched.
                if (string.IsNullOrEmpty(StateFile)) Prune(dir);
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including one thrown by WriteState, is logged and reported here
                // instead of reaching the save code.
                LastWrite = "write failed: " + e.Message;
                Log.Warn("PlanetFreeze: state file not written: " + e.Message);
                return false;
            }
        }

        private static ulong Fnv(byte[] b, int n)
        {
            // The 64-bit FNV-1a offset basis and prime; each byte is XORed in before the multiply.
            ulong h = 14695981039346656037;
            for (int i = 0; i < n; i++) { h ^= b[i]; h *= 1099511628211; }
            return h;
        }

        private static void Prune(string dir)
        {
            try
            {
                // Matches only this galaxy's files, sorted by newest write time, and deletes
                // everything past the first KeepFiles. For example, 23 files leave the 20 newest.
                var files = new DirectoryInfo(dir).GetFiles("state-" + Seed + "-*.pfz")
                    .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
                for (int i = KeepFiles; i < files.Count; i++) files[i].Delete();
            }
            catch { }
        }

        internal static void RestorePending(long time)
        {
            LoadPending = false;
            // Status is reset before anything else so an early return never shows a previous
            // game's counts.
            LastRestored = LastRejected = 0;
            LastRejectReasons = "";
            // A restore at time 1000 looks for the file written at tick 999.
            long tick = time - 1;
            var path = PathFor(tick);
            try
            {
                if (!File.Exists(path))
                {
                    // With IgnoreTick the newest file of this galaxy is taken instead.
                    if (!IgnoreTick || !string.IsNullOrEmpty(StateFile) || !Directory.Exists(Dir))
                    {
                        LastRead = "no state file for tick " + tick;
                        return;
                    }
                    var newest = new DirectoryInfo(Dir).GetFiles("state-" + Seed + "-*.pfz")
                        .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                    if (newest is null) { LastRead = "no state file"; return; }
                    path = newest.FullName;
                }
                var bytes = File.ReadAllBytes(path);
                // The length test keeps the trailing 8-byte read in range. The stored checksum
                // must equal FNV-1a over all bytes before it, so one changed byte refuses the
                // whole file. A file that passes this but is shorter than its header fails on a
                // read below and lands in the catch.
                if (bytes.Length < 16 || BitConverter.ToUInt64(bytes, bytes.Length - 8) != Fnv(bytes, bytes.Length - 8))
                    throw new InvalidDataException("checksum (damaged file)");
                var records = new List<KeyValuePair<int, byte[]>>();
                long fileTick;
                using (var r = new BinaryReader(new MemoryStream(bytes)))
                {
                    if (r.ReadInt32() != Magic) throw new InvalidDataException("not a PlanetFreeze state file");
                    int version = r.ReadInt32();
                    if (version != Version) throw new InvalidDataException("version " + version + " (expected " + Version + ")");
                    long seed = r.ReadInt64();
                    fileTick = r.ReadInt64();
                    // totalFactories is not checked; each record's index is validated against
                    // Factories.Count at restore.
                    r.ReadInt32();
                    int count = r.ReadInt32();
                    if (seed != Seed) throw new InvalidDataException("other galaxy (seed " + seed + ")");
                    // Bounds the record loop against a damaged count.
                    if (count < 0 || count > 100000) throw new InvalidDataException("count " + count);
                    for (int i = 0; i < count; i++)
                    {
                        int index = r.ReadInt32();
                        int len = r.ReadInt32();
                        // A record can never claim more bytes than the file holds. A short final
                        // ReadBytes makes the closing magic read fail or throw.
                        if (len < 0 || len > bytes.Length) throw new InvalidDataException("record length");
                        records.Add(new KeyValuePair<int, byte[]>(index, r.ReadBytes(len)));
                    }
                    if (r.ReadInt32() != Magic) throw new InvalidDataException("truncated");
                }
                if (fileTick != tick && !IgnoreTick)
                {
                    // A state file describes exactly one tick; a file written at another tick
                    // is taken only with IgnoreTick.
                    LastRead = "state file is for tick " + fileTick + ", the game is at " + tick + ": ignored";
                    Log.Info("PlanetFreeze: " + LastRead);
                    return;
                }
                var reasons = new List<string>();
                // Every record is checked before any is applied. Records are applied only after
                // the whole file has passed validation.
                foreach (var rec in records)
                {
                    // The default reason covers an index outside 0 to Factories.Count - 1, which
                    // is rejected without calling TryRestore. Otherwise TryRestore supplies the
                    // reason. The tick offset is 0 for an exact match, or 99 when a file from tick
                    // 900 is taken at tick 999 under IgnoreTick.
                    string why = "no such factory";
                    if (rec.Key >= 0 && rec.Key < MainManager.Factories.Count
                        && MainManager.Factories[rec.Key].TryRestore(rec.Value, time, tick - fileTick, out why))
                        LastRestored++;
                    else
                    {
                        LastRejected++;
                        // Only the first eight reasons are kept; LastRejected still counts all.
                        if (reasons.Count < 8) reasons.Add("[" + rec.Key + "] " + why);
                    }
                }
                LastRejectReasons = string.Join("; ", reasons.ToArray());
                LastRead = LastRestored + " of " + records.Count + " frozen factories restored from " + path
                    + (fileTick != tick ? " (written at tick " + fileTick + ", IgnoreTick)" : "");
                Log.Info("PlanetFreeze: " + LastRead);
            }
            catch (Exception e)
            {
                // Validation failures arrive here before any record has been applied; the message
                // and path go to LastRead.
                LastRead = "state file ignored (" + path + "): " + e.Message;
                Log.Info("PlanetFreeze: " + LastRead);
            }
        }

        // Opt-in: pin one exact state file instead of the automatic one per seed and tick.
        public static string StateFile = "";  // empty for the automatic one
        /// <summary>
        /// Status texts of the last write and read. LastRejectReasons joins up to eight "[index]
        /// reason" entries with "; ".
        /// </summary>
        public static string LastWrite = "";
        public static string LastRead = "";
        public static string LastRejectReasons = "";
    }
}
