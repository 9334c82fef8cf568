/*
 * Makes this object the first UI selection through EventSystemManualSelectionOverride each time it
 * is enabled, and again at Start if it is active in the hierarchy.
 */
using UnityEngine;

public class SetSelectedFirst : MonoBehaviour
{
    private void Start()
    {
        if (gameObject.activeInHierarchy)
        {
            EventSystemManualSelectionOverride.SetFirstSelection(gameObject, true);
        }
    }

    public void OnEnable()
    {
        EventSystemManualSelectionOverride.SetFirstSelection(gameObject, true);
    }
}
