/*
 * Additively loads the scene named by scene when the component starts. It loads at once unless
 * frameDelay is positive; in that case a coroutine loads it after that many end-of-frame waits.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LoadSceneOnAwake : MonoBehaviour
{
    public string scene;
    public int frameDelay;

    void Start()
    {
        if (frameDelay > 0)
        {
            StartCoroutine(LoadScene());
        }
        else
        {
            SceneManager.LoadScene(scene, LoadSceneMode.Additive);
        }
    }

    private IEnumerator LoadScene()
    {
        int framesRemaining = frameDelay;
        while (framesRemaining > 0)
        {
            // Each pass waits for one frame's end, so with frameDelay 3 the load call runs after
            // the third frame.
            yield return new WaitForEndOfFrame();
            framesRemaining--;
        }

        SceneManager.LoadScene(scene, LoadSceneMode.Additive);
    }
}
