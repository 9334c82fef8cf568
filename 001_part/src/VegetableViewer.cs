/*
 * Shows exactly one of the growStages objects, chosen by the stage key read from the view
 * subscription, and refreshes on each view update it requests.
 */
using UnityEngine;

public class VegetableViewer : WorldObjectViewer
{
    public GameObject[] growStages;

    public override void SetSubscription(ViewSubscription subscription)
    {
        base.SetSubscription(subscription);
        subscription.RequestViewUpdate(this);
        UpdateView();
    }

    public override void UpdateView()
    {
        base.UpdateView();
        int i = 0;
        subscription.TryGetStructKey(Vegetable.StageKey, out i);
        // A stage index outside the array leaves every stage object hidden.
        for(int j = 0; j < growStages.Length; j++)
        {
            growStages[j].SetActive(j == i);
        }
    }
}
