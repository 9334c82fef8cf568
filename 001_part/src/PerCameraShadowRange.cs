/*
 * Sets the global shadow distance just before the attached camera renders: newRange when
 * OverrideRange is on, otherwise the value captured at Start.
 */
using UnityEngine;

public class PerCameraShadowRange : MonoBehaviour
{
    public bool OverrideRange = false;
    public float newRange;
    
    private float defaultRange;
    private void Start()
    {
        defaultRange = QualitySettings.shadowDistance;
    }

    /// <summary>
    /// QualitySettings is global, so each camera carrying this component sets the distance again
    /// before its own render.
    /// </summary>
    private void OnPreRender()
    {
        if (OverrideRange)
        {
            QualitySettings.shadowDistance = newRange;
        }
        else
        {
            Debug.Log(defaultRange);
            QualitySettings.shadowDistance = defaultRange;
        }
    }
}
