/*
 * VR hammer tool: a beam from pointerRoot picks a grid member, and holding the interact button on
 * a destroyable one fills a progress ring until a destroy request is sent. Each destroy within one
 * hold shortens the next wait, down to a minimum, and releasing the button resets the count,
 * timer, ring, particles and events. Attach must run before HandAttachedUpdate, because it sets
 * handInfo.
 */
using Valve.VR.InteractionSystem;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

[SettingsAttribute(typeof(DestructionTool.Settings))] [ToolType(eVRTool.Hammer)]
public class DestructionTool : MonoBehaviour, IVRTool
{
    [System.Serializable]
    public class Settings : IToolSettings
    {
        [Header("Summon tool variables")]
        public GameObject prefab;
        public AudioGroup destroyedSound;
        public float startingMiningInterval;
        public float minimumMiningInterval;
        public float intervalDecreasePerMined;

        public GameObject GetPrefab()
        {
            return prefab;
        }
    }

    public Transform pointerRoot;
    public MeshFilter deconstructingProgressMesh;
    public ParticleSystem hammerSystem;

    private Settings settings;
    private VRPlayerInteraction.HandVRStateInfo handInfo;
    private PlayerRequestDispatcher requests;
    private ViewSubscription playerSubscription;
    private AudioGroupSystem audioSystem;
    
    public UnityEvent onAttach, onDestructing, onNotDestructing;

    public InventoryTotalMonitor3D totalMonitor3D;
    
    private GameObject pointer;
    /// <summary>
    /// Time at which the current hold on the current target began; reset when the target changes, a
    /// destroy completes or the button is released.
    /// </summary>
    private float deconstructingStart;
    private WorldObjectViewer deconstructing;
    /// <summary>
    /// True while onDestructing has fired for the present hold, so that event fires once per hold
    /// and onNotDestructing fires only after it.
    /// </summary>
    private bool deconstructingSetup;
    /// <summary>
    /// Destroys completed in the present hold; each one shortens the mining interval.
    /// </summary>
    private int deconstructingCount;

    [Inject]
    public void Inject(Settings settings, ViewSubscription playerSubscription, VRPlayerInteraction playerInteraction, AudioGroupSystem audioSystem, PlayerRequestDispatcher requests)
    {
        this.requests = requests;
        this.audioSystem = audioSystem;
        this.playerSubscription = playerSubscription;
        this.settings = settings;
    }

    public void Attach(VRPlayerInteraction.HandVRStateInfo hand)
    {
        handInfo = hand;
        handInfo.hand.TriggerHapticPulse(1200);
        onAttach.Invoke();

        totalMonitor3D.SetSubscription(handInfo.player.playerSubscription);

        // Builds a thin white unlit beam scaled to 40 units along pointerRoot's forward axis and
        // offset 20 forward, so it runs from the root outward. Its collider is removed so physics
        // queries cannot hit it.
        pointer = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        pointer.transform.parent = pointerRoot;
        pointer.transform.localScale = new Vector3(0.01f, 0.01f, 40);
        pointer.transform.localPosition = new Vector3(0, 0, 20);
        pointer.transform.localRotation = Quaternion.identity;
        Material white = new Material(Shader.Find("Unlit/Color"));
        white.SetColor("_Color", Color.white);
        pointer.GetComponent<MeshRenderer>().material = white;
        Destroy(pointer.GetComponent<Collider>());
    }

    public void Detach()
    {
        handInfo.highlights.ClearHighlighted();
        handInfo.inputOutput.Clear(true);
    }

    public void HandAttachedUpdate(Hand hand)
    {
        Ray ray = new Ray(pointerRoot.position, pointerRoot.forward);
        handInfo.highlights.ClearHighlighted();
        if (TetraConstruct.GridMemberHit(ray, out var hoverMember, out _, out _, out _, true, 15, false))
        {
            handInfo.highlights.SetHighlight(hoverMember.gameObject);
        }

        // A new hover target restarts the timer, so progress never carries over from one member to
        // another.
        if (deconstructing != hoverMember)
        {
            deconstructingStart = Time.time;
            deconstructing = hoverMember;
        }

        if (hoverMember != null && hoverMember.item.gridMember_canDestroy && handInfo.interactUIButton)
        {
            totalMonitor3D.SetItem(hoverMember.item);
            if (!deconstructingSetup)
            {
                deconstructingStart = Time.time;
                deconstructingSetup = true;
                onDestructing.Invoke();
            }

            if (hammerSystem && !hammerSystem.isPlaying)
            {
                hammerSystem.Play();
            }
            // The interval is the starting value minus count × decrease, clamped to the minimum.
            // With 1.0, 0.1 and 0.3, count 4 gives 0.6, and count 7 or more gives 0.3.
            float amount = settings.startingMiningInterval;
            amount -= (deconstructingCount * settings.intervalDecreasePerMined);
            amount = Mathf.Max(settings.minimumMiningInterval, amount);
            // Progress fraction for the ring; it reaches 1 once the interval has passed.
            var value = (Time.time - deconstructingStart) / amount;
            deconstructingProgressMesh.mesh = MeshHelper.CircleProgressMesh(value, 12);

            handInfo.hand.TriggerHapticPulse(1000);
            if (Time.time > deconstructingStart + amount)
            {
                handInfo.highlights.ClearHighlighted();
                requests.RequestDestroy(playerSubscription.objectID, deconstructing.objectID);
                // Clearing the target makes the next frame see a changed hover member and start
                // timing afresh.
                deconstructing = null;
                deconstructingStart = Time.time;
                deconstructingCount++;
                audioSystem.PlayFXGroup(settings.destroyedSound, hoverMember.transform.position, 0, 1, 0);
            }
        }
        else
        {
            deconstructingProgressMesh.mesh = null;
        }
        //buffer cancel
        if (!handInfo.interactUIButton)
        {
            deconstructingStart = Time.time;
            deconstructingCount = 0;
            deconstructingProgressMesh.mesh = null;
            if (deconstructingSetup)
            {
                onNotDestructing.Invoke();
            }

            if (hammerSystem)
            {
                hammerSystem.Stop();
            }

            deconstructingSetup = false;
        }
    }

    public bool CapturingMenuButton()
    {
        return false;
    }
}
