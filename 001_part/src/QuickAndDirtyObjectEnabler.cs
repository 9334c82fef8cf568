/*
 * Applies a GameObject's default active state on start and toggles it on key press with a
 * one-second notification. The cinematicOnly flag limits the toggle to cinematic mode.
 */
using Zenject;
using UnityEngine;

public class QuickAndDirtyObjectEnabler : MonoBehaviour
{
    public bool enabledByDefault = true;
    public GameObject target;
    public KeyCode key;
    public bool cinematicOnly;

    private NotificationManager notificationManager;

    [Inject]
    public void Inject(NotificationManager notificationManager) {
        this.notificationManager = notificationManager;
    }

    private void Start() {
        target.SetActive(enabledByDefault);
        // Removal needs both cinematicOnly and non-cinematic mode, and the default state is
        // applied before removal in every case.
        if (!Overlord.main.isCinematic && cinematicOnly)
            Destroy(this);
    }

    private void Update() {
        if (Input.GetKeyDown(key)) {
            // activeSelf flips the object's own flag, so the notification can say enabled while an
            // inactive parent still hides it.
            target.SetActive(!target.activeSelf);
            notificationManager.AddNotification(null, target.name + ((target.activeSelf) ? " enabled" : " disabled"), 1f, null);            
        }
    }
}
