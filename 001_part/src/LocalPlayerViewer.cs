/*
 * Viewer for the local player that asks for a view update as soon as its subscription is set. On
 * each view update it turns the follow component's pitch flag on only while the last emote equals
 * 2.
 */
using UnityEngine;

[RequireComponent(typeof(FollowObject))]
public class LocalPlayerViewer : PlayerViewer
{
    ViewSubscription subscription;
    FollowObject follow;

    private void Start()
    {
        follow = GetComponent<FollowObject>();
    }

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);

        subscription.RequestViewUpdate(this);
    }

    public override void UpdateView()
    {
        base.UpdateView();

        follow.pitch = lastEmote == 2;
    }
}
