/*
 * MonoBehaviour that holds one CustomItem in a public field.
 */
using UnityEngine;

public class CustomItemReferenceHolder : MonoBehaviour
{
    public CustomItem customItem;
}
