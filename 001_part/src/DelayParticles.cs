/*
 * Play starts a coroutine that checks Time.time at each end of frame and plays this object's
 * ParticleSystem once delay seconds have passed; a delay of zero or less plays it right away.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class DelayParticles : MonoBehaviour
{
    public void Play(float delay)
    {
        StartCoroutine(DelayRoutine(delay));
    }

    private IEnumerator DelayRoutine(float delay)
    {
        var startTime = Time.time;
        while (Time.time - startTime < delay)
        {
            yield return new WaitForEndOfFrame();
        }

        GetComponent<ParticleSystem>().Play();
        yield return null;
    }
}
