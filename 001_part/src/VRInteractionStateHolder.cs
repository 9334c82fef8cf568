using UnityEngine;

/// <summary>
/// Sits on each VR tool selector. titleHolder is the selector's name plate, which
/// VRPlayerInteraction scales open and shut with the selector; it may be left empty.
/// </summary>
public class VRInteractionStateHolder : MonoBehaviour
{
    public GameObject titleHolder;
}
