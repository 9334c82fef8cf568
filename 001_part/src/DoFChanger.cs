/*
 * Lets keyboard keys adjust the depth-of-field focus distance, aperture and focal length on a URP
 * Volume while in cinematic mode. Each frame, Update finds the DepthOfField override in the volume
 * profile and changes each setting while its key is held. When the key is released, it posts the
 * new value through the injected NotificationManager. Start removes the component outside
 * cinematic mode, so Update never runs there.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class DoFChanger : MonoBehaviour
{
    public KeyCode increaseDistance;
    public KeyCode decreaseDistance;
    public KeyCode increaseLength;
    public KeyCode decreaseLength;
    public KeyCode increaseAperture;
    public KeyCode decreaseAperture;

    public Volume targetVolume;

    NotificationManager notificationManager;

    /// <summary>
    /// Zenject calls this to supply the notification target, which Update needs as soon as any
    /// bound key is released.
    /// </summary>
    [Zenject.Inject]
    public void Inject(NotificationManager notificationManager)
    {
        this.notificationManager = notificationManager;
    }

    void Start()
    {
        if (!Overlord.main.isCinematic)
            Destroy(this);
    }

    // Update is called once per frame
    public void Update()
    {
        DepthOfField depthOfField;
        // If the profile has no DepthOfField override, nothing changes. targetVolume is read every
        // frame, so it must be assigned.
        if (!targetVolume.profile.TryGet<DepthOfField>(out depthOfField))
        {
            return;
        }

        if (Input.GetKey(increaseDistance))
        {
            // The step is proportional to the current value, so holding the key multiplies it by
            // (1 + deltaTime) each frame. At 60 fps a distance of 10 becomes about 10.17 after one
            // frame, and a value of 0 stays 0.
            depthOfField.focusDistance.value = depthOfField.focusDistance.value + Time.deltaTime * depthOfField.focusDistance.value;
        }
        // GetKeyUp is true only on the release frame, so only the final value is reported, not
        // each step.
        if (Input.GetKeyUp(increaseDistance))
        {
            notificationManager.AddNotification(null,
                                                "Focus Distance: " + depthOfField.focusDistance.value, 1);
        }
        if (Input.GetKey(decreaseDistance))
        {
            // This is the same proportional step downward. The value shrinks toward zero but does
            // not cross it in one frame while deltaTime is below 1.
            depthOfField.focusDistance.value = depthOfField.focusDistance.value - Time.deltaTime * depthOfField.focusDistance.value;
        }
        if (Input.GetKeyUp(decreaseDistance))
        {
            
            notificationManager.AddNotification(null,
                                                "Focus Distance: " + depthOfField.focusDistance.value, 1);
        }

        if (Input.GetKey(decreaseAperture))
        {
            depthOfField.aperture.value = depthOfField.aperture.value - Time.deltaTime * depthOfField.aperture.value;
        }
        if (Input.GetKeyUp(decreaseAperture))
        {
            notificationManager.AddNotification(null,
                                                "Aperture: " + depthOfField.aperture.value, 1);
        }
        if (Input.GetKey(increaseAperture))
        {
            depthOfField.aperture.value = depthOfField.aperture.value + Time.deltaTime * depthOfField.aperture.value;
        }
        if (Input.GetKeyUp(increaseAperture))
        {
            notificationManager.AddNotification(null,
                                                "Aperture: " + depthOfField.aperture.value, 1);
        }
        if (Input.GetKey(increaseLength))
        {
            depthOfField.focalLength.value = depthOfField.focalLength.value + Time.deltaTime * depthOfField.focalLength.value;
        }
        if (Input.GetKeyUp(increaseLength))
        {
            notificationManager.AddNotification(null,
                                                "Focal Length: " + depthOfField.focalLength.value, 1);
        }
        if (Input.GetKey(decreaseLength))
        {
            depthOfField.focalLength.value = depthOfField.focalLength.value - Time.deltaTime * depthOfField.focalLength.value;
        }
        if (Input.GetKeyUp(decreaseLength))
        {
            notificationManager.AddNotification(null,
                                                "Focal Length: " + depthOfField.focalLength.value, 1);
        }

    }
}
