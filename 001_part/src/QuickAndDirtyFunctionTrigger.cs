/*
 * Invokes a UnityEvent on each frame the key goes down.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class QuickAndDirtyFunctionTrigger : MonoBehaviour
{
    public UnityEvent target;
    public KeyCode trigger;

    public void Update()
    {
        if(Input.GetKeyDown(trigger))
        {
            target.Invoke();
        }
    }
}
