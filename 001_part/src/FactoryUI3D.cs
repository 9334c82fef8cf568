/*
 * Runs the in-world 3D version of the factory panel. It turns a spinner by the progress key, shows
 * the factory name, drives animator bools for the recipe and picker states, and connects monitor
 * objects to each recipe input and output. It reads "fac_p" and "fac_sp" rather than the keys used
 * by the 2D panel. SetSubscription registers for updates, opens the box and calls UpdateView.
 * ResetView unregisters, resets every monitor and closes the box.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Zenject;

public class FactoryUI3D : MonoBehaviour, IViewObject
{
    private PlayerRequestDispatcher requests;

    public GameObject[] inputMonitors;

    public GameObject[] outputMonitors;

    public GameObject[] playerInputMonitors;

    public TextMeshPro title;

    public RecipePicker recipePicker;

    public Animator animator;

    public GameObject progressSpinner;

    /// <summary>
    /// Captured once, so each update applies the progress angle to the authored rotation instead of
    /// adding it to the previous update's angle.
    /// </summary>
    private Quaternion? initialSpinner;

    public const string SKEY_ProgressKey = "fac_p";

    public const string SKEY_SmeltPairKey = "fac_sp";

    private ViewSubscription factorySubscription;

    public ViewSubscription playerSub;

    [Inject]
    public void Setup(PlayerRequestDispatcher requests)
    {
        this.requests = requests;
    }

    public void UpdateView()
    {
        if (!initialSpinner.HasValue && progressSpinner != null)
        {
            initialSpinner = progressSpinner.transform.localRotation;
        }
        factorySubscription.TryGetStructKey("fac_p", out float value);
        if (progressSpinner != null)
        {
            // Progress maps to a full turn around local forward; for example, 0.25 rotates the
            // spinner 90 degrees from its initial rotation.
            progressSpinner.transform.localRotation = initialSpinner.Value * Quaternion.AngleAxis(value * 360f, Vector3.forward);
        }
        factorySubscription.TryGetStructKey("WoI", out int value2);
        title.text = ItemDatabase.singleton.ItemFromType(value2).displayName;
        factorySubscription.TryGetStructKey("fac_sp", out int value3);
        SmeltPair item = ItemDatabase.singleton.SmeltPairSearch(value3);
        // Count of recipe inputs, or 0 with no recipe; the reset loop below starts from this
        // count.
        int num = ((item == null) ? 0 : item.inputs.Length);
        animator.SetBool("HasRecipe", item != null);
        animator.SetBool("RecipeUsesBlock2", num > 1);
        List<string> list = InputOutputInventory.InputStringsFromSubscription(factorySubscription);
        List<string> list2 = InputOutputInventory.OutputStringsFromSubscription(factorySubscription);
        // Input monitors are set up only when both key lists match the recipe's input and output
        // counts exactly.
        if ((bool)item && list != null && list2 != null && list.Count == item.inputs.Length && list2.Count == item.outputs.Length)
        {
            for (int i = 0; i < num; i++)
            {
                inputMonitors[i].GetComponent<ItemButton3D>().Setup(list[i], factorySubscription);
                inputMonitors[i].GetComponent<InventoryTransactionHelper>().Setup(playerSub.objectID, playerSub.objectID, factorySubscription.objectID, item.inputs[i]);
                InventoryTotalMonitor3D component = playerInputMonitors[i].GetComponent<InventoryTotalMonitor3D>();
                component.ResetView();
                component.SetItem(item.inputs[i]);
                component.SetSubscription(playerSub);
            }
        }
        // Resets every monitor past the recipe's input count. The loop is bounded by
        // playerInputMonitors but also indexes inputMonitors, so inputMonitors needs at least as
        // many entries.
        for (int j = num; j < playerInputMonitors.Length; j++)
        {
            playerInputMonitors[j].GetComponent<InventoryTotalMonitor3D>().ResetView();
            inputMonitors[j].GetComponent<ItemButton3D>().ResetView();
        }
        int num2 = ((item == null) ? 0 : item.outputs.Length);
        // Outputs only need the output key list to match the recipe's output count.
        if ((bool)item && list2 != null && list2.Count == item.outputs.Length)
        {
            for (int k = 0; k < num2; k++)
            {
                outputMonitors[k].GetComponent<ItemButton3D>().Setup(list2[k], factorySubscription);
                outputMonitors[k].GetComponent<InventoryTransactionHelper>().Setup(playerSub.objectID, playerSub.objectID, factorySubscription.objectID, item.outputs[k]);
            }
        }
        for (int l = num2; l < outputMonitors.Length; l++)
        {
            outputMonitors[l].GetComponent<ItemButton3D>().ResetView();
        }
    }

    public void FillRecipePicker()
    {
        Item[] database = ItemDatabase.singleton.database;
        factorySubscription.TryGetStructKey("WoI", out int value);
        Item factory = ItemDatabase.singleton.ItemFromType(value);
        List<InventoryItem> list = new List<InventoryItem>();
        for (int i = 0; i < database.Length; i++)
        {
            if (ItemFactory.CanBuild(factory, database[i], Overlord.main.controller.saveSubscription))
            {
                list.Add(database[i].inventoryItem);
            }
        }
        recipePicker.SetItemList(list);
        recipePicker.Rebuild(delegate (InventoryItem item)
        {
            requests.RequestItemInteract(playerSub.objectID, factorySubscription.objectID, item.item.type);
            animator.SetBool("RecipePickerOpen", false);
        }, false, true);
        // Opens the picker only after its list has been rebuilt; choosing an item closes it again
        // through the callback.
        animator.SetBool("RecipePickerOpen", true);
    }

    public void ClosePicker()
    {
        animator.SetBool("RecipePickerOpen", false);
    }

    public void ClearFactory()
    {
        requests.RequestItemInteract(playerSub.objectID, factorySubscription.objectID, -1);
    }

    public void SetSubscription(ViewSubscription subscription)
    {
        factorySubscription = subscription;
        subscription.RequestViewUpdate(this);
        animator.SetBool("BoxOpen", true);
        animator.SetBool("RecipePickerOpen", false);
        UpdateView();
    }

    public void ResetView()
    {
        if (factorySubscription != null)
        {
            factorySubscription.UnrequestViewUpdate(this);
            // Indexes playerInputMonitors with inputMonitors' length, so both arrays need to be
            // the same size or playerInputMonitors longer.
            for (int i = 0; i < inputMonitors.Length; i++)
            {
                inputMonitors[i].GetComponent<ItemButton3D>().ResetView();
                playerInputMonitors[i].GetComponent<InventoryTotalMonitor3D>().ResetView();
            }
            for (int j = 0; j < outputMonitors.Length; j++)
            {
                outputMonitors[j].GetComponent<ItemButton3D>().ResetView();
            }
        }
        // The box and picker are closed even when no subscription was ever set.
        animator.SetBool("BoxOpen", false);
        animator.SetBool("RecipePickerOpen", false);
    }
}
