/*
 * On start, waits one frame at a time while GlobalVREnabler.enabledButNotSetupYet is true, then
 * loads the named scene in place of the current one.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LoadSceneAndSetupVR : MonoBehaviour
{
    public string scene;

    void Start()
    {
        Debug.Log(Overlord.main);
        StartCoroutine(LoadScene());
    }
    IEnumerator LoadScene()
    {
        while (GlobalVREnabler.enabledButNotSetupYet)
        {
            Debug.Log("waiting");
            yield return new WaitForEndOfFrame();
        }

        SceneManager.LoadScene(scene);
    }
}
