/*
 * Turns crated items into world objects placed in a fan-shaped area in front of the machine. Each
 * Process call peeks at the crate inventory and picks a spot. If the placement is valid, it pops
 * one item and spawns its object tilted to the terrain. While Drive calls keep arriving within
 * controlResetTime, Update steers a control point clamped to 0..1 and publishes it to the view
 * subscription, and spawning waits for an Interact press. Otherwise items go to random spots.
 * OnBuild must run first, because it sets the parameters and the inventory that every other method
 * reads.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(BuilderParameters))]
public class Builder : FreeMovementNode, IDrivable, IUpdateRequester
{
    public CrateInventory crateInv;     // storage for the items we can build here

    BuilderParameters builderParameters;
    const string invStr = "builder_inventory";

    /// <summary>
    /// Manager time of the latest Drive call; control counts as active until controlResetTime has
    /// passed after it.
    /// </summary>
    float lastDriveTime;
    /// <summary>
    /// Control point in 0..1 on each axis (x across the build arc, y along its depth), handed to
    /// the subscription under the viewer's control-position key.
    /// </summary>
    MBox<v2> playerControl = new MBox<v2>(v2.zero);

    /// <summary>
    /// Latched by any positive Interact value and cleared when Process commits to a spawn attempt,
    /// even if the placement then fails.
    /// </summary>
    bool playerQueueLaunch;
    /// <summary>
    /// Latest move value per axis; it persists until a packet of the same type replaces it.
    /// </summary>
    v2 playerControlDelta;

    public Builder(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType) { }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        builderParameters = item.buildParameters as BuilderParameters;

        // A saved inventory is restored from the data; a missing or null entry falls back to a
        // fresh crate.
        crateInv = data.ContainsKey(invStr) ? (CrateInventory)data[invStr] : null;
        if(crateInv == null)
        {
            crateInv = new CrateInventory(1, 1);
        }

        manager.RequestUpdate(this);
        // The crate also serves as the node's general inventory, so both fields refer to one
        // object.
        inventory = crateInv;
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);
        data[invStr] = crateInv;
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        crateInv.SetSubscription(subscription);
        // Publishes the control point so BuilderViewer can turn its wheels from it.
        subscription.SetKey(BuilderViewer.SKEY_ControlPos, playerControl, false);
    }

    public override void ClearSubscription()
    {
        crateInv.ClearSubscription();
    }

    public override void Process()
    {
        // spawn item
        InventoryItem invItem = crateInv.PeekItem();
        // Nothing to build when the crate is empty or its top slot is unset.
        if(invItem == null || !invItem.set)
        {
            return;
        }

        // Get the manual build item
        Item itemToBuild = invItem.item.manualBuildItem == null ? invItem.item : invItem.item.manualBuildItem;

        bool canBuild = itemToBuild.prefab != null;
        bool isPlayerControlReset = manager.time < lastDriveTime + builderParameters.controlResetTime;
        // Worked cases: control active and Interact latched spawns at the controlled spot; control
        // active without Interact waits; control inactive spawns at a random spot on every call
        // that finds an item.
        bool wantsToSpawn = isPlayerControlReset && playerQueueLaunch || !isPlayerControlReset;

        if (canBuild && wantsToSpawn)
        {
            playerQueueLaunch = false;

            v3 newPos;
            if (isPlayerControlReset)
            {
                newPos = BuildPosControlled(GetPos(), GetRotation(), builderParameters.buildOffset, builderParameters.buildDistance, builderParameters.buildWidth, playerControl.value);
            }
            else
            {
                newPos = BuildPosRandom(GetPos(), GetRotation(), builderParameters.buildOffset, builderParameters.buildDistance, builderParameters.buildWidth);
            }

            // Only a valid placement consumes the item; otherwise it stays in the crate for a
            // later call.
            if (manager.ValidPlacement(itemToBuild, newPos, 0, !isPlayerControlReset))
            {
                crateInv.PopItem(invItem, 1);
                NoiseSample noise = TetraConstruct.HeightFuncSafeFull(newPos);
                // Crosses two tangents built from the terrain height derivative to get the surface
                // direction that the object's up axis is turned toward, before a random spin about
                // up.
                v3 cross1 = v3.cross(new v3(1, noise.derivative.x, 0), new v3(0, -noise.derivative.y, -1));
                Quaternion asUnity = Quaternion.FromToRotation(v3.up, cross1) * quat.AngleAxis((float)manager.random.NextDouble() * 2f * Mathf.PI, v3.up);
                FreeObject generatedFreeObj = manager.AddNewFreeObject(
                    itemToBuild.type,
                    newPos,
                    new quat(asUnity));
                generatedFreeObj.SetStartingPos(GetPos() + GetRotation() * builderParameters.buildOffset);

                // Newly built pets are put into a stunned state, either through SetStunned or
                // through a Stunned wait pushed onto the PetBrain stack, depending on
                // modelObjectType.
                if (itemToBuild.modelObjectType == "BasicPet")
                {
                    (generatedFreeObj as BasicPet).SetStunned(3);
                }
                else if (itemToBuild.modelObjectType == "PetBrain")
                {
                    (generatedFreeObj as PetBrain).AddAndClearStack((generatedFreeObj as PetBrain).WaitTime(3), false, false, 12, "Stunned");
                }
            }
        }

    }

    public static v3 BuildPosControlled(v3 startPos, quat rotation, v3 buildOffset, float buildDistance, float buildWidth, v2 playerControl)
    {
        // Only depth is stretched: control (0.5, 1) becomes target (0.5, 1.8), reaching 1.8 times
        // buildDistance beyond the offset radius.
        float multiplier = 1.8f;
        v2 controlWithOffset = new v2(playerControl.x, playerControl.y * multiplier);
        return BuildPosForNormalizedTargetPosition(startPos, rotation, buildOffset, buildDistance, buildWidth, controlWithOffset);
    }

    public v3 BuildPosRandom(v3 startPos, quat rotation, v3 buildOffset, float buildDistance, float buildWidth)
    {
        v2 randPos = new v2(manager.NextFloat(), manager.NextFloat());
        return BuildPosForNormalizedTargetPosition(startPos, rotation, buildOffset, buildDistance, buildWidth, randPos);
    }

    /// <summary>
    /// Maps a normalized target to a ground point on an arc around startPos. The x value picks an
    /// angle of (x - 0.5) * buildWidth degrees about the horizontal direction of the rotated
    /// offset, and y picks a radius between |buildOffset| and |buildOffset| + buildDistance.
    /// Example: buildWidth 90 and target (1, 0) give 45°, at radius |buildOffset|.
    /// </summary>
    public static v3 BuildPosForNormalizedTargetPosition(v3 startPos, quat rotation, v3 buildOffset, float buildDistance, float buildWidth, v2 buildTarget)
    {
        float buildOffsetX = buildOffset.magnitude;
        v3 startAngleRelativeToCore = rotation * buildOffset;
        // Dropping y keeps the arc horizontal whatever the machine's tilt.
        startAngleRelativeToCore.y = 0;
        startAngleRelativeToCore = startAngleRelativeToCore.normalized;
        v3 buildPos = startPos;

        float angleX = (buildTarget.x - 0.5f) * buildWidth;
        angleX *= Mathf.Deg2Rad;

        float buildDistanceZ = buildTarget.y * buildDistance + buildOffsetX;

        //We need to generate an initial value for the position along the player's "Forward" axis.
        v3 randPlaneStart = startAngleRelativeToCore;

        //We rotate around the local up axis uniformy.
        v3 buildPosShift = v3.cross(v3.up, startAngleRelativeToCore) * Mathf.Sin(angleX) * buildDistanceZ;

        //We do a rotation around the local "Forward" axis to curve "up" the nail.
        buildPosShift += randPlaneStart * Mathf.Cos(angleX) * buildDistanceZ;
        // The sideways axis is cross(up, forward), scaled by the sine of the angle, and the
        // forward part uses the cosine, so the shift always has length buildDistanceZ.
        buildPos += buildPosShift;

        buildPos.y = TetraConstruct.HeightFuncSafe(buildPos);
        return buildPos;
    }
    
    public void Update(float dt)
    {
        // apply player control while control packets are being heard
        if(manager.time < lastDriveTime + builderParameters.controlResetTime)
        {
            // Each axis moves by delta * dt * controlDelta and is then clamped; for example delta
            // 1, dt 0.1 and controlDelta.x 2 move x by 0.2.
            v2 newCtrl = playerControl.value;
            newCtrl.x += playerControlDelta.x * dt * builderParameters.controlDelta.x;
            newCtrl.y += playerControlDelta.y * dt * builderParameters.controlDelta.y;
            newCtrl.x = Mathf.Clamp01(newCtrl.x);
            newCtrl.y = Mathf.Clamp01(newCtrl.y);
            playerControl.value = newCtrl;

            if(subscription != null)
            {
                subscription.SetKey(BuilderViewer.SKEY_ControlPos, playerControl, false);
            }
        }
    }

    public void Drive(ulong player, List<ControlPacket> controlPackets)
    {
        // Any call, even one with no packets, keeps control active and so holds off random
        // spawning.
        lastDriveTime = manager.time;

        for (int i = 0; i < controlPackets.Count; i++)
        {
            switch (controlPackets[i].type)
            {
                case ControlType.MoveForward:
                    playerControlDelta.y = controlPackets[i].val;
                    break;
                case ControlType.MoveRight:
                    playerControlDelta.x = controlPackets[i].val;
                    break;
                case ControlType.Interact:
                    // The OR keeps an unconsumed press latched even if later packets in the same
                    // batch report a release.
                    playerQueueLaunch = playerQueueLaunch || controlPackets[i].val > 0;
                    break;
            }
        }
    }
}
