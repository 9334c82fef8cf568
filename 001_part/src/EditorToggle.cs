/*
 * On Awake, sets toggleObject active or inactive from playerEnabled.
 */
using UnityEngine;

public class EditorToggle : MonoBehaviour
{
    public GameObject toggleObject;
    public bool editorEnabled;
    public bool playerEnabled;

    void Awake()
    {
        toggleObject.SetActive(playerEnabled);
    }
}
