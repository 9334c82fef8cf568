using System.Collections.Generic;

/// <summary>
/// A storage box: a movement node whose inventory is a CrateInventory sized by its
/// CrateParameters, so pipes fill and empty it. Boxes stack: one built on top of another records
/// its tier in "crateStack" (the parent's tier plus one), and the parent keeps the stack point it
/// sits on as a monitor connection, so that point counts as taken (IndexConnected).
/// </summary>
[DataDefinition(typeof(CrateParameters))]
public class Crate : FreeMovementNode, IStackable
{
    private CrateInventory crateInv;
    private int stack;

    /// <summary>
    /// The tier key, shared with BoxViewer and with WorldManager's stack builds.
    /// </summary>
    public const string CrateStackKey = "crateStack";
    private const string invStr = "crate_inventory";

    public Crate(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
    }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);

        CrateParameters parameters = item.buildParameters as CrateParameters;
        int numStacks = parameters != null ? parameters.numStacks : 1;
        int stackSize = parameters != null ? parameters.stackSize : 100;

        crateInv = data.ContainsKey(invStr) ? data[invStr] as CrateInventory : null;
        if (crateInv == null || crateInv.stacks == null)
        {
            crateInv = new CrateInventory(numStacks, stackSize);
        }
        else if (crateInv.stacks.Count != numStacks)
        {
            // A save made with another stack count is moved into a crate of the current size.
            CrateInventory resized = new CrateInventory(numStacks, stackSize);
            crateInv.PushToInventory(resized);
            crateInv = resized;
        }
        inventory = crateInv;

        stack = data.ContainsKey(CrateStackKey) ? (int)data[CrateStackKey] : 0;
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);
        data[invStr] = crateInv;
        data[CrateStackKey] = stack;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        // The crate's stacks go out on this object's subscription, where CrateInspector reads them.
        crateInv.SetSubscription(subscription);
        subscription.SetKey(CrateStackKey, stack, false);
    }

    public override void ClearSubscription()
    {
        base.ClearSubscription();
        crateInv.ClearSubscription();
    }

    public int GetStack()
    {
        return stack;
    }
}
