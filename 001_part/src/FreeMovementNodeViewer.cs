/*
 * Shows or hides a node model's port colliders from the connection indices that FreeMovementNode
 * publishes under ConnectedIDKeys. SetSubscription registers the viewer for later updates and
 * refreshes it once at once, and UpdateView recomputes which colliders are active.
 */
using UnityEngine;


public class FreeMovementNodeViewer : WorldObjectViewer
{
    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);

        subscription.RequestViewUpdate(this);

        UpdateView();
    }

    public override void UpdateView()
    {
        base.UpdateView();

        if(subscription.TryGetObjectKey(FreeMovementNode.ConnectedIDKeys, out int[] data))
        {
            // Passing true includes inactive children, which is needed because colliders hidden on
            // an earlier update must be found again to be re-shown.
            InputOutputCollider[] colliders = GetComponentsInChildren<InputOutputCollider>(true);

            for (int j = 0; j < colliders.Length; j++)
            {
                // Each collider is re-enabled first and then disabled if its index is in the
                // linked list, so a port whose link was removed becomes visible again.
                colliders[j].gameObject.SetActive(true);

                for (int i = 0; i < data.Length; i++)
                {
                    if (colliders[j].index == data[i])
                    {
                        colliders[j].gameObject.SetActive(false);
                    }
                }
            }
        }
    }
}
