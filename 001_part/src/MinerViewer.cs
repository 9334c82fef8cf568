/*
 * Mirrors the miner's "manim" flag onto an animator bool and a looping audio source, and clears
 * both when the view resets.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Zenject;

using Random = UnityEngine.Random;

public class MinerViewer : FreeMovementNodeViewer
{
    [Header("Noisemakers")]

    public const string ProgressKey = "mprog";
    public const string AnimatorKey = "manim";

    public Animator animator;
    public string animatorKey;

    public AudioSource noiseMaker;

    public override void ResetView()
    {
        base.ResetView();
        // animatorKey is the Animator parameter name set in the inspector; AnimatorKey is the
        // subscription key.
        animator.SetBool(animatorKey, false);
        if(noiseMaker != null)
        {
            noiseMaker.Stop();
        }
    }

    public void StartNoise()
    {
        if(noiseMaker != null)
        {
            noiseMaker.Play();
        }
    }

    public void StopNoise()
    {
        if (noiseMaker != null)
        {
            noiseMaker.Stop();
        }
    }

    public override void UpdateView()
    {
        base.UpdateView();

        // The animator and sound are left unchanged when the key is absent.
        if(subscription.TryGetStructKey<bool>(AnimatorKey, out bool animating))
        {
            animator.SetBool(animatorKey, animating);
            // Audio is toggled only when its play state differs from the flag, so a sound that is
            // already playing is not restarted on every update.
            if(noiseMaker != null && noiseMaker.isPlaying != animating)
            {
                if(animating)
                {
                    StartNoise();
                }
                else
                {
                    StopNoise();
                }
            }
        }
    }
}
