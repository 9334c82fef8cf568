/*
 * Sets local scale between startScale and endScale by fraction value in each LateUpdate, and
 * SetValue and editor edits apply immediately.
 */
using UnityEngine;

public class LinearScale : MonoBehaviour
{
    public Vector3 startScale;
    public Vector3 endScale;
    [Range(0f, 1f)]
    public float value;

    public void SetValue(float newVal)
    {
        value = newVal;
        LateUpdate();
    }

    void LateUpdate()
    {
        transform.localScale = Vector3.Lerp(startScale, endScale, value);
    }

    private void OnValidate()
    {
        LateUpdate();
    }
}
