// Stand-in for UnityEngine.UI's graphics (Graphic, MaskableGraphic, VertexHelper, UIVertex, Image, RawImage, Text) and
// GraphicRaycaster: they keep colour, sprite, texture and text and their dirty state; nothing is drawn.
//
// Driving API: Graphic.Rebuild(CanvasUpdate.PreRender) (a real Unity member, which Unity's canvas calls before
// rendering) runs OnPopulateMesh into the graphic's VertexHelper when its vertices are dirty; the stand-in-only
// property `Graphic.populatedMesh` gives that helper so a test can read the geometry (PopulateUIVertex,
// currentVertCount, currentIndexCount, GetUIVertexStream).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255), uv0 = Vector4.zero, uv1 = Vector4.zero
        };
    }

    // Collects vertices and triangle indices the way a Graphic's OnPopulateMesh builds them.
    public class VertexHelper
    {
        private readonly List<UIVertex> m_Verts = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }

        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, (Vector4)uv0);

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            m_Verts.Add(v);
        }

        public void AddVert(UIVertex v) => m_Verts.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2);
        }

        // One vertex per triangle corner, in index order.
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        private bool m_VertsDirty, m_MaterialDirty, m_LayoutDirty;
        [System.NonSerialized] private VertexHelper m_VertexHelper;

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        // No default UI material ships, so a graphic without its own material reports null.
        public virtual Material defaultMaterial => null;
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }
        public virtual Texture mainTexture => null;

        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();
        public int depth => -1;

        // Stand-in only: the geometry of the last PreRender rebuild (null before the first).
        // Stand-in only: whether a rebuild is pending.

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { m_LayoutDirty = true; }
        public virtual void SetVerticesDirty() { m_VertsDirty = true; }
        public virtual void SetMaterialDirty() { m_MaterialDirty = true; }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.Layout) m_LayoutDirty = false;
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
            if (m_MaterialDirty) { UpdateMaterial(); m_MaterialDirty = false; }
        }

        protected virtual void UpdateMaterial() { }

        // The helper is kept between rebuilds, so an OnPopulateMesh that returns without Clear leaves the
        // previous geometry in place.
        protected virtual void UpdateGeometry()
        {
            if (m_VertexHelper == null) m_VertexHelper = new VertexHelper();
            var rt = rectTransform;
            if (rt != null && rt.rect.width >= 0 && rt.rect.height >= 0) OnPopulateMesh(m_VertexHelper);
            else m_VertexHelper.Clear();
        }

        // The default geometry: one quad covering the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform.rect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // Whether a point that is inside the rect hits this graphic (not when a CanvasGroup above it blocks
        // raycasts); subclasses narrow it to their shape.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.blocksRaycasts) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnRectTransformDimensionsChange() { SetVerticesDirty(); }
        protected override void OnTransformParentChanged() { SetAllDirty(); }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        private Sprite m_OverrideSprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); }
        }
        public Sprite overrideSprite
        {
            get => m_OverrideSprite != null ? m_OverrideSprite : sprite;
            set { if (m_OverrideSprite == value) return; m_OverrideSprite = value; SetAllDirty(); }
        }
        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }

        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); }
        }
        public Rect uvRect
        {
            get => m_UVRect;
            set { if (m_UVRect == value) return; m_UVRect = value; SetVerticesDirty(); }
        }
        public override Texture mainTexture => m_Texture;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = string.Empty;

        public virtual string text
        {
            get => m_Text;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(m_Text)) return;
                    m_Text = "";
                }
                else if (m_Text == value) return;
                else m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }
    }
}

namespace UnityEngine.UI
{
    // Finds the graphics of its canvas under a screen point: active raycast targets whose rect contains the point
    // (RectTransformUtility) and whose Raycast accepts it; later graphics in the hierarchy are drawn on top and so
    // get a higher depth.
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera
        {
            get
            {
                var c = GetComponent<Canvas>();
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                return c.worldCamera;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            var cam = eventCamera;
            var graphics = GetComponentsInChildren<Graphic>();
            for (int i = 0; i < graphics.Length; i++)
            {
                var g = graphics[i];
                if (!g.raycastTarget || !g.IsActive() || g.canvas != canvas) continue;
                var rt = g.rectTransform;
                if (rt == null || !RectTransformUtility.RectangleContainsScreenPoint(rt, eventData.position, cam)) continue;
                if (!g.Raycast(eventData.position, cam)) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, distance = 0f, index = resultAppendList.Count,
                    depth = i, sortingOrder = canvas.sortingOrder, screenPosition = eventData.position
                });
            }
        }
    }
}
