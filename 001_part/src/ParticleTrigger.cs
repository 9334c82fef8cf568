/*
 * Restarts the referenced particle system by stopping it and then playing it, so a call during
 * playback starts it again.
 */
using UnityEngine;

public class ParticleTrigger : MonoBehaviour
{
    public ParticleSystem system;
    
    public void TriggerParticleSystem()
    {
        system.Stop();
        system.Play();
    }
}
