/*
 * Stand-in for the game's logistics (Assembly-CSharp): a planet's stations with their stores and
 * belt slots, the galaxy-wide station list, and one transport tick in which vein collectors mine
 * and interstellar stations pull what they demand from supplying stations on other planets.
 * Transfers lock the station they change, since planets tick on worker threads.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ELogisticStorage { None, Supply, Demand }

public enum IODir { None, Input, Output }

public struct StationStore
{
    public int itemId;
    public int count;
    public int inc;
    public int max;
    public ELogisticStorage localLogic;
    public ELogisticStorage remoteLogic;
}

public struct SlotData
{
    public IODir dir;
    public int beltId;
    /// <summary>The store the belt feeds, counted from 1; 0 is none.</summary>
    public int storageIdx;
}

public struct ShipRenderingData
{
    public int gid;
    public Vector3 pos;
    public Vector3 vel;
    public Vector4 anim;

    public void SetPose(Vector3 pos, Vector3 vel, float anim)
    {
        this.pos = pos;
        this.vel = vel;
        this.anim.w = anim;
    }
}

public class StationComponent
{
    public int id;
    public int gid;
    public int planetId;
    public bool isStellar;
    public bool isVeinCollector;
    public StationStore[] storage = new StationStore[0];
    public SlotData[] slots = new SlotData[0];
    public int warperCount;
    public int warperMaxCount = 50;
    /// <summary>Ships of this station out on a trip.</summary>
    public int workShipCount;
    public int renderShipCount;
    public ShipRenderingData[] shipRenderers = new ShipRenderingData[0];
    /// <summary>Ore a vein collector mines per tick, and what it has mined short of a whole item.</summary>
    public double collectSpeed;
    public double collectProgress;
    /// <summary>Energy for the collector: one a tick of mining, refilled by the factory's power step.</summary>
    public long energy;
    public long energyMax = 10;
    public long remoteTicks;

    public int StoreOf(int itemId)
    {
        for (int i = 0; i < storage.Length; i++) if (storage[i].itemId == itemId && itemId > 0) return i;
        return -1;
    }

    public int CountOf(int itemId)
    {
        int s = StoreOf(itemId);
        return s < 0 ? 0 : storage[s].count;
    }

    public int RoomFor(int itemId)
    {
        int s = StoreOf(itemId);
        return s < 0 ? 0 : Math.Max(0, storage[s].max - storage[s].count);
    }

    /// <summary>Takes up to count of the item; returns what was taken.</summary>
    public int Take(int itemId, int count)
    {
        int s = StoreOf(itemId);
        if (s < 0) return 0;
        int n = Math.Min(count, storage[s].count);
        storage[s].count -= n;
        return n;
    }

    /// <summary>Adds up to count of the item within the store's max; returns what was added.</summary>
    public int Add(int itemId, int count)
    {
        int s = StoreOf(itemId);
        if (s < 0) return 0;
        int n = Math.Min(count, Math.Max(0, storage[s].max - storage[s].count));
        storage[s].count += n;
        return n;
    }

    /// <summary>A vein collector puts what it mined this tick into its first store; returns the amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int UpdateVeinCollection(PlanetFactory factory)
    {
        if (!isVeinCollector || storage.Length == 0 || energy <= 0) return 0;
        energy--;
        collectProgress += collectSpeed * (GameMain.history?.miningSpeedScale ?? 1f);
        int n = (int)collectProgress;
        if (n <= 0) return 0;
        lock (this)
        {
            n = Math.Min(n, Math.Max(0, storage[0].max - storage[0].count));
            storage[0].count += n;
        }
        collectProgress -= n;
        GameMain.statistics.production.factoryStatPool[factory.index].AddProduct(storage[0].itemId, n);
        return n;
    }

    /// <summary>
    /// Interstellar logistics: each demanded store pulls what a ship carries from the supplying
    /// stations of other planets, in galaxy order, until it is full.
    /// </summary>
    public void InternalTickRemote(PlanetFactory factory, int timeGene, float shipSailSpeed, float shipWarpSpeed, int shipCarries,
        StationComponent[] gStationPool, AstroData[] astroPoses, ref VectorLF3 relativePos, ref Quaternion relativeRot,
        bool starmap, int[] consumeRegister)
    {
        remoteTicks++;
        for (int k = 0; k < storage.Length; k++)
        {
            if (storage[k].remoteLogic != ELogisticStorage.Demand || storage[k].itemId <= 0) continue;
            int item = storage[k].itemId;
            for (int g = 1; g < gStationPool.Length; g++)
            {
                var other = gStationPool[g];
                if (other == null || other == this || other.planetId == planetId || !other.isStellar) continue;
                int room;
                lock (this) room = Math.Min(shipCarries, storage[k].max - storage[k].count);
                if (room <= 0) break;
                int s = other.StoreOf(item);
                if (s < 0 || other.storage[s].remoteLogic != ELogisticStorage.Supply) continue;
                int got;
                lock (other)
                {
                    got = Math.Min(room, other.storage[s].count);
                    other.storage[s].count -= got;
                }
                if (got > 0) lock (this) storage[k].count += got;
            }
        }
    }

    /// <summary>Moves the drawn ships along; the render part copies these records.</summary>
    public void ShipRenderersOnTick(float dt)
    {
        for (int i = 0; i < renderShipCount && i < shipRenderers.Length; i++)
        {
            ref var r = ref shipRenderers[i];
            if (r.gid == 0) continue;
            r.SetPose(r.pos + r.vel * dt, r.vel, r.anim.w);
        }
    }
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;

    public PlanetTransport(PlanetFactory factory) { this.factory = factory; }

    /// <summary>How much work this planet's transport is for a worker thread.</summary>
    public long workerThreadWeight
    {
        get
        {
            long w = 1;
            for (int i = 1; i < stationCursor; i++) if (stationPool[i] != null) w += 1 + stationPool[i].workShipCount;
            return w;
        }
    }

    public StationComponent GetStation(int id) => id > 0 && id < stationCursor ? stationPool[id] : null;

    public StationComponent NewStationComponent(bool isStellar, bool isVeinCollector, int storeCount)
    {
        if (stationCursor == stationPool.Length) Array.Resize(ref stationPool, stationCursor * 2);
        var st = new StationComponent
        {
            id = stationCursor, planetId = factory.planetId, isStellar = isStellar, isVeinCollector = isVeinCollector,
            storage = new StationStore[storeCount], slots = new SlotData[0],
        };
        stationPool[stationCursor++] = st;
        if (isStellar) GameMain.data.galacticTransport.AddStation(st);
        return st;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStationStorage(int stationId, int storageIdx, int itemId, int max, ELogisticStorage localLogic, ELogisticStorage remoteLogic)
    {
        var st = GetStation(stationId);
        if (st == null || storageIdx < 0 || storageIdx >= st.storage.Length) return;
        ref var s = ref st.storage[storageIdx];
        if (s.itemId != itemId) { s.count = 0; s.inc = 0; }
        s.itemId = itemId;
        s.max = max;
        s.localLogic = localLogic;
        s.remoteLogic = remoteLogic;
    }

    /// <summary>The transport tick of this planet: vein collectors mine, then interstellar stations trade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time, bool isActive)
    {
        var data = GameMain.data;
        var history = data.history;
        int timeGene = (int)(time % 60);
        float sailSpeed = history.logisticShipSailSpeedModified;
        float warpSpeed = history.logisticShipWarpDrive ? history.logisticShipWarpSpeedModified : sailSpeed;
        int carries = history.logisticShipCarries;
        StationComponent[] gStationPool = data.galacticTransport.stationPool;
        AstroData[] astros = data.galaxy.astrosData;
        VectorLF3 relativePos = data.relativePos;
        Quaternion relativeRot = data.relativeRot;
        bool starmap = UIGame.viewMode == EViewMode.Starmap;
        int[] consumeRegister = data.statistics.production.factoryStatPool[factory.index].consumeRegister;
        for (int i = 1; i < stationCursor; i++)
        {
            StationComponent st = stationPool[i];
            if (st == null || st.id != i) continue;
            if (st.isVeinCollector) st.UpdateVeinCollection(factory);
            if (st.isStellar)
                st.InternalTickRemote(factory, timeGene, sailSpeed, warpSpeed, carries, gStationPool, astros,
                    ref relativePos, ref relativeRot, starmap, consumeRegister);
        }
    }
}

/// <summary>Every interstellar station of the galaxy, by gid.</summary>
public class GalacticTransport
{
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;

    public void AddStation(StationComponent st)
    {
        if (stationCursor == stationPool.Length) Array.Resize(ref stationPool, stationCursor * 2);
        st.gid = stationCursor;
        stationPool[stationCursor++] = st;
    }
}
