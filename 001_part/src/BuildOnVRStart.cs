/*
 * On start, additively loads the named scene, but only when the global VR flag is set.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class BuildOnVRStart : MonoBehaviour
{
    public string scene;

    void Start()
    {
        if (GlobalVREnabler.enabled)
        {
            SceneManager.LoadScene(scene, LoadSceneMode.Additive);
        }
    }
}
