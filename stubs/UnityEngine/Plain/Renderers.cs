// Stand-in for UnityEngine's renderer components (Renderer, MeshRenderer, MeshFilter, SpriteRenderer,
// LineRenderer, ParticleSystemRenderer, Skybox, LODGroup, Canvas, CanvasGroup): they keep their values
// and compute their bounds from the transform; nothing is drawn.
using System;

namespace UnityEngine
{
    internal static class PlainBounds
    {
        /// <summary>The world-space box around a local box, through the transform's local-to-world matrix.</summary>
        public static Bounds ToWorld(Transform t, Bounds local)
        {
            var m = t.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint(local.center), e = local.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                                  Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                                  Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [NonSerialized] Material m_Instance;          // owned copy: a clone makes its own
        [NonSerialized] MaterialPropertyBlock m_Block;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        /// <summary>This renderer's own copy of the shared material, made on first access (as Unity does).</summary>
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (shared is null || ReferenceEquals(shared, m_Instance)) return shared;
                m_Instance = new Material(shared);
                m_Instance.name = shared.name + " (Instance)";
                m_Materials[0] = m_Instance;
                return m_Instance;
            }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            // Unlike Unity, whose materials getter gives every slot its own instance, this stub
            // instantiates only the first slot (through material), so the other entries stay the
            // shared materials.
            get { if (m_Materials.Length > 0) { var _ = material; } return (Material[])m_Materials.Clone(); }
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block = properties == null ? null : new MaterialPropertyBlock { m_Values = properties.m_Values.Copy() };
        }

        /// <summary>World-space bounds; subclasses give their local box, or none (a point at the position).</summary>
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => LocalBounds(out var local) ? PlainBounds.ToWorld(transform, local) : new Bounds(transform.position, Vector3.zero);
        internal virtual bool LocalBounds(out Bounds local) { local = default; return false; }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool LocalBounds(out Bounds local)
        {
            var mf = GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            local = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        [NonSerialized] Mesh m_Instance;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        /// <summary>This filter's own copy of the shared mesh, made on first access (a new mesh if none).</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh is null) { m_Mesh = m_Instance = new Mesh(); return m_Mesh; }
                if (!ReferenceEquals(m_Mesh, m_Instance)) { m_Instance = m_Mesh.CloneMesh(); m_Instance.name = m_Mesh.name + " Instance"; m_Mesh = m_Instance; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instance = value; }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override bool LocalBounds(out Bounds local)
        {
            local = default;
            if (sprite == null) return false;
            float ppu = sprite.pixelsPerUnit, w = sprite.rect.width, h = sprite.rect.height;
            local = new Bounds(new Vector3((w / 2 - sprite.pivot.x) / ppu, (h / 2 - sprite.pivot.y) / ppu, 0), new Vector3(w / ppu, h / ppu, 0));
            return true;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int positionCount { get => m_Positions.Length; set { var p = m_Positions; Array.Resize(ref p, Math.Max(0, value)); m_Positions = p; } }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        /// <summary>Sets the first positionCount positions (the count is not changed).</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));

        internal override Bounds WorldBounds()
        {
            if (m_Positions.Length == 0) return base.WorldBounds();
            var b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(p);
            return useWorldSpace ? b : PlainBounds.ToWorld(transform, b);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f;
        }
    }

    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }

    /// <summary>Keeps its LOD levels; RecalculateBounds sets size and localReferencePoint from the renderers' bounds. No level switching.</summary>
    public sealed class LODGroup : Component
    {
        [SerializeField] LOD[] m_LODs = new LOD[0];
        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public void SetLODs(LOD[] lods) => m_LODs = (LOD[])lods.Clone();

        public void RecalculateBounds()
        {
            bool any = false;
            Bounds b = default;
            foreach (var lod in m_LODs)
                if (lod.renderers != null)
                    foreach (var r in lod.renderers)
                    {
                        if (r == null) continue;
                        if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                    }
            if (!any) return;
            localReferencePoint = transform.InverseTransformPoint(b.center);
            size = Math.Max(b.size.x, Math.Max(b.size.y, b.size.z));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        /// <summary>A nested canvas renders as its root canvas does: it reports the root's mode.</summary>
        public RenderMode renderMode { get => isRootCanvas ? m_RenderMode : rootCanvas.m_RenderMode; set => m_RenderMode = value; }
        /// <summary>The outermost canvas among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
        public bool isRootCanvas => rootCanvas == this;
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
