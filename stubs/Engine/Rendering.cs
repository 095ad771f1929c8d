// Stand-in for the engine's rendering, particle and physics components. Nothing is drawn or
// simulated: every setting the scripts write is kept so it can be read back. Colliders are boxes
// that really overlap and take raycasts.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }

    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum LineAlignment { View, TransformZ }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemShapeType { Sphere, Cone }

    public enum ParticleSystemCollisionType { Planes, World }

    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static readonly string[] DefaultIncluded =
        {
            "Universal Render Pipeline/Lit",
            "Universal Render Pipeline/Unlit",
            "Universal Render Pipeline/Particles/Unlit",
        };

        /// <summary>The shaders the build includes; a host may remove some to model a build without them.</summary>
        public static readonly HashSet<string> includedInBuild = new HashSet<string>(DefaultIncluded);

        /// <summary>
        /// Each call builds a new Shader instance, whereas Unity hands back its one loaded shader
        /// of that name.
        /// </summary>
        public static Shader Find(string name) => includedInBuild.Contains(name) ? new Shader { name = name } : null;

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Texture2D> textures = new Dictionary<int, Texture2D>();
        readonly Dictionary<int, Vector2> textureScales = new Dictionary<int, Vector2>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;
        public int renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
            textures = new Dictionary<int, Texture2D>(source.textures);
            textureScales = new Dictionary<int, Vector2>(source.textureScales);
            tags = new Dictionary<string, string>(source.tags);
            keywords = new HashSet<string>(source.keywords);
        }

        /// <summary>The surface's main colour, which the pipeline's shaders name _BaseColor.</summary>
        public Color color
        {
            get => GetColor("_BaseColor");
            set => SetColor("_BaseColor", value);
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => colors[id] = value;
        public Color GetColor(string name) => colors.TryGetValue(Shader.PropertyToID(name), out Color c) ? c : Color.white;
        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => floats.TryGetValue(Shader.PropertyToID(name), out float f) ? f : 0f;
        public void SetTexture(string name, Texture2D value) => textures[Shader.PropertyToID(name)] = value;
        public Texture2D GetTexture(string name) => textures.TryGetValue(Shader.PropertyToID(name), out Texture2D t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) => textureScales[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureScale(string name) => textureScales.TryGetValue(Shader.PropertyToID(name), out Vector2 v) ? v : new Vector2(1f, 1f);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public string GetTag(string tag) => tags.TryGetValue(tag, out string value) ? value : "";
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture2D : Object
    {
        Color32[] pixels;

        public TextureWrapMode wrapMode;

        /// <summary>
        /// Only a pixel array of width times height is kept, so width and height can't be read
        /// back, and the format and mipChain arguments are ignored, unlike Unity's Texture2D.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => pixels = new Color32[width * height];

        /// <summary>
        /// An array of any length is taken, whereas Unity rejects one whose length doesn't match
        /// the texture's size.
        /// </summary>
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Apply uploads nothing here, since nothing is drawn, and pixels read back as soon as they
        /// are set.
        /// </summary>
        public void Apply() { }
    }

    /// <summary>
    /// These are plain fields, so reading them gives back the stored arrays themselves, whereas
    /// Unity's mesh properties return copies and check triangle indices when they are set.
    /// </summary>
    public class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;
        public Vector2[] uv;
        public Vector3[] normals;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        Material shared;
        internal bool ownsMaterial;

        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => shared;
            set
            {
                shared = value;
                ownsMaterial = false;
            }
        }

        /// <summary>This renderer's own copy of its material, made on first read.</summary>
        public Material material
        {
            get
            {
                if (!ownsMaterial && shared != null)
                {
                    shared = new Material(shared);
                    ownsMaterial = true;
                }
                return shared;
            }
            set
            {
                shared = value;
                ownsMaterial = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public float startWidth = 1f;
        public float endWidth = 1f;
        public int numCapVertices;
        public int numCornerVertices;
        public LineAlignment alignment;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f;
        public float fieldOfView = 60f;
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(multiplier, multiplier) => this.curve = curve;

            public float constant => constantMax;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient) : this(Color.white, Color.white) => this.gradient = gradient;

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }

        // The modules are classes here, so a copy taken from the system writes through to it.
        public class MainModule
        {
            public ParticleSystemSimulationSpace simulationSpace;
            public float duration = 5f;
            public bool loop = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation;
            public MinMaxCurve gravityModifier;
            public int maxParticles = 1000;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white);
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];

            public void SetBursts(Burst[] value) => bursts = value;
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float angle = 25f;
        }

        public class RotationOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve z;
        }

        public class CollisionModule
        {
            public readonly Transform[] planes = new Transform[6];
            public bool enabled;
            public ParticleSystemCollisionType type;
            public MinMaxCurve bounce;
            public MinMaxCurve dampen;
            public MinMaxCurve lifetimeLoss;

            public void SetPlane(int index, Transform transform) => planes[index] = transform;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; private set; } = new RotationOverLifetimeModule();
        public CollisionModule collision { get; private set; } = new CollisionModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public bool isPlaying { get; private set; } = true;

        /// <summary>
        /// Both arguments are ignored and only isPlaying changes, since this stub has no particles
        /// to clear or let fade.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
        public void Play() => isPlaying = true;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale;
        public float lengthScale = 2f;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>
        /// Any collider but BoxCollider has no corners here, so Overlaps never reports it, whereas
        /// Unity's other collider types collide with their own shapes.
        /// </summary>
        internal virtual Vector3[] Corners() => new Vector3[0];

        /// <summary>
        /// The base raycast always misses in this stub, whereas Unity's sphere, capsule and mesh
        /// colliders answer raycasts against their shapes.
        /// </summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        /// <summary>Separating-axis test of the two boxes' corners.</summary>
        internal bool Overlaps(Collider other)
        {
            Vector3[] a = Corners(), b = other.Corners();
            if (a.Length == 0 || b.Length == 0) return false;
            List<Vector3> axes = new List<Vector3>();
            Vector3[] fa = { transform.right, transform.up, transform.forward };
            Vector3[] fb = { other.transform.right, other.transform.up, other.transform.forward };
            axes.AddRange(fa);
            axes.AddRange(fb);
            foreach (Vector3 u in fa)
                foreach (Vector3 v in fb)
                    axes.Add(Vector3.Cross(u, v));
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                Project(a, axis, out float aMin, out float aMax);
                Project(b, axis, out float bMin, out float bMax);
                if (aMax < bMin || bMax < aMin) return false;
            }
            return true;
        }

        static void Project(Vector3[] corners, Vector3 axis, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            foreach (Vector3 c in corners)
            {
                float d = Vector3.Dot(c, axis);
                min = Mathf.Min(min, d);
                max = Mathf.Max(max, d);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Vector3[] Corners()
        {
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                Vector3 local = center + new Vector3(
                    ((i & 1) == 0 ? -0.5f : 0.5f) * size.x,
                    ((i & 2) == 0 ? -0.5f : 0.5f) * size.y,
                    ((i & 4) == 0 ? -0.5f : 0.5f) * size.z);
                corners[i] = transform.TransformPoint(local);
            }
            return corners;
        }

        /// <summary>Slab test in the box's own space, scaled by its transform.</summary>
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 scale = Vector3.Scale(transform.lossyScale, size);
            Vector3 o = inverse * (ray.origin - transform.TransformPoint(center));
            Vector3 d = inverse * ray.direction;
            float near = 0f, far = maxDistance;
            float[] origin = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z }, half = { Math.Abs(scale.x) / 2f, Math.Abs(scale.y) / 2f, Math.Abs(scale.z) / 2f };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < -half[i] || origin[i] > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - origin[i]) / dir[i], t2 = (half[i] - origin[i]) / dir[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            // Only distance and point are filled, whereas Unity's RaycastHit also carries the
            // surface normal and the collider that was hit.
            hitInfo.distance = near;
            hitInfo.point = ray.origin + ray.direction * near;
            return true;
        }
    }
}
