/*
 * UI entry that shows an Item's icon and display name, returns that Item on request, and on Select
 * passes it to the build animation for inspection.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class VRStructureSelection : MonoBehaviour, IItemReferenceHolder
{
    public Item item;
    public Image sprite;
    public TextMeshProUGUI title;
    public BuildAnim buildAnim;

    public void SetItem(Item item)
    {
        this.item = item;
        sprite.sprite = item.uiTexture;
        title.text = item.displayName;
    }

    public Item GetItem()
    {
        return item;
    }

    public void Select()
    {
        buildAnim.SetInspected(item, false, false);
    }
}
