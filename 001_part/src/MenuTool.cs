/*
 * A VR hand tool that summons the menu box. Attach restores the menu's remembered state, places
 * the box in front of the player's head at the summon distances, and moves the hand's UI pointer
 * to pointerRoot. Detach stops the box following, pushes it away from the head at
 * menuAwayFromPlayerMoveSpeed, disables the pointer and saves the menu state, so the next Attach
 * reopens the menu where the player left it.
 */
using UnityEngine;
using Zenject;
using Valve.VR.InteractionSystem;

[ToolType(eVRTool.Menu)]
[Settings(typeof(Settings))]
public class MenuTool : MonoBehaviour, IVRTool
{
    [System.Serializable]
    public class Settings : IToolSettings {
        [Header("Summon tool variables")]
        public GameObject prefab; // The object to spawn
        [Header("Summon menu variables")]
        public float summonDistanceForward;
        public float summonDistanceVertical;

        [Header("Desummon variables")]
        public float menuAwayFromPlayerMoveSpeed;
        public GameObject GetPrefab() { return prefab; }
    }

    public Transform pointerRoot;
    public UnityEngine.Events.UnityEvent onAttached;

    // The head of the player
    PlayerHeadTransform playerHead;
    Settings settings;

    [Inject]
    public void Inject(Settings settings, PlayerHeadTransform playerHead, MenuBoxUIMachine menuBox) {
        menuBoxUI = menuBox;
        // The physics follower component lives on the same object as the menu UI.
        this.menuBox = menuBox.GetComponent<PhysicsTowardsTransform>();
        this.settings = settings;
        this.playerHead = playerHead;
    }
    
    PhysicsTowardsTransform menuBox;
    MenuBoxUIMachine menuBoxUI;

    // Pointer variables
    WorldPointer pointer = null;

    public void Attach(VRPlayerInteraction.HandVRStateInfo hand) {
        onAttached.Invoke();

        // Move the menuBox object to the player's view
        menuBoxUI.Unhide();
        VRPlayerInteraction.SetupMenu(playerHead.transform, menuBox, settings.summonDistanceForward, settings.summonDistanceVertical);
        pointer = hand.uiPointer;
        pointer.SetRoot(pointerRoot);

        pointer.enabled = true;
    }

    public void Detach() {
        // Get rid of physics towards and make it move away from the player
        var boxRB = menuBox.GetComponent<Rigidbody>();
        menuBox.enabled = false;
        // The velocity points from the head toward the box, so the box drifts straight away from
        // the player.
        boxRB.velocity = (menuBox.transform.position - playerHead.transform.position).normalized * settings.menuAwayFromPlayerMoveSpeed;

        // pointer is only assigned in Attach, so Detach expects Attach to have run first.
        pointer.enabled = false;
        menuBoxUI.SaveState();
    }

    public bool CapturingMenuButton() {
        return false;
    }
}
