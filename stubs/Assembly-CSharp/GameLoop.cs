/*
 * Stand-in for the game's main loop (Assembly-CSharp): GameMain, the game data, one logic frame
 * walked through phases of tasks, the worker threads of the transport step, saving and loading,
 * the tech history and the lookup tables. It does not rebuild the game; it runs a small galaxy
 * plainly so that the plug-in's hooks have a real loop to act on. The methods the plug-in patches
 * are NoInlining, so a patch applies to every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static GameLogic logic;
    public static long gameTick;
    public static bool sandboxToolsEnabled;

    public static GameHistoryData history => data?.history;
    public static GameStatData statistics => data?.statistics;
    public static PlanetData localPlanet => data?.localPlanet;

    /// <summary>Starts the game on the current data: a new game or one just loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Begin()
    {
        logic = new GameLogic();
    }
}

public static class DSPGame
{
    /// <summary>True while the main menu's background game runs.</summary>
    public static bool IsMenuDemo;
}

public class GameDesc
{
    public int galaxySeed;
}

public class GameData
{
    public GameDesc gameDesc = new GameDesc();
    public GalaxyData galaxy = new GalaxyData();
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    public DysonSphere[] dysonSpheres = new DysonSphere[0];
    public GameStatData statistics = new GameStatData();
    public GameHistoryData history = new GameHistoryData();
    public GalacticTransport galacticTransport = new GalacticTransport();
    public SpaceSector spaceSector = new SpaceSector();
    public PlanetData localPlanet;
    public StarData localStar;
    public VectorLF3 relativePos;
    public Quaternion relativeRot = Quaternion.identity;

    /// <summary>Makes the factory of a planet, with its statistics, as the game does when a planet is first built on.</summary>
    public PlanetFactory GetOrCreateFactory(PlanetData planet)
    {
        if (planet.factory != null) return planet.factory;
        var f = new PlanetFactory(factoryCount, planet);
        if (factoryCount == factories.Length) Array.Resize(ref factories, factoryCount * 2 + 4);
        factories[factoryCount++] = f;
        planet.factory = f;
        planet.factoryIndex = f.index;
        statistics.production.AddFactory(f.index);
        if (dysonSpheres.Length <= planet.star.index) Array.Resize(ref dysonSpheres, planet.star.index + 1);
        return f;
    }
}

public class GameHistoryData
{
    public int currentTech;
    public int techSpeed = 1;
    public int inserterStackInput = 1, inserterStackOutput = 1, inserterStackCountObsolete = 1;
    public bool inserterBidirectional;
    public int stationPilerLevel = 1;
    public float miningSpeedScale = 1f;
    public float miningCostRate = 1f;
    public float solarEnergyLossRate = 0.3f;
    public bool useIonLayer;
    public float logisticShipSailSpeedModified = 400f;
    public bool logisticShipWarpDrive;
    public float logisticShipWarpSpeedModified = 1000000f;
    public int logisticShipCarries = 100;
    public readonly HashSet<int> featureKeys = new HashSet<int>();

    public bool HasFeatureKey(int key) => featureKeys.Contains(key);

    /// <summary>Called once a tech is researched; the tech leaves the queue.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyTechUnlock(int techId)
    {
        if (currentTech == techId) currentTech = 0;
    }
}

public class TechProto
{
    public int ID;
    public bool IsLabTech = true;
    public int[] Items = new int[0];
    public int[] ItemPoints = new int[0];
}

public class ProtoSet<T> where T : class
{
    private readonly Dictionary<int, T> byId = new Dictionary<int, T>();
    public void Add(int id, T proto) => byId[id] = proto;
    public T Select(int id) => byId.TryGetValue(id, out var p) ? p : null;
}

/// <summary>The game's lookup tables.</summary>
public static class LDB
{
    public static readonly ProtoSet<TechProto> techs = new ProtoSet<TechProto>();
}

public enum EGameLogicTask
{
    None = 0,
    PrepareTransport,
    DysonSphereBeforeGameTick,
    PowerSystemGameTick,
    OnFactoryConsumeAssemblerComponents,
    LabOutputToNext,
    OnStationIdle,
    TransportOneStep_Part5,
    DeepProfilerEvent,
    DysonSwarmGameTick,
    DysonSphereGameTick,
    ProductionStatisticsGameTick,
}

public enum DPEntry { InternalTickRemote }

/// <summary>The profiler: samples are counted, nothing is measured.</summary>
public static class DeepProfiler
{
    public static long samples;
    public static void BeginSample(DPEntry entry, int threadOrdinal, int id) => Interlocked.Increment(ref samples);
    public static void EndSample(int threadOrdinal) { }
}

/// <summary>Ends a phase. The stand-in runs every task on the calling thread, so nothing is left to wait for.</summary>
public class HybridBarrier
{
    public long phases;
    public bool SignalAndWait(int spin) { phases++; return true; }
}

/// <summary>The order in which worker threads take planets: by weight, heaviest first.</summary>
public class BatchTaskContext
{
    public int count;
    public long[] batchValues = new long[0];
    public int[] sortedIndices = new int[0];

    public void ResetFrame(int count, int threadCount)
    {
        this.count = count;
        if (batchValues.Length < count) { batchValues = new long[count]; sortedIndices = new int[count]; }
        Array.Clear(batchValues, 0, batchValues.Length);
    }

    public void SortValues()
    {
        var order = Enumerable.Range(0, count).OrderByDescending(i => batchValues[i]).ToArray();
        Array.Copy(order, sortedIndices, count);
    }
}

public class GameThreadContext
{
    public BatchTaskContext planetTransport = new BatchTaskContext();
}

public class ThreadController
{
    public ThreadManager threadManager = new ThreadManager();
    public GameThreadContext gameThreadContext = new GameThreadContext();
}

public class ThreadManager
{
    public int enabledWorkerThreadCount = 2;
    public Action<int> OnTaskLogic;
    private readonly HybridBarrier barrier = new HybridBarrier();
    public HybridBarrier phaseBarrier => barrier;

    /// <summary>The frame's phases; each ends at the phase barrier.</summary>
    public EGameLogicTask[][] phases =
    {
        new[] { EGameLogicTask.PrepareTransport, EGameLogicTask.DysonSphereBeforeGameTick, EGameLogicTask.PowerSystemGameTick },
        new[] { EGameLogicTask.OnFactoryConsumeAssemblerComponents, EGameLogicTask.LabOutputToNext },
        new[] { EGameLogicTask.OnStationIdle, EGameLogicTask.TransportOneStep_Part5, EGameLogicTask.DeepProfilerEvent },
        new[] { EGameLogicTask.DysonSwarmGameTick, EGameLogicTask.DysonSphereGameTick, EGameLogicTask.ProductionStatisticsGameTick },
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessFrame()
    {
        for (int p = 0; p < phases.Length; p++)
        {
            EGameLogicTask[] tasks = phases[p];
            for (int i = 0; i < tasks.Length; i++)
            {
                int task = (int)tasks[i];
                OnTaskLogic(task);
            }
            phaseBarrier.SignalAndWait(0);
        }
    }

    // Worker threads live for the process and are shared by every game.
    private static readonly List<SemaphoreSlim> go = new List<SemaphoreSlim>();
    private static readonly CountdownEvent done = new CountdownEvent(0);
    private static Action<int> job;
    private static Exception failure;

    /// <summary>Runs work(ordinal) on each enabled worker thread and waits for all of them.</summary>
    public void RunOnWorkers(Action<int> work)
    {
        int n = Math.Max(1, enabledWorkerThreadCount);
        lock (go)
        {
            while (go.Count < n)
            {
                var sem = new SemaphoreSlim(0);
                int ordinal = go.Count;
                go.Add(sem);
                new Thread(() => WorkerLoop(ordinal, sem)) { IsBackground = true, Name = "worker " + ordinal }.Start();
            }
            job = work;
            failure = null;
            done.Reset(n);
            for (int i = 0; i < n; i++) go[i].Release();
            done.Wait();
            job = null;
            if (failure != null) throw new AggregateException(failure);
        }
    }

    private static void WorkerLoop(int ordinal, SemaphoreSlim sem)
    {
        for (;;)
        {
            sem.Wait();
            try { job(ordinal); }
            catch (Exception e) { failure = e; }
            finally { done.Signal(); }
        }
    }
}

public class GameLogic
{
    /// <summary>The factories this frame simulates; every factory unless something leaves some out.</summary>
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    /// <summary>Position of the local planet's factory in factories, or -1; see LabOutputToNext.</summary>
    public int localFactoryPos = -1;
    public ThreadController threadController = new ThreadController();

    public GameLogic()
    {
        threadController.threadManager.OnTaskLogic = DoTask;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LogicFrame()
    {
        GameMain.gameTick++;
        PrepareFactories();
        threadController.threadManager.ProcessFrame();
    }

    /// <summary>Every factory of the data takes part in the frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareFactories()
    {
        var data = GameMain.data;
        if (factories.Length < data.factoryCount) factories = new PlanetFactory[data.factoryCount];
        Array.Copy(data.factories, factories, data.factoryCount);
        factoryCount = data.factoryCount;
        localFactoryPos = data.localPlanet?.factory != null ? Array.IndexOf(factories, data.localPlanet.factory, 0, factoryCount) : -1;
    }

    private void DoTask(int task)
    {
        long time = GameMain.gameTick;
        switch ((EGameLogicTask)task)
        {
            case EGameLogicTask.PrepareTransport: PrepareTransport(); break;
            case EGameLogicTask.DysonSphereBeforeGameTick: DysonSphereBeforeGameTick(time); break;
            case EGameLogicTask.PowerSystemGameTick: PowerSystemGameTick(time); break;
            case EGameLogicTask.OnFactoryConsumeAssemblerComponents: FactoryGameTick(time); break;
            case EGameLogicTask.LabOutputToNext: LabOutputToNext(time); break;
            case EGameLogicTask.OnStationIdle: break;
            case EGameLogicTask.TransportOneStep_Part5: TransportGameTick(time); break;
            case EGameLogicTask.DeepProfilerEvent: break;
            case EGameLogicTask.DysonSwarmGameTick: DysonSwarmGameTick(time); break;
            case EGameLogicTask.DysonSphereGameTick: DysonSphereGameTick(time); break;
            case EGameLogicTask.ProductionStatisticsGameTick: GameMain.statistics.production.GameTick(time); break;
        }
    }

    /// <summary>The transport order of this frame's factories, by their transport weight.</summary>
    private void PrepareTransport()
    {
        var context = threadController.gameThreadContext.planetTransport;
        context.ResetFrame(factoryCount, threadController.threadManager.enabledWorkerThreadCount);
        for (int i = 0; i < factoryCount; i++) context.batchValues[i] = factories[i].transport.workerThreadWeight;
        context.SortValues();
    }

    private void DysonSphereBeforeGameTick(long time)
    {
        foreach (var sphere in GameMain.data.dysonSpheres) sphere?.BeforeGameTick(time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PowerSystemGameTick(long time)
    {
        for (int i = 0; i < factoryCount; i++) factories[i].powerSystem.GameTick(time);
    }

    private void FactoryGameTick(long time)
    {
        for (int i = 0; i < factoryCount; i++) factories[i].factorySystem.GameTick(time, factories[i] == GameMain.localPlanet?.factory);
    }

    /// <summary>
    /// Labs of the local planet hand their output on here, found by the position PrepareFactories
    /// recorded; every other factory's labs did so in their own tick.
    /// </summary>
    private void LabOutputToNext(long time)
    {
        if (localFactoryPos >= 0 && localFactoryPos < factoryCount)
            factories[localFactoryPos].factorySystem.GameTickLabOutputToNext(time);
    }

    /// <summary>Worker threads take the planets of the transport context in its sorted order.</summary>
    private void TransportGameTick(long time)
    {
        threadController.threadManager.RunOnWorkers(TransportWorker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransportWorker(int threadOrdinal)
    {
        var context = threadController.gameThreadContext.planetTransport;
        int threads = Math.Max(1, threadController.threadManager.enabledWorkerThreadCount);
        for (int j = threadOrdinal; j < context.count; j += threads)
        {
            var factory = GameMain.data.factories[context.sortedIndices[j]];
            factory?.transport.GameTick(GameMain.gameTick, true);
        }
    }

    private void DysonSwarmGameTick(long time)
    {
        foreach (var sphere in GameMain.data.dysonSpheres)
        {
            if (sphere == null) continue;
            sphere.EnergyGameTick();
            sphere.swarm.GameTick(time);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DysonSphereGameTick(long time)
    {
        foreach (var sphere in GameMain.data.dysonSpheres) sphere?.GameTick(time);
    }
}

public static class GameSave
{
    private static readonly Dictionary<string, (GameData data, long tick)> saves = new Dictionary<string, (GameData, long)>();

    /// <summary>Keeps a full copy of the game under the name; the copy is not touched by later play.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        if (GameMain.data == null || string.IsNullOrEmpty(saveName)) return false;
        saves[saveName] = ((GameData)Copy(GameMain.data, new Dictionary<object, object>(ReferenceEqualityComparer.Instance)), GameMain.gameTick);
        return true;
    }

    /// <summary>Replaces the running game by a copy of the saved one and begins it.</summary>
    public static bool LoadCurrentGame(string saveName)
    {
        if (!saves.TryGetValue(saveName, out var save)) return false;
        GameMain.data = (GameData)Copy(save.data, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        GameMain.gameTick = save.tick;
        GameMain.Begin();
        return true;
    }

    private static object Copy(object o, Dictionary<object, object> seen)
    {
        if (o == null) return null;
        var t = o.GetType();
        if (t.IsPrimitive || t.IsEnum || o is string || o is decimal) return o;
        if (!t.IsValueType && seen.TryGetValue(o, out var done)) return done;
        if (o is Array a)
        {
            var copy = Array.CreateInstance(t.GetElementType(), a.Length);
            seen[o] = copy;
            for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), seen), i);
            return copy;
        }
        var c = RuntimeHelpers.GetUninitializedObject(t);
        if (!t.IsValueType) seen[o] = c;
        for (var ty = t; ty != null; ty = ty.BaseType)
            foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(c, Copy(f.GetValue(o), seen));
        return c;
    }
}
