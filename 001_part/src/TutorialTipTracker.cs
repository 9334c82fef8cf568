/*
 * Watches the save view and raises a notification for each tip whose conditions are newly met.
 * Shown state is recorded in PlayerPrefs keys with the current save name appended, so each save
 * tracks its tips separately. Zenject injection registers the tracker as a save viewer,
 * SetSubscription stores the subscription and runs the first check, and UpdateView reruns on later
 * view updates or interactions.
 */
using System.Linq;
using I2.Loc;
using UnityEngine;
using Zenject;

public class TutorialTipTracker : IViewObject
{
    private NotificationManager notifications;
    private Tutorial[] _allTutorialTips;
    /// <summary>
    /// Filled on first access and cached; later reads reuse the same array.
    /// </summary>
    private Tutorial[] AllTutorialTips => _allTutorialTips ??= ItemDatabase.singleton.tutorials.Where(t => t.isTip).ToArray();
    private ViewSubscription saveSubscription;
    private string saveName;

    [Inject]
    public void Inject(WorldController controller, NotificationManager notifications)
    {
        this.notifications = notifications;
        controller.AddSaveViewer(this);
    }

    public void SetSubscription(ViewSubscription save)
    {
        saveSubscription = save;
        save.RequestViewUpdate(this);
        UpdateView();
    }


    public void UpdateView()
    {
        // Re-read on every pass so the keys follow the save currently loaded.
        saveSubscription.TryGetObjectKey<string>("saveName", out saveName);
        for(int i = 0; i < AllTutorialTips.Length; i++)
        {
            var tutorial = AllTutorialTips[i];
            if (!TutorialShown(tutorial) && tutorial.CanStart(saveSubscription))
            {
                // Marked shown before the notification is sent, so each tip notifies once per
                // save. The notification uses the tip's first image and first text term.
                SetTutorialShown(tutorial);
                notifications.AddNotification(tutorial.images[0], LocalizationManager.GetTranslation(tutorial.texts[0], applyParameters: true));
            }
        }
    }

    public void ResetView()
    {
        saveSubscription = null;
    }

    /// <summary>
    /// Interacting with an item whose properties include Hunger sets a local key and rechecks tips
    /// at once, so a tip that depends on that key can fire immediately.
    /// </summary>
    public void CheckInteract(WorldObjectViewer viewer)
    {
        if(viewer.item.propertyTypes.Contains("Hunger"))
        {
            SetLocalKey("HungryPetPetted");
            UpdateView();
        }
    }

    public void SetLocalKey(string key)
    {
        PlayerPrefs.SetInt(key + saveName, 1);
    }

    public bool TutorialShown(Tutorial tutorial)
    {
        // The key is the asset name plus the save name: asset "Tip" with save "S" reads the key
        // "TipS".
        return PlayerPrefs.GetInt(tutorial.name + saveName) == 1;
    }
    public void SetTutorialShown(Tutorial tutorial)
    {
        PlayerPrefs.SetInt(tutorial.name + saveName, 1);
    }


    public bool TipShown(TutorialTip tip)
    {
        return PlayerPrefs.GetInt(tip.ToString() + saveName) == 1;
    }
    public void SetTipShown(TutorialTip tip)
    {
        PlayerPrefs.SetInt(tip.ToString() + saveName, 1);
    }

    /// <summary>
    /// Writes 0 rather than deleting the key, for every TutorialTip enum value under the current
    /// save name only.
    /// </summary>
    public void ClearAllTips()
    {
        foreach(TutorialTip tip in typeof(TutorialTip).GetEnumValues())
        {
            PlayerPrefs.SetInt(tip.ToString() + saveName, 0);
        }
    }
}
