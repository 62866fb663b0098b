// Stand-in for UnityEngine's scene objects and global settings: Object, GameObject, the components
// the mod and its host touch, RenderSettings, Physics and Time. Nothing draws; objects hold what is
// assigned, and the host that runs the frames sets Time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's scene objects in memory. Every Object joins a static live list, and Destroy
    /// takes an object and its children off that list. FindObjectsOfType, Camera.main and
    /// Physics.Raycast all search the list and skip components on inactive objects.
    /// </summary>
    [Flags] public enum HideFlags { DontUnloadUnusedAsset = 32 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum FogMode { Exponential = 2, ExponentialSquared = 3 }
    public enum ColorSpace { Gamma = 0, Linear = 1 }
    public enum StereoTargetEyeMask { None = 0, Both = 3 }
    public enum QueryTriggerInteraction { Ignore = 1 }

    public class Object
    {
        // Every object not yet destroyed, in creation order.
        private static readonly List<Object> Live = new List<Object>();
        private bool _dead;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        /// <summary>
        /// Destruction is immediate here, so the object compares equal to null on the very next
        /// line; Unity defers Destroy until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
                foreach (var c in Live.OfType<Component>().Where(c => c.transform.IsChildOf(go.transform)).ToList())
                    c.gameObject.Kill();
            o.Kill();
        }

        private void Kill()
        {
            _dead = true;
            Live.Remove(this);
            if (this is GameObject go) foreach (var c in go.Components) { c._dead = true; Live.Remove(c); }
            else if (this is Component c) c.gameObject.Components.Remove(c);
        }

        // Objects live until they are destroyed; a level unload destroys only that level's objects.
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._dead, bn = b is null || b._dead;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x && this == x;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }

        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }
        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    // Positions and rotations are held as assigned: world and local values are not composed.
    public sealed class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform p, bool worldPositionStays) { parent = p; }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent) if (t == p) return true;
            return false;
        }
    }

    public class RenderTexture : Object { }

    public sealed class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        // The stand-in has no tags: the first enabled camera is the main one.
        public static Camera main => allCameras.FirstOrDefault();
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component { }

    // An axis-aligned box of the given size around its transform's position.
    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
    }

    public static class Physics
    {
        // The nearest box collider on a layer in layerMask that the ray enters within maxDistance.
        // As in Unity, a box the ray starts inside is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            float best = maxDistance;
            // Here distances count in multiples of direction and q is ignored. Unity normalizes
            // direction, so its maxDistance is in world units, and with
            // QueryTriggerInteraction.Ignore it skips trigger colliders.
            foreach (var b in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << b.gameObject.layer)) == 0) continue;
                Vector3 lo = b.transform.position - b.size * 0.5f, hi = b.transform.position + b.size * 0.5f;
                float tMin = float.MinValue, tMax = best;
                if (!Slab(origin.x, direction.x, lo.x, hi.x, ref tMin, ref tMax) || !Slab(origin.y, direction.y, lo.y, hi.y, ref tMin, ref tMax)
                    || !Slab(origin.z, direction.z, lo.z, hi.z, ref tMin, ref tMax) || tMin < 0f) continue;
                best = tMin;
                hit = new RaycastHit { point = origin + direction * tMin, collider = b };
            }
            return hit.collider != null;
        }

        private static bool Slab(float o, float d, float lo, float hi, ref float tMin, ref float tMax)
        {
            if (Math.Abs(d) < 1e-8f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            tMin = Math.Max(tMin, Math.Min(a, b)); tMax = Math.Min(tMax, Math.Max(a, b));
            return tMin <= tMax;
        }
    }

    public struct LayerMask
    {
        public int value;
        // Unity's built-in layer names; the others are unnamed.
        public static string LayerToName(int layer) => layer switch
        {
            0 => "Default", 1 => "TransparentFX", 2 => "Ignore Raycast", 4 => "Water", 5 => "UI", _ => ""
        };
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class QualitySettings
    {
        // URP projects render in linear space.
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Light sun { get; set; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
