/*
 * Shows another player from a view subscription. UpdateView copies the subscription's position and
 * rotation into targetPos and targetRot, which are only stored here. It plays an emote when the
 * emote counter changes and swaps the cosmetic to match. SetSubscription stores the subscription
 * and requests view updates for this viewer.
 */
using UnityEngine;
using Zenject;

/// <summary>
/// A class to display other players somewhere, or other people nearby.
/// </summary>
public class PlayerViewer : MonoBehaviour, IViewObject
{
    protected WorldController controller;

    /// <summary>
    /// Key names read from the subscription's data; they are public constants so writers and
    /// readers share the same strings.
    /// </summary>
    public const string SKEY_EmoteKey = "p_emote";
    public const string SKEY_EmoteIndexKey = "p_emoteIndex";
    public const string SKEY_ServerName = "p_displayName";
    public const string SKEY_Cosmetic = "p_cosmetic";
    private ViewSubscription subscription;

    public Animator targetAnimator;
    /// <summary>
    /// Starts at 0, so a counter still at 0 on the first update does not play an emote.
    /// </summary>
    private int lastEmoteIndex;
    protected int lastEmote;

    /// <summary>
    /// -1 means no cosmetic. Starting at -1 means the first non -1 value always spawns one.
    /// </summary>
    private int lastCosmetic = -1;
    private GameObject currentCosmetic;
    public Transform cosmeticParent;
    protected v3 targetPos;
    protected quat targetRot;


    [Inject]
    public void Setup(WorldController controller) {
        this.controller = controller;
    }

    public void ResetView() {

    }

    //Also sets the viewer to update on subscription
    public virtual void SetSubscription(ViewSubscription subscription) {
        this.subscription = subscription;
        subscription.RequestViewUpdate(this);
    }

    public virtual void UpdateView() {
        if (subscription == null) return;
        targetPos = subscription.pos;
        targetRot = subscription.rot;
        int emoteIndex;
        if (subscription.TryGetStructKey(SKEY_EmoteIndexKey, out emoteIndex)) {
            if (emoteIndex != lastEmoteIndex) { //Then we need to emote this player
                lastEmoteIndex = emoteIndex;
                // The emote id is read only when the counter changes, so sending the same emote
                // again needs a new counter value.
                subscription.TryGetStructKey(SKEY_EmoteKey, out lastEmote);
                // The "State" integer selects which emote to play and the trigger starts it.
                targetAnimator.SetInteger("State", lastEmote);
                targetAnimator.SetTrigger("TriggerEmote");
            }
        }
        int cosmetic;
        if(subscription.TryGetStructKey(SKEY_Cosmetic, out cosmetic)) {
            SetCosmetic(cosmetic);
        }
    }

    public void SetCosmetic(int cosmetic) {
        if(lastCosmetic == cosmetic) //If we're already displaying what we should, then we don't need to change anything.
            return;
        lastCosmetic = cosmetic;
        // The previous cosmetic is removed first, so at most one exists; -1 leaves none.
        if (currentCosmetic != null) {
            Destroy(currentCosmetic);
        }
        if (cosmetic != -1) {
            Item cosmeticItem = ItemDatabase.singleton.ItemFromType(cosmetic);
            // An item without a prefab shows nothing, but lastCosmetic already holds its id, so it
            // is not retried.
            if (cosmeticItem.prefab != null) {
                currentCosmetic = Instantiate(cosmeticItem.prefab, cosmeticParent, false);
            }
        }
    }
}
