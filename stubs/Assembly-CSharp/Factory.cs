/*
 * Stand-in for a planet's factory (Assembly-CSharp): entities and prebuilds, assemblers that take
 * and put items in their planet's stations at fixed rates, miners, labs, sorters, EM-rail ejectors,
 * vertical launching silos, the power system with its ray receivers, and the ground combat
 * systems. Every building writes what it makes and uses into the factory's production statistics.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recipe
{
    public int[] Items = new int[0];
    public int[] ItemCounts = new int[0];
    public int[] Results = new int[0];
    public int[] ResultCounts = new int[0];
    public int TimeSpend = 60;
}

/// <summary>What a build places: an entity with an assembler when it carries a recipe.</summary>
public class EntityData
{
    public int protoId;
    public Recipe recipe;
    public int stationId;
}

public class PrebuildData { }

public class PlanetFactory
{
    public int index;
    public int planetId;
    public PlanetData planet;
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public PlanetTransport transport;
    public EnemyDFGroundSystem enemySystem = new EnemyDFGroundSystem();
    public DefenseSystem defenseSystem = new DefenseSystem();
    public int entityCount;
    public int prebuildCount;

    // Animation and sign data the factory model uploads each frame; the cursors mark the used part.
    public int entityCursor = 1, craftCursor = 1, veinCursor = 1, enemyCursor = 1;
    public Vector4[] entityAnimPool = new Vector4[64];
    public Vector4[] entitySignPool = new Vector4[64];
    public Vector4[] craftAnimPool = new Vector4[64];
    public Vector4[] veinAnimPool = new Vector4[64];
    public Vector4[] enemyAnimPool = new Vector4[64];

    public PlanetFactory(int index, PlanetData planet)
    {
        this.index = index;
        this.planet = planet;
        planetId = planet.id;
        factorySystem = new FactorySystem(this);
        powerSystem = new PowerSystem(this);
        transport = new PlanetTransport(this);
    }

    public DysonSphere dysonSphere
    {
        get
        {
            var spheres = GameMain.data?.dysonSpheres;
            var i = planet.star.index;
            return spheres != null && i < spheres.Length ? spheres[i] : null;
        }
    }

    /// <summary>Places an entity; with a recipe it becomes an assembler working on that station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddEntityDataWithComponents(EntityData entity)
    {
        int id = entityCursor++;
        if (entityCursor >= entityAnimPool.Length)
        {
            Array.Resize(ref entityAnimPool, entityAnimPool.Length * 2);
            Array.Resize(ref entitySignPool, entitySignPool.Length * 2);
        }
        entityCount++;
        if (entity.recipe != null) factorySystem.NewAssembler(id, entity.stationId, entity.recipe);
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id)
    {
        if (id <= 0 || id >= entityCursor) return;
        entityCount--;
        factorySystem.RemoveAssemblerOfEntity(id);
    }

    /// <summary>
    /// This stub only raises prebuildCount and returns it as the id, without storing the prebuild
    /// passed in; the game keeps each prebuild's data in the factory's prebuild pool.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        prebuildCount++;
        return prebuildCount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePrebuildWithComponents(int id)
    {
        // The id is ignored here, so only the count drops and no particular prebuild is removed;
        // the game removes the prebuild with that id.
        if (prebuildCount > 0) prebuildCount--;
    }
}

public struct AssemblerComponent
{
    public int id, entityId, stationId;
    public Recipe recipe;
    public int time;

    /// <summary>Counts up to the recipe's time, then takes the inputs from the station and puts the results in it.</summary>
    public void InternalUpdate(PlanetFactory factory, FactoryProductionStat stat)
    {
        if (time < recipe.TimeSpend) time++;
        if (time < recipe.TimeSpend) return;
        // The stub's assemblers take their inputs from a station and put their results straight
        // back into it, and they skip the whole cycle when any input or output room is short. The
        // game's assemblers instead keep their own input and output buffers, which sorters fill
        // and empty.
        var station = factory.transport.GetStation(stationId);
        if (station == null) return;
        lock (station)
        {
            for (int i = 0; i < recipe.Items.Length; i++)
                if (station.CountOf(recipe.Items[i]) < recipe.ItemCounts[i]) return;
            for (int i = 0; i < recipe.Results.Length; i++)
                if (station.RoomFor(recipe.Results[i]) < recipe.ResultCounts[i]) return;
            for (int i = 0; i < recipe.Items.Length; i++)
            {
                station.Take(recipe.Items[i], recipe.ItemCounts[i]);
                stat.AddConsume(recipe.Items[i], recipe.ItemCounts[i]);
            }
            for (int i = 0; i < recipe.Results.Length; i++)
            {
                station.Add(recipe.Results[i], recipe.ResultCounts[i]);
                stat.AddProduct(recipe.Results[i], recipe.ResultCounts[i]);
            }
        }
        time = 0;
    }
}

public struct MinerComponent
{
    public int id, stationId, productId;
    /// <summary>Ticks per item at mining speed 1.</summary>
    public int period;
    public double progress;
    public long lastTick;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(PlanetFactory factory, FactoryProductionStat stat, float speed, long time)
    {
        lastTick = time;
        progress += speed;
        if (progress < period) return;
        var station = factory.transport.GetStation(stationId);
        if (station == null) return;
        lock (station)
        {
            if (station.RoomFor(productId) < 1) return;
            station.Add(productId, 1);
        }
        stat.AddProduct(productId, 1);
        progress -= period;
    }
}

public struct InserterComponent
{
    public int id;
}

public struct LabComponent
{
    public static readonly int[] matrixIds = { 6001, 6002, 6003, 6004, 6005, 6006 };

    public int id, stationId;
    public bool researchMode;
    /// <summary>Hash the matrices taken still cover; in production mode the recipe and its progress.</summary>
    public int matrixServed;
    public Recipe recipe;
    public int time;
    public int produced;

    /// <summary>Research: each tick adds the tech speed to the hash while the taken matrices last.</summary>
    public void UpdateResearch(PlanetFactory factory, FactoryProductionStat stat, GameHistoryData history)
    {
        var tech = LDB.techs.Select(history.currentTech);
        if (tech == null) return;
        var station = factory.transport.GetStation(stationId);
        if (matrixServed <= 0)
        {
            if (station == null) return;
            lock (station)
            {
                foreach (var item in tech.Items) if (station.CountOf(item) < 1) return;
                foreach (var item in tech.Items) { station.Take(item, 1); stat.AddConsume(item, 1); }
            }
            matrixServed += 60;
        }
        stat.hashRegister += history.techSpeed;
        matrixServed -= history.techSpeed;
    }

    /// <summary>Production: makes the recipe's first result into the lab's own output.</summary>
    public void UpdateProduction(PlanetFactory factory, FactoryProductionStat stat)
    {
        if (time < recipe.TimeSpend) time++;
        if (time < recipe.TimeSpend || produced > 0) return;
        var station = factory.transport.GetStation(stationId);
        if (station == null) return;
        lock (station)
        {
            for (int i = 0; i < recipe.Items.Length; i++)
                if (station.CountOf(recipe.Items[i]) < recipe.ItemCounts[i]) return;
            for (int i = 0; i < recipe.Items.Length; i++)
            {
                station.Take(recipe.Items[i], recipe.ItemCounts[i]);
                stat.AddConsume(recipe.Items[i], recipe.ItemCounts[i]);
            }
        }
        produced = recipe.ResultCounts[0];
        stat.AddProduct(recipe.Results[0], produced);
        time = 0;
    }
}

public struct EjectorComponent
{
    public int id, stationId, planetId;
    public int orbitId;
    /// <summary>The orbit the ejector fires at: orbitId, or with autoOrbit the first enabled one.</summary>
    public int runtimeOrbitId;
    public bool autoOrbit;
    public int bulletId;
    public int bulletCount;
    public int period;
    public int time;
    public Vector3 localPosN;

    /// <summary>Loads sails from the station and fires one at its orbit every period ticks; 1 when it fired.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdate(PlanetFactory factory, DysonSwarm swarm, long tick)
    {
        if (bulletCount == 0)
        {
            var station = factory.transport.GetStation(stationId);
            if (station != null) lock (station) bulletCount = station.Take(bulletId, 20);
        }
        runtimeOrbitId = orbitId;
        if (autoOrbit && (swarm == null || !swarm.OrbitEnabled(orbitId)))
        {
            runtimeOrbitId = 0;
            for (int o = 1; swarm != null && o < swarm.orbitCursor; o++)
                if (swarm.OrbitEnabled(o)) { runtimeOrbitId = o; break; }
        }
        if (time < period) time++;
        if (time < period || bulletCount <= 0 || swarm == null || !swarm.OrbitEnabled(runtimeOrbitId)) return 0;
        var astros = GameMain.data.galaxy.astrosData;
        swarm.AddBullet(new SailBullet
        {
            lBegin = localPosN,
            uBegin = astros[planetId].uPos,
            maxt = 1f,
        }, runtimeOrbitId);
        bulletCount--;
        time = 0;
        return 1;
    }
}

public struct SiloComponent
{
    public int id, stationId, planetId;
    public int bulletId;
    public int bulletCount;
    public int period;
    public int time;
    public int launched;
    public Vector3 localPos;
    /// <summary>The node the last rocket flew to.</summary>
    public DysonNode targetNode;

    /// <summary>Loads rockets from the station and sends one to a node that needs structure every period ticks; 1 when it launched.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdate(PlanetFactory factory, DysonSphere sphere, long tick)
    {
        if (bulletCount == 0)
        {
            var station = factory.transport.GetStation(stationId);
            if (station != null) lock (station) bulletCount = station.Take(bulletId, 20);
        }
        if (time < period) time++;
        if (time < period || bulletCount <= 0 || sphere == null || sphere.GetAutoNodeCount() <= 0) return 0;
        var node = sphere.GetAutoDysonNode(++launched);
        if (node == null) return 0;
        sphere.OrderConstructSp(node);
        sphere.AddDysonRocket(new DysonRocket { node = node, planetId = planetId, maxt = 2f });
        targetNode = node;
        bulletCount--;
        time = 0;
        return 1;
    }
}

public class FactorySystem
{
    public PlanetFactory factory;
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
    public int assemblerCursor = 1;
    public MinerComponent[] minerPool = new MinerComponent[8];
    public int minerCursor = 1;
    public InserterComponent[] inserterPool = new InserterComponent[8];
    public int inserterCursor = 1;
    public LabComponent[] labPool = new LabComponent[8];
    public int labCursor = 1;
    public EjectorComponent[] ejectorPool = new EjectorComponent[8];
    public int ejectorCursor = 1;
    public SiloComponent[] siloPool = new SiloComponent[8];
    public int siloCursor = 1;

    public FactorySystem(PlanetFactory factory) { this.factory = factory; }

    public int NewAssembler(int entityId, int stationId, Recipe recipe)
    {
        if (assemblerCursor == assemblerPool.Length) Array.Resize(ref assemblerPool, assemblerCursor * 2);
        int id = assemblerCursor++;
        assemblerPool[id] = new AssemblerComponent { id = id, entityId = entityId, stationId = stationId, recipe = recipe };
        return id;
    }

    public void RemoveAssemblerOfEntity(int entityId)
    {
        for (int i = 1; i < assemblerCursor; i++)
            if (assemblerPool[i].id == i && assemblerPool[i].entityId == entityId) assemblerPool[i] = default;
    }

    public int NewMiner(int stationId, int productId, int period)
    {
        if (minerCursor == minerPool.Length) Array.Resize(ref minerPool, minerCursor * 2);
        int id = minerCursor++;
        minerPool[id] = new MinerComponent { id = id, stationId = stationId, productId = productId, period = period };
        return id;
    }

    public int NewLab(int stationId, bool researchMode, Recipe recipe)
    {
        if (labCursor == labPool.Length) Array.Resize(ref labPool, labCursor * 2);
        int id = labCursor++;
        labPool[id] = new LabComponent { id = id, stationId = stationId, researchMode = researchMode, recipe = recipe };
        return id;
    }

    public int NewEjector(int stationId, int orbitId, bool autoOrbit, int period)
    {
        if (ejectorCursor == ejectorPool.Length) Array.Resize(ref ejectorPool, ejectorCursor * 2);
        int id = ejectorCursor++;
        ejectorPool[id] = new EjectorComponent
        {
            id = id, stationId = stationId, planetId = factory.planetId, orbitId = orbitId, autoOrbit = autoOrbit,
            bulletId = 1501, period = period, localPosN = new Vector3(0, 1, 0),
        };
        return id;
    }

    public int NewSilo(int stationId, int period)
    {
        if (siloCursor == siloPool.Length) Array.Resize(ref siloPool, siloCursor * 2);
        int id = siloCursor++;
        siloPool[id] = new SiloComponent { id = id, stationId = stationId, planetId = factory.planetId, bulletId = 1503, period = period, localPos = new Vector3(0, 0, 1) };
        return id;
    }

    /// <summary>One tick of the factory's buildings; labs off the local planet hand their output on here too.</summary>
    public void GameTick(long time, bool isLocal)
    {
        var stat = GameMain.statistics.production.factoryStatPool[factory.index];
        var history = GameMain.history;
        for (int i = 1; i < minerCursor; i++)
            if (minerPool[i].id == i) minerPool[i].InternalUpdate(factory, stat, history.miningSpeedScale, time);
        for (int i = 1; i < assemblerCursor; i++)
            if (assemblerPool[i].id == i) assemblerPool[i].InternalUpdate(factory, stat);
        for (int i = 1; i < labCursor; i++)
        {
            if (labPool[i].id != i) continue;
            if (labPool[i].researchMode) labPool[i].UpdateResearch(factory, stat, history);
            else if (labPool[i].recipe != null) labPool[i].UpdateProduction(factory, stat);
        }
        if (!isLocal) GameTickLabOutputToNext(time);
        var sphere = factory.dysonSphere;
        for (int i = 1; i < ejectorCursor; i++)
            if (ejectorPool[i].id == i) ejectorPool[i].InternalUpdate(factory, sphere?.swarm, time);
        for (int i = 1; i < siloCursor; i++)
            if (siloPool[i].id == i) siloPool[i].InternalUpdate(factory, sphere, time);
    }

    /// <summary>Moves what the production labs made into their station; a second call in a tick finds nothing left.</summary>
    public void GameTickLabOutputToNext(long time)
    {
        for (int i = 1; i < labCursor; i++)
        {
            ref var lab = ref labPool[i];
            if (lab.id != i || lab.produced <= 0) continue;
            var station = factory.transport.GetStation(lab.stationId);
            if (station == null) continue;
            lock (station)
            {
                int n = Math.Min(lab.produced, station.RoomFor(lab.recipe.Results[0]));
                station.Add(lab.recipe.Results[0], n);
                lab.produced -= n;
            }
        }
    }
}

public struct PowerGeneratorComponent
{
    public int id;
    /// <summary>A ray receiver: it draws its power from the star's Dyson sphere.</summary>
    public bool gamma;
    public long capacity;
    public long capacityCurrentTick;

    /// <summary>The receiver's efficiency: the share of the sphere's energy that survives the way down.</summary>
    public float EtaCurrent_Gamma(float keep) => Math.Max(0.05f, keep);
}

public class PowerSystem
{
    public PlanetFactory factory;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[8];
    public int genCursor = 1;

    public PowerSystem(PlanetFactory factory) { this.factory = factory; }

    public int NewReceiver(long capacity)
    {
        if (genCursor == genPool.Length) Array.Resize(ref genPool, genCursor * 2);
        int id = genCursor++;
        genPool[id] = new PowerGeneratorComponent { id = id, gamma = true, capacity = capacity };
        return id;
    }

    /// <summary>
    /// Ray receivers ask the sphere for their capacity over their efficiency and generate the share
    /// of their capacity that it answered; the stations' collectors are refilled with energy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time)
    {
        var transport = factory.transport;
        for (int i = 1; i < transport.stationCursor; i++)
            if (transport.stationPool[i] != null) transport.stationPool[i].energy = transport.stationPool[i].energyMax;
        var sphere = factory.dysonSphere;
        var keep = 1f - (GameMain.history?.solarEnergyLossRate ?? 0f);
        var stat = GameMain.statistics.production.factoryStatPool[factory.index];
        for (int i = 1; i < genCursor; i++)
        {
            ref var g = ref genPool[i];
            if (g.id != i || !g.gamma) continue;
            g.capacityCurrentTick = sphere != null ? g.capacity : 0;
            if (sphere == null) continue;
            sphere.energyReqCurrentTick += (long)(g.capacityCurrentTick / g.EtaCurrent_Gamma(keep) + 0.5);
            stat.powerGenRegister += (long)(g.capacityCurrentTick * Math.Min(1.0, sphere.energyRespCoef));
        }
    }
}

public class DataPoolCount
{
    public int count;
}

/// <summary>Dark Fog on the ground of a planet.</summary>
public class EnemyDFGroundSystem
{
    public DataPoolCount bases = new DataPoolCount();
    public DataPoolCount units = new DataPoolCount();
    public DataPoolCount turrets = new DataPoolCount();
}

public class DefenseSystem
{
    public int engagingTurretTotalCount;
}

public struct Cargo
{
    public int item;
    public int stack;
}

/// <summary>Items on belts.</summary>
public class CargoContainer
{
    public Cargo[] cargoPool = new Cargo[16];
    private readonly Mesh mesh = new Mesh();
    private readonly Material material = new Material();
    private readonly ComputeBuffer argBuffer = new ComputeBuffer(5, 4);

    /// <summary>Adds one item to the stack of the cargo; the caller has checked it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItemStackToCargo(int cargoId, int itemId, int maxStack)
    {
        cargoPool[cargoId].item = itemId;
        cargoPool[cargoId].stack++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw()
    {
        Graphics.DrawMeshInstancedIndirect(mesh, 0, material, new Bounds(Vector3.zero, new Vector3(1, 1, 1)), argBuffer, 0, null,
            UnityEngine.Rendering.ShadowCastingMode.On, true, 0, null, UnityEngine.Rendering.LightProbeUsage.BlendProbes);
    }
}
