/*
 * Fires the named animator trigger on each frame the key goes down.
 */
using I2.Loc;
using UnityEngine;
using Zenject;

public class QuickAndDirtyAnimationTrigger : MonoBehaviour
{
    public KeyCode key;
    public Animator animator;
    public string trigger;

    #region Unity Callbacks

    private void Update() {
        if (Input.GetKeyDown(key)) {
            animator.SetTrigger(trigger);
        }
    }
    #endregion
}
