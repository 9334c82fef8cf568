using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MothershipMaker.UItilities
{
    /// <summary>
    /// Put on a row of a scroll list: while the row is the selected UI element (as when moving
    /// through a menu with keys or a gamepad), the list scrolls vertically just enough to show the
    /// whole row, plus additionalSpacing above or below it.
    /// </summary>
    public class KeepInScrollView : MonoBehaviour
    {
        public ScrollRect target;
        public float additionalSpacing;

        private readonly Vector3[] corners = new Vector3[4];

        private void Update()
        {
            EventSystem eventSystem = EventSystem.current;
            if (target == null || eventSystem == null || eventSystem.currentSelectedGameObject != gameObject)
            {
                return;
            }
            RectTransform content = target.content;
            RectTransform viewport = target.viewport != null ? target.viewport : target.transform as RectTransform;
            RectTransform row = transform as RectTransform;
            if (content == null || viewport == null || row == null)
            {
                return;
            }

            // The row's top and bottom in the viewport's own space.
            row.GetWorldCorners(corners);
            float top = float.NegativeInfinity;
            float bottom = float.PositiveInfinity;
            for (int i = 0; i < 4; i++)
            {
                float y = viewport.InverseTransformPoint(corners[i]).y;
                top = Mathf.Max(top, y);
                bottom = Mathf.Min(bottom, y);
            }
            Rect view = viewport.rect;
            float viewBottom = view.y;
            float viewTop = view.y + view.height;

            // Moving the content up by some amount moves the row up by the same amount.
            // A row taller than the view is lined up with its top.
            float shift = 0f;
            if (top + additionalSpacing > viewTop || (top - bottom) + 2f * additionalSpacing > viewTop - viewBottom)
            {
                shift = viewTop - (top + additionalSpacing);
            }
            else if (bottom - additionalSpacing < viewBottom)
            {
                shift = viewBottom - (bottom - additionalSpacing);
            }
            if (shift != 0f)
            {
                Vector3 shiftInContent = content.InverseTransformVector(viewport.TransformVector(new Vector3(0f, shift, 0f)));
                Vector2 position = content.anchoredPosition;
                position.y += shiftInContent.y;
                content.anchoredPosition = position;
            }
        }
    }
}

namespace CydaRo.UItilities
{
    /// <summary>
    /// The same component for code that imports this namespace (ResearchPicker); all behaviour is
    /// in MothershipMaker.UItilities.KeepInScrollView.
    /// </summary>
    public class KeepInScrollView : MothershipMaker.UItilities.KeepInScrollView
    {
    }
}
