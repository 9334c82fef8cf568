/*
 * Publishes this transform statically on enable as the parent for chat character models.
 */
using UnityEngine;

public class ChatUICharacterHookup : MonoBehaviour
{
    public static Transform characterParent;
    private void OnEnable()
    {
        characterParent = transform;
    }
}
