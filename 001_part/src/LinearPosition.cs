/*
 * Places the object on the line from startPos to endPos at fraction value in each LateUpdate;
 * SetValue applies at once, and editor edits preview when both ends are set.
 */
using UnityEngine;

public class LinearPosition : MonoBehaviour
{

    public Transform startPos;
    public Transform endPos;
    [Range(0f, 1f)]
    public float value;


    public void SetValue(float newVal)
    {
        value = newVal;
        LateUpdate();
    }

    void LateUpdate()
    {
        transform.position = Vector3.Lerp(startPos.position, endPos.position, value);
    }

    private void OnValidate()
    {
        if (startPos != null && endPos != null)
        {
            LateUpdate();
        }
    }
}
