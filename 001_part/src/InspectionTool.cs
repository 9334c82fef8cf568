/*
 * A hand-held VR tool that casts a ray from pointerRoot, highlights the grid object it hits, and
 * opens an inspector menu for it when the interact button is pressed. Attach connects the hand's
 * UI pointer and builds a thin white cube as the visible beam. HandAttachedUpdate raycasts every
 * frame, updates highlights, and stretches the beam to the hit point. SummonMenu places the menu
 * box in front of the player's head, and DesummonMenu pushes it away. menuSummoned tracks this and
 * is what CapturingMenuButton reports.
 */
using UnityEngine;
using Zenject;
using Valve.VR.InteractionSystem;

[ToolType(eVRTool.Inspector)]
[SettingsAttribute(typeof(InspectionTool.Settings))]
public class InspectionTool : MonoBehaviour, IVRTool
{
    [System.Serializable]
    public class Settings : IToolSettings
    {
        public GameObject GetPrefab()
        {
            return prefab;
        }
        [Header("Summon tool variables")]
        public GameObject prefab;

        [Header("Summon menu variables")]
        public float summonDistanceForward;
        public float summonDistanceVertical;

        [Header("Desummon variables")]
        public float menuAwayFromPlayerMoveSpeed;
    }



    //Tool instance data
    public Transform pointerRoot;
    private WorldPointer uiPointer;
    private VRPlayerInteraction.HandVRStateInfo handInfo;

    //Menu stuff
    private PlayerHeadTransform playerHead;
    private PhysicsTowardsTransform menuBox;
    private MenuBoxUIMachine menuBoxUI;

    //Settings
    private Settings settings;

    [Inject]
    public void Inject(PlayerHeadTransform playerHead, Settings settings, MenuBoxUIMachine menuBoxUI)
    {
        this.menuBoxUI = menuBoxUI;
        this.settings = settings;
        this.menuBox = menuBoxUI.GetComponent<PhysicsTowardsTransform>();
        this.playerHead = playerHead;
    }

    GameObject pointer;
    bool menuSummoned;
    public void Attach(VRPlayerInteraction.HandVRStateInfo hand)
    {
        menuSummoned = false;
        handInfo = hand;
        uiPointer = handInfo.uiPointer;
        uiPointer.SetRoot(pointerRoot);
        uiPointer.enabled = true;

        // A cube scaled 0.01×0.01×40 and centred 20 units forward gives a 40-unit beam starting at
        // pointerRoot. Its collider is removed so the beam takes no physics hits.
        pointer = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pointer.transform.parent = pointerRoot;
        pointer.transform.localScale = new Vector3(0.01f, 0.01f, 40);
        pointer.transform.localPosition = new Vector3(0, 0, 20);
        pointer.transform.localRotation = Quaternion.identity;
        Material mat = new Material(Shader.Find("Unlit/Color"));
        mat.SetColor("_Color", Color.white);
        pointer.GetComponent<MeshRenderer>().material = mat;
        Object.Destroy(pointer.GetComponent<Collider>());

    }


    public void Detach()
    {
        DesummonMenu();
        uiPointer.enabled = false;
        handInfo.highlights.ClearHighlighted();
        handInfo.inputOutput.Clear();
        ControllerButtonHints.HideAllTextHints(handInfo.hand);
    }

    public void HandAttachedUpdate(Hand hand)
    {
        // While the menu is up, the menu button closes it.
        if (handInfo.menuButtonDown && menuSummoned)
        {
            DesummonMenu();
        }

        //Highlight
        if (TetraConstruct.GridMemberHit(new Ray(pointerRoot.position, pointerRoot.forward), out WorldObjectViewer wov, out Vector3 pos, out Vector3 normal, out RaycastHit chit, true))
        {
            handInfo.highlights.SetHighlight(wov.gameObject);
            if (wov != null && handInfo.interactUIButtonDown)
            {
                // The menu is only summoned when OpenInspector returns a menu for the hit object.
                var menu = menuBoxUI.OpenInspector(wov);
                if (menu != null)
                {
                    handInfo.uiPointer.WaitOnPointerUp();
                    SummonMenu();
                }
            }
        }
        else
        {
            handInfo.highlights.ClearHighlighted();
            handInfo.inputOutput.Clear();
        }

        // The beam is stretched to the hit distance and centred halfway. A hit 3 units away gives
        // scale z 3 and local z 1.5.
        Vector3 delt = chit.point - pointerRoot.position;
        pointer.transform.localPosition = new Vector3(0, 0, delt.magnitude / 2.0f);
        pointer.transform.localScale = new Vector3(0.01f, 0.01f, delt.magnitude);
    }

    void SummonMenu()
    {
        menuSummoned = true;

        VRPlayerInteraction.SetupMenu(playerHead.transform, menuBox, settings.summonDistanceForward, settings.summonDistanceVertical);
    }

    /// <summary>
    /// Turning off PhysicsTowardsTransform stops it pulling the box. The rigidbody is then sent
    /// directly away from the head at menuAwayFromPlayerMoveSpeed.
    /// </summary>
    void DesummonMenu()
    {
        menuSummoned = false;
        var rb = menuBox.GetComponent<Rigidbody>();

        menuBox.enabled = false;
        rb.velocity = (menuBox.transform.position - playerHead.transform.position).normalized * settings.menuAwayFromPlayerMoveSpeed;
    }


    /// <summary>
    /// True while this tool's menu is shown.
    /// </summary>
    public bool CapturingMenuButton()
    {
        return menuSummoned;
    }
}
