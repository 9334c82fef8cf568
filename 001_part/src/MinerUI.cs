/*
 * Fills the miner panel from a view subscription. It shows the miner item, the item being mined,
 * the mining rate, the resources remaining, how much of the item is in the miner and in the
 * player, and a progress bar. SetSubscription must run first, because UpdateView dereferences
 * minerSubscription without a null check. Update only polls the bar while a subscription is set.
 * Take asks the request dispatcher to move the miner's first stack to the player.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class MinerUI : GridUI
{
    private PlayerRequestDispatcher requests;
    private WorldController controller;

    [Header("Object that is mining")]
    public TextMeshProUGUI minerTitle;
    public Image minerImage;

    [Header("Object that is being mined")]
    public Image miningImage;
    public TextMeshProUGUI miningTitle;
    public TextMeshProUGUI inMinerCountText;
    
    [Header("Info about mining")]
    public GameObject sideBarParent;
    public TextMeshProUGUI rateText;
    public TextMeshProUGUI remainingText;
    public TextMeshProUGUI playerCount;
    public RectTransform progressTransform;

    [Header("OnMined")]
    public AudioGroup onMined;

    /// <summary>
    /// These values must match the keys Miner sets in UpdateSubscription.
    /// </summary>
    public const string ProductionKey = "m_prod";
    public const string RemainingKey = "m_rem";
    public const string NeighborKey = "m_rez";
    public const string StartTimeKey = "m_start";

    private ViewSubscription minerSubscription;

    private int inventorySize;
    private string stackID;
    private int lastCount;

    private List<string> stacks;

    [Inject]
    public void Setup(WorldController controller, PlayerRequestDispatcher requests)
    {
        this.requests = requests;
        this.controller = controller;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        minerSubscription = subscription;
        // Registers this UI for view updates; ResetView unregisters it and clears the reference.
        subscription.RequestViewUpdate(this);

        // If "WoI" is absent, woItem stays 0 and that item type is looked up.
        minerSubscription.TryGetStructKey<int>("WoI", out int woItem);

        Item item = ItemDatabase.singleton.ItemFromType(woItem);
        minerTitle.text = item.displayName;
        minerImage.sprite = item.uiTexture;

        stacks = CrateInventory.StackStringsFromSubscription(minerSubscription);
        // Only the first stack is remembered, and Take moves that stack.
        stackID = stacks[0];

        // Capacity comes from the miner item's build parameters and is shown as the denominator in
        // the count text.
        inventorySize = (item.buildParameters as MinerParameters).inventorySize;

        UpdateView();
    }

    public override void UpdateView()
    {
        Item neighborItem = null;
        if (minerSubscription.TryGetStructKey<int>(NeighborKey, out int itemType))
        {
            neighborItem = ItemDatabase.singleton.ItemFromType(itemType);
        }

        if (neighborItem != null)
        {
            miningImage.sprite = neighborItem.uiTexture;
            miningTitle.text = neighborItem.displayName;
            sideBarParent.SetActive(true);

            minerSubscription.TryGetStructKey<float>(ProductionKey, out float prod);
            minerSubscription.TryGetStructKey<int>(RemainingKey, out int remain);
            rateText.text = string.Format("{0:N0}", prod);
            remainingText.text = string.Format("{0:N0}", remain);

            // Counts units of the mined item held in the miner's crate, read through the
            // subscription.
            int inMinerSize = CrateInventory.TotalCountFromSubscription(minerSubscription, neighborItem.inventoryItem);



            // A sound plays whenever the count rose since the previous UpdateView; lastCount
            // starts at 0, so the first view with items also plays it.
            if(inMinerSize > lastCount)
            {
                AudioGroupSystem.fxSystem.PlayUIFXGroup(onMined, transform);
            }

            inMinerCountText.text = string.Format("{0:N0}/{1:N0}", inMinerSize, inventorySize);
            lastCount = inMinerSize;

            // playerSub is the player's subscription, and this shows how many of the mined item
            // the player holds.
            int inPlayerSize = UnboundedInventory.TotalCountFromSubscription(playerSub, neighborItem.inventoryItem);
            playerCount.text = string.Format("{0:N0}", inPlayerSize);
        }
        else
        {
            miningImage.sprite = null;
            // With no neighbour, only "/" and the capacity are shown.
            inMinerCountText.text = "/" + inventorySize; 
            sideBarParent.SetActive(false);

            playerCount.text = "0";
        }
        
    }

    public void Update()
    {
        if(minerSubscription == null)
        {
            return;
        }

        minerSubscription.TryGetStructKey<float>(ProductionKey, out float rate);
        minerSubscription.TryGetStructKey<int>(RemainingKey, out int remain);

        if(remain > 0 && rate > 0)
        {
            minerSubscription.TryGetStructKey<float>(StartTimeKey, out float startTime);
            controller.saveSubscription.TryGetStructKey<float>("SaveTime", out float saveTime);

            // The rate is per 60 time units, so elapsed × rate / 60 is the share of one unit
            // produced; e.g. rate 4 and 7.5 elapsed give 0.5. A start time of MaxValue gives a
            // negative value, which clamps to 0.
            float prog = Mathf.Clamp01(((saveTime - startTime) * rate) / 60);

            UIHelper.SetProgressBar(prog, progressTransform);
        }
        else
        {
            UIHelper.SetProgressBar(0, progressTransform);
        }
    }

    public override void ResetView()
    {
        if(minerSubscription != null)
        {
            minerSubscription.UnrequestViewUpdate(this);
        }
        minerSubscription = null;
    }

    public void Take()
    {
        // Moves the remembered stack from the miner to the player, with the player's object ID as
        // both requester and destination.
        requests.RequestInventoryMove(playerSub.objectID, minerSubscription.objectID, playerSub.objectID, stackID);
    }
}
