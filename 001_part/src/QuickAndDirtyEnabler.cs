/*
 * Applies the target component's default enabled state on start. In cinematic mode it stays and
 * toggles the component on key release, posting a one-second notification.
 */
using Zenject;
using UnityEngine;

public class QuickAndDirtyEnabler : MonoBehaviour
{
    public bool enabledByDefault = true;
    public KeyCode activateDeactivateKey;
    public MonoBehaviour target;

    private NotificationManager notificationManager;

    [Inject]
    public void Inject(NotificationManager notificationManager) {
        this.notificationManager = notificationManager;
    }

    private void Start() {
        target.enabled = enabledByDefault;
        // Outside cinematic mode the script removes itself after applying the default, so the
        // toggle key does nothing there.
        if (!Overlord.main.isCinematic)
            Destroy(this);
    }

    private void Update() {
        if (Input.GetKeyUp(activateDeactivateKey)) {
            target.enabled = !target.enabled;
            notificationManager.AddNotification(null, target.name + ((target.enabled) ? " enabled" : " disabled"), 1f, null);
            
        } 
    }
}
