/*
 * Shows a smelter's input and output slots, a progress ring and a title from a subscribed view.
 * SetSubscription stores the subscription, registers for updates and renders once. UpdateView
 * rebuilds the slot buttons only when the published input or output count no longer matches the
 * cached key lists, but refreshes progress and title every time. ResetView clears the caches and
 * unregisters.
 */
using I2.Loc;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using TMPro;

public class SmelterUI : GridUI
{
    /// <summary>
    /// Supplied by the dependency injector through Construct.
    /// </summary>
    private ItemTooltip _itemTooltip;

    public Animator uiAnimator;

    public Transform inputInventoryParent;

    public Transform outputInventoryParent;

    public GameObject inventoryButton;

    [Space(10)]
    public TextMeshProUGUI title;

    public CircleProgressMesh progressMesh;

    private ViewSubscription smeltSubscription = null;

    [Inject]
    public void Construct(ItemTooltip tooltip)
    {
        _itemTooltip = tooltip;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        smeltSubscription = subscription;
        subscription.RequestViewUpdate(this);
        UpdateView();
    }

    public override void UpdateView()
    {
        if (smeltSubscription == null)
        {
            return;
        }

        smeltSubscription.TryGetStructKey("inout_ins", out int oldInputCount);
        smeltSubscription.TryGetStructKey("inout_outs", out int oldOutputCount);

        // if we truly need to update our state; will get immediate update right after (once for subscribing, and then once for the server's ACK)
        if (inputStrings == null || outputStrings == null || oldInputCount != inputStrings.Count || oldOutputCount != outputStrings.Count)
        {
            inputStrings = InputOutputInventory.InputStringsFromSubscription(smeltSubscription);
            outputStrings = InputOutputInventory.OutputStringsFromSubscription(smeltSubscription);

            UIHelper.BuildGenericInventory(inputInventoryParent, playerSub.objectID, smeltSubscription, playerSub, inputStrings, inventoryButton, _itemTooltip);
            UIHelper.BuildGenericInventory(outputInventoryParent, playerSub.objectID, smeltSubscription, playerSub, outputStrings, inventoryButton, _itemTooltip);
        }

        // The same sm_p fraction the smelter publishes in its Update.
        smeltSubscription.TryGetStructKey("sm_p", out float progress);
        progressMesh.SetProgress(progress);

        // WoI holds the item type index of the viewed object; without it the title is blanked.
        if(smeltSubscription.TryGetStructKey("WoI", out int itemIndex))
        {
            var itemType = ItemDatabase.singleton.ItemFromType(itemIndex);

            title.text = itemType.displayName;
        }
        else
        {
            title.text = "";
        }
    }


    public override void ResetView()
    {
        inputStrings.Clear();
        outputStrings.Clear();

        if (smeltSubscription != null)
        {
            smeltSubscription.UnrequestViewUpdate(this);
        }

        smeltSubscription = null;
    }

    /// <summary>
    /// Subscription keys of the slots currently built; their counts are compared with inout_ins and
    /// inout_outs.
    /// </summary>
    List<string> inputStrings = new List<string>();

    List<string> outputStrings = new List<string>();
}
