/// <summary>
/// Exports items into the save's shared exported-items inventory and turns them into research. Each
/// Process call grants the required research of every exported item. When the save's current
/// research target is affordable, it pays the build requirements from that inventory, grants the
/// research and its reward items, and clears the target. It then publishes the research id as a
/// launch for the viewer. The last constructed elevator is kept statically so Upgrade can replace
/// it with its upgrade item.
/// </summary>
[DataDefinition(typeof(SpaceElevatorParameters))]
public class SpaceElevator : FreeMovementNode
{
    public UnboundedInventory unboundedInventory;

    public int launchStart = 0;

    public SpaceElevatorParameters parameters { get; private set; } = null;

    private ResearchNode currentResearch = null;

    private Item elevatorUpgrade;

    private const string offsetStr = "elevator_launchOffset";
    private const string researchIDStr = "elevator_researchID";
    private const string invStr = "elevator_inventory";

    /// <summary>
    /// Overwritten by each new instance; Upgrade acts on whichever elevator was constructed last.
    /// </summary>
    private static SpaceElevator elevator = null;

    private readonly MBox<int> launchIndex = new MBox<int>(0);

    public SpaceElevator(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
        elevator = this;
    }

    static public void Upgrade()
    {
        elevator.manager.DestroyObject(elevator.GetID(), 0);
        elevator.manager.AddNewFreeObject(elevator.elevatorUpgrade.type, elevator.GetPos(), elevator.GetRotation(), null);
    }

    public override void OnBuild(System.Collections.Generic.Dictionary<string, object> data)
    {
        base.OnBuild(data);

        parameters = item.buildParameters as SpaceElevatorParameters;
        elevatorUpgrade = parameters.elevatorUpgrade;

        // The inventory lives in the save rather than on this node, so an upgraded elevator sees
        // the same exported items.
        inventory = manager.GetSave().exportedItemsInventory;
        unboundedInventory = manager.GetSave().exportedItemsInventory;

        if(data.ContainsKey(offsetStr))
        {
            // Saved as ticks since launch start, which keeps the elapsed ticks whatever tick the
            // world loads at: an offset of 300 loaded at tick 0 gives launchStart -300.
            launchStart = manager.tick - (int)data[offsetStr];
        }

        if(data.ContainsKey(researchIDStr))
        {
            currentResearch = ItemDatabase.singleton.ResearchSearch((int)data[researchIDStr]);
        }
    }

    public override void OnSave(System.Collections.Generic.Dictionary<string, object> data)
    {
        base.OnSave(data);

        data[offsetStr] = manager.tick - launchStart;
        data[researchIDStr] = currentResearch == null ? -1 : currentResearch.id;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
    }

    public void SetResearch(ResearchNode node)
    {
        currentResearch = node;

        if(subscription != null)
        {
            subscription.SetKey(SpaceElevatorUI.ElevatorResearch, currentResearch == null ? -1 : currentResearch.id, false);
        }
    }

    public ResearchNode CurrentResearch()
    {
        return currentResearch;
    }

    public override void OnPush(InventoryItem item, int count, bool automated)
    {
        var save = manager.GetSave();
        // Save flags marking that something, and something other than a pet, has been exported.
        save.SetKey("ElevatorExported", "1");
        if(item.category != ItemCategory.Pet)
        {
            save.SetKey("NonPetExported", "1");
        }
    }

    public override void Process()
    {
        var save = manager.GetSave();
        var purchasingResearch = save.currentResearchTarget;

        if(save.HasEnoughForResearchPuchase(ItemDatabase.singleton.firstResearch))
        {
            save.SetKey("CanPurchaseFirstTech", "1");
        }

        var itemsInCrate = unboundedInventory.stacks;

        // Exporting any item unlocks its own required research.
        foreach(var i in itemsInCrate)
        {
            var item = i.item.item;

            if(!save.Researched(item.requiredResearch))
            {
                save.GiveResearch(item.requiredResearch);
            }
        }

        if(purchasingResearch != null && save.HasEnoughForResearchPuchase(purchasingResearch))
        {
            // Requirements are paid before the research is granted; buildItems and
            // buildRequirements are read by the same index.
            for(int i = 0; i < purchasingResearch.buildItems.Length; i++)
            {
                var count = purchasingResearch.buildRequirements[i];
                save.exportedItemsInventory.PopItem(purchasingResearch.buildItems[i].inventoryItem, count);
            }

            save.GiveResearch(purchasingResearch);

            if(purchasingResearch.giveItemOnPurchase != null)
            {
                for(int i = 0; i < purchasingResearch.giveItemOnPurchase.Length; i++)
                {
                    manager.GiveItemToAllPlayers(purchasingResearch.giveItemOnPurchase[i].inventoryItem, 1);
                }
            }

            save.SetCurrentResearchTarget(null);

            // The viewer starts a launch when this id differs from the last one it saw.
            launchIndex.value = purchasingResearch.id;

            if(subscription != null)
            {
                subscription.SetKey("ele_l", launchIndex, false);
            }
        }
    }
}
