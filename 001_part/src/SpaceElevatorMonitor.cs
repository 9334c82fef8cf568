/*
 * Shows the save's current research target with have/need counts for each build item, read from
 * the save subscription. Start registers it as a save viewer. SetSubscription attaches to the save
 * subscription, creates the mapping dictionaries and renders. UpdateView uses one monitor object
 * stored under key 0, reuses count rows across refreshes and hides rows beyond the current item
 * count.
 */
using I2.Loc;
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class SpaceElevatorMonitor : MonoBehaviour, IViewObject
{
    private WorldController controller;

    public Transform parent;

    public GameObject prefab;

    public GameObject countPrefab;

    [TermsPopup]
    public string noResearchSelected;

    public Sprite noResearchSprite;

    private Dictionary<ulong, GameObject> monitorMapping;

    private Dictionary<GameObject, List<GameObject>> monitorItemLists;

    [Inject]
    public void Inject(WorldController controller)
    {
        this.controller = controller;
    }

    public void Start()
    {
        controller.AddSaveViewer(this);
    }

    public void SetSubscription(ViewSubscription subscription)
    {
        // Registers with the controller's save subscription; the passed subscription is not used.
        controller.saveSubscription.RequestViewUpdate(this);

        // UpdateView needs these dictionaries, so it can run only after this method.
        monitorMapping = new Dictionary<ulong, GameObject>();
        monitorItemLists = new Dictionary<GameObject, List<GameObject>>();

        UpdateView();
    }

    public void ResetView()
    {

    }

    public void UpdateView()
    {
        if (!monitorMapping.TryGetValue(0, out var monitorObject))
        {
            monitorObject = Instantiate(prefab, parent, false);
            monitorMapping[0] = monitorObject;
            monitorItemLists[monitorObject] = new List<GameObject>();
        }

        var purchasingResearch = PlayerSave.CurrentResearchTarget(controller.saveSubscription);

        // With no target, the title and sprite switch to the placeholder and existing count rows
        // keep their last state.
        if(purchasingResearch == null)
        {
            monitorObject.GetComponent<TMProReferenceHolder>().texts[0].text = LocalizationManager.GetTranslation(noResearchSelected);
            monitorObject.GetComponent<ImageReference>().image.sprite = noResearchSprite;
            return;
        }

        monitorObject.GetComponent<TMProReferenceHolder>().texts[0].text = purchasingResearch.localizedName;

        var itemList = monitorItemLists[monitorObject];
        monitorObject.GetComponent<ImageReference>().image.sprite = purchasingResearch.sprite;

        int i = 0;

        for (; i < purchasingResearch.buildItems.Length; i++)
        {
            GameObject image;

            if (itemList.Count <= i)
            {
                image = Instantiate(countPrefab, monitorObject.transform, false);
                itemList.Add(image);
            }
            else
            {
                image = itemList[i];
            }

            image.SetActive(true);
            // Formats with group separators, e.g. 1250 held of 5000 shows 1,250/5,000.
            image.GetComponent<TMProReferenceHolder>().texts[0].text = string.Format("{0:N0}/{1:N0}", UnboundedInventory.TotalCountFromSubscription(controller.saveSubscription, purchasingResearch.buildItems[i].inventoryItem), purchasingResearch.buildRequirements[i]);
            image.GetComponent<ImageReference>().image.sprite = purchasingResearch.buildItems[i].uiTexture;
        }

        // i continues from the loop above, so only surplus rows are hidden.
        for (; i < itemList.Count; i++)
        {
            itemList[i].SetActive(false);
        }
    }
}
