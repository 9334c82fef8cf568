/*
 * Draws a UI triangle fan from the local origin to points on an ellipse with half the rect's width
 * and height, spaced by a step that depends on progress.
 */
using UnityEngine;
using UnityEngine.UI;

public class CircleProgressMesh : MaskableGraphic
{
    public int subdivisions;
    float progress;
    public bool reverse;

    public void SetProgress(float progress)
    {
        this.progress = progress;
        // Marks the vertices dirty so that OnPopulateMesh rebuilds them with the new value.
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();

        Rect r = rectTransform.rect;
        vh.AddVert(new Vector3(0, 0, 0), color, Vector2.zero);
        vh.AddVert(new Vector3(0, r.height * 0.5f, 0), color, Vector2.zero); 

        // Angular step between outer points; reverse negates it to walk the other way. Progress 0
        // gives a full turn per step, which puts every point back at the top.
        float outerDelta = (2 * Mathf.PI) - ((2 * Mathf.PI) * (progress / subdivisions));
        if (reverse)
        {
            outerDelta = -outerDelta;
        }
        
        for (int i = 1; i <= subdivisions; i++)
        {
            float theta = (i * outerDelta) + (Mathf.PI / 2);
            vh.AddVert(new Vector3(r.width * 0.5f * Mathf.Cos(theta), r.height * 0.5f * Mathf.Sin(theta), 0), color, Vector2.zero);
        }


        for (int i = 2; i < subdivisions + 2; i++)
        {
            vh.AddTriangle(i, 0, i - 1);
        }
    }
}
