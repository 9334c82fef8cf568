/*
 * Plays a pet sound on entering an Animator state. The AudioGroup is looked up by type on the
 * animator's PetAudioOverride and played at the animator's position through one AudioGroupSystem
 * shared by every instance.
 */
using UnityEngine;
using UnityEngine.Audio;

public class PetAudioOnStateChange : StateMachineBehaviour
{
    public PetAudioType type;
    private PetAudioOverride petOverride;

    private static AudioGroupSystem sharedStateChangeSystem;
    public AudioMixerGroup defaultGroup;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        OnStateEnter(animator, stateInfo.fullPathHash);
    }

    public void OnStateEnter(Animator animator, int stateMachinePathHash)
    {
        // The shared system is built by the first state entry using that instance's defaultGroup;
        // every later instance reuses it.
        if (sharedStateChangeSystem == null)
        {
            sharedStateChangeSystem = AudioGroupSystem.BuildSystem(15, 15, defaultGroup).GetComponent<AudioGroupSystem>();
        }
        if (petOverride == null)
        {
            // Cached after the first lookup on this behaviour.
            petOverride = animator.GetComponent<PetAudioOverride>();
        }
        
        AudioGroup audj = petOverride.GetGroup(type);

        sharedStateChangeSystem.PlayFXGroup(audj, animator.transform.position, 0f, 1f, 0f);
    }
}
