/*
 * Runs the base station of a roaming pickup robot. When first built it spawns the robot and links
 * the two through each other's IDs, and it keeps a crate inventory that the robot unloads into. It
 * publishes the chosen item filter, the robot link and the driving inputs through its view
 * subscription. Driving requests are passed on to the robot, and the robot's latest control vector
 * is echoed back as wheel and throttle values for the viewer.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(UnbuilderParameters))]
public class Unbuilder : FreeMovementNode, IInteractable, IDrivable
{
	public Unbuilder(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
	{
	}

	public override void OnBuild(Dictionary<string, object> data)
	{
		base.OnBuild(data);
		// The world-space connection point is fixed here from the build position and rotation, so
		// moving the node later does not update it.
		UnbuilderParameters unbuilderParameters = this.item.buildParameters as UnbuilderParameters;
		this.connectionOffset = this.GetPos() + this.GetRotation() * unbuilderParameters.connectionOffset;
		// A saved crate is reused when the object is reloaded; a fresh crate is created only when
		// none was stored.
		this.crateInv = (data.ContainsKey("unbuilder_inventory") ? ((CrateInventory)data["unbuilder_inventory"]) : null);
		if (this.crateInv == null)
		{
			this.crateInv = new CrateInventory(10, 50);
		}
		if (data.ContainsKey("unbuilder_pickup"))
		{
			this.linkedPickup = (ulong)data["unbuilder_pickup"];
		}
		// Zero means no robot is linked yet. A new robot is spawned with this node's ID under
		// "robot_unbuilder", which the robot's OnLoad reads back, so each side can find the other.
		if (this.linkedPickup == 0UL)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary["robot_unbuilder"] = this.GetID();
			FreeObject freeObject = this.manager.AddNewFreeObject(unbuilderParameters.robotItem.type, this.GetPos(), this.GetRotation(), dictionary);
			this.linkedPickup = freeObject.GetID();
		}
		if (data.ContainsKey("unbuilder_filter"))
		{
			this.SetFilter((int)data["unbuilder_filter"]);
		}
		// The base inventory field is pointed at the same crate, so anything that reads the
		// generic inventory sees the robot's unloaded items.
		this.inventory = this.crateInv;
	}

	public override void OnSave(Dictionary<string, object> data)
	{
		base.OnSave(data);
		data["unbuilder_inventory"] = this.crateInv;
		data["unbuilder_filter"] = this.itemFilter;
		data["unbuilder_pickup"] = this.linkedPickup;
	}

	public override void SetSubscription(ViewSubscription subscription)
	{
		base.SetSubscription(subscription);
		this.crateInv.SetSubscription(subscription);
		subscription.SetKey("linkedDrivable", this.linkedPickup, false);
		subscription.SetKey("unbuilder_filter", this.itemFilter, false);
	}

	public override void ClearSubscription()
	{
		this.crateInv.ClearSubscription();
	}

	/// <summary>
	/// The robot runs its own update loop, so the base does nothing per tick.
	/// </summary>
	public override void Process()
	{
	}

	public override void OnDestroy(bool cull, ulong byObject)
	{
		base.OnDestroy(cull, byObject);
		// If something destroyed this node and a robot is linked, the robot's contents go to the
		// destroyer's inventory, but only when both the robot and byObject hold inventories.
		if (this.deletedBy > 0UL && this.linkedPickup > 0UL)
		{
			IInventoryHolder destroyer = this.manager.GetWorldObject(byObject) as IInventoryHolder;
			IInventoryHolder robot = this.manager.GetWorldObject(this.linkedPickup) as IInventoryHolder;
			if (destroyer != null && robot != null)
			{
				robot.GetInventory().PushToInventory(destroyer.GetInventory());
			}
		}
	}

	private void SetFilter(int newItem)
	{
		this.itemFilter = newItem;
		// Before a subscription exists, the filter is only stored; SetSubscription publishes it
		// later.
		if (this.subscription != null)
		{
			this.subscription.SetKey("unbuilder_filter", this.itemFilter, false);
		}
	}

	public void Interact(ulong player, PettingReader reader)
	{
		if (reader == null)
		{
			return;
		}
		int newFilter = reader.ReadInt32();
		// A zero filter is ignored, so a reader carrying 0 leaves the current filter unchanged.
		if (newFilter != 0)
		{
			this.SetFilter(newFilter);
		}
	}

	public void Drive(ulong player, List<ControlPacket> controlPackets)
	{
		WorldObject worldObject = this.manager.GetWorldObject(this.linkedPickup);
		if (worldObject != null)
		{
			// Driving at the base actually steers the robot. Its control vector x and y are then
			// mirrored as "unbuilder_wheelDelta" and "unbuilder_throttle".
			UnbuilderRobot unbuilderRobot = worldObject as UnbuilderRobot;
			unbuilderRobot.Drive(player, controlPackets);
			if (this.subscription != null)
			{
				this.wheelDelta.value = unbuilderRobot.playerControlVector.x;
				this.subscription.SetKey("unbuilder_wheelDelta", this.wheelDelta, false);
				this.driveValue.value = unbuilderRobot.playerControlVector.y;
				this.subscription.SetKey("unbuilder_throttle", this.driveValue, false);
			}
		}
	}

	public CrateInventory crateInv;

	/// <summary>
	/// -1 means no filter; the robot skips pickups while the filter is -1.
	/// </summary>
	public int itemFilter = -1;

	public v3 connectionOffset;

	public ulong linkedPickup;

	public const string SKEY_Filter = "unbuilder_filter";

	public const string invStr = "unbuilder_inventory";

	public const string filterStr = "unbuilder_filter";

	public const string linkedPickupStr = "unbuilder_pickup";

	/// <summary>
	/// Boxed values are reused for each publish rather than allocated per call.
	/// </summary>
	private MBox<float> wheelDelta = new MBox<float>(0f);

	private MBox<float> driveValue = new MBox<float>(0f);
}
