/*
 * Runs a world node that turns ingredients into a chosen item on a timer. Interact picks the item,
 * and SetItem rebuilds an input/output inventory with slots locked to that recipe's ingredients
 * and outputs, opening or closing the node's connections. Process finishes a cycle when its time
 * is up by adding output, then starts another once enough ingredients and output space exist,
 * consuming the inputs. Progress is saved as ticks elapsed and rebuilt on load. Subscription keys
 * publish the chosen recipe and start time to viewers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[DataDefinition(typeof(FactoryParameters))]
public class ItemFactory : FreeMovementNode, IInteractable
{
    public Item producing;
    protected InputOutputInventory inputOutput;

    [Debug]
    public int productionStart = 0;
    [Debug]
    private float productionStartTime = float.MaxValue;
    [Debug]
    private float speedMultiplier;
    /// <summary>
    /// Per-recipe count multiplier for slot capacity, taken from FactoryParameters.
    /// </summary>
    [Debug]
    private int maxContents;

    private const string producingStr = "factory_producing";
    private const string offsetStr = "factory_offset";
    private const string workingStr = "factory_working";
    private const string inventoryStr = "factory_inventory";

    public ItemFactory(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);
        data[producingStr] = producing == null ? -1 : producing.type;
        // Stores elapsed ticks rather than an absolute tick, e.g. tick 500 with a start at 480
        // saves 20.
        data[offsetStr] = manager.tick - productionStart;
        data[workingStr] = currentlyWorking;
        if (inputOutput != null)
        {
            data[inventoryStr] = inputOutput;
        }
    }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        // item.buildParameters must be a FactoryParameters, or this cast throws.
        var parameters = (FactoryParameters)item.buildParameters;
        maxContents = parameters.inventorySizeMultiplier;
        speedMultiplier = parameters.productionSpeedMultiplier;

        // One open flag per connection; it must exist before SetItem below, which writes to it.
        indexOpen = new List<bool>();
        for (int i = 0; i < item.movementNode_connections.Length; i++)
        {
            indexOpen.Add(true);
        }

        if (data.ContainsKey(inventoryStr))
        {
            // The saved inventory is loaded before SetItem, so SetItem moves its contents into the
            // rebuilt inventory.
            inputOutput = (InputOutputInventory)data[inventoryStr];
        }

        if (data.ContainsKey(producingStr))
        {
            // forced rebuilds even for an unchanged item, and clearInventory false avoids pushing
            // items out during a load.
            SetItem(ItemDatabase.singleton.ItemFromType((int)data[producingStr]), true, false, 0);
        }
        if (data.ContainsKey(offsetStr))
        {
            // Rebases the saved offset onto the current clock, e.g. offset 20 at tick 1000 gives
            // start tick 980 and start time 20 tick intervals ago.
            productionStart = manager.tick - (int)data[offsetStr];
            productionStartTime = manager.time - ((int)data[offsetStr]) * WorldController.tickInterval;
        }
        else
        {
            productionStartTime = float.MaxValue;
        }

        if (data.ContainsKey(workingStr))
        {
            currentlyWorking = (bool)data[workingStr];
        }

        inventory = inputOutput;
    }

    [Debug]
    public bool currentlyWorking;

    List<bool> indexOpen;

    public bool CanBuild(Item item)
    {
        // Checks the recipe against this factory's own item and the save's researched list.
        return CanBuild(this.item, item, manager.GetSave().researched);
    }

    /// <summary>
    /// A recipe is buildable here only with a smelt pair, with this factory among its valid
    /// buildings if any are listed, and with its research done; this overload checks research
    /// through a subscription.
    /// </summary>
    public static bool CanBuild(Item factoryItem, Item item, ViewSubscription subscription)
    {
        SmeltPair smeltPair = item.smeltPair;
        if (smeltPair == null)
        {
            return false;
        }

        if (smeltPair.validSmeltBuilding != null)
        {
            bool found = false;
            for (int i = 0; i < smeltPair.validSmeltBuilding.Length; i++)
            {
                if (smeltPair.validSmeltBuilding[i] == factoryItem)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return false;
            }
        }
        if(item.requiredResearch != null)
        {
            if(!PlayerSave.ResearchedFromSub(item.requiredResearch.id, subscription))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Same rules as the overload above, but research comes from a list of researched ids.
    /// </summary>
    public static bool CanBuild(Item factoryItem, Item item, List<int> researched)
    {
        SmeltPair smeltPair = item.smeltPair;
        if (smeltPair == null)
        {
            return false;
        }

        if (smeltPair.validSmeltBuilding != null)
        {
            bool found = false;
            for (int i = 0; i < smeltPair.validSmeltBuilding.Length; i++)
            {
                if (smeltPair.validSmeltBuilding[i] == factoryItem)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return false;
            }
        }
        if (item.requiredResearch != null)
        {
            if (!researched.Contains(item.requiredResearch.id))
            {
                return false;
            }
        }
        return true;
    }


    /// <summary>
    /// Requires producing to be set; Process checks that first.
    /// </summary>
    bool CanBuild()
    {
        if (!CanBuild(producing))
        {
            return false;
        }

        for (int i = 0; i < producing.smeltIngredients.Length; i++)
        {
            var ii = producing.smeltIngredients[i].inventoryItem;
            int itemCount = inputOutput.ItemCount(ii);
            // Each ingredient must be present in at least its recipe count.
            if (itemCount < producing.smeltCounts[i])
            {
                return false;
            }
        }
        // Only the first output's count is checked for space before a cycle starts.
        int amount = producing.smeltPair.outputCounts[0];
        if (inputOutput.AcceptingOutputItem(producing.inventoryItem, amount, true) != amount)
        {
            return false;
        }
        return true;
    }

    protected override bool ConnectionOpen(int index)
    {
        // indexOpen is parallel to item.movementNode_connections.
        return indexOpen[index];
    }

    private void SetItem(Item item, bool forced, bool clearInventory, ulong playerID)
    {
        // With no item or a disallowed one, inputs and bidirectional connections close and the
        // inventory becomes empty; output-only connections keep their state.
        if (item == null || !CanBuild(item))
        {
            producing = null;
            for (int i = 0; i < this.item.movementNode_connections.Length; i++)
            {
                InputOutputCollider.InputOutput c = this.item.movementNode_connections[i];
                if(c == InputOutputCollider.InputOutput.Input || c == InputOutputCollider.InputOutput.Both)
                {
                    indexOpen[i] = false;
                }
            }
            if (inputOutput != null && clearInventory)
            {
                //Push items in
                manager.InventoryPush(GetID(), playerID);
            }
            inputOutput = new InputOutputInventory(0, 0, 0, 0);

            if (subscription != null)
            {
                UpdateInventorySubscription();
                UpdateProductionKeys();
            }
        }
        else
        {
            // An unchanged item is ignored unless forced, so picking the current recipe again
            // keeps the inventory.
            if (item != producing || forced)
            {
                //Set indexes open
                for (int i = 0; i < this.item.movementNode_connections.Length; i++)
                {
                    indexOpen[i] = true;
                }


                // The old contents are pushed out before the inventory is replaced.
                if (inventory != null && clearInventory)
                {
                    //Push inventory into the shipping containers
                    manager.InventoryPush(GetID(), playerID);
                }
                Item[] ingredients = item.smeltIngredients;
                Item[] outputs = item.smeltPair.outputs;
                var oldInventory = inputOutput;
                inputOutput = new InputOutputInventory(ingredients.Length, 1, outputs.Length, 1);
                for (int i = 0; i < ingredients.Length; i++)
                {
                    inputOutput.inputs[i].item = ingredients[i].inventoryItem;
                    // Capacity is the recipe count times maxContents, e.g. 3 per cycle with
                    // multiplier 4 gives 12.
                    inputOutput.inputs[i].maxSize = item.smeltCounts[i] * maxContents;
                    inputOutput.inputs[i].LockItem();
                }
                for (int i = 0; i < outputs.Length; i++)
                {
                    inputOutput.outputs[i].item = outputs[i].inventoryItem;
                    inputOutput.outputs[i].maxSize = item.smeltPair.outputCounts[i] * maxContents;
                    inputOutput.outputs[i].LockItem();
                }
                // Any cycle in progress is dropped when the recipe changes.
                currentlyWorking = false;
                this.producing = item;
                inventory = inputOutput;

                if (oldInventory != null)
                {
                    //Sort old inventory to the new
                    oldInventory.PushToInventory(this.inventory);
                }

                if (subscription != null)
                {
                    UpdateInventorySubscription();
                    UpdateProductionKeys();
                }
            }
        }
    }

    public override void Process()
    {
        if (producing == null)
        {
            return;
        }
        // Finishing and starting share one call, so a factory can complete one cycle and begin the
        // next in the same tick.
        float timeSinceStart = manager.time - productionStartTime;
        bool finishedTime = TimeFinished(producing.smeltPair, timeSinceStart, speedMultiplier);
        if (currentlyWorking && finishedTime)
        {
            // Only the first output receives items, by the first output count.
            inputOutput.PushOutputItem(producing.inventoryItem, producing.smeltPair.outputCounts[0], true);
            currentlyWorking = false;
            UpdateProductionKeys();
        }
        if (!currentlyWorking && CanBuild())
        {
            productionStart = manager.tick;
            productionStartTime = manager.time;
            currentlyWorking = true;
            for (int i = 0; i < producing.smeltIngredients.Length; i++)
            {
                inputOutput.PopInputItem(producing.smeltIngredients[i].inventoryItem, producing.smeltCounts[i]);
            }
            UpdateProductionKeys();
        }
    }

    public void Interact(ulong player, PettingReader reader)
    {
        if (reader == null)
        {
            return;
        }

        // The payload is an item type, where 0 means no change.
        int itemType = reader.ReadInt32();
        if(itemType != 0)
        {
            Item item = ItemDatabase.singleton.ItemFromType(itemType);
            SetItem(item, false, true, player);

            UpdateInventorySubscription();
            UpdateProductionKeys();
        }
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        // Published once per subscription, since the multiplier is fixed after OnBuild.
        subscription.SetKey("Factory_ProductionSpeed", speedMultiplier, false);
        UpdateInventorySubscription();
        UpdateProductionKeys();
    }

    void UpdateInventorySubscription()
    {
        if (inputOutput != null)
        {
            inputOutput.SetSubscription(subscription);
        }
    }

    void UpdateProductionKeys()
    {
        if(subscription != null)
        {
            if (producing != null)
            {
                subscription.SetKey("Factory_SmeltPair", producing.smeltPair.id, false);
            }
            else
            {
                subscription.SetKey("Factory_SmeltPair", -1, false);
            }
            if (currentlyWorking)
            {
                // Viewers receive float.MaxValue when idle, matching the not-started value of
                // productionStartTime.
                subscription.SetKey("Factory_StartTime", productionStartTime, false);
            }
            else
            {
                subscription.SetKey("Factory_StartTime", float.MaxValue, false);
            }
        }
    }

    public override void ClearSubscription()
    {
        base.ClearSubscription();
        if (inputOutput != null)
        {
            inputOutput.ClearSubscription();
        }
    }

    public static float ProductionPercentage(SmeltPair producing, float timeSinceStart, float speedMultiplier)
    {
        // Fraction of the cycle done, e.g. 1.5 s into a 2 s smelt with multiplier 1.5 gives 1.5 /
        // 3 = 0.5; negative elapsed time gives 0.
        return Mathf.Clamp01(timeSinceStart / (producing.smeltTime * speedMultiplier));
    }

    public static bool TimeFinished(SmeltPair producing, float timeSinceStart, float speedMultiplier)
    {
        // A larger multiplier means a longer cycle, e.g. 2 s times 1.5 finishes at 3 s.
        return producing.smeltTime * speedMultiplier <= timeSinceStart;
    }
}
