using System.Collections.Generic;

/// <summary>
/// Changes to one object's subscription: the changed keys with their values and, when
/// transformUpdate is set, the new position and rotation.
/// </summary>
public class SubscriptionUpdate
{
    public ulong objID;
    public List<SubscriptionPair> updates = new List<SubscriptionPair>();
    public bool transformUpdate;
    public v3 pos;
    public quat rot;
}
