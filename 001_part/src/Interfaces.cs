/*
 * Collects small contracts shared by gameplay, networking and view code, plus a few enums. Network
 * code moves raw MemoryStream packets: packets go either to the server or to one GameClient, and
 * registered INetworkPacketResponder objects receive packets through ProcessPacket. View objects
 * bind to a ViewSubscription, and dirty requests record keyed values against a subscription.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public interface IInteractable
{
    void Interact(ulong playerID, PettingReader reader);
}
public interface IToolPreview
{
    void BeginPreviewInteraction();
    void StopPreviewInteraction();
}
public interface IToolSettings
{
    GameObject GetPrefab();
}
public interface IStackable
{
    int GetStack();
}
/// <summary>
/// Represents something that can interact with an IInteractable
/// </summary>
public interface IInteractPrediction
{
    void InteractPrediction(ViewSubscription other);
}
/// <summary>
/// Data that represents an entire map node
/// </summary>
public interface IMapNodeData
{
    void AddNodeData(Dictionary<string, object> tuples);
    void GetNodeData(Dictionary<string, object> tuples);
}

public interface IDirtyable
{
    bool IsDirty();
    void Clean();
}

public interface IDirtyRequest
{
    /// <summary>
    /// The last flag defaults to false, so four-argument calls get the default handling;
    /// saveSubscription and the flag are both bools, so their order at call sites matters.
    /// </summary>
    void AddToDirtyList(ViewSubscription subscription, int key, object val, bool saveSubscription, bool forceEvenIfSubscriptionIsNotDirty = false);
}

public interface IViewObject
{
    void SetSubscription(ViewSubscription subscription);
    void ResetView();
    void UpdateView();
}

public interface INetworkInterface
{
    void SendPacketToServer(MemoryStream stream);
    void SendPacketToClient(GameClient client, MemoryStream stream);
    void RegisterResponder(INetworkPacketResponder responder);
}

public interface INetworkPacketResponder
{
    void ProcessPacket(MemoryStream packet);
}

public interface Damageable
{
    void Damage(int amount);
}

public interface IFearResponse
{
    /// <summary>
    /// Returns an IEnumerator, so the response is a stepwise sequence run by its consumer, and
    /// GetPriority lets a caller rank competing responses.
    /// </summary>
    IEnumerator GetResponse(v3 pos);
    float GetPriority();
}

public interface IInvestigateResponse
{
    IEnumerator GetResponse(v3 pos);
    float InvestigatePriority();
}

public interface IHearingRequester
{
    void NewSoundHeard(HearingSense.SoundType type, v3 pos, float volume);
}

public interface IInventoryHolder
{
    Inventory GetInventory();
}

public interface IDrivableControls
{
    void StartDriving(ulong player);
    void StopDriving();
}

public interface IDrivable
{
    /// <summary>
    /// Takes a whole batch of ControlPacket entries per call, each pairing an action with a float
    /// value.
    /// </summary>
    void Drive(ulong player, List<ControlPacket> controlPackets);
}

public interface IVRTool
{
    void Attach(VRPlayerInteraction.HandVRStateInfo hand);
    void Detach();
    bool CapturingMenuButton();
}

public interface IEdibleModifier
{
    float EdibleChange(float tastinessIn);
}

public interface ITickRequester
{
    void Tick();
}

public interface IUpdateRequester
{
    void Update(float dt);
}
public interface IDestructionRequester
{
    void ObjectDestroyed(ulong id);
}
public interface IJobManager
{
    void SetJobComplete(int index);
}

public enum ItemCategory
{
    Pet, Part, Structure, Resource, Cosmetic, Tool,
    /// <summary>
    /// Count is not a real category: being last, its value is 6, the number of categories before
    /// it, so it can size arrays or bound loops.
    /// </summary>
    Count
}

[Serializable]
public enum GridDirections
{
    /// <summary>
    /// Each positive axis is followed by its negative, giving X=0 through nZ=5; reordering members
    /// changes the integer each name maps to.
    /// </summary>
    X, nX, Y, nY, Z, nZ
}

public enum PetAudioType
{
    Licking, PetMe, PetMe2, Eating, Sleeping, Surprised
}

public interface IHasValue
{
    /// <summary>
    /// Returns object, so callers must cast to the type they expect.
    /// </summary>
    object GetValue();
}
