/*
 * Drives a pet's animators, notifier bubbles, heart particles and sounds from values read out of a
 * view subscription by key. The animation-state byte picks which animator bools are set, and a
 * change of state fires the matching UnityEvent and audio group. InteractPrediction plays the
 * petting effect locally at once and records the time in lastPetted, which UpdateView also uses to
 * decide whether a remote petting is new.
 */
using UnityEngine;
using UnityEngine.Events;
using Zenject;

/// <summary>
/// defines how a pet should look and animate itself
/// </summary>
public class PetViewer : WorldObjectViewer, IInteractPrediction
{   

    [System.Serializable]
    public struct AnimatorKeyPair{
        public Animator animator;
        public string key;
    }

    [System.Serializable]
    public struct AnimatorPairList{
        public AnimatorKeyPair[] pairs;
    }

    //enum for the animation states
    public enum AnimStates {
        /// <summary>
        /// Each state's numeric value is the byte read from SKEY_AnimKey and the index into
        /// animatorKeyPairs, animEvents and animAudio, so reordering states shifts which entries
        /// those arrays match.
        /// </summary>
        Idle, // 0
        Petted, // 1
        Sleeping, // 2
        Eating, // 3
        Surprised, // 4
        Moving, // 5
        Curious, // 6
        Comfort, // 7
        Investigating, // 8
        Licking, // 9
        Afraid,	// 10
        Watering // 11
    }

    public enum ViewToggles : int {
        /// <summary>
        /// Bit flags combined into the int under SKEY_TogglesKey; for example 6 means Happy and
        /// Petted are set, and ToggleValid tests one flag with a bitwise and.
        /// </summary>
        Hungry = 1 << 0,
        Happy = 1 << 1,
        Petted = 1 << 2,
        CanPet = 1 << 3
    }	
    //consts for key to get animation state + speed multiplier from newest gamestate
    public const string SKEY_AnimKey = "PetViewerAnim";
    public const string SKEY_TogglesKey = "PetViewerToggles";
    public const string SKEY_SpeedMulKey = "PetViewerSpeedMul";
    public const string SKEY_LastPetted = "PetViewerLastPetted";
    
    //particle system for the hearts
    public ParticleSystem heartSystem;
    //animators for notifiers (happy and hungry)
    [Header("Happy")]
    public Animator happyNotifier;
    public string happyKey;
    [Header("Hungry")]
    public Animator hungryNotifier;
    public string hungryKey;
    [Header("Target Animator")]
    public Animator animator;
    [HideInInspector]
    public AnimatorPairList[] animatorKeyPairs;
    [HideInInspector]
    public UnityEvent[] animEvents;
    [HideInInspector]
    public AudioGroup[] animAudio;

    //cached state
    int prevState = -1;
    int toggleBits;
    float lastPetted;
    public AudioGroup pettedSFX;

    /// <summary>
    /// update the the state in the viewer
    /// </summary>
    public override void SetSubscription(ViewSubscription subscription){
        base.SetSubscription(subscription);
        subscription.RequestViewUpdate(this);
        UpdateView();
    }

	public override void UpdateView(){
        //update animator
        base.UpdateView();
        if (subscription == null) return;

        byte state; subscription.TryGetStructKey<byte>(SKEY_AnimKey, out state);
        float animMul; subscription.TryGetStructKey<float>(SKEY_SpeedMulKey, out animMul);
        if(animator != null){

            animator.SetFloat("SpeedMultiplier", animMul);

            // Every key of every state is cleared first and then only the current state's keys are
            // set, so no bool from an earlier state stays on; empty keys are skipped.
            for(int i = 0; i < animatorKeyPairs.Length; i++){
                foreach(var animatorPair in animatorKeyPairs[i].pairs){
                    if(animatorPair.key != "")
                        animatorPair.animator.SetBool(animatorPair.key, false);
                }
            }
            //set animator to reflect state
            foreach(var pair in animatorKeyPairs[state].pairs){
                if(pair.key != "")
                    pair.animator.SetBool(pair.key, true);
            }
        }
        //trigger any unity events if the animation has changed 
        if (prevState != state && animEvents.Length > state){
            UnityEvent evt = animEvents[state];
            evt?.Invoke();
        }
        //play sound effects if animation has changed
        if (prevState != state && animAudio.Length > state){
            AudioGroup evt = animAudio[state];
            if(evt != null) AudioGroupSystem.fxSystem.PlayFXGroup(evt, transform.position);
        }
        
        // The bits are kept in toggleBits so InteractPrediction can check CanPet between updates;
        // both notifiers are hidden while sleeping even when their bit is set.
        subscription.TryGetStructKey<int>(SKEY_TogglesKey, out toggleBits);
        //activate requirement notifiers if needed
        if (hungryNotifier != null) hungryNotifier.SetBool(hungryKey, ShouldShowHungry(state, toggleBits));
		if (happyNotifier != null) happyNotifier.SetBool(happyKey, ShouldShowHappy(state, toggleBits));
        //trigger petting effects if pet has been petted
        float remoteLastPetted = lastPetted;                                    	
        subscription.TryGetStructKey<float>(SKEY_LastPetted, out remoteLastPetted);
        // A remote time plays the effect only when it is more than 1 past lastPetted; after a
        // local prediction at 10.0, a remote 10.4 only updates lastPetted, while 12.0 plays hearts
        // again.
        if(remoteLastPetted > lastPetted){
            float delta = remoteLastPetted - lastPetted;
            lastPetted = remoteLastPetted;
            if(delta > 1f)
                PlayPettedInteraction();
        }
        prevState = state;
    }

    public override void InteractPrediction(ViewSubscription interactedBy)
    {
        // Predicts petting locally when the interacting subscription holds the petting upgrade,
        // the CanPet bit is set, and more than 1 has passed since lastPetted.
        if(interactedBy .TrueKey(ItemDatabase.singleton.pettingUpgrade1.subscriptionID) && ToggleValid(ViewToggles.CanPet, toggleBits)
        && lastPetted + 1 < controller.GetTime()){
            lastPetted = controller.GetTime();
            PlayPettedInteraction();
        }
    }
    
    void PlayPettedInteraction(){
        AudioGroupSystem.fxSystem.PlayFXGroup(pettedSFX, transform.position);
        if(heartSystem != null) heartSystem.Play();
        else{
            Debug.LogError("[PETS] Hearts missing on " + item.name);
        }
    }

    bool ShouldShowHungry(byte state, int toggleBits){ return state != (byte)AnimStates.Sleeping &&  ToggleValid(ViewToggles.Hungry, toggleBits); }
    bool ShouldShowHappy(byte state, int toggleBits){ return state != (byte) AnimStates.Sleeping && ToggleValid(ViewToggles.Happy, toggleBits); }

    bool ToggleValid(ViewToggles toggle, int bits) => ((bits & (int)toggle) != 0);
}
