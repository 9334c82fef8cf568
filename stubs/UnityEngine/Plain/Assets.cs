// Stand-in for UnityEngine's rendering assets (Mesh, Material, MaterialPropertyBlock, Shader, Texture*,
// Sprite, ComputeBuffer/ComputeShader, Graphics): they keep the data set on them and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every setter here only stores its argument, and arrays and shader value tables are copied on
    /// the way in. The Apply, Dispatch, upload and draw calls have empty bodies, so callers can
    /// read back what they set but nothing is computed or drawn.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Vector2[] m_Uv2 = new Vector2[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Bounds m_Bounds;

        public Mesh() { }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        // Getters return copies, as Unity does: editing the returned array leaves the mesh unchanged.
        public Vector3[] vertices { get => Copy(m_Vertices); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => Copy(m_Uv); set => m_Uv = Copy(value); }
        public Vector2[] uv2 { get => Copy(m_Uv2); set => m_Uv2 = Copy(value); }
        public Color[] colors { get => Copy(m_Colors); set => m_Colors = Copy(value); }
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        /// <summary>All submeshes' indices in order; setting it leaves one submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in m_SubMeshes) all.AddRange(s); return all.ToArray(); }
            set { m_SubMeshes = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }



        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;
        public uint GetIndexStart(int submesh) { uint s = 0; for (int i = 0; i < submesh; i++) s += (uint)m_SubMeshes[i].Length; return s; }
        public uint GetBaseVertex(int submesh) { var _ = m_SubMeshes[submesh]; return 0; }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0]; m_Uv2 = new Vector2[0];
            m_Colors = new Color[0]; m_SubMeshes = new List<int[]> { new int[0] }; m_Bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex gets the normalized sum of the (area-weighted) face normals of its triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public void MarkDynamic() { }
        /// <summary>
        /// An empty body here, so the mesh data stays readable even with markNoLongerReadable true,
        /// unlike Unity, which frees the CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        internal Mesh CloneMesh()
        {
            var m = new Mesh
            {
                m_Vertices = Copy(m_Vertices), m_Normals = Copy(m_Normals), m_Uv = Copy(m_Uv), m_Uv2 = Copy(m_Uv2),
                m_Colors = Copy(m_Colors), m_Bounds = m_Bounds, m_SubMeshes = new List<int[]>()
            };
            foreach (var s in m_SubMeshes) m.m_SubMeshes.Add(Copy(s));
            m.name = name;
            return m;
        }
    }

    /// <summary>Named shader values keyed by Shader.PropertyToID, shared by Material, MaterialPropertyBlock and ComputeShader.</summary>
    internal sealed class ShaderValues
    {
        public readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Set(int id, object v) => values[id] = v;
        public T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        public bool Has(int id) => values.ContainsKey(id);
        public ShaderValues Copy() { var c = new ShaderValues(); foreach (var kv in values) c.values[kv.Key] = kv.Value; return c; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly ShaderValues s_Globals = new ShaderValues();

        /// <summary>The shader of that name (one object per name, as shader assets are).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any non-null name yields a shader here, where Unity returns null for a shader it
            // cannot find.
            if (!s_Found.TryGetValue(name, out var s) || s == null) { s = new Shader(); s.name = name; s_Found[name] = s; }
            return s;
        }

        /// <summary>A stable id per property name for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) { id = s_Ids.Count + 1; s_Ids[name] = id; }
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
    }

    public class Material : Object
    {
        internal ShaderValues m_Values = new ShaderValues();
        internal Dictionary<int, Vector2> m_Offsets = new Dictionary<int, Vector2>();
        internal Dictionary<int, Vector2> m_Scales = new Dictionary<int, Vector2>();
        HashSet<string> m_Keywords = new HashSet<string>();
        static readonly int s_Color = Shader.PropertyToID("_Color"), s_MainTex = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Values = source.m_Values.Copy();
            m_Offsets = new Dictionary<int, Vector2>(source.m_Offsets);
            m_Scales = new Dictionary<int, Vector2>(source.m_Scales);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }

        public void SetColor(string name, Color value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Values.Set(nameID, value);
        public Color GetColor(string name) => m_Values.Get<Color>(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Values.Get<Color>(nameID);
        public void SetFloat(string name, float value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Values.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Values.values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetVector(string name, Vector4 value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Values.Set(nameID, value);
        public Vector4 GetVector(string name) => m_Values.Get<Vector4>(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Values.Get<Vector4>(nameID);
        public void SetTexture(string name, Texture value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Values.Set(nameID, value);
        public Texture GetTexture(string name) => m_Values.Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Values.Get<Texture>(nameID);
        public void SetTextureOffset(string name, Vector2 value) => m_Offsets[Shader.PropertyToID(name)] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => m_Offsets[nameID] = value;
        public void SetBuffer(string name, ComputeBuffer value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Values.Set(nameID, value);
        public ComputeBuffer GetBuffer(string name) => m_Values.Get<ComputeBuffer>(Shader.PropertyToID(name));
    }

    public sealed class MaterialPropertyBlock
    {
        internal ShaderValues m_Values = new ShaderValues();
        public void Clear() => m_Values.values.Clear();
        public void SetFloat(string name, float value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Values.Set(nameID, value);
        public float GetFloat(string name) => m_Values.Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Values.Get<float>(nameID);
        public void SetColor(string name, Color value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Values.Set(nameID, value);
        public Color GetColor(string name) => m_Values.Get<Color>(Shader.PropertyToID(name));
        public void SetVector(string name, Vector4 value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Values.Set(nameID, value);
        public Vector4 GetVector(string name) => m_Values.Get<Vector4>(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Values.Set(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => m_Values.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Values.Set(nameID, value);
    }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    /// <summary>A texture keeps its size, modes and (once set) its pixels, one Color[] per array element.</summary>
    public class Texture : Object
    {
        internal int m_Width, m_Height;
        internal Color[][] m_Pixels = new Color[1][];
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal Color[] Element(int element) => m_Pixels[element] ??= new Color[m_Width * m_Height];
        internal void SetElement(Color[] colors, int element)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < m_Width * m_Height) throw new ArgumentException("SetPixels: the array holds fewer than width*height colors");
            var dst = Element(element);
            Array.Copy(colors, dst, dst.Length);
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width; m_Height = height; format = textureFormat;
        }
        public TextureFormat format { get; }
        public void SetPixels(Color[] colors) => SetElement(colors, 0);
        /// <summary>
        /// A non-zero mip level is ignored here, while Unity writes the colors into that mip level.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) SetElement(colors, 0); }
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            else { x = Math.Clamp(x, 0, m_Width - 1); y = Math.Clamp(y, 0, m_Height - 1); }
            return y * m_Width + x;
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// An empty body here, so the pixels stay readable even with makeNoLongerReadable true,
        /// unlike Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width; m_Height = height; this.depth = depth; format = textureFormat;
            m_Pixels = new Color[Math.Max(depth, 0)][];
        }
        public int depth { get; }
        public TextureFormat format { get; }
        public void SetPixels(Color[] colors, int arrayElement) => SetElement(colors, arrayElement);
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner (Create takes it relative to the rect's size).</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    [Flags]
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, DrawIndirect = 256, IndirectArguments = 256 }

    /// <summary>Keeps a copy of the last data set on it; GetData copies it back.</summary>
    public sealed class ComputeBuffer : IDisposable
    {
        Array m_Data;
        bool m_Valid = true;
        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer count and stride must be positive");
            this.count = count; this.stride = stride; this.type = type;
        }
        public int count { get; }
        public int stride { get; }
        public ComputeBufferType type { get; }
        public bool IsValid() => m_Valid;
        public void Release() { m_Valid = false; m_Data = null; }
        public void Dispose() => Release();

        public void SetData(Array data)
        {
            if (data.Length > count) throw new ArgumentException("SetData: more elements than the buffer holds");
            m_Data = (Array)data.Clone();
        }
        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(Unity.Collections.NativeArray<T> data) where T : struct
        {
            var a = new T[data.Length];
            for (int i = 0; i < a.Length; i++) a[i] = data[i];
            SetData(a);
        }
    }

    /// <summary>Keeps the kernels asked for and the values set; Dispatch runs nothing.</summary>
    public sealed class ComputeShader : Object
    {
        readonly Dictionary<string, int> m_Kernels = new Dictionary<string, int>();
        internal readonly ShaderValues m_Values = new ShaderValues();
        internal readonly Dictionary<(int, int), ComputeBuffer> m_Buffers = new Dictionary<(int, int), ComputeBuffer>();

        public int FindKernel(string name)
        {
            // Any name gets the next index from 0 here, whereas Unity fails for a kernel the
            // shader does not contain.
            if (!m_Kernels.TryGetValue(name, out int k)) { k = m_Kernels.Count; m_Kernels[name] = k; }
            return k;
        }
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => m_Buffers[(kernelIndex, Shader.PropertyToID(name))] = buffer;
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => m_Buffers[(kernelIndex, nameID)] = buffer;
        public void SetFloat(string name, float val) => m_Values.Set(Shader.PropertyToID(name), val);
        public void SetFloat(int nameID, float val) => m_Values.Set(nameID, val);
        public void SetInt(string name, int val) => m_Values.Set(Shader.PropertyToID(name), val);
        public void SetInt(int nameID, int val) => m_Values.Set(nameID, val);
        public void SetInts(string name, params int[] values) => m_Values.Set(Shader.PropertyToID(name), (int[])values.Clone());
        public void SetInts(int nameID, params int[] values) => m_Values.Set(nameID, (int[])values.Clone());
        public void SetVector(string name, Vector4 val) => m_Values.Set(Shader.PropertyToID(name), val);
        public void SetVector(int nameID, Vector4 val) => m_Values.Set(nameID, val);
        public void SetVectorArray(string name, Vector4[] values) => m_Values.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int nameID, Vector4[] values) => m_Values.Set(nameID, (Vector4[])values.Clone());
        public void SetMatrix(string name, Matrix4x4 val) => m_Values.Set(Shader.PropertyToID(name), val);
        public void SetMatrix(int nameID, Matrix4x4 val) => m_Values.Set(nameID, val);
        /// <summary>
        /// The kernel index is ignored and the texture lands in the values shared by all kernels,
        /// while Unity binds a texture to the given kernel.
        /// </summary>
        public void SetTexture(int kernelIndex, string name, Texture texture) => m_Values.Set(Shader.PropertyToID(name), texture);
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }

    public static class Graphics
    {
        /// <summary>Copies the pixels of one element of src into one element of dst when both have the same size.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null) throw new ArgumentNullException(src == null ? nameof(src) : nameof(dst));
            if (src.m_Width != dst.m_Width || src.m_Height != dst.m_Height)
                throw new ArgumentException("CopyTexture: source and destination sizes differ");
            // Copies between non-zero mip levels do nothing here, where Unity copies that mip
            // level.
            if (srcMip != 0 || dstMip != 0) return;
            var from = src.m_Pixels[srcElement];
            if (from != null) Array.Copy(from, dst.Element(dstElement), from.Length);
            else dst.m_Pixels[dstElement] = null;
        }
        public static void CopyTexture(Texture src, Texture dst) => CopyTexture(src, 0, 0, dst, 0, 0);

        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs,
            int argsOffset = 0, MaterialPropertyBlock properties = null, Rendering.ShadowCastingMode castShadows = Rendering.ShadowCastingMode.On,
            bool receiveShadows = true, int layer = 0, Camera camera = null) { }
    }
}
