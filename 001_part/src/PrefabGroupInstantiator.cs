using UnityEngine;

/// <summary>
/// A simple "viewer" component which chooses a prefab from an array and instantiates it as a child on start.
/// </summary>
public class PrefabGroupInstantiator : WorldObjectViewer
{
    public GameObject[] options;

    /// <summary>
    /// Seeding from the object ID makes every client choose the same prefab for the same object.
    /// The seed also resets Unity's shared random state for other callers.
    /// </summary>
    public override void SetSubscription(ViewSubscription subscription) {
        base.SetSubscription(subscription);
        Random.InitState((int) subscription.objectID % int.MaxValue);
        Instantiate(options[Random.Range(0, options.Length)], transform, false);
    }
}
