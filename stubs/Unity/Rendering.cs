// Stand-in for Unity's rendering (UnityEngine): meshes, materials, textures, renderers and cameras hold their data and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LineAlignment { View, TransformZ, Local = 1 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>Every name finds a shader: the stand-in draws nothing, so all behave alike.</summary>
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name it has no shader for, but here any
            // non-empty name gets a shader, which is cached so the same name always gives the same
            // instance.
            if (string.IsNullOrEmpty(name)) return null;
            if (!shaders.TryGetValue(name, out Shader s)) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        internal static readonly Material Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        /// <summary>
        /// Always true here, while Unity returns false when the material's shader has no property
        /// of that name.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color c) => properties[name] = c;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float f) => properties[name] = f;
        public void SetTexture(string name, Texture t) => properties[name] = t;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetOverrideTag(string tag, string value) => properties["tag:" + tag] = value;
        public void EnableKeyword(string k) => keywords.Add(k);
        protected override Object CloneObject() => new Material(this);
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetColor(string name, Color c) => values[name] = c;
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float f) => values[name] = f;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other != null) foreach (var p in other.values) values[p.Key] = p.Value;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored and no mip levels are kept, unlike Unity, which builds a
        /// mip chain when asked and samples in linear space when linear is set.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            Resize(width, height);
            this.format = format;
        }
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }
        public void SetPixels32(Color32[] colors) { if (colors.Length >= pixels.Length) Array.Copy(colors, pixels, pixels.Length); }
        /// <summary>
        /// Does nothing here, while Unity uploads the pixel data to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG (8-bit grey, RGB or RGBA, no interlace) into the texture; false if it is not one.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only PNG is read here, and markNonReadable is ignored, while Unity's LoadImage also
        /// reads JPG and can drop the CPU copy of the pixels.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                if (data == null || data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
                int pos = 8, w = 0, h = 0, colorType = 0, depth = 0;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3];
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    if (type == "IHDR")
                    {
                        w = data[pos + 8] << 24 | data[pos + 9] << 16 | data[pos + 10] << 8 | data[pos + 11];
                        h = data[pos + 12] << 24 | data[pos + 13] << 16 | data[pos + 14] << 8 | data[pos + 15];
                        depth = data[pos + 16];
                        colorType = data[pos + 17];
                        if (data[pos + 20] != 0) return false;
                    }
                    else if (type == "IDAT") idat.Write(data, pos + 8, len);
                    else if (type == "IEND") break;
                    pos += 12 + len;
                }
                int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
                if (w <= 0 || h <= 0 || depth != 8 || channels == 0) return false;
                idat.Position = 2; // zlib header
                byte[] raw;
                using (var z = new DeflateStream(idat, CompressionMode.Decompress))
                using (var o = new MemoryStream()) { z.CopyTo(o); raw = o.ToArray(); }
                int stride = w * channels;
                var prev = new byte[stride];
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int rowStart = y * (stride + 1);
                    byte filter = raw[rowStart];
                    var row = new byte[stride];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int x = raw[rowStart + 1 + i];
                        switch (filter)
                        {
                            case 1: x += a; break;
                            case 2: x += b; break;
                            case 3: x += (a + b) / 2; break;
                            case 4:
                                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                                x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                                break;
                        }
                        row[i] = (byte)x;
                    }
                    for (int i = 0; i < w; i++)
                    {
                        int o = i * channels;
                        // PNG rows run top to bottom, Unity's bottom to top.
                        px[(h - 1 - y) * w + i] = channels == 1 ? new Color32(row[o], row[o], row[o], 255)
                            : channels == 2 ? new Color32(row[o], row[o], row[o], row[o + 1])
                            : new Color32(row[o], row[o + 1], row[o + 2], channels == 4 ? row[o + 3] : (byte)255);
                    }
                    prev = row;
                }
                tex.Resize(w, h);
                tex.SetPixels32(px);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>The sprite's extent in units, centred on its pivot.</summary>
        public Bounds bounds => new Bounds(new Vector3((0.5f - pivot.x) * rect.width, (0.5f - pivot.y) * rect.height, 0f) / pixelsPerUnit, new Vector3(rect.width, rect.height, 0.2f) / pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        readonly List<int[]> submeshes = new List<int[]> { new int[0] };
        public Mesh() { }
        public bool isReadable => true;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set { submeshes.Clear(); submeshes.Add((int[])value.Clone()); } }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); while (submeshes.Count > value && value > 0) submeshes.RemoveAt(submeshes.Count - 1); }
        }
        public Bounds bounds { get; set; }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Only channel 0 is stored and other channels are silently dropped, while Unity keeps
        /// several UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetTriangles(int[] t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); submeshes[submesh] = (int[])t.Clone(); }
        public void SetTriangles(int[] t, int submesh, bool calculateBounds) { SetTriangles(t, submesh); if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public void Clear() { verts = new Vector3[0]; submeshes.Clear(); submeshes.Add(new int[0]); normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Sets each normal to the direction of its vertex from the origin, while Unity computes
        /// normals from the triangles around each vertex.
        /// </summary>
        public void RecalculateNormals() => normals = verts.Select(v => v.normalized).ToArray();
        /// <summary>
        /// Fills in zero tangents, while Unity derives tangents from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() => tangents = new Vector4[verts.Length];
        protected override Object CloneObject()
        {
            var m = new Mesh { verts = (Vector3[])verts.Clone(), normals = normals, uv = uv, colors = colors, bounds = bounds };
            m.submeshes.Clear();
            m.submeshes.AddRange(submeshes.Select(s => (int[])s.Clone()));
            return m;
        }

        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        /// <summary>A built-in primitive's corners: a unit cube, a sphere of radius 0.5, a cylinder or capsule 2 high.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out Mesh m)) return m;
            var pts = new List<Vector3>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int i = 0; i < 8; i++) pts.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                    break;
                case PrimitiveType.Plane:
                    pts.AddRange(new[] { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5) });
                    break;
                case PrimitiveType.Quad:
                    pts.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) });
                    break;
                default:
                    float half = type == PrimitiveType.Sphere ? 0.5f : 1f;
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI / 4f;
                        pts.Add(new Vector3(Mathf.Cos(a) * 0.5f, -half, Mathf.Sin(a) * 0.5f));
                        pts.Add(new Vector3(Mathf.Cos(a) * 0.5f, half, Mathf.Sin(a) * 0.5f));
                    }
                    break;
            }
            m = new Mesh { name = type.ToString(), vertices = pts.ToArray() };
            // The faces over those corners: the cube's six sides, the flat pair, or the round sides and both caps.
            var tris = new List<int>();
            if (type == PrimitiveType.Cube)
                foreach ((int a, int b, int c) in new[] { (1, 2, 4), (2, 4, 1), (4, 1, 2) })
                    for (int s = 0; s < 2; s++)
                    {
                        int o = s * a;
                        tris.AddRange(new[] { o, o + b, o + c, o + b, o + b + c, o + c });
                    }
            else if (pts.Count == 4) tris.AddRange(new[] { 0, 2, 1, 2, 3, 1 });
            else
                for (int i = 0; i < 8; i++)
                {
                    int j = (i + 1) % 8;
                    tris.AddRange(new[] { 2 * i, 2 * i + 1, 2 * j, 2 * j, 2 * i + 1, 2 * j + 1 });
                    if (i > 0 && i < 7) tris.AddRange(new[] { 0, 2 * i, 2 * j, 1, 2 * j + 1, 2 * i + 1 });
                }
            m.triangles = tris.ToArray();
            return primitives[type] = m;
        }
    }

    public class MeshFilter : Component
    {
        Mesh instance;
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get
            {
                if (instance == null && sharedMesh != null) { instance = Object.Instantiate(sharedMesh); sharedMesh = instance; }
                return sharedMesh;
            }
            set { sharedMesh = value; instance = value; }
        }
    }

    public class Renderer : Component
    {
        Material[] mats = { Material.Default };
        bool enabledFlag = true;
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        public Material material
        {
            get
            {
                if (mats.Length == 0) return null;
                if (!owned.Contains(mats[0])) { mats[0] = new Material(mats[0]); owned.Add(mats[0]); }
                return mats[0];
            }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++) if (mats[i] != null && !owned.Contains(mats[i])) { mats[i] = new Material(mats[i]); owned.Add(mats[i]); }
                return (Material[])mats.Clone();
            }
            set => mats = (Material[])value.Clone();
        }
        readonly HashSet<Material> owned = new HashSet<Material>();
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock b) => block = b;
        /// <summary>
        /// materialIndex is ignored, so one block covers every material, while Unity keeps a
        /// separate block for each material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock b, int materialIndex) => block = b;
        public void GetPropertyBlock(MaterialPropertyBlock b) => b.CopyFrom(block);
        public void GetPropertyBlock(MaterialPropertyBlock b, int materialIndex) => b.CopyFrom(block);
        public virtual Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1));
                    b.Encapsulate(transform.TransformPoint(corner));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        /// <summary>
        /// Always an empty array here, because nothing fills lods, while Unity returns the LODs the
        /// group was given.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])lods.Clone();
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        /// <summary>
        /// Copies the mesh's rest-pose vertices without applying the bones, while Unity bakes the
        /// skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) mesh.vertices = sharedMesh.vertices; }
        public override Bounds bounds
        {
            get
            {
                Bounds local = sharedMesh != null ? sharedMesh.bounds : default;
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(Collider.Abs(transform.lossyScale), local.size));
            }
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 p) { if (index >= 0 && index < points.Length) points[index] = p; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public void Clear() { }
    }

    public enum LightType { Spot, Directional, Point }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }
    public enum LightShadows { None, Hard, Soft }

    public class Camera : Behaviour
    {
        static Camera mainCamera;
        /// <summary>The first enabled camera tagged MainCamera, as in Unity.</summary>
        public static Camera main
        {
            get
            {
                if (mainCamera != null && mainCamera.isActiveAndEnabled && mainCamera.CompareTag("MainCamera")) return mainCamera;
                return mainCamera = Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float depth { get; set; }
        /// <summary>Perspective projection of the camera's transform; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            float f = 0.5f * Screen.height / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Math.Abs(l.z) < 1e-5f ? 1e-5f : l.z;
            return new Vector3(Screen.width * 0.5f + l.x / z * f, Screen.height * 0.5f + l.y / z * f, l.z);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
