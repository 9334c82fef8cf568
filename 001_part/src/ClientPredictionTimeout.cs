using UnityEngine;

public class ClientPredictionTimeout : MonoBehaviour
{
    // Destroy the object after a number of seconds to prevent runaway clients from building forever

    public WorldController controller;
    public float timeout;
    public string key;

    private float startTime;

	// Start is called before the first frame update
	void Start()
    {
        startTime = Time.time;
    }

    // Update is called once per frame
    void Update()
    {
        // Timeout is in seconds from Start; the object is destroyed on the first frame past it.
        if(Time.time - startTime > timeout)
        {
            Debug.Log("[CLIENT] Client prediction object " + key + " timed out.");
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Runs on timeout and on any other destruction, so the prediction is always removed;
    /// controller must be set.
    /// </summary>
    private void OnDestroy()
    {
        controller.RemovePrediction(key);
    }
}
