/*
 * Runs a smelting machine that takes input stacks and makes one recipe output per cycle. Each
 * Process call either advances a running cycle, or picks a recipe from the current inputs. When
 * the recipe changes, it reshapes the inventory around it, then starts a cycle once CanBuild
 * passes. Inputs are taken at the start of a cycle and the output is pushed at the end. OnBuild
 * and OnSave round-trip the inventory, working flag, progress and recipe id. While a view is
 * subscribed, the manager calls Update, which publishes a progress fraction interpolated between
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

[DataDefinition(typeof(SmelterParameters))]
public class Smelter : FreeMovementNode, IUpdateRequester
{
    /// <summary>
    /// Same object as the base inventory field; both are reassigned together whenever the recipe
    /// changes.
    /// </summary>
    public SmelterInventory inputOutput = null;
    /// <summary>
    /// Recipe the inventory was last rebuilt for; a rebuild happens only when a newly found recipe
    /// differs from it.
    /// </summary>
    private SmeltPair lastSmelted;
    /// <summary>
    /// Added to progress on each Process call, so a cycle of smeltTime 10 at speed 2 takes 5 ticks.
    /// </summary>
    private float productionSpeed;
	/// <summary>
	/// When set, recipe lookup uses this item instead of the node's own item.
	/// </summary>
	private Item emulatingSmelter = null;

    /// <summary>
    /// Keys under which OnSave writes and OnBuild reads the smelter state.
    /// </summary>
    private const string progressStr = "smelter_progress";
    private const string databaseProducingStr = "smelter_producing_database";
    private const string workingStr = "smelter_working";
    private const string invStr = "smelter_inventory";

    private SmeltPair producing;
    private bool working;
    private float progress;
    private SmeltPair lastChecked;
    /// <summary>
    /// Set to true after each inventory rebuild; nothing in this class clears it.
    /// </summary>
    public bool inventoryReset;

    public Smelter(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
	{
	}

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);

        // The item's build parameters must be SmelterParameters, since the as-cast gives null
        // otherwise and the next line dereferences it.
        var parameters = item.buildParameters as SmelterParameters;
		emulatingSmelter = parameters.emulatingSmelter;
        productionSpeed = parameters.speedMultiplier;

        // A saved inventory is reused as is; a fresh one sized by inputStacks is made only when
        // none was saved.
        inputOutput = data.ContainsKey(invStr) ? (SmelterInventory)data[invStr] : null;

        if (inputOutput == null)
        {
            int targetCount = parameters.inputStacks;
            inputOutput = new SmelterInventory(targetCount, 1, 1, 1);
        }

        inventory = inputOutput;

        if (data.ContainsKey(workingStr))
        {
            working = (bool)data[workingStr];
        }

        // Progress and recipe are restored only for a running cycle; a running cycle without a
        // saved recipe id is dropped.
        if (working)
        {
            if (data.ContainsKey(progressStr))
            {
                progress = (float)data[progressStr];
            }

            if (data.ContainsKey(databaseProducingStr))
            {
                int producingID = (int)data[databaseProducingStr];
                var smelt = ItemDatabase.singleton.SmeltPairSearch(producingID);
                SetProductionTo(smelt);
            }
            else
            {
                producing = null;
                working = false;
            }
        }
        else
        {
            producing = null;
            progress = 0f;
            working = false;
        }
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);

        data[invStr] = inputOutput;
        data[workingStr] = working;
        data[progressStr] = progress;
        data[databaseProducingStr] = producing != null ? producing.id : -1;
    }

    /// <summary>
    /// Needs room in the first output slot for the full output count, and a matching stack with at
    /// least the required count for every recipe input; e.g. a recipe needing 3 ore fails with 2
    /// ore held, or with no ore stack at all.
    /// </summary>
    private bool CanBuild(SmeltPair targetSmelt)
    {
        if (targetSmelt == null)
        {
            return false;
        }

        var outputCount = targetSmelt.outputCounts[0];
        var outputItem = targetSmelt.outputs[0];

        // no room to build if no room in output
        if (inputOutput.outputs[0].Accepting(new InventoryItem(outputItem), outputCount, true) < outputCount)
        {
            return false;
        }

        // no room to build if we don't have the materials for the input
        var currentInputs = inputOutput.inputs;
        var targetInputs = targetSmelt.inputs;
        for(int k = 0; k < targetInputs.Length; k++)
        {
            var i = targetInputs[k];
            var foundItemMatch = false;

            // Every stack of the matching type is checked, so one short stack fails the recipe
            // even if another stack holds enough.
            for(int j = 0; j < currentInputs.Count; j++)
            {
                if(currentInputs[j].item.item != null && currentInputs[j].item.item.type == i.type)
                {
                    if(targetSmelt.inputCounts[k] > currentInputs[j].Count())
                    {
                        return false;
                    }

                    foundItemMatch = true;
                }
            }

            if(!foundItemMatch)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the first recipe Search finds for the current inputs, or null when none match.
    /// </summary>
    private SmeltPair GetPossibleItem()
    {
        var possibleItems = SmeltPair.Search(inputOutput.inputs, emulatingSmelter == null ? item : emulatingSmelter);
        if (possibleItems.Count < 1)
        {
            return null;
        }
        return possibleItems[0];
    }

    private void SetProductionTo(SmeltPair smeltPair)
    {
        producing = smeltPair;
    }

    /// <summary>
    /// Adds the scaled fraction of the tick interval since the last tick, so the bar moves between
    /// ticks: progress 3, half an interval, speed 1 and smeltTime 10 give 0.35. Returns 1 when
    /// idle.
    /// </summary>
    public float ProductionPercentage()
    {
        if(working)
        {
            float percent = manager.time - manager.lastTick;
            percent /= WorldController.tickInterval;
            float pp =  (progress + percent * productionSpeed) / producing.smeltTime;
            return pp;
        }
        else
        {
            return 1f;
        }
    }

    public override void Process()
    {
        if (inputOutput == null)
        {
            return;
        }

        // A running cycle only counts up; its inputs were already taken when it started.
        if(working)
        {
            progress += productionSpeed;

            if(progress >= producing.smeltTime)
            {
                var itemManufacured = producing.outputs[0];
                var targetCount = producing.outputCounts[0];

                // Records in the save the first time this output item is made.
                var save = manager.GetSave();
                if (!save.ItemBuilt(itemManufacured))
                {
                    save.SetBuilt(itemManufacured);
                }

                inputOutput.outputs[0].Push(new InventoryItem(itemManufacured), targetCount, true);

                progress = 0;
                working = false;

                // send soft notification state
                if(subscription != null)
                {
                    // SetKey calls on the subscription are made under a lock on it, here and in
                    // Update.
                    lock(subscription)
                    {
                        // The viewer treats this key as its stop-noise signal.
                        subscription.SetKey("sm_ns", true, false);
                    }
                }
            }
        }
        else
        {
            lastChecked = GetPossibleItem();

            // A new recipe rebuilds the inventory; the same recipe as last time keeps the current
            // one.
            if(lastChecked != lastSmelted && lastChecked != null)
            {
                // e.g. inputs needing 3 and 5 give 5, passed on doubled as 10.
                var maxInputRequired = 0;

                for(int i = 0; i < lastChecked.inputCounts.Length; i++)
                {
                    maxInputRequired = MathHelper.max(maxInputRequired, lastChecked.inputCounts[i]);
                }

                var oldInventory = inputOutput;

                inputOutput = new SmelterInventory(
                    lastChecked.inputs.Length,
                    lastChecked.outputs.Length,
                    maxInputRequired * 2,
                    lastChecked.outputCounts[0]);

                // The output slot is fixed to the recipe's first output item.
                inputOutput.outputs[0].item = lastChecked.outputs[0].inventoryItem;
                inputOutput.outputs[0].LockItem();

                // Moves what the old inventory held into the new one, then points the base field
                // at it as well.
                oldInventory.PushToInventory(inputOutput);
                inventory = inputOutput;

                lastSmelted = lastChecked;

                inventoryReset = true;

                // The new inventory is not yet attached to the current view, so it is attached
                // here.
                if (subscription != null)
                {
                    inputOutput.SetSubscription(subscription);
                }
            }

            // CanBuild is false for null, so a smelter with no matching recipe stays idle.
            if(CanBuild(lastChecked))
            {
                progress = 0;
                producing = lastChecked;
                working = true;

                // send soft notification state
                if (subscription != null)
                {
                    lock (subscription)
                    {
                        subscription.SetKey("sm_nm", true, false);
                    }
                }

                // Takes each input stack's required amount at cycle start, as SmeltRequired
                // reports for that stack's item.
                for(int i = 0; i < inputOutput.inputs.Count; i++)
                {
                    var item = inputOutput.inputs[i].item.item;
                    inputOutput.inputs[i].Pop(producing.SmeltRequired(item), true);
                }
            }
        }
    }

    /// <summary>
    /// Besides wiring the inventory, asks the manager to call Update so progress is published while
    /// viewed; ClearSubscription undoes both.
    /// </summary>
    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);

        inputOutput.SetSubscription(subscription);

        manager.RequestUpdate(this);
    }

    public override void ClearSubscription()
    {
        base.ClearSubscription();

        inputOutput.ClearSubscription();

        manager.UnrequestUpdate(this);
    }

    /// <summary>
    /// dt is unused; progress comes from manager time through ProductionPercentage.
    /// </summary>
    public void Update(float dt)
    {
        if (subscription != null)
        {
            lock (subscription)
            {
                subscription.SetKey("sm_p", ProductionPercentage(), false);
            }
        }
    }
}
