// Stand-in for the Unity engine's rendering and animation components (UnityEngine): Sprite, Renderer,
// SpriteRenderer, Camera, Canvas, RectTransformUtility, Animator, ParticleSystem. Nothing is drawn;
// each keeps the values that the code sets.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Sprite : Object
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }

        /// <summary>A unit square at the transform's position, scaled by its world scale.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), 0));
            }
        }
    }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> cameras = new List<Camera>();

        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 16f / 9f;
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;

        internal override void Attach()
        {
            cameras.Add(this);
        }

        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in cameras)
                {
                    if (!c.destroyed && c.enabled && c.gameObject.activeInHierarchy)
                    {
                        return c;
                    }
                }
                return null;
            }
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>Canvas units per screen pixel are 1 / scaleFactor; a canvas scaler sets it.</summary>
        public float scaleFactor { get; set; } = 1f;
    }

    public static class RectTransformUtility
    {
        /// <summary>Orthographic from the camera's position; screen origin at the bottom left.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            Vector3 c = cam.transform.position;
            float halfHeight = cam.orthographicSize;
            float halfWidth = halfHeight * cam.aspect;
            float x = ((worldPoint.x - c.x) / halfWidth + 1) * 0.5f * cam.pixelWidth;
            float y = ((worldPoint.y - c.y) / halfHeight + 1) * 0.5f * cam.pixelHeight;
            return new Vector2(x, y);
        }
    }

    /// <summary>Keeps its parameters; unset ones read 0 or false.</summary>
    public class Animator : Behaviour
    {
        Dictionary<string, int> ints;
        Dictionary<string, bool> bools;

        internal override void Attach()
        {
            ints = new Dictionary<string, int>();
            bools = new Dictionary<string, bool>();
        }

        public void SetInteger(string name, int value) => ints[name] = value;
        public int GetInteger(string name) => ints.TryGetValue(name, out int v) ? v : 0;
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    public class ParticleSystem : Component
    {
        MinMaxCurve rate = new MinMaxCurve(10);
        float radius = 1;

        public float startSpeed { get; set; } = 5f;

        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public struct MinMaxCurve
        {
            public float constant;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }
        }

        /// <summary>As in Unity, a module is a handle: setting it changes its particle system.</summary>
        public struct EmissionModule
        {
            readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxCurve rate
            {
                get => system.rate;
                set => system.rate = value;
            }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public float radius
            {
                get => system.radius;
                set => system.radius = value;
            }
        }
    }
}
