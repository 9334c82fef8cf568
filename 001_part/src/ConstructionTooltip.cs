/*
 * Rebuilds a tooltip describing one inventory item: a title carrying the smelt output count,
 * optional per-item build requirements, and an optional section on whether it can be built. That
 * section lists raw material costs colored by whether the player is missing them, then the
 * buildings that can smelt the item. Every row is instantiated from requirementUI under this
 * transform and recorded in uis, so that the next SetItem call destroys it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ConstructionTooltip : MonoBehaviour
{
    /// <summary>
    /// Static instance that ConstructionButton uses when it has no tooltip assigned.
    /// </summary>
    public static ConstructionTooltip main;

    public GameObject requirementUI;

    public PlayerConstruction player;

    public Text title;

    public Camera usingCamera;

    List<GameObject> uis = new List<GameObject>();

    public Color canBuildColor;
    public Color cantBuildColor;

    public void SetItem(InventoryItem item, bool showCanBuild = true, bool showValue = false, bool showItems = true)
    {
        if(item.item.smeltPair != null)
        {
            int smeltAmt = item.item.smeltPair.OutputFor(item.item);
            // Adds the count only when one item yields more than one; for example, an output of 3
            // shows "Name x3".
            if (smeltAmt > 1)
            {
                title.text = item.displayName + " x" + smeltAmt;
            }
            else
            {
                title.text = item.displayName;
            }
        }
        else
        {
            title.text = item.displayName;
        }

        // Destroy all of the old type boxes
        foreach (var ui in uis)
        {
            Destroy(ui);
        }

        if (showItems)
        {
            // These are parallel arrays indexed together, so itemCounts needs at least as many
            // entries as requirementItems.
            Item[] requirementItems = item.buildItems;
            int[] itemCounts = item.buildRequirements;

            for (int i = 0; i < requirementItems.Length; i++)
            {
                GameObject textUI = Instantiate(requirementUI, Vector3.zero, Quaternion.identity);
                textUI.transform.SetParent(transform, false);
                uis.Add(textUI);

                string requirement = requirementItems[i].displayName + ": " + itemCounts[i];

                Text txt = textUI.GetComponent<Text>();
                txt.text = requirement;
            }
        }

        if (showCanBuild)
        {
            List<Item> missingItems = new List<Item>();
            // Also fills missingItems, which is used below to color each raw material row.
            bool canBuild = player.CanBuildItemWithMissing(item.item, 1, missingItems);

            GameObject textUIBase = Instantiate(requirementUI, transform, false);
            Text msgTxt1 = textUIBase.GetComponent<Text>();
            msgTxt1.text = "Raw Materials:";

            msgTxt1.color = canBuild ? canBuildColor : cantBuildColor;
            uis.Add(textUIBase);

            // Raw material costs are listed only for non-custom items.
            if (!item.isCustom)
            {
                List<ItemDatabase.RawItemTuple> rawItemCosts = ItemDatabase.singleton.RawItemCostCalc(item.item, 1);
                for (int i = 0; i < rawItemCosts.Count; i++)
                {
                    GameObject textUI = Instantiate(requirementUI, transform, false);

                    Text txt = textUI.GetComponent<Text>();
                    txt.text = rawItemCosts[i].item.displayName + "[" + rawItemCosts[i].count + "]";
                    // A raw material is colored as can't-build when the player lacks it.
                    txt.color = missingItems.Contains(rawItemCosts[i].item) ? cantBuildColor : canBuildColor;
                    uis.Add(textUI);
                }
            }

            textUIBase = Instantiate(requirementUI, transform, false);
            Text msgTxt2 = textUIBase.GetComponent<Text>();
            msgTxt2.text = canBuild ? "Can build!" : "Can't Build!";
            msgTxt2.color = canBuild ? canBuildColor : cantBuildColor;
            uis.Add(textUIBase);

            textUIBase = Instantiate(requirementUI, transform, false);
            msgTxt2 = textUIBase.GetComponent<Text>();
            msgTxt2.text = "Built in:";
            uis.Add(textUIBase);

            // Lists the buildings only for smeltable items; otherwise "Built in:" has no rows
            // under it.
            SmeltPair smeltData = item.item.smeltPair;
            if(smeltData != null)
            {
                for (int i = 0; i < smeltData.validSmeltBuilding.Length; i++)
                {
                    textUIBase = Instantiate(requirementUI, transform, false);
                    msgTxt2 = textUIBase.GetComponent<Text>();
                    msgTxt2.text = smeltData.validSmeltBuilding[i].displayName;
                    uis.Add(textUIBase);
                }
            }
        }
    }
}
