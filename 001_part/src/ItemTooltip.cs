/*
 * Positions a text tooltip at a parent transform and fills it with an item's name and optional
 * coin value.
 */
using UnityEngine;
using UnityEngine.UI;

public class ItemTooltip : MonoBehaviour
{
    public Text text;

    public void SetTooltipItem(InventoryItem item, Transform parent)
    {
        transform.position = parent.position;
        // Items without a positive coin value show only their name; otherwise a localized label
        // and the value with thousands separators follow on a second line.
        if (item.coinValue > 0)
        {
            text.text = string.Format("{0}\n{1}: {2:N0}", item.displayName, I2.Loc.LocalizationManager.GetTranslation(ItemDatabase.singleton.itemLocalizedString), item.coinValue);
        }
        else
        {
            text.text = item.displayName;
        }
    }
}
