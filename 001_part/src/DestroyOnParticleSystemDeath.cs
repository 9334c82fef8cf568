using UnityEngine;

/// <summary>
/// Destroys the object once its particle system, children included, has no particles left and is
/// no longer emitting.
/// </summary>
public class DestroyOnParticleSystemDeath : MonoBehaviour
{
    private ParticleSystem system;

    private void Start()
    {
        system = GetComponent<ParticleSystem>();
    }

    private void Update()
    {
        if (system == null || !system.IsAlive(true))
        {
            Destroy(gameObject);
        }
    }
}
