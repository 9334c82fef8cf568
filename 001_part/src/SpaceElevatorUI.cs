/*
 * Panel for the space elevator, whose contents are the save's exported-items inventory. It listens
 * to both the elevator subscription and the save subscription. UpdateView fills a pooled slot list
 * with the non-empty exported stacks. Add and Take gather non-empty stacks from the player or from
 * the exported inventory, then open the recipe picker on them. A choice opens a count dialog for
 * the transfer, which returns to the SpaceElevator state when done.
 */
using I2.Loc;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using TMPro;

public class SpaceElevatorUI : GridUI
{
    private PlayerRequestDispatcher requestDispatcher;

    private SelectCountUI countUI;

    private WorldController controller;

    public GameObject inventorySlotPrefab;

    public Transform crateParent;

    public UIStateMachine uiStateMachine;

    public RecipePicker recipePicker;

    public TextMeshProUGUI title;

    public Image itemSprite;

    public TextMeshProUGUI researchTitle;

    private ViewSubscription elevatorSubscription;

    private List<string> stackList;

    private List<InventoryItem> itemList;

    /// <summary>
    /// Subscription key under which the elevator publishes its research id.
    /// </summary>
    public const string ElevatorResearch = "Elv_Rs";

    [Inject]
    public void Construct(WorldController controller, PlayerRequestDispatcher requestDispatcher, SelectCountUI countUI)
    {
        this.requestDispatcher = requestDispatcher;
        this.countUI = countUI;
        this.controller = controller;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        elevatorSubscription = subscription;
        elevatorSubscription.RequestViewUpdate(this);
        // Exported stacks are read from the save subscription, so its changes must also refresh
        // this view.
        controller.saveSubscription.RequestViewUpdate(this);

        UpdateView();
    }

    public override void UpdateView()
    {
        if (elevatorSubscription == null)
        {
            return;
        }

        // Unlike SmelterUI, expects the WoI key to be present and casts GetKey's result straight
        // to int.
        var itemType = ItemDatabase.singleton.ItemFromType((int)elevatorSubscription.GetKey("WoI"));
        title.text = itemType.displayName;
        itemSprite.sprite = itemType.uiTexture;

        var stacks = UnboundedInventory.StackStringsFromSubscription(controller.saveSubscription);

        // The first callback fills the slot for a key; the second keeps only keys whose stack
        // exists with a positive count. Slot objects are kept in uis.
        UIHelper.FillPooledListGeneric(
            (ui, str, i) =>
        {
            if(controller.saveSubscription.TryGetObjectKey(str, out ItemStack stack))
            {
                var invTotal = ui.GetComponent<InventoryTotalMonitor>();
                invTotal.SetSubscription(controller.saveSubscription);
                invTotal.SetItem(stack.item.item);
            }
        },
            (str) => 
        {
            return controller.saveSubscription.TryGetObjectKey(str, out ItemStack stack) && stack.currentCount > 0;
        }, 
        stacks.GetEnumerator(), uis, inventorySlotPrefab, crateParent);
    }

    /// <summary>
    /// Refills itemList and stackList in step, keeping only stacks that have an item and a count
    /// above zero, so index i in one matches index i in the other.
    /// </summary>
    private void FillStackList(ViewSubscription subscription)
    {
        itemList = itemList ?? new List<InventoryItem>();
        itemList.Clear();

        stackList = stackList ?? new List<string>();
        stackList.Clear();

        var strings = UnboundedInventory.StackStringsFromSubscription(subscription);

        for (int i = 0; i < strings.Count; i++)
        {
            if (subscription.TryGetObjectKey(strings[i], out ItemStack item))
            {
                if(item.item.item != null && item.currentCount > 0)
                {
                    itemList.Add(item.item);
                    stackList.Add(strings[i]);
                }
            }
        }
    }

    /// <summary>
    /// Moves items from the player's inventory into the elevator; nothing opens when the player
    /// holds nothing.
    /// </summary>
    public void Add()
    {
        FillStackList(playerSub);

        if (stackList.Count == 0)
        {
            return;
        }

        recipePicker.SetItemList(itemList);

        recipePicker.Rebuild(
            (invItem) => 
            {
                var id = playerSub.objectID;
                // Allowed amounts run from 0 to int.MaxValue; the dialog's callback returns to the
                // elevator state.
                countUI.SetupPlayerInventoryAddition(playerSub, playerSub, id, elevatorSubscription, invItem, 0, int.MaxValue, ScriptLocalization.UI_Inventory.Add, ()=>
                {
                    uiStateMachine.SwitchState("SpaceElevator");
                });
            }, false, true, null);

        uiStateMachine.SwitchState("RecipePicker");
    }

    /// <summary>
    /// Opposite direction: offers the exported stacks and moves the chosen amount from the elevator
    /// to the player.
    /// </summary>
    public void Take()
    {
        FillStackList(controller.saveSubscription);

        if (stackList.Count == 0)
        {
            return;
        }

        recipePicker.SetItemList(itemList);

        recipePicker.Rebuild(
            (invItem) =>
            {
                countUI.SetupPlayerInventoryAddition(playerSub, controller.saveSubscription, elevatorSubscription.objectID, playerSub, invItem, 0, int.MaxValue, ScriptLocalization.UI_Inventory.TakeButton, () =>
                {
                    uiStateMachine.SwitchState("SpaceElevator");
                });
            }, false, true, controller.saveSubscription);

        uiStateMachine.SwitchState("RecipePicker");
    }

    /// <summary>
    /// Leaves both subscriptions that SetSubscription joined.
    /// </summary>
    public override void ResetView()
    {
        if (elevatorSubscription != null)
        {
            elevatorSubscription.UnrequestViewUpdate(this);
        }

        controller.saveSubscription.UnrequestViewUpdate(this);

        elevatorSubscription = null;
    }

    List<GameObject> uis = new List<GameObject>();
}
