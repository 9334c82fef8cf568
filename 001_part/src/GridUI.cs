using UnityEngine;

/// <summary>
/// Base of the machine panels the menu box opens for an inspected object (smelter, factory,
/// miner, crate, unbuilder, space elevator). MenuBoxUIMachine.OpenInspector resets the panel, hands
/// it the player's own subscription in playerSub, then gives it the object's subscription. The
/// panel registers for that subscription's view updates and fills itself from its keys; ResetView
/// unregisters it again.
/// </summary>
public class GridUI : MonoBehaviour, IViewObject
{
    /// <summary>
    /// The local player's subscription: the other side of every item move the panel asks for.
    /// </summary>
    public ViewSubscription playerSub;

    /// <summary>
    /// The subscription of the object being shown, or null while nothing is.
    /// </summary>
    protected ViewSubscription subscription;

    public virtual void SetSubscription(ViewSubscription subscription)
    {
        this.subscription = subscription;
        subscription.RequestViewUpdate(this);
        UpdateView();
    }

    public virtual void UpdateView()
    {
    }

    public virtual void ResetView()
    {
        if (subscription != null)
        {
            subscription.UnrequestViewUpdate(this);
        }
        subscription = null;
    }
}
