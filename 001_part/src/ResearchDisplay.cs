using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows one research node: its picture and name, and the items it costs with the exported count
/// of each against the amount needed. Used both as a row of the research list and as the detail
/// panel; clicking it (its Button, or Choose) calls the listener given with the node.
/// </summary>
public class ResearchDisplay : MonoBehaviour
{
    public Image icon;
    public TextMeshProUGUI title;
    public Graphic[] themed;
    public Button button;

    [Header("Cost")]
    public Transform requirementParent;
    public GameObject requirementPrefab;

    private ResearchNode node;
    private Action<ResearchNode> listener;
    private List<GameObject> requirementPool = new List<GameObject>();

    public ResearchNode research { get { return node; } }

    public void SetResearch(ResearchNode node, Action<ResearchNode> listener)
    {
        this.node = node;
        this.listener = listener;

        if (icon != null) { icon.sprite = node.sprite; }
        if (title != null) { title.text = node.localizedName; }
        if (themed != null)
        {
            for (int i = 0; i < themed.Length; i++)
            {
                themed[i].color = node.colorTheming;
            }
        }

        if (requirementParent != null && requirementPrefab != null)
        {
            ViewSubscription saveSub = Overlord.main != null && Overlord.main.controller != null ? Overlord.main.controller.saveSubscription : null;
            List<int> indices = new List<int>();
            for (int i = 0; i < node.buildItems.Length; i++)
            {
                indices.Add(i);
            }
            UIHelper.FillPooledListGeneric<int>((ui, i, index) =>
            {
                Item item = node.buildItems[i];
                int needed = i < node.buildRequirements.Length ? node.buildRequirements[i] : 0;
                int have = saveSub != null ? PlayerSave.GetExportedItemCountFromSubscription(item, saveSub) : 0;
                ItemDisplay display = ui.GetComponent<ItemDisplay>();
                if (display != null)
                {
                    display.SetItem(item.inventoryItem, needed);
                    if (display.num != null)
                    {
                        display.num.text = string.Format("{0:N0}/{1:N0}", have, needed);
                    }
                }
            }, indices.GetEnumerator(), requirementPool, requirementPrefab, requirementParent);
        }

        if (button == null)
        {
            button = GetComponent<Button>();
        }
        if (button != null)
        {
            // Rows are reused for other nodes, so old listeners are dropped first.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(Choose);
        }
    }

    /// <summary>
    /// Calls the listener with the shown node, as a click does.
    /// </summary>
    public void Choose()
    {
        if (listener != null && node != null)
        {
            listener(node);
        }
    }
}
