/*
 * Sets named bool parameters on this object's Animator, which is looked up once in Awake and
 * reused.
 */
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class AnimatorBoolean : MonoBehaviour
{
    private Animator animator;
    /// <summary>
    /// SetTrue and SetFalse need this to have run first.
    /// </summary>
    void Awake()
    {
        animator = GetComponent<Animator>();
    }

    public void SetTrue(string boolName)
    {
        animator.SetBool(boolName, true);
    }

    public void SetFalse(string boolName)
    {
        animator.SetBool(boolName, false);
    }
}
