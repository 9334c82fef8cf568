using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// HUD panel for the pet the player tracks (the player subscription's "tracking_pet", an item
/// type; none when missing or not positive): its picture and name, how many have been exported and
/// the next unlock goal. It follows both the player and the save subscription, since exports are
/// counted in the save.
/// </summary>
public class TrackedPetUI : MonoBehaviour, IViewObject
{
    public GameObject emptyUI;
    public GameObject trackedParent;
    public Image petSprite;
    public TextMeshProUGUI petTitle;
    public TextMeshProUGUI exportCount;
    public TextMeshProUGUI exportGoal;

    private ViewSubscription playerSub;
    private ViewSubscription saveSub;

    public void SetSubscription(ViewSubscription subscription)
    {
        ResetView();
        playerSub = subscription;
        playerSub.RequestViewUpdate(this);
        if (Overlord.main != null && Overlord.main.controller != null)
        {
            saveSub = Overlord.main.controller.saveSubscription;
            if (saveSub != null)
            {
                saveSub.RequestViewUpdate(this);
            }
        }
        UpdateView();
    }

    public void ResetView()
    {
        if (playerSub != null)
        {
            playerSub.UnrequestViewUpdate(this);
        }
        if (saveSub != null)
        {
            saveSub.UnrequestViewUpdate(this);
        }
        playerSub = null;
        saveSub = null;
    }

    public void UpdateView()
    {
        Item pet = null;
        if (playerSub != null && playerSub.TryGetStructKey(Player.TrackingStr, out int petType) && petType > 0)
        {
            pet = ItemDatabase.singleton.ItemFromType(petType);
        }

        if (emptyUI != null) { emptyUI.SetActive(pet == null); }
        if (trackedParent != null) { trackedParent.SetActive(pet != null); }
        if (pet == null)
        {
            return;
        }

        if (petSprite != null) { petSprite.sprite = pet.uiTexture; }
        if (petTitle != null) { petTitle.text = pet.displayName; }

        int exports = saveSub != null ? PlayerSave.GetExportedItemCountFromSubscription(pet, saveSub) : 0;
        if (exportCount != null) { exportCount.text = string.Format("{0:N0}", exports); }

        // The goal is the first unlock threshold still above the export count, as in the menu's
        // pet page; with every unlock reached the goal is hidden.
        int goal = -1;
        ProgressionPropertyParameters parameters = pet.GetPropertyParameters<ProgressionPropertyParameters>();
        if (parameters != null && parameters.unlockNums != null)
        {
            for (int i = 0; i < parameters.unlockNums.Length; i++)
            {
                if (exports < parameters.unlockNums[i])
                {
                    goal = parameters.unlockNums[i];
                    break;
                }
            }
        }
        if (exportGoal != null)
        {
            exportGoal.gameObject.SetActive(goal >= 0);
            exportGoal.text = goal >= 0 ? string.Format("{0:N0}", goal) : "";
        }
    }

    private void OnDestroy()
    {
        ResetView();
    }
}
