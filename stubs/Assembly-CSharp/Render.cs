/*
 * Stand-in for the game's renderers and UI (Assembly-CSharp), called members only: the ship,
 * belt, cargo, drone and courier renderers each with one indirect draw, the factory model's pool
 * uploads, the camera, the starmap and Dyson editor views, the button tip and the station window.
 * Nothing is drawn: the engine's stand-in only records the calls.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public enum EViewMode { Normal, Starmap }

public static class GameCamera
{
    public static Camera main;
}

internal static class DrawArgs
{
    public static readonly Mesh mesh = new Mesh();
    public static readonly Material material = new Material();
    public static readonly Bounds bounds = new Bounds(Vector3.zero, new Vector3(1, 1, 1));
}

public class LogisticShipRenderer
{
    public GalacticTransport transport;
    public ShipRenderingData[] shipsArr = new ShipRenderingData[16];
    public int shipCount;
    private ComputeBuffer shipsBuffer = new ComputeBuffer(16, 48);
    private readonly ComputeBuffer argBuffer = new ComputeBuffer(5, 4);

    public LogisticShipRenderer(GalacticTransport transport) { this.transport = transport; }

    /// <summary>Gathers every ship of every station and uploads them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        shipCount = 0;
        for (int i = 1; i < transport.stationCursor; i++)
        {
            var st = transport.stationPool[i];
            if (st == null || st.gid != i) continue;
            for (int s = 0; s < st.renderShipCount && s < st.shipRenderers.Length; s++)
            {
                if (shipCount >= shipsArr.Length) Expand2x();
                shipsArr[shipCount++] = st.shipRenderers[s];
            }
        }
        shipsBuffer.SetData(shipsArr, 0, 0, shipCount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw()
    {
        if (shipCount > 0)
            Graphics.DrawMeshInstancedIndirect(DrawArgs.mesh, 0, DrawArgs.material, DrawArgs.bounds, argBuffer, 0, null,
                ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
    }

    public void Expand2x() => SetCapacity(shipsArr.Length * 2);

    public void SetCapacity(int capacity)
    {
        var arr = new ShipRenderingData[capacity];
        Array.Copy(shipsArr, arr, Math.Min(shipCount, capacity));
        shipsArr = arr;
        shipsBuffer = new ComputeBuffer(capacity, 48);
    }
}

public class BeltRenderingBatch
{
    private readonly ComputeBuffer argBuffer = new ComputeBuffer(5, 4);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw()
    {
        Graphics.DrawMeshInstancedIndirect(DrawArgs.mesh, 0, DrawArgs.material, DrawArgs.bounds, argBuffer, 0, null,
            ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
    }
}

public class PathRenderingBatch
{
    private readonly ComputeBuffer argBuffer = new ComputeBuffer(5, 4);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw()
    {
        Graphics.DrawMeshInstancedIndirect(DrawArgs.mesh, 0, DrawArgs.material, DrawArgs.bounds, argBuffer, 0, null,
            ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
    }
}

public class LogisticDroneRenderer
{
    private readonly ComputeBuffer argBuffer = new ComputeBuffer(5, 4);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw()
    {
        Graphics.DrawMeshInstancedIndirect(DrawArgs.mesh, 0, DrawArgs.material, DrawArgs.bounds, argBuffer, 0, null,
            ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
    }
}

public class LogisticCourierRenderer
{
    private readonly ComputeBuffer argBuffer = new ComputeBuffer(5, 4);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw()
    {
        Graphics.DrawMeshInstancedIndirect(DrawArgs.mesh, 0, DrawArgs.material, DrawArgs.bounds, argBuffer, 0, null,
            ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
    }
}

/// <summary>Draws a planet's buildings, uploading its animation and sign pools first.</summary>
public class FactoryModel
{
    public PlanetData planet;
    private readonly ComputeBuffer entityAnimBuffer = new ComputeBuffer(64, 16);
    private readonly ComputeBuffer entitySignBuffer = new ComputeBuffer(64, 16);
    private readonly ComputeBuffer craftAnimBuffer = new ComputeBuffer(64, 16);
    private readonly ComputeBuffer veinAnimBuffer = new ComputeBuffer(64, 16);
    private readonly ComputeBuffer enemyAnimBuffer = new ComputeBuffer(64, 16);

    public ComputeBuffer[] Buffers => new[] { entityAnimBuffer, entitySignBuffer, craftAnimBuffer, veinAnimBuffer, enemyAnimBuffer };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawInstancedBatches()
    {
        // In this stub the method only uploads the five pools and issues no draw call, although
        // the game's model goes on to draw the planet's buildings.
        var factory = planet?.factory;
        if (factory == null) return;
        entityAnimBuffer.SetData(factory.entityAnimPool);
        entitySignBuffer.SetData(factory.entitySignPool);
        craftAnimBuffer.SetData(factory.craftAnimPool);
        veinAnimBuffer.SetData(factory.veinAnimPool);
        enemyAnimBuffer.SetData(factory.enemyAnimPool);
    }
}

public class UIStarmap
{
    public StarData viewStarSystem;
}

public class UIDysonEditorSelection
{
    public StarData viewStar;
}

public class UIDysonEditor
{
    public UIDysonEditorSelection selection = new UIDysonEditorSelection();
}

/// <summary>The window of a station the player opened.</summary>
public class UIStationWindow : MonoBehaviour
{
    public PlanetFactory factory;
    public int stationId;
    public bool active;

    public UIStationWindow() { gameObject = new GameObject("Station Window"); }

    public void Open(PlanetFactory factory, int stationId)
    {
        this.factory = factory;
        this.stationId = stationId;
        active = true;
        _OnOpen();
    }

    public void Close()
    {
        _OnClose();
        active = false;
        factory = null;
        stationId = 0;
    }

    /// <summary>
    /// Empty in this stub, as is _OnClose, so the window builds and tears down no UI, and Open and
    /// Close only set factory, stationId and active around these calls.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnClose() { }
}

public class UIGame
{
    public static EViewMode viewMode = EViewMode.Normal;
    public UIStarmap starmap = new UIStarmap();
    public UIDysonEditor dysonEditor = new UIDysonEditor();
    public UIStationWindow stationWindow = new UIStationWindow();
}

public class UIRoot
{
    public static UIRoot instance = new UIRoot();
    public UIGame uiGame = new UIGame();
}

/// <summary>A tip with a title and a text shown beside a UI element.</summary>
public class UIButtonTip : MonoBehaviour
{
    public string title;
    public string text;

    /// <summary>The tip shown last.</summary>
    public static UIButtonTip last;

    /// <summary>
    /// Only title, text and parent are used here, and topLevel, corner, offset, width, keyTip and
    /// descTip are ignored. The tip therefore gets no position, size or key hint, as the game's tip
    /// would.
    /// </summary>
    public static UIButtonTip Create(bool topLevel, string title, string text, int corner, Vector2 offset, int width,
        Transform parent, string keyTip, string descTip)
    {
        var go = new GameObject("Button Tip");
        go.transform.parent = parent;
        var tip = go.AddComponent<UIButtonTip>();
        tip.title = title;
        tip.text = text;
        return last = tip;
    }
}
