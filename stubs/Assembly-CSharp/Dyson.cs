/*
 * Stand-in for the game's Dyson spheres (Assembly-CSharp): a star's swarm of sail orbits with its
 * bullet pool, the sphere's layers and nodes that rockets build, and the sphere's energy: ray
 * receivers ask in the power step, BeforeGameTick clears the ask and recalculates the generation
 * when asked to, EnergyGameTick answers with a response coefficient, and GameTick moves the layers.
 * Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ERenderPlace { Universe, Starmap, Dysonmap }

public struct SailOrbit
{
    public int id;
    public bool enabled;
    public float radius;
    public Vector3 up;
}

public struct DysonSail
{
    public float px, py, pz;
    public float vx, vy, vz;
    public float gs;
}

/// <summary>A sail in flight from its launcher to an orbit; t and maxt in seconds.</summary>
public struct SailBullet
{
    public int id;
    public int orbitId;
    public Vector3 lBegin;
    public VectorLF3 uBegin;
    public float t, maxt;
}

/// <summary>A rocket in flight to the node it builds; t and maxt in seconds.</summary>
public struct DysonRocket
{
    public DysonNode node;
    public int planetId;
    public float t, maxt;
}

public class DysonNode
{
    public int id;
    public int layerId;
    public int sp;
    public int spMax = 10;
    public int spOrdered;
}

public struct DysonNodeRData
{
    public int layerId;
    public Quaternion layerRot;
}

public class DysonSphereLayer
{
    public int id;
    public float orbitRadius;
    public DysonNode[] nodePool = new DysonNode[8];
    public int nodeCursor = 1, frameCursor = 1, shellCursor = 1;
    public Quaternion currentRotation = Quaternion.identity;
    public float angle;

    public void GameTick(long gameTick)
    {
        angle += 0.001f;
        currentRotation = new Quaternion(0, (float)Math.Sin(angle / 2), 0, (float)Math.Cos(angle / 2));
    }
}

public class DysonSwarm
{
    public DysonSphere dysonSphere;
    public SailOrbit[] orbits = new SailOrbit[32];
    public int orbitCursor = 1;
    public uint randSeed = 1;
    public long sailCount;
    public SailBullet[] bulletPool = new SailBullet[16];
    public int bulletCursor = 1;
    public int[] bulletRecycle = new int[16];
    public int bulletRecycleCursor;
    public object bullet_pool_lock = new object();
    public long draws;

    public DysonSwarm(DysonSphere sphere) { dysonSphere = sphere; }

    public int NewOrbit(float radius, Vector3 up)
    {
        int id = orbitCursor++;
        orbits[id] = new SailOrbit { id = id, enabled = true, radius = radius, up = up };
        return id;
    }

    public bool OrbitEnabled(int orbitId)
        => orbitId > 0 && orbitId < orbitCursor && orbits[orbitId].id == orbitId && orbits[orbitId].enabled;

    /// <summary>A sail on its way to an orbit; it reuses a recycled slot when there is one.</summary>
    public int AddBullet(SailBullet bullet, int orbitId)
    {
        lock (bullet_pool_lock)
        {
            int id;
            if (bulletRecycleCursor > 0) id = bulletRecycle[--bulletRecycleCursor];
            else
            {
                if (bulletCursor == bulletPool.Length)
                {
                    Array.Resize(ref bulletPool, bulletCursor * 2);
                    Array.Resize(ref bulletRecycle, bulletCursor * 2);
                }
                id = bulletCursor++;
            }
            bullet.id = id;
            bullet.orbitId = orbitId;
            bulletPool[id] = bullet;
            return id;
        }
    }

    public void RemoveBullet(int id)
    {
        lock (bullet_pool_lock)
        {
            bulletPool[id].id = 0;
            bulletRecycle[bulletRecycleCursor++] = id;
        }
    }

    public void AddSolarSailList(ref DysonSail sail, int orbitId)
    {
        sailCount++;
        dysonSphere.needRecalculatePower = true;
    }

    /// <summary>Bullets that arrived become sails of their orbit, and rockets that arrived build their node.</summary>
    public void GameTick(long time)
    {
        for (int i = 1; i < bulletCursor; i++)
        {
            if (bulletPool[i].id != i) continue;
            bulletPool[i].t += 1f / 60f;
            if (bulletPool[i].t < bulletPool[i].maxt) continue;
            var sail = new DysonSail { gs = 1f };
            AddSolarSailList(ref sail, bulletPool[i].orbitId);
            RemoveBullet(i);
        }
        dysonSphere.RocketsGameTick(time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawModel() { draws++; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawPost() { draws++; }

    /// <summary>
    /// The body is empty, and so is Dispatch_UpdatePos below, so the stub never moves the sails. In
    /// the game these calls dispatch the swarm's compute shaders, which update sail velocities and
    /// positions.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispatch_UpdateVel() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispatch_UpdatePos() { }
}

public class DysonSphere
{
    public static ERenderPlace renderPlace = ERenderPlace.Universe;

    public GameData gameData;
    public StarData starData;
    public DysonSwarm swarm;
    public DysonSphereLayer[] layersIdBased = new DysonSphereLayer[11];
    public DysonSphereLayer[] layersSorted = new DysonSphereLayer[10];
    public int layerCount;
    public double gravity = 1e6;
    public long energyReqCurrentTick;
    public long energyGenCurrentTick;
    public double energyRespCoef = 1.0;
    public bool needRecalculatePower = true;
    public DysonNodeRData[] nrdPool = new DysonNodeRData[16];
    public int nrdCursor = 1;
    public ComputeBuffer nrdBuffer = new ComputeBuffer(16, 20);
    public DysonNode[] autoNodes = new DysonNode[0];
    public object dysonSphere_mx = new object();
    public readonly List<DysonRocket> rockets = new List<DysonRocket>();
    public long recalculations, uploads;

    public DysonSphere(GameData data, StarData star)
    {
        gameData = data;
        starData = star;
        swarm = new DysonSwarm(this);
    }

    public DysonSphereLayer AddLayer(float radius)
    {
        var layer = new DysonSphereLayer { id = ++layerCount, orbitRadius = radius };
        layersIdBased[layer.id] = layer;
        layersSorted[layer.id - 1] = layer;
        return layer;
    }

    public DysonNode AddNode(DysonSphereLayer layer, int spMax)
    {
        if (layer.nodeCursor == layer.nodePool.Length) Array.Resize(ref layer.nodePool, layer.nodeCursor * 2);
        var node = new DysonNode { id = layer.nodeCursor++, layerId = layer.id, spMax = spMax };
        layer.nodePool[node.id] = node;
        if (nrdCursor == nrdPool.Length) Array.Resize(ref nrdPool, nrdCursor * 2);
        nrdPool[nrdCursor++] = new DysonNodeRData { layerId = layer.id, layerRot = layer.currentRotation };
        return node;
    }

    /// <summary>Nodes that still want structure, neither built nor ordered.</summary>
    public int GetAutoNodeCount()
    {
        var list = new List<DysonNode>();
        foreach (var layer in layersIdBased)
            if (layer != null)
                for (int i = 1; i < layer.nodeCursor; i++)
                {
                    var n = layer.nodePool[i];
                    if (n != null && n.sp + n.spOrdered < n.spMax) list.Add(n);
                }
        autoNodes = list.ToArray();
        return autoNodes.Length;
    }

    public DysonNode GetAutoDysonNode(int index)
    {
        if (GetAutoNodeCount() == 0) return null;
        return autoNodes[(index & 0x7fffffff) % autoNodes.Length];
    }

    public void OrderConstructSp(DysonNode node) => node.spOrdered++;

    public void ConstructSp(DysonNode node)
    {
        if (node.spOrdered > 0) node.spOrdered--;
        if (node.sp < node.spMax) node.sp++;
        needRecalculatePower = true;
    }

    public void AddDysonRocket(DysonRocket rocket) { lock (rockets) rockets.Add(rocket); }

    public void RocketsGameTick(long time)
    {
        lock (rockets)
            for (int i = rockets.Count - 1; i >= 0; i--)
            {
                var r = rockets[i];
                r.t += 1f / 60f;
                rockets[i] = r;
                if (r.t >= r.maxt) { ConstructSp(r.node); rockets.RemoveAt(i); }
            }
    }

    /// <summary>Sandbox: every node is completed at once.</summary>
    public void AutoConstruct()
    {
        foreach (var layer in layersIdBased)
            if (layer != null)
                for (int i = 1; i < layer.nodeCursor; i++) if (layer.nodePool[i] != null) layer.nodePool[i].sp = layer.nodePool[i].spMax;
    }

    /// <summary>Clears the receivers' ask of the tick; recalculates the generation when sails or nodes changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeforeGameTick(long times)
    {
        energyReqCurrentTick = 0;
        if (!needRecalculatePower) return;
        long sp = 0;
        foreach (var layer in layersIdBased)
            if (layer != null)
                for (int i = 1; i < layer.nodeCursor; i++) sp += layer.nodePool[i]?.sp ?? 0;
        energyGenCurrentTick = swarm.sailCount * 200 + sp * 1000;
        needRecalculatePower = false;
        recalculations++;
    }

    /// <summary>Answers the receivers: the share of their ask that the generation covers.</summary>
    public void EnergyGameTick()
    {
        energyRespCoef = energyReqCurrentTick > 0 ? Math.Min(1.0, (double)energyGenCurrentTick / energyReqCurrentTick) : 1.0;
    }

    /// <summary>Turns the layers and refreshes the node buffer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long gameTick)
    {
        if (GameMain.sandboxToolsEnabled && gameData.history.HasFeatureKey(1100002)) AutoConstruct();
        for (int i = 0; i < 10; i++) layersSorted[i]?.GameTick(gameTick);
        for (int i = 1; i < nrdCursor; i++)
            nrdPool[i].layerRot = layersIdBased[nrdPool[i].layerId]?.currentRotation ?? Quaternion.identity;
        nrdBuffer.SetData(nrdPool);
        uploads++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Export(BinaryWriter w)
    {
        w.Write(nrdCursor);
        for (int i = 1; i < nrdCursor; i++)
        {
            w.Write(nrdPool[i].layerId);
            w.Write(nrdPool[i].layerRot.y);
            w.Write(nrdPool[i].layerRot.w);
        }
    }
}
