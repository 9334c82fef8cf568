/*
 * Watches the save view and posts a notification for each item that requires a research, once that
 * research completes. Initialize registers the notifier as a save viewer. SetSubscription stores
 * the subscription it is given and asks for a view update straight away. The first UpdateView
 * records the researched count and lists the research ids that are not yet researched. Later
 * updates rescan that list only when the count changes, and each newly researched id leaves the
 * list. ResetView drops the subscription.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class ResearchNotifier : IViewObject, IInitializable
{
    [Serializable]
    public class Settings
    {
        public GameObject notificationObject;
        public float notificationTime;

        [I2.Loc.TermsPopup]
        public string researchedSuffix;
    }
    
    private NotificationManager notificationManager;
    private WorldController controller;
    private Settings settings;

    /// <summary>
    /// Holds the research ids not yet researched at the first update. Entries are removed as they
    /// complete, so each research can notify at most once.
    /// </summary>
    private List<int> unresearched;
    /// <summary>
    /// Holds the last researched count seen in the save. A different incoming value triggers a
    /// rescan.
    /// </summary>
    private int researchCount;
    
    private ViewSubscription saveSub;

    /// <summary>
    /// The first UpdateView fills researchCount and unresearched before the change check runs. The
    /// check then sees equal counts, so research already done when the save loads raises no
    /// notifications.
    /// </summary>
    private bool firstUpdate = true;
    
    [Inject]
    public ResearchNotifier(WorldController controller, NotificationManager notificationManager, Settings settings)
    {
        this.notificationManager = notificationManager;
        this.settings = settings;
        this.controller = controller;
    }

    public void Initialize()
    {
        controller.AddSaveViewer(this);
    }

    public void SetSubscription(ViewSubscription sub)
    {
        saveSub = sub;
        saveSub.RequestViewUpdate(this);
    }

    public void UpdateView()
    {
        if (firstUpdate)
        {
            saveSub.TryGetStructKey("Save_Researched", out researchCount);

            Debug.Log("Save sub set " + researchCount);
            
            unresearched = new List<int>();
            var researches = ItemDatabase.singleton.research;

            for (int i = 0; i < researches.Length; i++)
            {
                if (!PlayerSave.ResearchedFromSub(researches[i].id, saveSub))
                {
                    unresearched.Add(researches[i].id);
                }
            }

            firstUpdate = false;
        }

        int incomingCount = 0;
        
        // Example: the cached count is 4 and the save now reports 5, so every remaining id is
        // checked again against the subscription.
        if (saveSub.TryGetStructKey("Save_Researched", out incomingCount) && incomingCount != researchCount)
        {
            Debug.Log("Checking research");
            
            researchCount = incomingCount;
            
            for (int i = 0; i < unresearched.Count; i++)
            {
                if (PlayerSave.ResearchedFromSub(unresearched[i], saveSub))
                {
                    var node = ItemDatabase.singleton.ResearchSearch(unresearched[i]);
                    // Removing an entry shifts later entries down one place. Stepping i back keeps
                    // the next id from being skipped.
                    unresearched.RemoveAt(i);
                    i--;
                    var items = node.itemsRequiredBy;
                    // An item may appear more than once in itemsRequiredBy. This list gives each
                    // item a single notification per completed research.
                    var distinctItems = new List<Item>();

                    for (int j = 0; j < items.Count; j++)
                    {
                        var item = items[j];

                        if (!distinctItems.Contains(item))
                        {
                            distinctItems.Add(item);
                            
                            notificationManager.AddNotification(item.uiTexture, item.displayName + " " + I2.Loc.LocalizationManager.GetTranslation(settings.researchedSuffix), settings.notificationTime, settings.notificationObject);
                        }
                    }
                }
            }
        }
    }

    public void ResetView()
    {
        saveSub = null;
    }
}
