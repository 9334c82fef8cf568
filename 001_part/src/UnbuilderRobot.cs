/*
 * Runs a roaming collector robot as a three-state machine: Cleaning, Returning and Unloading. Each
 * state has setup, update and cleanup actions kept in dictionaries. While cleaning, the robot
 * wanders or is steered by a player, looks ahead for objects matching its base's filter and
 * destroys those in front of it. It heads home when full, or when its pickup timer runs out while
 * it holds something. At home it moves items into the base crate one at a time, then goes back to
 * cleaning. It publishes driving, sucking and beep timestamps for its viewer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(UnbuilderRobotParameters))]
public class UnbuilderRobot : FreeObject, IInventoryHolder, IUpdateRequester, IInteractable, IDrivable
{
	public UnbuilderRobot(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
	{
		this.setup = new Dictionary<UnbuilderRobot.State, Action>();
		this.cleanup = new Dictionary<UnbuilderRobot.State, Action>();
		this.update = new Dictionary<UnbuilderRobot.State, Action>();
		this.setup[UnbuilderRobot.State.Cleaning] = new Action(this.CleaningSetup);
		this.update[UnbuilderRobot.State.Cleaning] = new Action(this.CleaningUpdate);
		this.cleanup[UnbuilderRobot.State.Cleaning] = new Action(this.CleaningCleanup);
		this.setup[UnbuilderRobot.State.Unloading] = new Action(this.UnloadingSetup);
		this.update[UnbuilderRobot.State.Unloading] = new Action(this.UnloadingUpdate);
		this.cleanup[UnbuilderRobot.State.Unloading] = new Action(this.UnloadingCleanup);
		this.setup[UnbuilderRobot.State.Returning] = new Action(this.ReturningSetup);
		this.update[UnbuilderRobot.State.Returning] = new Action(this.ReturningUpdate);
		this.cleanup[UnbuilderRobot.State.Returning] = new Action(this.ReturningCleanup);
		this.senseFunc = new Func<WorldObject, bool>(this.ValidSense);
	}

	/// <summary>
	/// Runs the old state's cleanup before changing state and then the new state's setup. Skipping
	/// either step would leave items in the robot or stale timers.
	/// </summary>
	private void SwitchState(UnbuilderRobot.State newState)
	{
		this.cleanup[this.currentState]();
		this.currentState = newState;
		this.setup[newState]();
	}

	private void OnLoad(Dictionary<string, object> data)
	{
		this.crateInv = (data.ContainsKey("robot_inventory") ? ((CrateInventory)data["robot_inventory"]) : null);
		if (data.ContainsKey("robot_unbuilder"))
		{
			this.unbuilder = (ulong)data["robot_unbuilder"];
		}
	}

	public override void OnSave(Dictionary<string, object> data)
	{
		base.OnSave(data);
		data["robot_inventory"] = this.crateInv;
		data["robot_unbuilder"] = this.unbuilder;
	}

	public override void OnBuild(Dictionary<string, object> data)
	{
		base.OnBuild(data);
		UnbuilderRobotParameters unbuilderRobotParameters = this.item.buildParameters as UnbuilderRobotParameters;
		this.parameters = unbuilderRobotParameters;
		// Restores the saved inventory and the base link before the null check, so a reloaded
		// robot keeps its cargo.
		this.OnLoad(data);
		if (this.crateInv == null)
		{
			this.crateInv = new CrateInventory(1, unbuilderRobotParameters.maxInventory);
		}
		this.movementUtility = new GroundBasedMovementUtility(this.manager, this);
		// The base is ignored by movement, so the robot can drive onto its base's position when
		// returning.
		this.movementUtility.AddIgnoredObject(this.unbuilder);
		this.manager.RequestUpdate(this);
		this.scary = base.GetProperty<Scary>();
		this.SetScariness(0f);
	}

	public override void OnLoaded()
	{
		base.OnLoaded();
		// currentState starts as Cleaning, the enum's first value, so this first switch runs the
		// empty CleaningCleanup and then CleaningSetup.
		this.SwitchState(UnbuilderRobot.State.Cleaning);
	}

	public Inventory GetInventory()
	{
		return this.crateInv;
	}

	public void Update(float dt)
	{
		// The robot destroys itself with no destroyer (0) as soon as its base no longer resolves
		// to an Unbuilder.
		if (!(this.manager.GetWorldObject(this.unbuilder) is Unbuilder))
		{
			this.manager.DestroyObject(this.GetID(), 0UL);
			return;
		}
		this.dt = dt;
		// Scariness is cleared only after the window set by Beep has passed.
		if (this.manager.time > this.disableBeepTime)
		{
			this.SetScariness(0f);
		}
		this.update[this.currentState]();
	}

	private void UpdateSenses()
	{
		// Sensing runs at most once per visionInterval. It copies the base's current filter and
		// fills the fixed sensed buffer with objects that pass ValidSense.
		if (this.manager.time - this.lastSenseCheck > this.parameters.visionInterval)
		{
			Unbuilder unbuilder = this.manager.GetWorldObject(this.unbuilder) as Unbuilder;
			this.itemFilter = unbuilder.itemFilter;
			this.sensePos = this.GetPos();
			this.forward = this.GetRotation() * v3.forward;
			this.manager.GetNearbyObjects(this.sensePos, this.parameters.visionDistance, this.senseFunc, this.sensed);
		}
	}

	private bool ValidSense(WorldObject w)
	{
		// An object counts only if it matches the filter, lies in the forward half-space (positive
		// dot with the facing) and is not the robot itself.
		return w.item.type == this.itemFilter && v3.dot(w.GetPos() - this.sensePos, this.forward) > 0f && w != this;
	}

	private void CleaningUpdate()
	{
		Unbuilder unbuilder = this.manager.GetWorldObject(this.unbuilder) as Unbuilder;
		v3 pos = this.GetPos();
		// Once no drive input has come for the timeout, control goes back to automation, and
		// autonomous motion waits a further 0.5 s.
		if (this.playerDriven.value && this.manager.time - this.lastDriveTime > this.parameters.returnToAutomationAfterDrivingTimeout)
		{
			this.playerDriven.value = false;
			this.startDrivingTime = this.manager.time + 0.5f;
			if (this.subscription != null)
			{
				this.subscription.SetKey("unbuilder_driven", this.playerDriven, false);
			}
		}
		if (!this.playerDriven.value && this.manager.time > this.startDrivingTime)
		{
			v3 target;
			quat rot;
			this.movementUtility.MoveForward(pos, this.direction, this.parameters.moveSpeed, this.dt, out target, out rot);
			this.SetPos(this.movementUtility.CollisionMove(pos, target, this.dt), false, false);
			this.SetRot(rot, false);
			this.UpdateSenses();
			pos = this.GetPos();
			this.remainingMoveTime -= this.dt;
			this.remainingPickupTime -= this.dt;
			v3 basePos = unbuilder.GetPos();
			// A new target is picked only when there is none or the current one is deleted, and at
			// most once per pickupChoiceInterval. Among sensed objects within maxDistance of the
			// base, the one nearest the robot wins.
			if (this.closest == null || this.closest.deleteFlag)
			{
				if (this.manager.time > this.lastClosestChoice + this.parameters.pickupChoiceInterval)
				{
					this.closest = null;
					float maxDistanceSqr = this.parameters.maxDistance * this.parameters.maxDistance;
					float closestDistanceSqr = float.PositiveInfinity;
					for (int i = 0; i < this.sensed.Length; i++)
					{
						if (this.sensed[i] != null && !this.sensed[i].deleteFlag)
						{
							v3 sensedPos = this.sensed[i].GetPos();
							float distanceSqr = (sensedPos - pos).sqrMagnitude;
							float baseDistanceSqr = (basePos - sensedPos).sqrMagnitude;
							if (distanceSqr < closestDistanceSqr && baseDistanceSqr < maxDistanceSqr)
							{
								closestDistanceSqr = distanceSqr;
								this.closest = this.sensed[i];
							}
						}
					}
				}
			}
			float sqrMagnitude = (unbuilder.GetPos() - pos).sqrMagnitude;
			bool moveTimeUp = this.remainingMoveTime < 0f;
			// The out-of-range turn is allowed only when remainingMoveTime is below
			// 1.8·maxDistance/moveSpeed. For example, with maxDistance 10 and moveSpeed 2 the
			// threshold is 9 s, and a turn resets the timer to 2·10/2 = 10 s, so the next turn
			// comes after about 1 s if the robot is still out of range.
			bool tooFar = sqrMagnitude > this.parameters.maxDistance * this.parameters.maxDistance && this.remainingMoveTime < this.parameters.maxDistance * 1.8f / this.parameters.moveSpeed;
			if ((moveTimeUp && this.closest == null) | tooFar)
			{
				int degrees = (this.manager.NextFloat() > 0f) ? -140 : 140;
				this.direction = quat.AngleAxis((float)degrees, v3.up) * this.direction;
				this.remainingMoveTime = this.parameters.maxDistance * 2f / this.parameters.moveSpeed;
			}
			else if (this.closest != null)
			{
				this.direction = (this.closest.GetPos() - pos).normalized;
			}
			bool pickupTimeUp = this.remainingPickupTime < 0f;
			Item item = ItemDatabase.singleton.ItemFromType(unbuilder.itemFilter);
			// Full means the crate accepts 0 more of the filter item. With no valid filter item,
			// full stays false.
			bool full = item != null && this.crateInv.AcceptingItem(item.inventoryItem, 1, true) == 0;
			bool empty = this.crateInv.PeekItem(true) == null;
			// The robot returns when the pickup time is up and it holds something, or at once when
			// it is full.
			if ((pickupTimeUp && !empty) | full)
			{
				this.SwitchState(UnbuilderRobot.State.Returning);
			}
		}
		else
		{
			// Manual mode turns by x scaled by manualTurnRate. Forward uses 2.2× moveSpeed and
			// reverse 1.2×; with moveSpeed 3, y = 1 gives 6.6 and y = -1 gives -3.6.
			this.direction = quat.AngleAxis(this.playerControlVector.x * this.parameters.manualTurnRate * this.dt, v3.up) * this.direction;
			this.direction = this.direction.normalized;
			float speed;
			if (this.playerControlVector.y > 0f)
			{
				speed = this.parameters.moveSpeed * this.playerControlVector.y * 2.2f;
			}
			else
			{
				speed = this.parameters.moveSpeed * this.playerControlVector.y * 1.2f;
			}
			v3 manualTarget;
			quat manualRot;
			this.movementUtility.MoveForward(pos, this.direction, speed, this.dt, out manualTarget, out manualRot);
			this.SetPos(this.movementUtility.CollisionMove(pos, manualTarget, this.dt), false, false);
			this.SetRot(manualRot, false);
		}
		// The pickup check runs in both automatic and manual driving, at most once per
		// pickupCheckInterval.
		if (this.manager.time - this.lastPickupCheck > this.parameters.pickupCheckInterval)
		{
			this.lastPickupCheck = this.manager.time;
			if (unbuilder.itemFilter != -1)
			{
				v3 worldPoint = this.GetPos();
				worldPoint += this.GetRotation() * v3.forward * this.parameters.pickupForwardDistance;
				// The probe point is pickupForwardDistance ahead, dropped to terrain height, and
				// matching objects are gathered within pickupRadius of it.
				worldPoint.y = TetraConstruct.HeightFuncSafe(worldPoint);
				List<WorldObject> nearbyObjects = this.manager.GetNearbyObjects(worldPoint, this.parameters.pickupRadius, (WorldObject v) => v.item.type == unbuilder.itemFilter);
				for (int j = 0; j < nearbyObjects.Count; j++)
				{
					PetBox petBox = nearbyObjects[j] as PetBox;
					// A PetBox is taken only if it holds a pet and a Vegetable only if it is
					// harvestable. Other matching objects are always taken.
					if (petBox == null || petBox.HasPet())
					{
						Vegetable vegetable = nearbyObjects[j] as Vegetable;
						if (vegetable == null || vegetable.Harvestable())
						{
							nearbyObjects[j].viewerDestructionHandled = true;
							ViewSubscription currentSubscription = nearbyObjects[j].GetCurrentSubscription();
							if (currentSubscription != null)
							{
								// Publishing "URSP" with the robot's ID on the victim's
								// subscription, with viewer destruction marked as handled, lets
								// the victim's viewer play its own removal.
								currentSubscription.SetKey("URSP", this.GetID(), false);
							}
							this.manager.DestroyObject(nearbyObjects[j].GetID(), this.GetID());
							this.lastSenseCheck = this.manager.time;
							// Backdating lastClosestChoice by a full interval allows a new target
							// to be chosen on the next tick after a pickup.
							this.lastClosestChoice = this.manager.time - this.parameters.pickupChoiceInterval;
							this.lastSucking.value = this.manager.time;
							if (this.subscription != null)
							{
								this.subscription.SetKey("unbuilder_isSucking", this.lastSucking, false);
							}
						}
					}
				}
			}
		}
	}

	private void CleaningSetup()
	{
		// Each cleaning run restarts the pickup timer and sets off along the base's facing.
		this.remainingPickupTime = this.parameters.returnToBaseInterval;
		Unbuilder unbuilder = this.manager.GetWorldObject(this.unbuilder) as Unbuilder;
		if (unbuilder != null)
		{
			this.direction = unbuilder.GetRotation() * v3.forward;
		}
	}

	private void CleaningCleanup()
	{
	}

	private void UnloadingUpdate()
	{
		// One item moves per unloadingTime/maxInventory; unloadingTime 5 and maxInventory 10 move
		// one every 0.5 s.
		float unloadInterval = this.parameters.unloadingTime / (float)this.parameters.maxInventory;
		if (this.manager.time - this.lastUnload > unloadInterval)
		{
			InventoryItem item = this.crateInv.PopItem(true);
			Unbuilder unbuilder = this.manager.GetWorldObject(this.unbuilder) as Unbuilder;
			if (item != null)
			{
				unbuilder.crateInv.PushItem(item, 1, true);
			}
			this.lastUnload = this.manager.time;
		}
		if (this.manager.time - this.unloadingStartTime > this.parameters.unloadingTime)
		{
			// Leaving after unloadingTime triggers UnloadingCleanup, which pushes whatever is left
			// into the base crate in one go.
			this.SwitchState(UnbuilderRobot.State.Cleaning);
		}
	}

	private void UnloadingSetup()
	{
		this.unloadingStartTime = this.manager.time;
	}

	private void UnloadingCleanup()
	{
		Unbuilder unbuilder = this.manager.GetWorldObject(this.unbuilder) as Unbuilder;
		this.crateInv.PushToInventory(unbuilder.crateInv);
	}

	private void ReturningUpdate()
	{
		Unbuilder unbuilder = this.manager.GetWorldObject(this.unbuilder) as Unbuilder;
		v3 pos = this.GetPos();
		v3 toUnbuilder = unbuilder.GetPos() - pos;
		v3 newPos;
		quat rot;
		// Returning moves straight toward the base without CollisionMove. It arrives within 0.1
		// units (squared distance 0.01).
		this.movementUtility.MoveForward(pos, toUnbuilder.normalized, this.parameters.moveSpeed, this.dt, out newPos, out rot);
		this.SetPos(newPos, false, false);
		this.SetRot(rot, false);
		if ((newPos - unbuilder.GetPos()).sqrMagnitude < 0.01f)
		{
			this.SwitchState(UnbuilderRobot.State.Unloading);
		}
	}

	private void ReturningSetup()
	{
	}

	private void ReturningCleanup()
	{
	}

	public void Interact(ulong player, PettingReader reader)
	{
		this.Beep();
	}

	private void Beep()
	{
		this.SetScariness(this.parameters.beepScariness);
		this.disableBeepTime = this.manager.time + this.parameters.scarinessTime;
		this.lastBeeped.value = this.manager.time;
		if (this.subscription != null)
		{
			this.subscription.SetKey("unbuilder_beeped", this.lastBeeped, false);
		}
	}

	private void SetScariness(float amount)
	{
		if (this.scary != null)
		{
			this.scary.scariness = amount;
		}
	}

	public void Drive(ulong player, List<ControlPacket> controlPackets)
	{
		// Each drive call renews lastDriveTime, which CleaningUpdate uses to decide when
		// automation takes over again.
		this.lastDriveTime = this.manager.time;
		this.playerDriven.value = true;
		if (this.subscription != null)
		{
			this.subscription.SetKey("unbuilder_driven", this.playerDriven, false);
		}
		for (int i = 0; i < controlPackets.Count; i++)
		{
			switch (controlPackets[i].type)
			{
			case ControlType.MoveForward:
				// Control values stay in playerControlVector until a later packet overwrites them.
				this.playerControlVector.y = controlPackets[i].val;
				break;
			case ControlType.MoveRight:
				this.playerControlVector.x = controlPackets[i].val;
				break;
			case ControlType.Interact:
				// Only an Interact value of exactly 1 beeps.
				if (controlPackets[i].val == 1f)
				{
					this.Beep();
				}
				break;
			}
		}
	}

	private UnbuilderRobot.State currentState;

	private Dictionary<UnbuilderRobot.State, Action> setup;

	private Dictionary<UnbuilderRobot.State, Action> cleanup;

	private Dictionary<UnbuilderRobot.State, Action> update;

	public CrateInventory crateInv;

	private UnbuilderRobotParameters parameters;

	private ulong unbuilder;

	private GroundBasedMovementUtility movementUtility;

	public const string invStr = "robot_inventory";

	public const string linkedUnbuilder = "robot_unbuilder";

	private float lastSenseCheck;

	private v3 forward;

	private v3 sensePos;

	private int itemFilter;

	/// <summary>
	/// A fixed 50-slot buffer is filled by GetNearbyObjects, and null entries are skipped when
	/// choosing.
	/// </summary>
	private WorldObject[] sensed = new WorldObject[50];

	private Func<WorldObject, bool> senseFunc;

	private float lastPickupCheck;

	private float remainingMoveTime;

	private float remainingPickupTime;

	private float startDrivingTime;

	private MBox<bool> playerDriven = new MBox<bool>(false);

	private float lastClosestChoice;

	private MBox<float> lastSucking = new MBox<float>(0f);

	private v3 direction;

	private float dt;

	private WorldObject closest;

	private float unloadingStartTime;

	private float lastUnload;

	private MBox<float> lastBeeped = new MBox<float>(0f);

	private float disableBeepTime;

	private float lastDriveTime;

	private Scary scary;

	/// <summary>
	/// Public so the base's Drive can read it back.
	/// </summary>
	public v2 playerControlVector;

	private enum State
	{
		Cleaning,
		Returning,
		Unloading
	}
}
