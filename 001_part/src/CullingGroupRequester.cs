using UnityEngine;

/// <summary>
/// Registers this object in one culling group shared by every instance, and switches its listed
/// behaviours and colliders off when it moves beyond the second distance band.
/// </summary>
public class CullingGroupRequester : MonoBehaviour {

    private int ourIndex = -1;

    public static CullingGroup staticGroup;
    public static BoundingSphere[] staticSpheres;
    public static bool[] usedSpheres;
    public static CullingGroupRequester[] requesterMap;
    private const int numSpheres = 8192;
    private static bool disposed = false;
    // This allows us to quick check to see what is the maximum index we need to see changes upon.
    private static int highestUsed = -1;
    private static int totalUsed = 0;

    /// <summary>
    /// Bands: index 0 is within 50, index 1 is 50 to 120, index 2 is beyond 120. Changed keeps
    /// objects on only in bands 0 and 1.
    /// </summary>
    private static float[] distances = new float[] { 50, 120, Mathf.Infinity };

    public Behaviour[] toggled;
    public Collider[] toggledColliders;

    public void Start() {
        SetupGroup();

        // find free spot in staticSpheres
        for (int i = 0; i < numSpheres; ++i) {
            if (usedSpheres[i] == false) {
                // use index if bigger
                if (i > highestUsed) {
                    highestUsed = i;
                    // The group only reports spheres below this count. Freed slots are reused
                    // first, so the count only grows and stays at highest index plus one.
                    staticGroup.SetBoundingSphereCount(highestUsed + 1);
                }

                staticSpheres[i].position = transform.position;
                staticSpheres[i].radius = 0f;
                ourIndex = i;
                requesterMap[i] = this;
                usedSpheres[i] = true;
                totalUsed += 1;
                break;
            }
        }

        for (int i = 0; i < toggled.Length; ++i) {
            if (toggled[i] == null) {
                Debug.LogError("Culling group requester on " + gameObject.name + " has null toggle!");
            }
        }

        // We need to make sure it gets toggled when it gets assigned an index.
        if (ourIndex != -1 && Vector3.Distance(transform.position, staticGroup.targetCamera.transform.position) > distances[1]) {
            Toggle(false);
        }
    }

    public void OnDestroy() {
        if (ourIndex != -1) {
            // Frees the slot for reuse but leaves the sphere count unchanged.
            usedSpheres[ourIndex] = false;
            requesterMap[ourIndex] = null;
            totalUsed -= 1;
        }
    }

    public void OnApplicationQuit() {
        if (!disposed) {
            staticGroup.Dispose();
            disposed = true;
        }
    }

    /// <summary>
    /// Builds the shared arrays on first use only; after that, later calls leave them alone. The
    /// spheres array is handed to the group, which reads it each frame.
    /// </summary>
    public static void SetupGroup() {
        if (staticGroup == null) {
            staticGroup = new CullingGroup();
            staticSpheres = new BoundingSphere[numSpheres];
            usedSpheres = new bool[numSpheres];
            for (int i = 0; i < usedSpheres.Length; ++i) {
                usedSpheres[i] = false;
            }
            requesterMap = new CullingGroupRequester[numSpheres];

            staticGroup.SetBoundingSpheres(staticSpheres);

            staticGroup.onStateChanged += StateChanged;

            staticGroup.SetBoundingDistances(distances);
            
            highestUsed = -1;
        }
    }

    // We need a static method to handle the state changing event because we need to be able to easily locate the requester for that event.
    public static void StateChanged(CullingGroupEvent sphere) {
        if (requesterMap[sphere.index] != null) {
            requesterMap[sphere.index].Changed(sphere);
        }
    }

    public void Changed(CullingGroupEvent sphere) {
        // Band 0 or 1 means on, band 2 means off. Events that do not change the band leave the
        // state as it is.
        bool toggleOn = (sphere.currentDistance != sphere.previousDistance) && (sphere.currentDistance <= 1);
        bool toggleOff = (sphere.currentDistance != sphere.previousDistance) && !(sphere.currentDistance <= 1);

        if (toggleOn) {
            Toggle(true);
        }
        if (toggleOff) {
            Toggle(false);
        }
    }

    // This you can customize to your heart's content
    private void Toggle(bool onOff) {
        for (int i = 0; i < toggled.Length; ++i) {
            if (toggled[i] != null) {
                toggled[i].enabled = onOff;
            }
        }
        for (int i = 0; i < toggledColliders.Length; ++i) {
            if (toggledColliders[i] != null) {
                toggledColliders[i].enabled = onOff;
            }
        }
    }
}
