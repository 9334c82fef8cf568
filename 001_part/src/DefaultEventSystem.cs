/*
 * At Start, instantiates the defaultEventSystem prefab as a child when no EventSystem is current.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DefaultEventSystem : MonoBehaviour
{
    public GameObject defaultEventSystem;

    private void Start()
    {
        if (EventSystem.current == null)
        {
            var mainSystem = Instantiate(defaultEventSystem);
            mainSystem.transform.SetParent(transform);
        }
    }
}
