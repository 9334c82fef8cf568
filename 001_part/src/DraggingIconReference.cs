/*
 * Exposes two icon GameObjects on a Canvas object for other components.
 */
using UnityEngine;

[RequireComponent(typeof(Canvas))]
public class DraggingIconReference : MonoBehaviour
{
    public GameObject draggingIcon;
    public GameObject draggingIcon2;

}
