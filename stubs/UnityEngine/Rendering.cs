// Stand-in for the Unity engine: rendering types. Nothing is drawn: shaders are found for any name and are
// supported, materials keep their properties and keywords, meshes/textures/sprites/renderers/lights hold
// values, and Camera does the real screen <-> world math (orthographic and perspective, honouring pixelRect).
// Written for this project from Unity's documented behaviour; it is not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        private Shader(string name) { this.name = name; }

        /// <summary>Every name resolves to a (supported) shader in the stand-in.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any non-null name gives a shader, made on first request and reused after that; Unity
            // returns null for a name with no shader.
            if (!s_Shaders.TryGetValue(name, out Shader shader) || shader == null) s_Shaders[name] = shader = new Shader(name);
            return shader;
        }

        /// <summary>
        /// Always true here; in Unity it is false when the shader cannot run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;

        private static readonly List<string> s_PropertyNames = new List<string>();

        /// <summary>A stable id per property name (the id Material methods accept in place of the name).</summary>
        internal static int PropertyToID(string name)
        {
            int index = s_PropertyNames.IndexOf(name);
            if (index < 0) { s_PropertyNames.Add(name); index = s_PropertyNames.Count - 1; }
            return index + 1;
        }

        internal static string PropertyName(int id) => id >= 1 && id <= s_PropertyNames.Count ? s_PropertyNames[id - 1] : string.Empty;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Properties;
        private readonly HashSet<string> m_Keywords;

        internal static Material DefaultMaterial => s_Default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
        private static Material s_Default;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
            m_Properties = new Dictionary<string, object>();
            m_Keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Properties = new Dictionary<string, object>(source.m_Properties);
            m_Keywords = new HashSet<string>(source.m_Keywords);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        internal Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => m_Properties["_MainTex"] = value;
        }

        /// <summary>The stand-in's shaders declare every property a material is asked about.</summary>
        public bool HasProperty(string name) => true;

        public void SetColor(string name, Color value) => m_Properties[name] = value;
        private Color GetColor(string name) => m_Properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_Properties[name] = value;
        private Texture GetTexture(string name) => m_Properties.TryGetValue(name, out object v) ? v as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.PropertyName(nameID));

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        internal override Object CloneAsset() => new Material(this);
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        /// <summary>
        /// Only the size is kept: the format and mip-chain flag are ignored, as is the linear flag
        /// of the overload above. Unity builds the texture in the given format, with mipmaps when
        /// asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            m_Pixels = new Color[Math.Max(0, width * height)];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) return;
            for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i];
        }

        /// <summary>
        /// Empty, and both flags are ignored. Unity copies the pixels to the GPU here, rebuilds
        /// mipmaps when asked, and drops the CPU copy when makeNoLongerReadable is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            base.width = width;
            base.height = height;
        }

        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Reports success without allocating anything, where Unity creates the GPU surface;
        /// Release below likewise frees nothing.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        private Vector2 pivot { get; set; }
        private float pixelsPerUnit { get; set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private readonly List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { name = string.Empty; }

        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3 size = type switch
            {
                PrimitiveType.Capsule => new Vector3(1f, 2f, 1f),
                PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            // A primitive mesh here has only a name and bounds, with 0 vertices and an empty index
            // list, while Unity's built-in primitives carry real vertices and triangles. Example:
            // Plane gives bounds of size 10 x 0 x 10 around the origin.
            return new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }

        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public Rendering.IndexFormat indexFormat { get; set; }
        public int vertexCount => m_Vertices.Length;

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                if (value >= 0 && m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        /// <summary>
        /// Always Triangles for any submesh; Unity returns the topology each submesh was given.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes.Clear();
                m_SubMeshes.Add(value != null ? (int[])value.Clone() : Array.Empty<int>());
            }
        }

        public Vector3[] normals { get; set; }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices?.ToArray() ?? Array.Empty<Vector3>();

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh);

        public void SetTriangles(int[] triangles, int submesh)
        {
            // An index past the last submesh grows subMeshCount to fit, and Unity rejects that
            // index with an error instead. Example: submesh 3 on a 1-submesh mesh gives 4
            // submeshes, the new ones empty.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = triangles != null ? (int[])triangles.Clone() : Array.Empty<int>();
        }


        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_SubMeshes.Clear();
            m_SubMeshes.Add(Array.Empty<int>());
            normals = null;
        }

        /// <summary>
        /// Only makes a zero vector per vertex; Unity computes each normal from the triangles
        /// around the vertex.
        /// </summary>
        public void RecalculateNormals() => normals = new Vector3[m_Vertices.Length];

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

    }

    /// <summary>Per-renderer property overrides (kept, not drawn).</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => m_Values[name] = value;
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private MaterialPropertyBlock m_PropertyBlock;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_PropertyBlock = properties == null ? null : new MaterialPropertyBlock();
            if (properties != null) foreach (var pair in properties.m_Values) m_PropertyBlock.m_Values[pair.Key] = pair.Value;
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { m_Materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>(); }
        }

        /// <summary>World-space bounds from the mesh bounds and the transform.</summary>
        public Bounds bounds
        {
            get
            {
                // Only a MeshFilter's mesh is read, so a SpriteRenderer or SkinnedMeshRenderer
                // gets a zero-size box at the transform. Unity would use the sprite or the skinned
                // mesh.
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return Physics.TransformBounds(transform, local);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public sealed class LODGroup : Component { }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = Array.Empty<Vector3>();

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        private Rect m_Rect = new Rect(0f, 0f, 1f, 1f);
        private float m_Aspect = -1f;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        internal float fieldOfView = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        private Vector2 TargetSize => targetTexture != null ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);

        /// <summary>Normalized viewport rectangle on the render target.</summary>
        public Rect rect
        {
            get => m_Rect;
            set => m_Rect = value;
        }

        /// <summary>Viewport in pixels on the render target (screen or targetTexture).</summary>
        public Rect pixelRect
        {
            get
            {
                Vector2 size = TargetSize;
                return new Rect(m_Rect.x * size.x, m_Rect.y * size.y, m_Rect.width * size.x, m_Rect.height * size.y);
            }
            set
            {
                Vector2 size = TargetSize;
                m_Rect = new Rect(value.x / size.x, value.y / size.y, value.width / size.x, value.height / size.y);
            }
        }


        public float aspect
        {
            get
            {
                if (m_Aspect > 0f) return m_Aspect;
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set => m_Aspect = value;
        }

        public void ResetAspect() => m_Aspect = -1f;

        private float HalfHeightAt(float distance) => orthographic ? orthographicSize : distance * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>A ray from the camera through a screen point (pixels), starting on the near plane.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Rect p = pixelRect;
            float nx = p.width != 0f ? (pos.x - p.x) / p.width * 2f - 1f : 0f;
            float ny = p.height != 0f ? (pos.y - p.y) / p.height * 2f - 1f : 0f;
            Transform t = transform;
            Quaternion rotation = t.rotation;
            if (orthographic)
            {
                float halfH = orthographicSize, halfW = halfH * aspect;
                Vector3 local = new Vector3(nx * halfW, ny * halfH, nearClipPlane);
                return new Ray(t.position + rotation * local, rotation * Vector3.forward);
            }
            float tan = HalfHeightAt(1f);
            Vector3 direction = new Vector3(nx * tan * aspect, ny * tan, 1f);
            Vector3 origin = t.position + rotation * (direction * nearClipPlane);
            return new Ray(origin, rotation * direction);
        }

        /// <summary>Screen point (pixels; z = distance along the view axis) of a world point.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            Rect p = pixelRect;
            float halfH = orthographic ? orthographicSize : Math.Abs(local.z) * HalfHeightAt(1f);
            float halfW = halfH * aspect;
            float nx = halfW != 0f ? local.x / halfW : 0f, ny = halfH != 0f ? local.y / halfH : 0f;
            if (!orthographic && local.z < 0f) { nx = -nx; ny = -ny; }
            return new Vector3(p.x + (nx + 1f) * 0.5f * p.width, p.y + (ny + 1f) * 0.5f * p.height, local.z);
        }
    }
}
