using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

/// <summary>
/// Panel for a storage object (a crate, or a builder's crate): its title and picture from "WoI",
/// a slot for each crate stack ("inv0", "inv1"... counted by "crate_stacks"), and the player's own
/// stacks. Clicking a crate slot moves that stack to the player, and clicking a player slot moves
/// it into the crate; the slots show the new counts when the next view update arrives.
/// </summary>
public class CrateInspector : GridUI
{
    private ItemTooltip itemTooltip;

    [Header("Inspected object")]
    public TextMeshProUGUI title;
    public Image crateImage;
    public TextMeshProUGUI stackCountText;

    [Header("Inventories")]
    public Transform crateInventoryParent;
    public Transform playerInventoryParent;
    public GameObject inventoryButton;

    private List<string> crateStacks = new List<string>();
    private List<string> playerStacks = new List<string>();

    [Inject]
    public void Construct([InjectOptional] ItemTooltip tooltip)
    {
        itemTooltip = tooltip;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        this.subscription = subscription;
        subscription.RequestViewUpdate(this);
        // The player's slots must follow the player's inventory too.
        if (playerSub != null)
        {
            playerSub.RequestViewUpdate(this);
        }

        if (subscription.TryGetStructKey("WoI", out int itemType))
        {
            Item item = ItemDatabase.singleton.ItemFromType(itemType);
            if (item != null)
            {
                if (title != null) { title.text = item.displayName; }
                if (crateImage != null) { crateImage.sprite = item.uiTexture; }
            }
        }

        crateStacks.Clear();
        playerStacks.Clear();
        UpdateView();
    }

    public override void UpdateView()
    {
        if (subscription == null)
        {
            return;
        }

        // Slots are only rebuilt when the number of stacks changes; each slot follows its own
        // stack through the subscription after that.
        List<string> newCrateStacks = CrateInventory.StackStringsFromSubscription(subscription);
        if (newCrateStacks.Count != crateStacks.Count && crateInventoryParent != null && playerSub != null)
        {
            crateStacks = newCrateStacks;
            UIHelper.BuildGenericInventory(crateInventoryParent, playerSub.objectID, subscription, playerSub, crateStacks, inventoryButton, itemTooltip);
        }

        if (playerSub != null)
        {
            List<string> newPlayerStacks = UnboundedInventory.StackStringsFromSubscription(playerSub);
            if (!SameList(newPlayerStacks, playerStacks) && playerInventoryParent != null)
            {
                playerStacks = newPlayerStacks;
                UIHelper.BuildGenericInventory(playerInventoryParent, playerSub.objectID, playerSub, subscription, playerStacks, inventoryButton, itemTooltip);
            }
        }

        if (stackCountText != null)
        {
            int used = 0;
            for (int i = 0; i < crateStacks.Count; i++)
            {
                if (subscription.TryGetObjectKey(crateStacks[i], out ItemStack stack) && stack.Count() > 0)
                {
                    used++;
                }
            }
            stackCountText.text = string.Format("{0:N0}/{1:N0}", used, crateStacks.Count);
        }
    }

    public override void ResetView()
    {
        if (subscription != null)
        {
            subscription.UnrequestViewUpdate(this);
        }
        if (playerSub != null)
        {
            playerSub.UnrequestViewUpdate(this);
        }
        subscription = null;
        crateStacks.Clear();
        playerStacks.Clear();
    }

    private static bool SameList(List<string> a, List<string> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }
}
