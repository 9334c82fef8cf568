using UnityEngine;

/// <summary>
/// Deactivates its object after nFrames updates.
/// </summary>
public class Exist2Frames : MonoBehaviour
{
    public int nFrames;

    int i;
    // Update is called once per frame
    void Update()
    {
        i = i + 1;
        // Only an exact match triggers, so an nFrames of zero or less never deactivates. The
        // counter is not reset.
        if (i == nFrames)
            gameObject.SetActive(false);
    }
}
