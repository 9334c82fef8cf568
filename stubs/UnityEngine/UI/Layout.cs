// Stand-in for UnityEngine.UI's layout components (LayoutElement, LayoutGroup, HorizontalOrVerticalLayoutGroup,
// HorizontalLayoutGroup, GridLayoutGroup): they keep their settings; only the grid lays out its children.
namespace UnityEngine.UI
{
    public class LayoutElement : EventSystems.UIBehaviour
    {
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f, m_PreferredHeight = -1f;

        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    /// <summary>Places its active children in 100-pixel cells, spacing apart, left to right from the upper left
    /// corner inside the padding, as many to a row as the rect's width holds (Unity's default, flexible
    /// constraint). Unity does it when the canvas rebuilds its layout; here after the scripts' Update, each frame.</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        [SerializeField] private Vector2 m_CellSize = new Vector2(100f, 100f), m_Spacing;

        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }

        void LateUpdate()
        {
            Rect r = ((RectTransform)transform).rect;
            int columns = Mathf.Max(1, Mathf.FloorToInt((r.width - padding.horizontal + m_Spacing.x) / (m_CellSize.x + m_Spacing.x)));
            int n = 0;
            foreach (Transform child in transform)
            {
                if (!child.gameObject.activeSelf || !(child is RectTransform cell)) continue;
                cell.anchorMin = cell.anchorMax = new Vector2(0f, 1f);
                cell.sizeDelta = m_CellSize;
                Vector2 corner = new Vector2(padding.left + (n % columns) * (m_CellSize.x + m_Spacing.x), -padding.top - (n / columns) * (m_CellSize.y + m_Spacing.y));
                cell.anchoredPosition = corner + new Vector2(m_CellSize.x * cell.pivot.x, -m_CellSize.y * (1f - cell.pivot.y));
                n++;
            }
        }
    }
}
