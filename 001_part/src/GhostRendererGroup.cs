/*
 * Keeps a pool of child mesh objects under one "Ghost" root that copy other meshes to show a
 * placement preview in a shared, tinted material. Setup must run first to clone the material and
 * pre-create startingCount pool entries. Each AddGhost call takes the next pool slot, growing the
 * pool when needed, and HideUnused deactivates the slots past the last one used. GhostColorUpdate
 * eases the material colour toward the valid or invalid colour each frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class GhostRendererGroup
{
    Settings settings;

    [Zenject.Inject]
    public void Inject(Settings settings)
    {
        this.settings = settings;
    }

    [System.Serializable]
    public class Settings
    {
        public AnimationCurve placementGhostCurve;
        public Color ghostValidColor;
        public Color ghostInvalidColor;
        public int startingCount;
    }


    public List<MeshRenderer> renderers;
    public List<MeshFilter> filters;
    public GameObject ghostParent;
    /// <summary>
    /// Last pool slot handed out; AddGhost increments it before use, so resetting it between
    /// previews is left to the caller.
    /// </summary>
    public int ghostFilterIndex;

    Color currentGhostColor;
    public Material ghostMaterial;

    public void Setup()
    {
        // Copies the database material so tinting the ghost does not change the shared asset.
        ghostMaterial = new Material(ItemDatabase.singleton.ghostMaterial);
        for (int i = 0; i < settings.startingCount; i++)
        {
            AddRenderer();
        }
    }

    public void AddRenderer()
    {
        if (ghostParent == null)
        {
            ghostParent = new GameObject("Ghost");
        }
        if (renderers == null)
        {
            renderers = new List<MeshRenderer>();
            filters = new List<MeshFilter>();
        }
        GameObject child = new GameObject("Ghost Filter");
        filters.Add(child.AddComponent<MeshFilter>());
        renderers.Add(child.AddComponent<MeshRenderer>());
        child.transform.SetParent(ghostParent.transform, false);
    }

    public GameObject AddGhost(MeshFilter filter)
    {
        // Inactive meshes and meshes marked with IgnoreHighlight are skipped and get no ghost.
        if (!filter.gameObject.activeSelf)
        {
            return null;
        }
        if (filter.GetComponent<IgnoreHighlight>() != null)
        {
            return null;
        }
        ghostFilterIndex++;
        // The index grows by one per call, so adding a single renderer is always enough to cover
        // it.
        if (renderers.Count <= ghostFilterIndex)
        {
            AddRenderer();
        }
        Material mat = ghostMaterial;
        filters[ghostFilterIndex].gameObject.SetActive(true);
        filters[ghostFilterIndex].sharedMesh = filter.sharedMesh;
        renderers[ghostFilterIndex].sharedMaterial = mat;
        // World rotation, position and lossy scale are copied into local values, which line up
        // with the source while the Ghost root sits at the origin with no rotation or scale.
        filters[ghostFilterIndex].transform.localRotation = filter.transform.rotation;
        filters[ghostFilterIndex].transform.localPosition = filter.transform.position;
        filters[ghostFilterIndex].transform.localScale = filter.transform.lossyScale;
        return filters[ghostFilterIndex].gameObject;
    }

    public void HideUnused()
    {
        for (int i = ghostFilterIndex + 1; i < filters.Count; i++)
        {
            filters[i].gameObject.SetActive(false);
        }
    }

    public void Hide()
    {
        if (ghostParent != null)
            ghostParent.SetActive(false);
    }

    public void GhostColorUpdate(bool valid, float pointInCurve, float minVal)
    {
        Color ghostColor = valid ? settings.ghostValidColor : settings.ghostInvalidColor;
        float value = settings.placementGhostCurve.Evaluate(pointInCurve);
        value = Mathf.Max(value, minVal);
        // Moves 17.5 times deltaTime of the way toward the target each frame, with Lerp clamping
        // at full.
        currentGhostColor = Color.Lerp(currentGhostColor, ghostColor, 17.5f * Time.deltaTime);
        // Alpha is the curve value, floored at minVal, times the target alpha; e.g. target alpha
        // 0.6 and a value of 0.5 give 0.3.
        currentGhostColor.a = Mathf.Lerp(0, ghostColor.a, value);
        ghostMaterial.SetColor("_BaseColor", currentGhostColor);
    }
}
