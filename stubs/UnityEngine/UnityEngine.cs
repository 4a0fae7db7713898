/*
 * Stand-in for the Unity engine (UnityEngine.dll): a plain version of the types and members the
 * plug-in and the game's stand-in call. Nothing is drawn: Graphics and ComputeBuffer only keep
 * what they are handed, so the render code runs and can be checked.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static float Tan(float f) => (float)Math.Tan(f);
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public class Object
    {
        public string name;
        public static void Destroy(Object obj)
        {
            // Only a GameObject is marked, through its destroyed flag, and any other object is
            // left as it is; Unity also destroys components and assets, after the current update.
            if (obj is GameObject go) go.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject?.transform;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class GameObject : Object
    {
        public readonly Transform transform;
        public bool destroyed;
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Awake is not run here, while Unity calls it on a MonoBehaviour added to an active
            // object.
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        /// <summary>The first component that is a T: a class, or an interface such as an event handler.</summary>
        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
    }

    public class Transform
    {
        public GameObject gameObject;
        public Transform parent;
        public Vector3 position;
        /// <summary>
        /// A plain field here, while Unity derives forward from the transform's rotation.
        /// </summary>
        public Vector3 forward = new Vector3(0, 0, 1);
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public Camera() { gameObject = new GameObject("Camera"); }
    }

    public class Mesh : Object { }

    public class Material : Object { }

    public class MaterialPropertyBlock { }

    /// <summary>Keeps the last data handed to it and how many elements were sent.</summary>
    public class ComputeBuffer
    {
        public readonly int count, stride;
        public Array lastData;
        public int lastCount;
        public long uploads;

        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }

        public void SetData(Array data) => SetData(data, 0, 0, data.Length);

        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            // The array itself is kept, not a copy, and both start indices are ignored, while
            // Unity copies the elements into the buffer.
            lastData = data;
            lastCount = count;
            uploads++;
        }
    }

    public static class Graphics
    {
        /// <summary>Draw calls made, with the shadow mode each asked for.</summary>
        public static readonly List<Rendering.ShadowCastingMode> Draws = new List<Rendering.ShadowCastingMode>();

        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds,
            ComputeBuffer bufferWithArgs, int argsOffset, MaterialPropertyBlock properties,
            Rendering.ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera,
            Rendering.LightProbeUsage lightProbeUsage)
        {
            Draws.Add(castShadows);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }

    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text = "";
    }
}
