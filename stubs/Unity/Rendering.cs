// Stand-in for Unity's rendering types: meshes, materials, shaders, textures, sprites, renderers,
// particle systems and UI graphics. Nothing is drawn; each keeps the state its callers set and read.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteMeshType { FullRect }
    public enum SkinQuality { Bone4 = 4 }
    public enum MeshTopology { Triangles = 0 }
    public enum QueryTriggerInteraction { Collide = 2 }
    public enum ParticleSystemRenderMode { Stretch = 1 }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemGradientMode { Gradient = 1 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>(), normalList = Array.Empty<Vector3>();
        private int[][] submeshes = { Array.Empty<int>() };
        internal BoneWeight[] Weights = Array.Empty<BoneWeight>();
        internal Matrix4x4[] Bindposes = Array.Empty<Matrix4x4>();

        public Il2CppStructArray<Vector3> vertices { get => (Vector3[])points.Clone(); set => points = Copy(value); }
        public Il2CppStructArray<Vector3> normals { get => (Vector3[])normalList.Clone(); set => normalList = Copy(value); }
        /// <summary>
        /// UVs and colours set through these setters, SetColors and SetUVs are discarded and cannot
        /// be read back. Unity's Mesh stores them.
        /// </summary>
        public Il2CppStructArray<Vector2> uv { set { } }
        public Il2CppStructArray<Color> colors { set { } }
        public Il2CppStructArray<BoneWeight> boneWeights { set => Weights = Copy(value); }
        public Il2CppStructArray<Matrix4x4> bindposes { set => Bindposes = Copy(value); }
        /// <summary>Every submesh's triangles in one list; setting it leaves one submesh.</summary>
        public Il2CppStructArray<int> triangles { get => submeshes.SelectMany(item => item).ToArray(); set => submeshes = new[] { Copy(value) }; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => points.Length;
        public Bounds bounds { get; private set; }
        public int subMeshCount
        {
            set => submeshes = Enumerable.Range(0, value).Select(index => index < submeshes.Length ? submeshes[index] : Array.Empty<int>()).ToArray();
        }

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds)
        {
            submeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetIndices(Il2CppStructArray<int> indices, int indicesStart, int indicesLength, MeshTopology topology,
            int submesh, bool calculateBounds, int baseVertex)
        {
            submeshes[submesh] = indices.Items.Skip(indicesStart).Take(indicesLength).Select(index => index + baseVertex).ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetVertices(Il2CppStructArray<Vector3> inVertices, int start, int length) => points = inVertices.Items[start..(start + length)];
        public void SetColors(Il2CppStructArray<Color> inColors, int start, int length) { }
        public void SetUVs(int channel, Il2CppStructArray<Vector2> uvs, int start, int length) { }
        public void MarkDynamic() { }
        public void Clear()
        {
            points = normalList = Array.Empty<Vector3>();
            submeshes = new[] { Array.Empty<int>() };
        }
        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = default; return; }
            Vector3 low = points[0], high = points[0];
            foreach (var p in points)
            {
                low = new Vector3(Math.Min(low.x, p.x), Math.Min(low.y, p.y), Math.Min(low.z, p.z));
                high = new Vector3(Math.Max(high.x, p.x), Math.Max(high.y, p.y), Math.Max(high.z, p.z));
            }
            bounds = new Bounds((low + high) * .5f, high - low);
        }

        private static T[] Copy<T>(Il2CppArrayBase<T> source) => source == null ? Array.Empty<T>() : (T[])source;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> BuiltIn = new[]
        {
            "Universal Render Pipeline/Lit", "Universal Render Pipeline/Particles/Unlit", "Sprites/Default"
        }.ToDictionary(name => name, name => new Shader { name = name });
        private static readonly Dictionary<string, int> Properties = new();

        /// <summary>The shaders this game ships; null for any other name.</summary>
        public static Shader Find(string name) => BuiltIn.GetValueOrDefault(name);
        public static int PropertyToID(string name)
        {
            if (!Properties.TryGetValue(name, out int id)) Properties.Add(name, id = Properties.Count + 1);
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new();

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var (id, value) in source.values) values[id] = value;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// The render queue is discarded, and there is no getter. Unity's Material keeps it and
        /// returns the shader's queue when none is set.
        /// </summary>
        public int renderQueue { set { } }
        public Color color { set => SetColor("_Color", value); }
        public Texture mainTexture { set => SetTexture("_MainTex", value); }

        /// <summary>
        /// Unlike Unity, this is true only after a value was set for the id, and GetColor gives a
        /// zero colour otherwise. Unity checks whether the shader declares the property and returns
        /// the shader's default value.
        /// </summary>
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var value) && value is Color color ? color : default;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        /// <summary>
        /// Keywords and override tags are ignored, so none of them can be queried back, unlike
        /// Unity's Material.
        /// </summary>
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
        public void SetOverrideTag(string tag, string val) { }
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// The colour is dropped, and Renderer.SetPropertyBlock ignores the block as well, so
        /// per-renderer overrides have no effect. Unity applies them when drawing.
        /// </summary>
        public void SetColor(int nameID, Color value) { }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Resize(width, height);
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "UnityWhite" };
        internal void Resize(int newWidth, int newHeight) { width = newWidth; height = newHeight; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Reads a PNG's size from its header and sizes the texture; false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            var bytes = data?.Items;
            if (bytes == null || bytes.Length < 24 || !bytes.Take(8).SequenceEqual(Signature) ||
                System.Text.Encoding.ASCII.GetString(bytes, 12, 4) != "IHDR") return false;
            static int BigEndian(byte[] source, int at) => source[at] << 24 | source[at + 1] << 16 | source[at + 2] << 8 | source[at + 3];
            int width = BigEndian(bytes, 16), height = BigEndian(bytes, 20);
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept. The rect, pivot, pixelsPerUnit, extrude and mesh type are
        /// ignored, although Unity's Sprite stores them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new() { texture = texture };
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { set { } }
        public bool receiveShadows { set { } }
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? Array.Empty<Material>() : (Material[])value;
        }
        public Material sharedMaterial
        {
            get => materials.FirstOrDefault();
            set => materials = materials.Length == 0 ? new[] { value } : materials.Select((item, index) => index == 0 ? value : item).ToArray();
        }
        /// <summary>Drawn when enabled, not forced off and in an active object.</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        /// <summary>World-space box of the renderer's mesh.</summary>
        public Bounds bounds => LocalBounds.Transformed(BoundsSpace.localToWorldMatrix);
        private protected virtual Bounds LocalBounds => default;
        private protected virtual Transform BoundsSpace => transform;
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        private protected override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = Array.Empty<Transform>();
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public Bounds localBounds { get; set; }
        public Il2CppReferenceArray<Transform> bones { set => boneList = value == null ? Array.Empty<Transform>() : (Transform[])value; }
        private protected override Bounds LocalBounds => localBounds;
        private protected override Transform BoundsSpace => rootBone ? rootBone : transform;

        /// <summary>Poses the shared mesh by its bones (linear blend skinning) into this renderer's space.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (!sharedMesh) return;
            Vector3[] points = (Vector3[])sharedMesh.vertices, normals = (Vector3[])sharedMesh.normals;
            var weights = sharedMesh.Weights;
            bool skinned = weights.Length == points.Length && sharedMesh.Bindposes.Length > 0 && boneList.Length > 0;
            var toLocal = transform.worldToLocalMatrix;
            var skins = skinned ? boneList.Select((bone, index) => toLocal * bone.localToWorldMatrix *
                (index < sharedMesh.Bindposes.Length ? sharedMesh.Bindposes[index] : Matrix4x4.identity)).ToArray() : null;
            for (int i = 0; skinned && i < points.Length; i++)
            {
                var w = weights[i];
                Vector3 Blend(Func<Matrix4x4, Vector3> apply) => apply(skins[w.boneIndex0]) * w.weight0 + apply(skins[w.boneIndex1]) * w.weight1 +
                    apply(skins[w.boneIndex2]) * w.weight2 + apply(skins[w.boneIndex3]) * w.weight3;
                var point = points[i];
                points[i] = Blend(matrix => matrix.MultiplyPoint3x4(point));
                if (i < normals.Length) { var normal = normals[i]; normals[i] = Blend(matrix => matrix.MultiplyVector(normal)).normalized; }
            }
            mesh.vertices = points;
            mesh.normals = normals;
            mesh.triangles = sharedMesh.triangles;
            mesh.RecalculateBounds();
        }
    }

    public sealed class Gradient
    {
        public void SetKeys(Il2CppStructArray<GradientColorKey> colorKeys, Il2CppStructArray<GradientAlphaKey> alphaKeys) { }
    }

    public struct GradientColorKey
    {
        /// <summary>
        /// The colour, alpha and time arguments are dropped, and Gradient.SetKeys ignores the keys.
        /// Unity's key structs store them in fields.
        /// </summary>
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2;
        public float velocityScale { get; set; }
    }

    /// <summary>Keeps emitted particles until their lifetime ends; it does not move them.</summary>
    public sealed class ParticleSystem : Component
    {
        [NonSerialized] private readonly List<(float Born, float Lifetime)> particles = new();
        internal int maxParticles = 1000;

        public bool isPlaying { get; private set; }
        public MainModule main => new(this);
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public ColorOverLifetimeModule colorOverLifetime => default;
        public int particleCount
        {
            get
            {
                particles.RemoveAll(particle => Time.time - particle.Born >= particle.Lifetime);
                return particles.Count;
            }
        }

        internal override void OnAdded()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public void Play(bool withChildren)
        {
            foreach (var system in withChildren ? GetComponentsInChildren<ParticleSystem>(true).ToArray() : new[] { this })
                system.isPlaying = true;
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particleCount < maxParticles; i++)
                particles.Add((Time.time, emitParams.m_StartLifetimeSet ? emitParams.m_Particle.startLifetime : 5));
        }

        /// <summary>
        /// Only maxParticles reaches the system. Loop, playOnAwake, simulation space and gravity
        /// are discarded, as are the emission, shape and colour-over-lifetime switches. Unity's
        /// modules write these settings through to the system.
        /// </summary>
        public readonly struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public bool loop { set { } }
            public bool playOnAwake { set { } }
            public int maxParticles { set => system.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { set { } }
            public MinMaxCurve gravityModifier { set { } }
        }

        public struct EmissionModule
        {
            public bool enabled { set { } }
        }

        public struct ShapeModule
        {
            public bool enabled { set { } }
        }

        public struct ColorOverLifetimeModule
        {
            public bool enabled { set { } }
            public MinMaxGradient color { set { } }
        }

        public struct MinMaxCurve
        {
            /// <summary>
            /// The constant is discarded. Unity's MinMaxCurve keeps it as its value.
            /// </summary>
            public static implicit operator MinMaxCurve(float constant) => new();
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode m_Mode;
            public Gradient m_GradientMax;
            /// <summary>
            /// The colour is discarded. Unity's MinMaxGradient stores it in constant mode.
            /// </summary>
            public MinMaxGradient(Color color) : this() { }
        }

        public struct Particle
        {
            public Vector3 position { set { } }
            public Vector3 velocity { set { } }
            public float startSize { set { } }
            public float startLifetime { get; set; }
            public Color32 startColor { set { } }
        }

        public struct EmitParams
        {
            public Particle m_Particle;
            public bool m_PositionSet, m_VelocitySet, m_StartSizeSet, m_StartLifetimeSet, m_StartColorSet;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { Transparent = 3000 }
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; }
    }
}
