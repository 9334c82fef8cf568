/*
 * Runs a world object that either pets nearby interactable objects on its own or moves under a
 * player's controls. Update refreshes a fixed buffer of nearby candidates, pets automatically when
 * not driven, applies steering while driven, drops control after a timeout and fires the delayed
 * Interact calls. Drive feeds control packets in. State that viewers need is published as
 * subscription keys holding MBox values.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(IndustrialPetterParameters))]
public class IndustrialPetter : FreeObject, IDrivable, IUpdateRequester
{
	public const string SKEY_PlayerDriven = "industrialPetter_playerDriven";

	public const string SKEY_PlayerMoving = "industrialPetter_playerMoving";

	public const string SKEY_LastPetted = "industrialPetter_lastPetted";

	private MBox<float> lastPet = new MBox<float>(0f);

	private MBox<bool> playerDriven = new MBox<bool>(false);

	private MBox<bool> playerMoving = new MBox<bool>(false);

	private GroundBasedMovementUtility movementUtil;

	private IndustrialPetterParameters petterParameters;

	private float lastPetCheck;

	private WorldObject[] nearbyPets;

	private System.Func<WorldObject, bool> filterFunc;

	private float nextPetTiming;

	private float lastDriveTime;

	public v2 playerControlVector;

	public IndustrialPetter(ulong id, WorldManager manager, int itemType)
		: base(id, manager, itemType)
	{
	}

	public override void OnBuild(Dictionary<string, object> data)
	{
		base.OnBuild(data);
		petterParameters = item.buildParameters as IndustrialPetterParameters;
		manager.RequestUpdate(this);
		// The first interact round is scheduled far ahead, so nothing fires until Pet schedules
		// one.
		nextPetTiming = manager.time + 200000f;
		movementUtil = new GroundBasedMovementUtility(manager, this);
		// Fixed twelve-slot buffer filled by GetNearbyObjects; both scanning loops stop at the
		// first null entry.
		nearbyPets = new WorldObject[12];
		filterFunc = (WorldObject w) => w is IInteractable;
	}

	public void Update(float dt)
	{
		if (manager.time > lastPetCheck + petterParameters.petCheckInterval)
		{
			lastPetCheck = manager.time;
			// The search uses twice the petting range; the exact range test against current
			// positions is done later in Pet and in the interact loop.
			manager.GetNearbyObjects(GetPos(), petterParameters.pettingRange * 2f, filterFunc, nearbyPets);
		}
		if (!playerDriven.value && manager.time > lastPet.value + petterParameters.pettingInterval)
		{
			Pet();
		}
		// Movement waits until startup plus cooldown time has passed since the last pet; with 0.5
		// and 1.0, steering is blocked for 1.5 time units.
		if (playerDriven.value && lastPet.value < manager.time - (petterParameters.pettingStartupTime + petterParameters.pettingCooldownTime))
		{
			// The turn is turnSpeed times x times dt degrees about up; for example, 90, 1 and 0.02
			// give 1.8 degrees.
			quat rot = GetRotation() * Quaternion.AngleAxis(dt * playerControlVector.x * petterParameters.turnSpeed, Vector3.up);
			SetRot(rot, false);
			v3 step = GetRotation() * v3.forward * petterParameters.moveSpeed * dt * playerControlVector.y;
			v3 target = GetPos() + step;
			v3 moved = movementUtil.CollisionMove(GetPos(), target, dt);
			playerMoving.value = step.magnitude > 0f;
			if (subscription != null)
			{
				subscription.SetKey("industrialPetter_playerMoving", playerMoving, false);
			}
			SetPos(new v3(moved.x, TetraConstruct.HeightFuncSafe(moved), moved.z), false, false);
		}
		// With no Drive call for playerControlTimeout, control reverts to automatic petting; this
		// branch repeats on every update after the timeout.
		if (manager.time > lastDriveTime + petterParameters.playerControlTimeout)
		{
			playerMoving.value = false;
			SetDriven(val: false);
		}
		if (!(manager.time > nextPetTiming))
		{
			return;
		}
		// After one round of Interact calls, the next round is pushed 20000 ahead, so another
		// round needs a new Pet call to reschedule it.
		nextPetTiming = manager.time + 20000f;
		for (int i = 0; i < nearbyPets.Length; i++)
		{
			if (nearbyPets[i] == null)
			{
				break;
			}
			if (!nearbyPets[i].destroyedOrDisconnected && (nearbyPets[i].GetPos() - GetPos()).sqrMagnitude < petterParameters.pettingRange * petterParameters.pettingRange)
			{
				(nearbyPets[i] as IInteractable).Interact(id, null);
			}
		}
	}

	private void Pet(bool force = false)
	{
		// A forced pet records lastPet and schedules interacts even when no candidate is in range.
		bool inRange = force;
		for (int i = 0; i < nearbyPets.Length; i++)
		{
			if (nearbyPets[i] == null)
			{
				break;
			}
			if (!nearbyPets[i].destroyedOrDisconnected && (nearbyPets[i].GetPos() - GetPos()).sqrMagnitude < petterParameters.pettingRange * petterParameters.pettingRange)
			{
				inRange = true;
			}
		}
		if (inRange)
		{
			lastPet.value = manager.time;
			if (subscription != null)
			{
				subscription.SetKey("industrialPetter_lastPetted", lastPet, false);
			}
			// Interact calls come pettingStartupTime after the pet action, not at once.
			nextPetTiming = manager.time + petterParameters.pettingStartupTime;
		}
	}

	private void SetDriven(bool val)
	{
		playerDriven.value = val;
		if (subscription != null)
		{
			subscription.SetKey("industrialPetter_playerDriven", playerDriven, false);
		}
	}

	public void Drive(ulong player, List<ControlPacket> controlPackets)
	{
		lastDriveTime = manager.time;
		SetDriven(val: true);
		for (int i = 0; i < controlPackets.Count; i++)
		{
			switch (controlPackets[i].type)
			{
			case ControlType.MoveForward:
				playerControlVector.y = controlPackets[i].val;
				break;
			case ControlType.MoveRight:
				playerControlVector.x = controlPackets[i].val;
				break;
			case ControlType.Interact:
				// Only a value of exactly 1 forces a pet; MoveForward and MoveRight values stay in
				// playerControlVector until another packet changes them.
				if (controlPackets[i].val == 1f)
				{
					Pet(force: true);
				}
				break;
			}
		}
	}
}
