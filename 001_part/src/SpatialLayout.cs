/*
 * Positions all children along axis every frame, also in the editor, around the local origin and
 * shifted by a clamped offset.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SpatialLayout : MonoBehaviour 
{
    public float spacing;
    public Vector3 axis;

    float offset;

    public void SetOffset(float newOffset)
    {
        // e.g. 5 children with spacing 1 allow offsets from -2 to 2; three or fewer allow none.
        float maxOffset = Mathf.Max(0, (transform.childCount - 3) * spacing);
        offset = Mathf.Clamp(newOffset, -maxOffset, maxOffset);
    }

    public void ModifyOffset(float delta)
    {
        SetOffset(offset + delta);
    }

    void Update()
    {
        var len = transform.childCount;

        for (int i = 0; i < len; i++)
        {
            var child = transform.GetChild(i);

            // e.g. 4 children give slots -2, -1, 0 and 1 before the offset.
            var useI = i - len / 2.0f;
            var newPosition = axis * (useI + offset);

            child.transform.localPosition = newPosition;
        }
    }
}
