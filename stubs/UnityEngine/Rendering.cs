// Stand-in for UnityEngine's rendering objects (meshes, renderers, materials, textures, shaders, lights, cameras,
// render settings). Nothing is drawn: each keeps the values it is given and reports them back.
using System;
using System.Collections.Generic;
using Unity.Jobs;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }

    [Serializable]
    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector2[] m_Uv = Array.Empty<Vector2>();
        int[] m_Triangles = Array.Empty<int>();
        BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        Bounds m_Bounds;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])(value ?? Array.Empty<int>()).Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = (BoneWeight[])(value ?? Array.Empty<BoneWeight>()).Clone(); }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int vertexCount => m_Vertices.Length;
        /// <summary>
        /// Fixed at true; in Unity this is false for a mesh imported without Read/Write enabled.
        /// </summary>
        public bool isReadable => true;

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        /// <summary>
        /// The submesh index is ignored and the whole triangle list is replaced, unlike Unity,
        /// which sets the triangles of that submesh only.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => m_Triangles = triangles.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only channel 0 is kept and other channels are dropped silently, whereas Unity stores
            // UVs for channels 0 to 7.
            if (channel == 0) m_Uv = uvs.ToArray();
        }

        public void MarkDynamic() { }
        /// <summary>
        /// Tangents are never computed or stored in this stub.
        /// </summary>
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public void Clear() => m_Values.Clear();
    }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = Array.Empty<Material>();
        [NonSerialized] readonly MaterialPropertyBlock m_Block = new MaterialPropertyBlock();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Fixed at false; in Unity this is true while any camera sees the renderer.
        /// </summary>
        public bool isVisible => false;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => m_Materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }

        public void SetSharedMaterials(List<Material> materials) => m_Materials = materials.ToArray();

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.m_Values.Clear();
            foreach (KeyValuePair<int, object> kv in m_Block.m_Values) properties.m_Values[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block.m_Values.Clear();
            if (properties == null) return;
            foreach (KeyValuePair<int, object> kv in properties.m_Values) m_Block.m_Values[kv.Key] = kv.Value;
        }

        public Bounds bounds
        {
            get
            {
                Mesh mesh = (this as SkinnedMeshRenderer)?.sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    world.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public bool updateWhenOffscreen { get; set; }

        // Without skinning the baked mesh is the bind pose.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // The useScale argument is ignored, and bone weights are not copied into the baked
            // mesh.
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.triangles = sharedMesh.triangles;
            mesh.bounds = sharedMesh.bounds;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            foreach (KeyValuePair<string, object> kv in source.m_Values) m_Values[kv.Key] = kv.Value;
        }

        // Without shaders a material has the properties it was given values for.
        public bool HasProperty(string name) => m_Values.ContainsKey(name);

        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
    }

    public sealed class ShaderVariantCollection : Object
    {
        int m_Warmed;

        public int shaderCount { get; set; }
        public int variantCount { get; set; }
        public int warmedUpVariantCount => m_Warmed;
        /// <summary>
        /// No shader is compiled; the warmed count is set to variantCount, where Unity compiles
        /// each variant in the collection.
        /// </summary>
        public void WarmUp() => m_Warmed = variantCount;
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int mipmapCount { get; internal set; } = 1;
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D s_White, s_Black, s_Normal;
        Color32[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The texture format and mipChain are ignored, so mipmapCount stays 1 even where Unity
            // would build a full mip chain.
            this.width = width;
            this.height = height;
            m_Pixels = new Color32[Math.Max(0, width * height)];
        }

        public static Texture2D whiteTexture => s_White ??= Solid("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => s_Black ??= Solid("UnityBlack", new Color32(0, 0, 0, 255));
        public static Texture2D normalTexture => s_Normal ??= Solid("UnityNormalMap", new Color32(128, 128, 255, 255));

        static Texture2D Solid(string name, Color32 color)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = color;
            return t;
        }

        public void SetPixels32(Color32[] colors) => m_Pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        // The first enabled camera on an active object.
        public static Camera main
        {
            get
            {
                // The camera's tag is not checked, unlike Unity, where Camera.main is the first
                // enabled camera tagged MainCamera.
                foreach (Object o in Lifecycle.FindObjects(typeof(Camera), false))
                {
                    if (((Camera)o).enabled) return (Camera)o;
                }
                return null;
            }
        }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        /// <summary>
        /// Always null here; Unity returns its built-in default reflection cubemap.
        /// </summary>
        public static Texture defaultTexture => null;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
    }

    public static class Graphics
    {
    }

    public static class ScreenCapture
    {
        // Nothing is drawn, so there is no picture to write; the request is only logged.
        public static void CaptureScreenshot(string filename) => Debug.Log($"Screenshot skipped (no display): {filename}");
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public static class GraphicsSettings
    {
        public static bool logWhenShaderIsCompiled { get; set; }
    }

    // Records nothing (no pipeline states exist without a device); warm-up completes at once.
    public sealed class GraphicsStateCollection : Object
    {
        public GraphicsDeviceType graphicsDeviceType => SystemInfo.graphicsDeviceType;
        public int totalGraphicsStateCount => 0;
        public int variantCount => 0;
        public int completedWarmupCount { get; private set; }
        public bool isWarmedUp { get; private set; }

        public bool BeginTrace() => true;
        public void EndTrace() { }

        public bool SaveToFile(string filePath)
        {
            // An empty file is written, so a saved collection holds no graphics states.
            System.IO.File.WriteAllText(filePath, string.Empty);
            return true;
        }

        public JobHandle WarmUp(JobHandle dependency = default)
        {
            completedWarmupCount = totalGraphicsStateCount;
            isWarmedUp = true;
            return default;
        }
    }

    // Real (L2) spherical harmonics per colour channel, with cosine-lobe convolution for directional lights.
    public unsafe struct SphericalHarmonicsL2
    {
        fixed float m_C[27];

        static void Basis(Vector3 d, float[] y)
        {
            y[0] = 0.282095f;
            y[1] = 0.488603f * d.y;
            y[2] = 0.488603f * d.z;
            y[3] = 0.488603f * d.x;
            y[4] = 1.092548f * d.x * d.y;
            y[5] = 1.092548f * d.y * d.z;
            y[6] = 0.315392f * (3f * d.z * d.z - 1f);
            y[7] = 1.092548f * d.x * d.z;
            y[8] = 0.546274f * (d.x * d.x - d.y * d.y);
        }

        public void AddAmbientLight(Color color)
        {
            float k = 1f / 0.282095f;
            m_C[0] += color.r * k;
            m_C[9] += color.g * k;
            m_C[18] += color.b * k;
        }

        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            var y = new float[9];
            Basis(direction.normalized, y);
            float[] band = { 1f, 2f / 3f, 2f / 3f, 2f / 3f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f };
            for (int i = 0; i < 9; i++)
            {
                float w = y[i] * band[i] * intensity;
                m_C[i] += color.r * w;
                m_C[9 + i] += color.g * w;
                m_C[18 + i] += color.b * w;
            }
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            var y = new float[9];
            for (int n = 0; n < directions.Length && n < results.Length; n++)
            {
                Basis(directions[n], y);
                float r = 0f, g = 0f, b = 0f;
                for (int i = 0; i < 9; i++)
                {
                    r += m_C[i] * y[i];
                    g += m_C[9 + i] * y[i];
                    b += m_C[18 + i] * y[i];
                }
                results[n] = new Color(r, g, b, 1f);
            }
        }
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete() { }
    }
}
