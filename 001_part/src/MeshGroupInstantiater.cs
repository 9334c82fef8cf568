using UnityEngine;

/// <summary>
/// Given a list of possible Meshes, this class randomly picks one and sets it to the given
/// mesh filter target.
/// </summary>
public class MeshGroupInstantiater : WorldObjectViewer
{
    public Mesh[] options;
    public MeshFilter target;
    public override void SetSubscription(ViewSubscription subscription) {
        base.SetSubscription(subscription);
        // Seeding from the object ID gives the same mesh choice for the same object every time;
        // the seed also resets Unity's shared random state. An empty options array would throw
        // here.
        Random.InitState((int)subscription.objectID % int.MaxValue);
        var chosenMesh = options[Random.Range(0, options.Length)];
        target.sharedMesh = chosenMesh;
    }
}
