/*
 * On start, disables a chosen component when the quality level is below cutoffQuality; for
 * example, cutoff 3 disables it at levels 0 to 2.
 */
using UnityEngine;

public class QualityDiscriminator : MonoBehaviour
{
    public MonoBehaviour component;

    public int cutoffQuality;

    private void Start()
    {
        if(QualitySettings.GetQualityLevel() < cutoffQuality) {
            component.enabled = false;
        }
    }
}
