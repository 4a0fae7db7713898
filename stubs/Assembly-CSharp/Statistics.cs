/*
 * Stand-in for the game's production statistics (Assembly-CSharp): per factory, registers of what
 * was made and used this tick, indexed by item id, that the statistics tick adds to the totals and
 * clears; plus the power and research registers.
 */
using System;
using System.Runtime.CompilerServices;

public class ProductStat
{
    public int itemId;
    public long produced;
    public long consumed;
}

public class FactoryProductionStat
{
    public const int ItemIdMax = 12000;

    public ProductStat[] productPool;
    public int productCursor;
    public int[] productIndices;
    public int[] productRegister;
    public int[] consumeRegister;
    public long powerGenRegister, powerConRegister, powerChaRegister, powerDisRegister, powerExpRegister;
    public long hashRegister;
    public bool itemChanged;
    public long hashTotal;

    public void Init()
    {
        productPool = new ProductStat[16];
        productCursor = 1;
        productIndices = new int[ItemIdMax];
        productRegister = new int[ItemIdMax];
        consumeRegister = new int[ItemIdMax];
    }

    /// <summary>The item's entry, made the first time the item is seen.</summary>
    public int ProductIndex(int itemId)
    {
        int ix = productIndices[itemId];
        if (ix > 0) return ix;
        if (productCursor == productPool.Length) Array.Resize(ref productPool, productCursor * 2);
        ix = productCursor++;
        productPool[ix] = new ProductStat { itemId = itemId };
        productIndices[itemId] = ix;
        itemChanged = true;
        return ix;
    }

    public void AddProduct(int itemId, int count) { ProductIndex(itemId); productRegister[itemId] += count; }

    public void AddConsume(int itemId, int count) { ProductIndex(itemId); consumeRegister[itemId] += count; }

    /// <summary>Adds this tick's registers to the totals and clears them.</summary>
    public void GameTick(long time)
    {
        for (int i = 1; i < productCursor; i++)
        {
            var p = productPool[i];
            p.produced += productRegister[p.itemId];
            p.consumed += consumeRegister[p.itemId];
            productRegister[p.itemId] = 0;
            consumeRegister[p.itemId] = 0;
        }
        hashTotal += hashRegister;
        hashRegister = powerGenRegister = powerConRegister = powerChaRegister = powerDisRegister = powerExpRegister = 0;
    }
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[0];

    public void AddFactory(int index)
    {
        if (factoryStatPool.Length <= index) Array.Resize(ref factoryStatPool, index + 1);
        factoryStatPool[index] = new FactoryProductionStat();
        factoryStatPool[index].Init();
    }

    /// <summary>The statistics tick of every factory of the galaxy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time)
    {
        for (int i = 0; i < GameMain.data.factoryCount; i++) factoryStatPool[i].GameTick(time);
    }
}

public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
}
