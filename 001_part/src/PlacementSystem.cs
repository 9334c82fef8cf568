/*
 * Places items in the world from a player-controlled aiming ray, in three modes. The modes are
 * single objects (including stacking boxes and aiming miners at resources), fences laid post by
 * post, and pipes dragged from a connector to a new box or to another connector. Each mode has a
 * Setup that resets the state its per-frame Update reads and a Cleanup that hides its ghosts and
 * stops its sounds. OneTimeSetup builds the pooled poofs and the builder area ghost that
 * PlacingUpdate, PlacingCleanup and PredictionObjectFX use, so it must run first. On a confirmed
 * placement an Update sends a request through PlayerRequestDispatcher, then spawns a prediction
 * object and registers it with WorldController under the returned key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

/// <summary>
/// Plain class rather than a MonoBehaviour; it gets its dependencies through the Zenject Inject
/// method and is driven by an outside caller.
/// </summary>
public class PlacementSystem
{
    /// <summary>
    /// Creates the GameObject shown for an item; used for every prediction object spawned after a
    /// build request.
    /// </summary>
    private IFactory<Item, GameObject> viewerFactory;
    private PlayerConstruction player;
    /// <summary>
    /// Every monitor is pointed at the current item and the player's subscription in PlacingSetup
    /// and reset in PlacingCleanup.
    /// </summary>
    private InventoryTotalMonitor[] inventoryMonitors;
    /// <summary>
    /// Its objectID identifies the player in every build request, and it selects the line manager
    /// used for pipe and spacing checks.
    /// </summary>
    private ViewSubscription playerSubscription;
    private NotificationManager notifier;
    private WorldController controller;
    private HighlightGroup highlightGroup;
    private InputOutputViewGroup inputOutput;
    /// <summary>
    /// Main ghost, taken from ghosts[0]; shared by all three modes for the object, first fence post
    /// or pipe box being placed.
    /// </summary>
    private GhostRendererGroup defaultGhost;
    /// <summary>
    /// Optional and may be null; every use is guarded by a null check.
    /// </summary>
    private ErrorViewer errorViewer;

    public Settings settings;

    private IController placementController;
    private PlayerRequestDispatcher requests;
    /// <summary>
    /// Fence end-post ghost (ghosts[2] is the stretched middle); both are only shown during fence
    /// placement.
    /// </summary>
    private GhostRendererGroup ghost2;
    private GhostRendererGroup ghost3;
    private TutorialTipTracker tipTracker;

    /// <summary>
    /// Reach of the placement ray in single-object and fence placement, in world units.
    /// </summary>
    private const float hybridRaycastDistance = 8f;
    /// <summary>
    /// Bit mask for layer 20, not a layer index, so it is removed from a mask with &amp; ~ rather
    /// than shifted again.
    /// </summary>
    private const int representativeColliderLayer = 1 << 20;

    #region Setup
    /// <summary>
    /// Called by Zenject; the ghosts array must hold at least three groups, because indices 0, 1
    /// and 2 are read without a length check.
    /// </summary>
    [Inject]
    public void Inject(
        PlayerConstruction player, WorldController controller, IFactory<Item, GameObject> viewerFactory, 
        HighlightGroup highlightGroup, TutorialTipTracker tipTracker, ViewSubscription playerSubscription, 
        InputOutputViewGroup inputOutput, InventoryTotalMonitor[] inventoryMonitors, GhostRendererGroup[] ghosts, 
        Settings settings, NotificationManager notifier, IController placementController, PlayerRequestDispatcher requests, 
        [InjectOptional] ErrorViewer errorViewer)
    {
        this.tipTracker = tipTracker;
        this.requests = requests;
        this.player = player;
        this.inventoryMonitors = inventoryMonitors;
        this.controller = controller;
        this.inputOutput = inputOutput;
        defaultGhost = ghosts[0];
        ghost2 = ghosts[1];
        ghost3 = ghosts[2];
        this.playerSubscription = playerSubscription;
        this.highlightGroup = highlightGroup;
        this.settings = settings;
        this.placementController = placementController;
        this.notifier = notifier;
        this.viewerFactory = viewerFactory;
        this.errorViewer = errorViewer;
    }

    /// <summary>
    /// Creates a pool of 25 poof effects under one root, which PredictionObjectFX cycles through,
    /// and the builder area ghost that uses the item database's ghost material. Call it once before
    /// any placement mode starts, since later methods use these objects without checking for null.
    /// </summary>
    public void OneTimeSetup()
    {
        GameObject poofsRoot = new GameObject("Poofs");
        int poofCount = 25;

        poofs = new GameObject[poofCount];
        for (int i = 0; i < poofCount; i++)
        {
            GameObject newPoof = GameObject.Instantiate(settings.poofPrefab);
            newPoof.transform.SetParent(poofsRoot.transform, false);
            poofs[i] = newPoof;
        }

        builderUnbuilderAreaGhost = new GameObject("UnbuilderBuilder");
        builderUnbuilderAreaGhost.AddComponent<MeshFilter>();
        builderUnbuilderAreaGhost.AddComponent<MeshRenderer>().material = ItemDatabase.singleton.ghostMaterial;
    }

    /// <summary>
    /// Prepares single-object placement for the given item: the monitors start with a zero delta,
    /// and the flags are cleared so the first frame neither places nor plays the invalid-transition
    /// sound.
    /// </summary>
    public void PlacingSetup(Item item)
    {
        player.SetCurrentItem(item);

        for (int i = 0; i < inventoryMonitors.Length; i++)
        {
            inventoryMonitors[i].SetDelta(0);
            // Reads the item back from the player rather than using the argument, so the monitors
            // show whatever SetCurrentItem stored.
            inventoryMonitors[i].SetItem(player.CurrentItem());
            inventoryMonitors[i].SetSubscription(playerSubscription);
        }

        currentItem = item;
        placedAtLeastOnce = false;
        fireHitOnce = false;
        wasValidLastFrame = false;
    }

    /// <summary>
    /// Ends single-object placement and is also reused by PlacingFenceCleanup; the builder area
    /// ghost must already exist from OneTimeSetup.
    /// </summary>
    public void PlacingCleanup()
    {
        defaultGhost.Hide();
        inputOutput.Clear(true);

        for (int i = 0; i < inventoryMonitors.Length; i++)
            inventoryMonitors[i].ResetView();

        builderUnbuilderAreaGhost.SetActive(false);
    }
    #endregion
    
    /// <summary>
    /// Position the ghost is drawn at this frame; it comes from a stack connector, the terrain
    /// raycast or the miner snapping step.
    /// </summary>
    private v3 lastPlacingPoint;
    private GameObject builderUnbuilderAreaGhost;
    private Item currentItem;
    /// <summary>
    /// True once a frame has taken its point from the terrain raycast; placement on fire needs it,
    /// so a stack build also needs at least one earlier frame without a stack target.
    /// </summary>
    private bool placedAtLeastOnce = false;
    /// <summary>
    /// Arms placement; while false, a fire release is ignored (see the IgnoreFirstFire handling
    /// near the end of PlacingUpdate).
    /// </summary>
    private bool fireHitOnce = false;
    /// <summary>
    /// Yaw in degrees around world up; it is converted to radians only when sent in a build
    /// request.
    /// </summary>
    private float currentPlacingRotation = 0f;

    /// <summary>
    /// Time and position of the last successful placement, fed to GhostColorUpdate so the ghost can
    /// react to a fresh placement.
    /// </summary>
    private float lastPlacementTime;
    private Vector3 lastPlacementPos;
    private Color currentGhostColor;

    /// <summary>
    /// Used to play the invalid-transition sound only on the frame validity drops from true to
    /// false.
    /// </summary>
    private bool wasValidLastFrame = false;

    /// <summary>
    /// Next slot in the poof ring buffer; wraps modulo the pool size.
    /// </summary>
    private int poofIndex = 0;
    private GameObject[] poofs;

    /// <summary>
    /// Runs once per frame during single-object placement. It picks a target point (a box stack
    /// connector, or the terrain hit), optionally snaps miners toward a resource, checks validity,
    /// orients and colours the ghost, and on a fire release sends a build or stack request and
    /// spawns a prediction. It ends the mode through PlacementOver once the player holds none of
    /// the item.
    /// </summary>
    public void PlacingUpdate()
    {
        highlightGroup.ClearHighlighted();
        Vector3 normal;
        InputOutputCollider prospectiveStackGameobject = null;

        // Only the box item can be stacked; for it a 0.3-radius sphere cast looks for Stack
        // connectors on boxes along the ray.
        if (currentItem == ItemDatabase.singleton.boxItem)
        {
            RaycastHit[] hits = Physics.SphereCastAll(placementController.PlacementRay(), 0.3f, hybridRaycastDistance);

            for (int i = 0; i < hits.Length; i++)
            {
                InputOutputCollider possibleStack = hits[i].collider.GetComponent<InputOutputCollider>();



                if (possibleStack != null && possibleStack.type == InputOutputCollider.InputOutput.Stack)
                {
                    BoxViewer boxViewer = possibleStack.GetComponentInParent<WorldObjectViewer>() as BoxViewer;

                    // A stack target is accepted only if its resulting layer stays below 2: a box
                    // at stack 0 with offset 1 gives 1 and is accepted, while stack 1 with offset
                    // 1 gives 2 and is rejected. The box must also be subscribed, so the request
                    // has an objectID to use. If several hits qualify, the last one wins.
                    if (boxViewer != null && boxViewer.subscription != null && (boxViewer.GetStack() + possibleStack.stackOffset) < 2)
                    {
                        prospectiveStackGameobject = possibleStack;
                        lastPlacingPoint = possibleStack.transform.position;
                    }
                }


            }

        }

        if (prospectiveStackGameobject == null)
        {
            // No stack target: the point comes from the terrain raycast, stored in normal before
            // being copied to lastPlacingPoint; normal is reassigned to the surface normal further
            // down.
            normal = TetraConstruct.VirtualRaycast(placementController.PlacementRay(), hybridRaycastDistance);
            placedAtLeastOnce = true;
            lastPlacingPoint = normal;
        }

        bool wasRotated = false;

        // Miners snap to a nearby resource: the mask excludes layer 5 and the representative
        // collider layer, and the search radius is the mining offset length plus 0.5.
        if (currentItem.modelObjectType == "Miner") {
            MinerParameters parameters = currentItem.buildParameters as MinerParameters;
            int baseLayerMask = ~0;

            baseLayerMask &= ~(1 << 5);
            baseLayerMask &= ~(representativeColliderLayer);

            var colliderNear = Physics.OverlapSphere(lastPlacingPoint, parameters.miningOffset.vector3.magnitude + 0.5f, baseLayerMask);

            foreach (var collider in colliderNear)
            {
                WorldObjectViewer viewer = collider.GetComponentInParent<WorldObjectViewer>();
                if (viewer != null) {
                    var item = viewer.item;
                    // An item counts as a resource when its propertyTypes contain "Resource"; when
                    // several are in range, the last collider enumerated decides the rotation and
                    // position.
                    if (item != null && Array.IndexOf(item.propertyTypes, "Resource") > -1) {
                        Vector3 pointToViewerPoint = viewer.transform.position - lastPlacingPoint;
                        // Rotation that turns the miner's mining offset to face the resource,
                        // measured around world up.
                        var angle = Vector3.SignedAngle(parameters.miningOffset.vector3, pointToViewerPoint, Vector3.up);
                        currentPlacingRotation = angle;
                        // Backs the miner away from the resource centre along the line between
                        // them, by the resource's radius plus the offset length plus 0.1. For
                        // example, radius 1 and offset length 2 put it 3.1 units from the
                        // resource.
                        lastPlacingPoint = viewer.transform.position - (pointToViewerPoint.normalized * (viewer.item.worldRadius + parameters.miningOffset.vector3.magnitude + 0.1f));
                        highlightGroup.SetHighlight(viewer.gameObject);
                        // Stops the controller's rotation input from overwriting the snapped angle
                        // this frame.
                        wasRotated = true;
                    }
                }
            }
        }

        bool validPlacement = true;

        // Stacking onto a connector skips the overlap test and stays valid, because the stacked
        // box is meant to sit on an existing object.
        if (prospectiveStackGameobject == null)
        {
            validPlacement = ValidObjectPlacement(lastPlacingPoint, currentItem);
            if (!validPlacement && wasValidLastFrame)
            {
                AudioGroupSystem.fxSystem.PlayFXGroup(settings.invalidTransitionFX, lastPlacingPoint, 0.0f, 1f, 0.0f);
            }

            wasValidLastFrame = validPlacement;
        }

        if (placedAtLeastOnce || prospectiveStackGameobject != null)
            TetraConstruct.SetGhost(lastPlacingPoint, defaultGhost, inputOutput, highlightGroup, currentItem);

        // The squared distance is scaled by 0.4 first: moving 5 units from the last placement
        // gives (5 × 0.4)² = 4.
        float timeDifference = Time.time - lastPlacementTime;
        float placementDifferenceSquared = ((lastPlacingPoint - lastPlacementPos) * 0.4f).sqrMagnitude;
        defaultGhost.GhostColorUpdate(validPlacement, timeDifference, placementDifferenceSquared);

        // Absolute controllers set the yaw directly; the others report a per-frame change that is
        // added to it.
        if (!wasRotated) {
            if (placementController.UsesAbsoluteRotation())
                currentPlacingRotation = placementController.CurrentRotation();
            else
                currentPlacingRotation += placementController.CurrentRotation();
        }

        var heightVal = TetraConstruct.HeightFuncSafeFull(lastPlacingPoint);
        // The cross product works out to (-dx, 1, -dy) for height derivatives dx along x and dy
        // along z, so flat ground gives straight up and an identity tilt. A slope of dx = 0.5
        // gives (-0.5, 1, 0), tilting the ghost against that slope.
        normal = Vector3.Cross(new Vector3(1, heightVal.derivative.x, 0), new Vector3(0, -heightVal.derivative.y, -1));
        Quaternion normalRotation = Quaternion.FromToRotation(Vector3.up, normal);
        // The terrain tilt is applied after the yaw, so the object turns about its own up and then
        // leans with the ground.
        defaultGhost.ghostParent.transform.rotation = normalRotation * Quaternion.AngleAxis(currentPlacingRotation, Vector3.up);

        bool stackBaseMissing = false;

        // Placement happens on the fire release, and only when the spot is valid, placement is
        // armed, a terrain point has been seen, and the player holds at least one of the item.
        if (validPlacement && fireHitOnce && placedAtLeastOnce && placementController.FireActionUp() && player.ItemCount(currentItem) != 0)
        {
            string buildKey = "";

            if (prospectiveStackGameobject != null)
            {
                WorldObjectViewer stackBase = prospectiveStackGameobject.GetComponentInParent<WorldObjectViewer>();

                if (stackBase != null && stackBase.subscription != null)
                {
                    // Stack request: names the base box's object and the connector index it stacks
                    // on, with the yaw in radians.
                    buildKey = requests.RequestStackBuild(playerSubscription.objectID, currentItem.type, lastPlacingPoint, currentPlacingRotation * Mathf.Deg2Rad, stackBase.subscription.objectID, prospectiveStackGameobject.index);
                }
                else
                {
                    stackBaseMissing = true;
                }
            }
            else
            {
                buildKey = requests.RequestBuild(playerSubscription.objectID, currentItem.type, lastPlacingPoint, currentPlacingRotation * Mathf.Deg2Rad, 0, false);

                // The miner tip is shown once; marking it before adding the notification keeps it
                // from repeating on later placements.
                if (notifier != null && currentItem.modelObjectType == "Miner" && !tipTracker.TipShown(TutorialTip.PlacingMiner)) {
                    tipTracker.SetTipShown(TutorialTip.PlacingMiner);
                    var loc = I2.Loc.ScriptLocalization.Reference_Tip.PlacingMiner;
                    notifier.AddNotification(ItemDatabase.singleton.tutorialTipSprite, loc, 15.0f,  ItemDatabase.singleton.tutorialTipNotificationPrefab);
                }
            }

            // When the base box has lost its subscription, no request was sent, so no prediction
            // is spawned and the rest of this frame's fire handling is skipped too.
            if (!stackBaseMissing)
            {
                Item viewableItem = currentItem;

                // Items with a manualBuildItem are predicted with that item's view instead of
                // their own.
                if (currentItem.manualBuildItem != null)
                {
                    viewableItem = currentItem.manualBuildItem;
                }

                GameObject predictionObject = viewerFactory.Create(viewableItem);
                predictionObject.transform.position = lastPlacingPoint;
                predictionObject.transform.rotation = defaultGhost.ghostParent.transform.rotation;
                // The surface normal computed above orients the poof; buildKey ties the prediction
                // to the request so the controller can match it later.
                PredictionObjectFX(predictionObject, normal, viewableItem, buildKey);

                // Leaves at once when the last item was used; the remaining steps of the frame are
                // not needed.
                if (player.ItemCount(currentItem) == 0)
                {
                    placementController.PlacementOver();
                    return;
                }

                lastPlacementTime = Time.time;
                lastPlacementPos = lastPlacingPoint;


                // Cleared so that, if the spot turns invalid on the next frame, no
                // invalid-transition sound plays, since that sound needs this flag to be true.
                wasValidLastFrame = false;
            }
        }

        if (!stackBaseMissing)
        {
            // A fire release on an invalid spot only plays the invalid-placement sound.
            if (!validPlacement && fireHitOnce && placementController.FireActionUp())
            {
                AudioGroupSystem.fxSystem.PlayFXGroup(settings.invalidPlacementFX, lastPlacingPoint, 0.0f, 1f, 0.0f);
            }

            // This runs after the build check, so the release that arms placement cannot also
            // place on the same frame. Controllers that don't ignore the first fire are armed
            // immediately.
            if (placementController.IgnoreFirstFire() && !fireHitOnce && placementController.FireActionUp())
                fireHitOnce = true;
            else if (!placementController.IgnoreFirstFire())
                fireHitOnce = true;
        }

        // Hidden every frame and shown again only for a valid Builder placement, so it never
        // lingers after the item or validity changes.
        builderUnbuilderAreaGhost.SetActive(false);

        if (validPlacement && currentItem.modelObjectType == "Builder")
        {
            builderUnbuilderAreaGhost.SetActive(true);
            BuilderViewer.SetGhostTransformForItem(builderUnbuilderAreaGhost, lastPlacingPoint.vector3, Quaternion.AngleAxis(currentPlacingRotation, Vector3.up), currentItem);
        }

        if (player.ItemCount(currentItem) == 0)
            placementController.PlacementOver();
    }

    /// <summary>
    /// Checks that the straight path of a 2D segment (x, y mapped to world x, z and lifted onto the
    /// terrain at both ends) crosses no world object other than ignoring. The ray runs only the
    /// segment's length, so objects beyond either end don't count.
    /// </summary>
    public bool ValidObjectPlacement(LSeg segment, WorldObjectViewer ignoring)
    {
        float heightV1 = TetraConstruct.HeightFuncSafe(new v3(segment.v1.x, 0, segment.v1.y));
        float heightV2 = TetraConstruct.HeightFuncSafe(new v3(segment.v2.x, 0, segment.v2.y));
        Vector3 startPosition = new Vector3(segment.v1.x, heightV1, segment.v1.y);
        Vector3 endPosition = new Vector3(segment.v2.x, heightV2, segment.v2.y);
        RaycastHit[] hits = Physics.RaycastAll(new Ray(startPosition, endPosition - startPosition), (endPosition - startPosition).magnitude);

        for (int i = 0; i < hits.Length; i++)
        {
            WorldObjectViewer viewer = hits[i].collider.GetComponentInParent<WorldObjectViewer>();

            if (viewer != null && viewer != ignoring)
            {
                return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// Checks spacing for item at pos in two parts. First, no nearby object's footprint may overlap
    /// it horizontally; viewers whose item equals ignoringType are skipped, so with a null
    /// ignoringType, viewers with no item are skipped too. Second, the point must keep clear of the
    /// player's lines.
    /// </summary>
    public bool ValidObjectPlacement(Vector3 pos, Item item, Item ignoringType = null)
    {
        bool valid = true;
        // The search sphere is 0.5 larger than the item's radius; the loop stops at the first
        // overlap.
        var colliderNear = Physics.OverlapSphere(pos, item.worldRadius + 0.5f);

        for (int i = 0; i < colliderNear.Length && valid; i++)
        {
            WorldObjectViewer viewer = colliderNear[i].GetComponentInParent<WorldObjectViewer>();

            if (viewer != null && ignoringType != viewer.item)
            {
                Vector3 direction = viewer.transform.position - pos;
                direction.y = 0f;
                float averageRadius = viewer.item == null ? 0 : viewer.item.worldRadius;
                float netRadius = item.worldRadius + averageRadius;
                // Uses horizontal distance only. Radii 1 and 1.5 give a net radius of 2.5, so the
                // centres must be more than 2.5 apart (squared: 6.25); a viewer with no item
                // counts as radius 0.
                valid &= direction.sqrMagnitude > netRadius * netRadius;
            }
        }

        LSeg? closestSegment = null;
        LSeg? lastClosestSegment = null;
        var lsm = controller.GetLineManagerForSub(playerSubscription);
        // The value Nearest2Segment returns for the point's x, z must exceed the item's radius
        // plus 1: a radius-1 item needs more than 2.
        valid &= lsm.Nearest2Segment(new Vector2(pos.x, pos.z), 0, ref closestSegment, ref lastClosestSegment) > item.worldRadius + 1.0f;
        return valid;
    }

    /// <summary>
    /// Plays the placement feedback for a freshly spawned prediction and registers it with the
    /// controller under key. The sound starts 0.124 s after the call (0.084 plus the 0.04 delay),
    /// soundOverride replaces the default placement sound, and the controller is told the same
    /// delay.
    /// </summary>
    public void PredictionObjectFX(GameObject prediction, Vector3 buildNormal, Item item, string key, AudioGroup soundOverride = null)
    {
        float delay = 0.04f;
        AudioGroupSystem.fxSystem.PlayFXGroup(soundOverride == null ? settings.placementSound : soundOverride, prediction.transform.position, 0.084f + delay, 1f, 0.0f);
        placementController.OnPlacementFX(delay);

        // Ring buffer over the pool from OneTimeSetup: the 26th call reuses the first poof, even
        // if its effect is still playing.
        GameObject poof = poofs[poofIndex];
        poofIndex = (poofIndex + 1) % poofs.Length;

        poof.transform.position = prediction.transform.position;
        // The poof's forward axis is turned to the given normal.
        poof.transform.rotation = Quaternion.FromToRotation(Vector3.forward, buildNormal);

        // Items with no radius leave the poof at whatever scale its previous use set.
        if (item.worldRadius > 0)
        {
            poof.transform.localScale = item.worldRadius * Vector3.one;
        }

        poof.GetComponent<DelayParticles>().Play(delay);

        PlacementAnimation anim = prediction.AddComponent<PlacementAnimation>();
        // The animation always uses world up, whatever buildNormal was passed.
        anim.normal = Vector3.up;
        anim.smackCurve = settings.smackCurve;

        controller.AddPrediction(prediction, key);
    }

    #region Fence Section

    /// <summary>
    /// Start of the segment being dragged; after each built segment it moves to that segment's end,
    /// so segments chain.
    /// </summary>
    Vector3 fence_startPos;
    GameObject fenceStartPrefab;
    GameObject fenceMiddlePrefab;
    GameObject fenceEndPrefab;

    /// <summary>
    /// Switches PlacingFenceUpdate between choosing a first post and dragging a segment from
    /// fence_startPos.
    /// </summary>
    bool fenceFirstPostPlaced;

    /// <summary>
    /// Handle of the looping drag sound in the FX system; -1 after a cancel.
    /// </summary>
    int fenceLoopingIndex;
    AudioSource fenceLoopingSource;

    /// <summary>
    /// Call after the player's current item is a fence: its prefab must carry a FenceViewer, whose
    /// start, middle and end parts become the ghost prefabs. Starts the looping drag sound at its
    /// starting pitch.
    /// </summary>
    public void PlacingFenceSetup()
    {
        fenceFirstPostPlaced = false;

        FenceViewer viewer = player.CurrentItem().prefab.GetComponent<FenceViewer>();
        fenceStartPrefab = viewer.fenceStart.gameObject;
        fenceMiddlePrefab = viewer.fenceMiddle.gameObject;
        fenceEndPrefab = viewer.fenceEnd.gameObject;

        fenceLoopingIndex = AudioGroupSystem.fxSystem.PlayFXGroupLooping(settings.fence_drag, Vector3.zero, 0.05f, 1f);
        fenceLoopingSource = AudioGroupSystem.fxSystem.fx3D[fenceLoopingIndex];
        fenceLoopingSource.pitch = settings.fencePlacementStartPitch;
    }

    /// <summary>
    /// Runs the single-object cleanup and also stops the drag loop and hides the end and middle
    /// ghosts.
    /// </summary>
    public void PlacingFenceCleanup()
    {
        PlacingCleanup();
        AudioGroupSystem.fxSystem.EndFXGroupLooping(fenceLoopingIndex);
        ghost2.Hide();
        ghost3.Hide();
    }

    /// <summary>
    /// Returns whichever fence start or end post within fenceSnapDistance of targetPos is nearest,
    /// or null if there is none. Ends are checked before starts, so a start replaces an equally
    /// distant end only when strictly closer.
    /// </summary>
    GameObject ClosestFence(Item item, Vector3 targetPos)
    {
        var near = Physics.OverlapSphere(targetPos, settings.fenceSnapDistance);


        GameObject closestHit = null;
        float closestMagnitudeSqr = float.PositiveInfinity;

        for (int i = 0; i < near.Length; i++)
        {
            FenceViewer viewer = near[i].GetComponentInParent<FenceViewer>();

            if (viewer != null)
            {
                float distEnd = (targetPos - viewer.fenceEnd.position).sqrMagnitude;
                float distStart = (targetPos - viewer.fenceStart.position).sqrMagnitude;

                if (distEnd < closestMagnitudeSqr)
                {
                    closestMagnitudeSqr = distEnd;
                    closestHit = viewer.fenceEnd.gameObject;
                }

                if (distStart < closestMagnitudeSqr)
                {
                    closestMagnitudeSqr = distStart;
                    closestHit = viewer.fenceStart.gameObject;
                }
            }
        }

        return closestHit;
    }

    /// <summary>
    /// Runs once per frame during fence placement. Before the first post it snaps to an existing
    /// post and waits for a click. After that it drags a segment from fence_startPos, up to the
    /// item's maxDistance, and each valid click builds that segment and starts the next one at its
    /// end. Cancel drops the current drag, or ends placement when no post has been placed.
    /// </summary>
    public void PlacingFenceUpdate()
    {
        Vector3 placementPoint = TetraConstruct.VirtualRaycast(placementController.PlacementRay(), hybridRaycastDistance);
        Item item = player.CurrentItem();
        // Passing the fence item as the ignored type lets posts sit next to existing fences of the
        // same item.
        bool validPlacement = ValidObjectPlacement(placementPoint, item, item);

        if (fenceFirstPostPlaced)
        {
            FenceParameters parameters = item.buildParameters as FenceParameters;
            Vector3 towardsPosition = placementPoint - fence_startPos;

            // With maxDistance 5 and the cursor 8 away, the end lands 5 units along that
            // direction, at terrain height.
            Vector3 targetPosition = fence_startPos + Vector3.ClampMagnitude(towardsPosition, parameters.maxDistance);
            targetPosition.y = TetraConstruct.HeightFuncSafe(new v3(targetPosition));

            // Snapping to an existing post joins the new segment to it.
            GameObject closestFence = ClosestFence(item, targetPosition);

            if (closestFence != null)
            {
                targetPosition = closestFence.transform.position;
            }

            TetraConstruct.SetGhost(targetPosition, ghost2, inputOutput, highlightGroup, fenceEndPrefab);
            TetraConstruct.SetGhost(Vector3.Lerp(fence_startPos, targetPosition, 0.5f), ghost3, inputOutput, highlightGroup, fenceMiddlePrefab);

            Vector3 fenceDirection = targetPosition - fence_startPos;
            // The middle ghost's z scale equals the span's length (1 + (length − 1)), so a 4-unit
            // span scales it by 4 along its forward axis.
            ghost3.ghostParent.transform.localScale = Vector3.one + Vector3.forward * (fenceDirection.magnitude - 1f);

            Quaternion rot = Quaternion.LookRotation(fenceDirection);
            defaultGhost.ghostParent.transform.rotation = rot;
            ghost2.ghostParent.transform.rotation = rot;
            ghost3.ghostParent.transform.rotation = rot;

            // Fixed values: the fence ghosts don't react to time or distance since the last
            // placement.
            float timeDifference = 1.0f;
            float placementDifferenceSquared = 0f;

            // Ghosts show valid only when the player holds a fence and the spot is clear.
            bool haveItem = player.ItemCount(item) > 0 & validPlacement;

            defaultGhost.GhostColorUpdate(haveItem, timeDifference, placementDifferenceSquared);
            ghost2.GhostColorUpdate(haveItem, timeDifference, placementDifferenceSquared);
            ghost3.GhostColorUpdate(haveItem, timeDifference, placementDifferenceSquared);

            // Uses the unclamped distance, so the ratio can pass 1, but Mathf.Lerp clamps it and
            // the pitch stops at the maximum. Halfway to maxDistance gives the midpoint pitch.
            float clampMagnitude = towardsPosition.magnitude / parameters.maxDistance;
            fenceLoopingSource.pitch = Mathf.Lerp(settings.fencePlacementStartPitch, settings.fencePlacementMaxPitch, clampMagnitude);
            fenceLoopingSource.transform.position = targetPosition;

            if (placementController.FireActionDown() & validPlacement)
            {
                if (player.ItemCount(player.CurrentItem()) > 0)
                {
                    // One request covers a whole segment from the current start to the target.
                    string buildKey = requests.RequestFenceBuild(playerSubscription.objectID, item.type, fence_startPos, targetPosition);

                    GameObject predictionObject = viewerFactory.Create(item);
                    predictionObject.transform.position = fence_startPos;
                    predictionObject.transform.rotation = Quaternion.identity;
                    predictionObject.GetComponent<FenceViewer>().SetPositionManually(fence_startPos, targetPosition);
                    PredictionObjectFX(predictionObject, Vector3.up, item, buildKey);

                    fenceFirstPostPlaced = true;
                    // The new start is the end just built, so the next click continues the fence.
                    fence_startPos = targetPosition;

                    TetraConstruct.SetGhost(targetPosition, defaultGhost, inputOutput, highlightGroup, fenceStartPrefab);
                }
                else
                {

                    // Out of fences: asks the player to build one instead, leaving the drag in
                    // place.
                    player.RequestBuild(item);
                }
            }
        }
        else
        {
            Vector3 sourcePosition = placementPoint;

            GameObject closestFence = ClosestFence(item, placementPoint);

            if (closestFence != null)
            {
                sourcePosition = closestFence.transform.position;
            }

            TetraConstruct.SetGhost(sourcePosition, defaultGhost, inputOutput, highlightGroup, fenceStartPrefab);

            defaultGhost.GhostColorUpdate(validPlacement, 1f, 0f);

            // The first click only fixes the start post; nothing is requested until the second
            // click.
            if (placementController.FireActionDown() & validPlacement)
            {
                fenceFirstPostPlaced = true;
                fence_startPos = sourcePosition;

                // The drag loop is restarted, which resets its pitch to the start value for the
                // new drag.
                AudioGroupSystem.fxSystem.EndFXGroupLooping(fenceLoopingIndex);
                fenceLoopingIndex = AudioGroupSystem.fxSystem.PlayFXGroupLooping(settings.fence_drag, Vector3.zero, 0.05f, 1f);
                fenceLoopingSource = AudioGroupSystem.fxSystem.fx3D[fenceLoopingIndex];
                fenceLoopingSource.pitch = settings.fencePlacementStartPitch;

                // If none are held, a build is requested for the player.
                if (player.ItemCount(player.CurrentItem()) == 0)
                {
                    player.RequestBuild(item);
                }
            }
        }

        if (placementController.CancelActionDown())
        {
            // Cancel works in two steps: first it drops the current segment and returns to
            // choosing a start post, and a second cancel ends placement.
            if (fenceFirstPostPlaced)
            {
                fenceFirstPostPlaced = false;

                ghost2.Hide();
                ghost3.Hide();

                AudioGroupSystem.fxSystem.EndFXGroupLooping(fenceLoopingIndex);
                fenceLoopingIndex = -1;
            }
            else
            {
                placementController.PlacementOver();
            }
        }

    }

    #endregion
    #region Pipe Section

    /// <summary>
    /// Object and connector the pipe currently starts from; after each chained build they move to
    /// the newly predicted box.
    /// </summary>
    private WorldObjectViewer startingPipeViewer;
    private InputOutputCollider startingPipeCollider;
    /// <summary>
    /// Highlight object shown for the connector under the pointer; hidden and cleared at the start
    /// of every pipe frame.
    /// </summary>
    private GameObject lastPipeConnectionHighlight;

    /// <summary>
    /// Tries to start pipe placement from the clicked object: it must carry a non-Stack connector.
    /// The connector becomes the start, and its highlight, if any, is shown. It returns true only
    /// when the connector belongs to a viewer with an item, and only then does it choose
    /// placingPipeBox. The starting fields are set even when it returns false.
    /// </summary>
    public bool CheckPipeSetup(GameObject gameobject)
    {
        bool isSharedPipe = false;

        var input = gameobject.GetComponent<InputOutputCollider>();
        if (input != null && input.type != InputOutputCollider.InputOutput.Stack)
        {
            startingPipeCollider = input;
            startingPipeViewer = input.GetComponentInParent<WorldObjectViewer>();



            if (startingPipeViewer != null && startingPipeViewer.item != null)
            {

                BoxViewer boxViewer = startingPipeViewer as BoxViewer;
                int currentStack = boxViewer == null ? 0 : boxViewer.GetStack();

                // A crate whose parameters don't request default boxes chains copies of itself.
                // Every other case uses the box for the connector's layer: box stack 1 with offset
                // 0 gives tier 1.
                if (startingPipeViewer.item.modelObjectType == "Crate")
                {
                    if ((startingPipeViewer.item.buildParameters as CrateParameters).useDefaultBoxesForChain)
                        placingPipeBox = ItemDatabase.singleton.BoxForTier(currentStack + input.stackOffset);
                    else
                        placingPipeBox = startingPipeViewer.item;
                }
                else
                {
                    placingPipeBox = ItemDatabase.singleton.BoxForTier(currentStack + input.stackOffset);
                }

                isSharedPipe = true;

            }
            
            if (input.highlightObject != null)
            {
                lastPipeConnectionHighlight = input.highlightObject;
                input.highlightObject.SetActive(true);
                highlightGroup.SetHighlight(input.highlightObject);
            }
        }

        return isSharedPipe;
    }

    public void ClearPipeHighlight()
    {
        if (lastPipeConnectionHighlight != null)
        {
            lastPipeConnectionHighlight.SetActive(false);
            highlightGroup.ClearHighlighted();
            lastPipeConnectionHighlight = null;
        }
    }

    /// <summary>
    /// Count of the single-placement item in the player's inventory.
    /// </summary>
    public int CurrentItemCount() => player.ItemCount(currentItem);
    /// <summary>
    /// Count of the box item used for pipe chains in the player's inventory.
    /// </summary>
    public int CurrentPipeItemCount() => player.ItemCount(placingPipeBox);

    /// <summary>
    /// Point one connector normal out from the starting connector, where the pipe leaves it, and
    /// that normal in world space.
    /// </summary>
    private Vector3 pipe_startPos;
    private Vector3 pipe_startNormal;

    /// <summary>
    /// Handle of the "dragged to the limit" loop; -1 while it isn't playing.
    /// </summary>
    private int maxPipeLoopingIndex = -1;

    /// <summary>
    /// Connector locked on the previous frame; comparing against it plays a mode-switch sound once
    /// per change.
    /// </summary>
    private InputOutputCollider wasLocked = null;
    /// <summary>
    /// Four path points reused every frame: box connector, bend before it, start bend, and starting
    /// connector.
    /// </summary>
    private v3[] totalPipePlacement;
    /// <summary>
    /// Smoothed box position carried between frames.
    /// </summary>
    private Vector3 pipe_lastBoxPos;

    private Mesh nextPipe;
    private Mesh usingPipeMesh;

    private AudioSource pipeLoopingSource;

    /// <summary>
    /// Stack layer of the starting connector; only connectors on the same layer can be targeted.
    /// </summary>
    private int startingPipeLayer = 0;
    private int pipeLoopingIndex;

    /// <summary>
    /// Box item placed at the free end of a pipe, chosen in CheckPipeSetup.
    /// </summary>
    private Item placingPipeBox;

    private MeshFilter pipeGhost;
    /// <summary>
    /// Sides and radius of the ghost pipe mesh.
    /// </summary>
    private const int ghostPipeVertices = 12;
    private const float pipeRadius = 0.4f;

    /// <summary>
    /// Starts a pipe drag from startingPipeCollider, which CheckPipeSetup or the chaining code must
    /// have set. It computes the start bend, builds a dynamic mesh for the ghost pipe, creates the
    /// ghost object on first use, and starts the drag loop sound.
    /// </summary>
    public void PlacingPipeSetup()
    {
        totalPipePlacement = totalPipePlacement == null ? new v3[4] : totalPipePlacement;

        // TransformVector includes the parent's scale, so the offset grows if the connector's
        // parent is scaled.
        Vector3 startNormal = startingPipeCollider.transform.parent.TransformVector(startingPipeCollider.normal);
        Vector3 startingPos = startingPipeCollider.transform.position + startNormal;

        pipe_startPos = startingPos;
        pipe_startNormal = startNormal;

        wasLocked = null;

        usingPipeMesh = MeshHelper.BuildPipeMesh(totalPipePlacement, pipe_startPos, ghostPipeVertices, pipeRadius, 1f);
        // Marked dynamic because PlacingPipeUpdate rebuilds this mesh every frame.
        usingPipeMesh.MarkDynamic();

        if (pipeGhost == null)
        {
            GameObject newPipeGhost = new GameObject("Pipe Ghost");
            pipeGhost = newPipeGhost.AddComponent<MeshFilter>();
            newPipeGhost.AddComponent<MeshRenderer>();
        }

        pipeGhost.sharedMesh = usingPipeMesh;
        pipeGhost.GetComponent<MeshRenderer>().sharedMaterial = defaultGhost.ghostMaterial;
        pipeGhost.gameObject.SetActive(true);



        pipeLoopingIndex = AudioGroupSystem.fxSystem.PlayFXGroupLooping(settings.pipe_drag, startingPos, 0.05f, 1f);
        pipeLoopingSource = AudioGroupSystem.fxSystem.fx3D[pipeLoopingIndex];
        pipeLoopingSource.pitch = settings.pipeDraggingStartPitch;

        startingPipeLayer = StackFromViewer(startingPipeViewer, startingPipeCollider);
    }

    /// <summary>
    /// Stack layer of a connector: the box's stack (0 for a viewer that isn't a box, including
    /// null) plus the connector's offset. Box stack 1 with offset 1 gives 2. inout must not be
    /// null.
    /// </summary>
    int StackFromViewer(WorldObjectViewer viewer, InputOutputCollider inout)
    {
        BoxViewer boxViewer = viewer as BoxViewer;
        int currentPipeLayer = boxViewer == null ? 0 : boxViewer.GetStack();
        int offset = inout.stackOffset;
        int result = currentPipeLayer + offset;

        return result;
    }

    /// <summary>
    /// Runs once per frame while dragging a pipe. It finds a connector to lock onto, or else a free
    /// box position near the pointer, and checks the pipe and box against lines and objects. It
    /// then rebuilds the ghost pipe and adjusts the drag sounds. On fire it builds a pipe plus a
    /// new box (and chains from that box), stacks a box, or connects two existing objects and ends
    /// placement.
    /// </summary>
    public void PlacingPipeUpdate()
    {

        // The starting connector may have been destroyed; placement ends rather than dragging from
        // nothing.
        if (startingPipeCollider == null)
        {
            placementController.PlacementOver();
            return;
        }

        if (lastPipeConnectionHighlight != null)
        {
            lastPipeConnectionHighlight.SetActive(false);
            lastPipeConnectionHighlight = null;
        }

        highlightGroup.ClearHighlighted();

        InputOutputCollider toHighlight = null;
        float minDist = settings.pipePlacementForwardDistance;
        Ray ray = placementController.PlacementRay();
        Vector3 placingPos = ray.GetPoint(minDist);


        Vector3 towardsPosition = placingPos - pipe_startPos;
        CrateParameters parameters = placingPipeBox.buildParameters as CrateParameters;
        // Maximum drag length, scaled per box type: a clamp of 10 with multiplier 1.5 allows 15
        // units.
        float clampMagnitude = settings.pipePlacementClampMagnitude * parameters.chainPlacementMultiplier;

        placingPos = pipe_startPos + Vector3.ClampMagnitude(towardsPosition, clampMagnitude);
        placingPos.y = TetraConstruct.HeightFuncSafe(new v3(placingPos));

        RaycastHit rayHit;

        // First choice: a connector hit directly by the ray that has a highlight object, is a
        // different connector on a different object, and sits on the same layer as the start.
        if (Physics.Raycast(ray, out rayHit, minDist, TetraConstruct.DefaultRaycastMask))
        {
            var inout = rayHit.collider.gameObject.GetComponent<InputOutputCollider>();

            if (inout != null)
            {
                if (inout.highlightObject != null)
                {
                    if (inout != startingPipeCollider)
                    {

                        WorldObjectViewer viewer = inout.GetComponentInParent<WorldObjectViewer>();

                        /// If it's really a different object
                        if (viewer != startingPipeViewer && StackFromViewer(viewer, inout) == startingPipeLayer)
                        {
                            toHighlight = inout;
                            lastPipeConnectionHighlight = inout.highlightObject;
                            inout.highlightObject.SetActive(true);
                            highlightGroup.SetHighlight(inout.highlightObject);
                        }

                    }
                }
            }
        }

        // Fallback: within 3 units of the ray's hit point (or its end), pick the matching
        // connector whose direction from the ray origin lines up best with the ray, using the
        // cosine of the angle. Any cosine above -1 can win, and connectors without a highlight
        // object are allowed.
        if (toHighlight == null)
        {
            Vector3 raycastEndPoint;
            if (Physics.Raycast(ray, out RaycastHit justRayResult, minDist, TetraConstruct.DefaultRaycastMask))
            {
                raycastEndPoint = justRayResult.point;
            }
            else
            {
                raycastEndPoint = ray.GetPoint(minDist);
            }
            var nearbyColliders = Physics.OverlapSphere(raycastEndPoint, 3f);
            InputOutputCollider closestCollider = null;
            float currentDot = -1.0f;
            for (int i = 0; i < nearbyColliders.Length; i++)
            {
                var inout = nearbyColliders[i].GetComponent<InputOutputCollider>();
                if (inout != null)
                {
                    if (inout != startingPipeCollider)
                    {
                        WorldObjectViewer viewer = inout.GetComponentInParent<WorldObjectViewer>();
                        if (viewer != startingPipeViewer && StackFromViewer(viewer, inout) == startingPipeLayer)
                        {
                            var diff = inout.transform.position - ray.origin;
                            var dot = Vector3.Dot(ray.direction, diff) / (diff.magnitude);
                            if (dot > currentDot) {
                                closestCollider = inout;
                                currentDot = dot;
                            }
                        }
                    }
                }
            }

            if (closestCollider != null) {
                toHighlight = closestCollider;
                lastPipeConnectionHighlight = toHighlight.highlightObject;
                if (toHighlight.highlightObject != null)
                {
                    toHighlight.highlightObject.SetActive(true);
                    highlightGroup.SetHighlight(toHighlight.highlightObject);
                }
            }
        }

        if (toHighlight != null)
        {
            var deltaPosition = toHighlight.transform.position - pipe_startPos;
            // A locked target farther than the drag limit plus 3 is dropped: with a limit of 15,
            // beyond 18 units (squared 324).
            if (deltaPosition.sqrMagnitude > (clampMagnitude + 3.0f) * (clampMagnitude + 3.0f)) {
                highlightGroup.ClearHighlighted();
                toHighlight = null;
            }
        }

        // Plays one sound when a lock is gained and another when it is lost; nothing plays while
        // the state is unchanged.
        if (toHighlight != wasLocked)
        {
            if (toHighlight == null)
            {
                AudioGroupSystem.fxSystem.PlayFXGroup(settings.pipe_placementModeSwitch2, placingPos, 0.0f, 1f, 0.0f);
            }
            else
            {
                AudioGroupSystem.fxSystem.PlayFXGroup(settings.pipe_placementModeSwitch1, toHighlight.transform.position, 0.0f, 1f, 0.0f);
            }
        }

        wasLocked = toHighlight;
        Vector3 boxPosition = Vector3.zero;
        InputOutputCollider boxConnection = null;
        bool validPlacement = false;

        defaultGhost.Hide();
        inputOutput.Clear(true);

        Vector3 inputOutputPos = Vector3.zero;
        Vector3 pipeBendPos;

        // Free end or stacking: a new box is placed, either near the pointer or at the Stack
        // connector's position.
        if (toHighlight == null || toHighlight.type == InputOutputCollider.InputOutput.Stack)
        {
            if (toHighlight == null)
            {
                boxPosition = placingPos;

                Vector3 startPos = pipe_startPos;
                startPos.y = boxPosition.y;
                var diff = boxPosition - startPos;

                // Keeps the box at least 3 units from the start horizontally. If the point is
                // behind the start connector's normal, it is first reflected about the ray
                // direction, then pushed out to exactly 3 units at terrain height.
                if (diff.sqrMagnitude < 9.0f) {
                    Vector3 raytoBox = placingPos - pipe_startPos;

                    if (Vector3.Dot(raytoBox, pipe_startNormal) < 0)
                    {
                        raytoBox = Vector3.Reflect(raytoBox, ray.direction);
                    }

                    raytoBox.y = 0;

                    boxPosition = pipe_startPos + raytoBox.normalized * 3.0f;
                    boxPosition.y = TetraConstruct.HeightFuncSafe(new v3(boxPosition));
                }

                // Smooths the box toward its target; with a rate of 10 and a 0.016 s frame it
                // moves 16% of the way per frame, and Lerp clamps larger steps to 1.
                boxPosition = Vector3.Lerp(pipe_lastBoxPos, boxPosition, Time.deltaTime * settings.pipePlacementAdjustmentRate);
                pipe_lastBoxPos = boxPosition;
            }
            else
            {
                boxPosition = toHighlight.transform.position;
            }

            // Validity of placement checks

            var sharedSegment = new LSeg(new Vector2(pipe_startPos.x, pipe_startPos.z), new Vector2(placingPos.x, placingPos.z), startingPipeLayer);

            bool isStacking = (toHighlight != null && toHighlight.type == InputOutputCollider.InputOutput.Stack);
            // A free box needs room for itself and a path clear of objects other than the start;
            // stacking skips both checks.
            bool validPlaceOrStack = (toHighlight == null && ValidObjectPlacement(boxPosition, placingPipeBox) && ValidObjectPlacement(sharedSegment, startingPipeViewer));

            bool validPipe = !controller.GetLineManagerForSub(playerSubscription).Collides(sharedSegment);

            // Every case also needs at least one box in the inventory and a pipe that doesn't
            // cross an existing line.
            validPlacement = ((player.ItemCount(placingPipeBox) > 0 && (isStacking || validPlaceOrStack)) && validPipe);

            // The box's first connector, read from the prefab in prefab-local space, is where the
            // pipe attaches.
            boxConnection = placingPipeBox.prefab.GetComponentInChildren<InputOutputCollider>();

            Vector3 newPipeNormal = placingPipeBox.prefab.transform.InverseTransformPoint(boxConnection.transform.position + boxConnection.normal);
            inputOutputPos = placingPipeBox.prefab.transform.InverseTransformPoint(boxConnection.transform.position);

            TetraConstruct.SetGhost(boxPosition, defaultGhost, inputOutput, highlightGroup, placingPipeBox);

            inputOutput.SetGhostInputsOutputs(placingPipeBox, defaultGhost.ghostParent, null, boxConnection.index);
            Vector3 ghostOffset = boxPosition - pipe_startPos;
            ghostOffset.y = 0;
            // Turns the box so its forward faces away from the start along the horizontal offset.
            currentPlacingRotation = -Vector3.SignedAngle(ghostOffset, Vector3.forward, Vector3.up);
            var heightVal = TetraConstruct.HeightFuncSafeFull(boxPosition);
            // Same terrain normal construction as in PlacingUpdate, giving (-dx, 1, -dy).
            Vector3 normal = Vector3.Cross(new Vector3(1, heightVal.derivative.x, 0), new Vector3(0, -heightVal.derivative.y, -1));
            Quaternion normalRotation = Quaternion.FromToRotation(Vector3.up, normal);
            Quaternion rotation = Quaternion.AngleAxis(currentPlacingRotation, Vector3.up);
            // The connector and bend offsets are rotated by tilt and yaw and then moved to the
            // box, giving world positions.
            inputOutputPos = boxPosition + normalRotation * rotation * inputOutputPos;
            defaultGhost.ghostParent.transform.rotation = normalRotation * rotation;
            pipeBendPos = boxPosition + normalRotation * rotation * newPipeNormal;
        }
        else
        {
            // Connecting to an existing connector: the pipe bends one connector normal out from
            // it, and only line crossings make it invalid.
            Vector3 toHighlightNormal = toHighlight.transform.parent.TransformVector(toHighlight.normal);
            inputOutputPos = toHighlight.transform.position;

            pipeBendPos = toHighlight.transform.position + toHighlightNormal;

            // Validity of placement checks

            var sharedSegment = new LSeg(new Vector2(pipe_startPos.x, pipe_startPos.z), new Vector2(inputOutputPos.x, inputOutputPos.z), startingPipeLayer);
            validPlacement = !controller.GetLineManagerForSub(playerSubscription).Collides(sharedSegment);
        }

        // Path order is the target end first and the start connector last; it is reversed later
        // when the start is an input.
        totalPipePlacement[0] = inputOutputPos;
        totalPipePlacement[1] = pipeBendPos;
        totalPipePlacement[2] = pipe_startPos;
        totalPipePlacement[3] = startingPipeCollider.transform.position;
        // Rebuilds into the existing mesh with pipe_startPos as its reference point, and the ghost
        // object is moved to that point to match.
        MeshHelper.BuildPipeMesh(totalPipePlacement, pipe_startPos, ghostPipeVertices, pipeRadius, 1f, usingPipeMesh, 1);
        usingPipeMesh.UploadMeshData(false);
        pipeGhost.transform.position = pipe_startPos;


        // Uses the unclamped drag distance, so values above 1 mean the pointer is past the limit.
        float clampPercent = towardsPosition.magnitude / clampMagnitude;

        pipeLoopingSource.pitch = Mathf.Lerp(settings.pipeDraggingStartPitch, settings.pipeDraggingMaxPitch, clampPercent);
        pipeLoopingSource.transform.position = pipeBendPos;


        // The limit loop starts once when the drag reaches the limit with no lock, and stops when
        // the drag shrinks or a connector is locked.
        if (clampPercent >= 1 && maxPipeLoopingIndex < 0 && toHighlight == null)
        {
            maxPipeLoopingIndex = AudioGroupSystem.fxSystem.PlayFXGroupLooping(settings.pipe_dragmax, pipeBendPos, 0.0f, 1f, 2.5f);
        }
        else if (maxPipeLoopingIndex >= 0)
        {
            if (clampPercent < 1 || toHighlight != null)
            {
                AudioGroupSystem.fxSystem.EndFXGroupLooping(maxPipeLoopingIndex, 0.05f);
                maxPipeLoopingIndex = -1;
            }
        }

        defaultGhost.GhostColorUpdate(validPlacement, 0.5f, 0.1f);

        if (placementController.FireActionDown())
        {
            WorldObjectViewer firstViewer = startingPipeViewer;
            bool subscribedFirst = firstViewer.subscription != null;

            // Free end: with no boxes the player is asked to build one and nothing else happens
            // this frame; otherwise a valid spot builds the pipe and box together.
            if ((toHighlight == null) && subscribedFirst)
            {
                if (player.ItemCount(placingPipeBox) == 0)
                {
                    player.RequestBuild(placingPipeBox.inventoryItem.item);
                    return;
                }
                else if (validPlacement)
                {
                    // Rotation goes in radians; the array is sent in target-to-start order.
                    string firstBuildRequestKey = requests.RequestPipeBuild(playerSubscription.objectID, startingPipeLayer, firstViewer.objectID, startingPipeCollider.index, boxConnection.index, boxPosition, currentPlacingRotation * Mathf.Deg2Rad, placingPipeBox, totalPipePlacement);



                    Vector3 pipeStartPos = firstViewer.transform.position;
                    // A pipe from an input is reversed after the request, so the prediction
                    // animates from the box toward the start and the prediction pipe sits at the
                    // box.
                    if (startingPipeCollider.type == InputOutputCollider.InputOutput.Input)
                    {
                        System.Array.Reverse(totalPipePlacement);
                        pipeStartPos = boxPosition;
                    }

                    GameObject predictedPipe = viewerFactory.Create(placingPipeBox);
                    predictedPipe.transform.position = boxPosition;
                    predictedPipe.transform.rotation = defaultGhost.ghostParent.transform.rotation;
                    // Box and pipe predictions share the request key with suffixes "B" and "A", so
                    // each can be matched separately.
                    PredictionObjectFX(predictedPipe, Vector3.up, placingPipeBox, firstBuildRequestKey + "B", settings.pipe_placement1);

                    GameObject pipePrediction = viewerFactory.Create(ItemDatabase.singleton.pipeItem);
                    pipePrediction.transform.position = pipeStartPos;
                    PredictionObjectFX(pipePrediction, Vector3.up, ItemDatabase.singleton.pipeItem, firstBuildRequestKey + "A", settings.pipe_placement1);

                    PipeViewer pipeViewer = pipePrediction.GetComponent<PipeViewer>();
                    pipeViewer.ManualBuildAnim(totalPipePlacement);

                    // Replace old starting pipe with new pipe
                    InputOutputCollider collider = predictedPipe.GetComponentsInChildren<InputOutputCollider>()[1];
                    startingPipeCollider = collider;
                    startingPipeViewer = predictedPipe.GetComponent<WorldObjectViewer>();

                    // Cleanup then Setup restarts the drag from the new start, stopping and
                    // restarting the drag sounds.
                    PlacingPipeCleanup();
                    PlacingPipeSetup();
                }
            }
            else if (toHighlight != null && (subscribedFirst && toHighlight.type == InputOutputCollider.InputOutput.Stack) && validPlacement)
            {
                // Stacking: one request names both objects and all three connector indices; the
                // new box sits at the Stack connector.
                WorldObjectViewer secondViewer = toHighlight.GetComponentInParent<WorldObjectViewer>();

                string buildRequestKey = requests.RequestPipeBuild(playerSubscription.objectID, startingPipeLayer, firstViewer.objectID, 
                    secondViewer.objectID, startingPipeCollider.index, boxConnection.index, toHighlight.index, boxPosition, placingPipeBox, totalPipePlacement);

                BoxViewer boxStackBase = toHighlight.GetComponentInParent<BoxViewer>();
                // Layer the stacked box will occupy: base stack plus the connector's offset.
                int boxStack = boxStackBase.GetStack() + toHighlight.stackOffset;


                GameObject predictionNewBox = viewerFactory.Create(placingPipeBox);
                predictionNewBox.transform.position = boxPosition;
                predictionNewBox.transform.rotation = defaultGhost.ghostParent.transform.rotation;
                PredictionObjectFX(predictionNewBox, Vector3.up, placingPipeBox, buildRequestKey + "B", settings.pipe_placement1);

                var predictedBoxViewer = predictionNewBox.GetComponent<BoxViewer>();
                // Set on the prediction because the server has not yet reported this box's stack.
                predictedBoxViewer.SetExpectedStack(boxStack);

                GameObject pipePrediction = viewerFactory.Create(ItemDatabase.singleton.pipeItem);
                pipePrediction.transform.position = firstViewer.transform.position;
                PredictionObjectFX(pipePrediction, Vector3.up, ItemDatabase.singleton.pipeItem, buildRequestKey + "A", settings.pipe_placement1);

                var pipeViewer = pipePrediction.GetComponent<PipeViewer>();
                pipeViewer.ManualBuildAnim(totalPipePlacement);
                pipeViewer.stack = boxStack;

                // Replace old starting pipe with new pipe
                InputOutputCollider collider = predictionNewBox.GetComponentsInChildren<InputOutputCollider>()[1];
                startingPipeCollider = collider;
                startingPipeViewer = predictionNewBox.GetComponent<WorldObjectViewer>();

                PlacingPipeCleanup();
                PlacingPipeSetup();
            }
            else if (toHighlight != null && (subscribedFirst && validPlacement))
            {
                WorldObjectViewer secondViewer = toHighlight.GetComponentInParent<WorldObjectViewer>();
                WorldObjectViewer startingViewer = firstViewer;

                int connectionFirst = startingPipeCollider.index;
                int connectionSecond = toHighlight.index;

                bool startingIsInput = startingPipeCollider.type == InputOutputCollider.InputOutput.Input;
                bool startingIsOutput = startingPipeCollider.type == InputOutputCollider.InputOutput.Output;
                bool startingIsBoth = startingPipeCollider.type == InputOutputCollider.InputOutput.Both;

                bool secondIsInput = toHighlight.type == InputOutputCollider.InputOutput.Input;
                bool secondIsOutput = toHighlight.type == InputOutputCollider.InputOutput.Output;
                bool secondIsBoth = toHighlight.type == InputOutputCollider.InputOutput.Both;


                bool validMove = true;
                bool flipped = false;

                // Input start to output or two-way target: the ends swap so the target side leads.
                // Input to input is refused.
                if (startingIsInput)
                {
                    if (secondIsInput)
                    {
                        if (errorViewer != null) { errorViewer.ShowError(I2.Loc.ScriptLocalization.General.CantConnectInputs); }
                        validMove = false;
                    }
                    else if (secondIsOutput || secondIsBoth)
                    {
                        startingViewer = secondViewer;
                        secondViewer = firstViewer;
                        connectionFirst = toHighlight.index;
                        connectionSecond = startingPipeCollider.index;

                        flipped = true;
                    }
                }

                if (startingIsOutput && secondIsOutput)
                {

                    if (errorViewer != null) { errorViewer.ShowError(I2.Loc.ScriptLocalization.General.CantConnectOutputs); }
                    validMove = false;
                }

                // Two-way start to output target also swaps. The other pairs (output to input or
                // two-way, two-way to input or two-way) keep their order.
                if (startingIsBoth && secondIsOutput)
                {
                    UnityEngine.Debug.Log("Flipped");
                    startingViewer = secondViewer;
                    secondViewer = firstViewer;
                    connectionFirst = toHighlight.index;
                    connectionSecond = startingPipeCollider.index;

                    flipped = true;
                }

                if (validMove)
                {
                    if (flipped)
                    {
                        // Keeps the path direction in step with the swapped ends before it is
                        // sent.
                        System.Array.Reverse(totalPipePlacement);
                    }


                    string buildRequestKey = requests.RequestPipeBuild(playerSubscription.objectID, startingPipeLayer, 
                        startingViewer.objectID, secondViewer.objectID, connectionFirst, connectionSecond, totalPipePlacement);

                    GameObject pipePrediction = viewerFactory.Create(ItemDatabase.singleton.pipeItem);
                    pipePrediction.transform.position = startingViewer.transform.position;
                    // Registered directly, without PredictionObjectFX, so this connection gets no
                    // poof or placement sound.
                    controller.AddPrediction(pipePrediction, buildRequestKey + "A");

                    PipeViewer pipeviewer = pipePrediction.GetComponent<PipeViewer>();

                    pipeviewer.ManualBuildAnim(totalPipePlacement);
                    // A connection between existing objects finishes the drag; there is no
                    // chaining.
                    placementController.PlacementOver();
                }
            }
        }
    }

    /// <summary>
    /// Hides the pipe and box ghosts, stops both drag loops and hides the connector highlight; the
    /// pipe ghost must already exist from PlacingPipeSetup.
    /// </summary>
    public void PlacingPipeCleanup()
    {
        pipeGhost.gameObject.SetActive(false);
        defaultGhost.Hide();
        inputOutput.Clear(true);

        AudioGroupSystem.fxSystem.EndFXGroupLooping(pipeLoopingIndex);

        if (maxPipeLoopingIndex >= 0)
        {
            AudioGroupSystem.fxSystem.EndFXGroupLooping(maxPipeLoopingIndex, 0.05f);
            maxPipeLoopingIndex = -1;
        }

        if (lastPipeConnectionHighlight != null)
        {
            lastPipeConnectionHighlight.SetActive(false);
            lastPipeConnectionHighlight = null;
        }
    }

    /// <summary>
    /// Shortens a path by removing a middle point whenever a 0.5-radius sphere swept from the point
    /// before it to the point after it hits nothing. Passes repeat until one removes nothing; for
    /// example, [A, B, C] with a clear A to C becomes [A, C]. Lists with fewer than three points
    /// are left as they are.
    /// </summary>
    void CleanPipes(List<Vector3> pipes)
    {
        bool cleanedOne = true;

        Ray ray = new Ray();

        while (cleanedOne)
        {
            cleanedOne = false;
            for (int i = 0; i < pipes.Count - 2; i++)
            {
                ray.origin = pipes[i];
                var dir = pipes[i + 2] - pipes[i];
                ray.direction = dir;
                if (!Physics.SphereCast(ray, 0.5f, dir.magnitude))
                {
                    pipes.RemoveAt(i + 1);
                    // Steps back so the same index is tried again against its new neighbour.
                    i--;
                    cleanedOne = true;
                }
            }
        }
    }
    #endregion

    #region Settings

    /// <summary>
    /// Tuning values shown in the inspector and injected; sounds and prefabs are assets.
    /// </summary>
    [Serializable]
    public class Settings
    {
        [Header("General Placement")]
        public AudioGroup invalidPlacementFX;
        public AudioGroup invalidTransitionFX;
        public AudioGroup placementSound;
        /// <summary>
        /// Instantiated 25 times in OneTimeSetup; the prefab must carry DelayParticles.
        /// </summary>
        public GameObject poofPrefab;
        /// <summary>
        /// Given to each prediction's PlacementAnimation.
        /// </summary>
        public AnimationCurve smackCurve;


        [Header("Fence Placement")]
        public float fenceSnapDistance;
        public float fencePlacementAdjustmentRate;

        /// <summary>
        /// Pitch range for the fence drag loop, lerped by how far the drag is toward maxDistance.
        /// </summary>
        public float fencePlacementStartPitch;
        public float fencePlacementMaxPitch;
        public AudioGroup fence_drag;
        public AudioGroup fence_dragmax;

        [Header("Pipe Placement")]
        public float pipePlacementClampMagnitude;
        /// <summary>
        /// Distance along the placement ray where the pipe's free end is aimed, and the reach of
        /// its connector raycasts.
        /// </summary>
        public float pipePlacementForwardDistance;
        /// <summary>
        /// Rate for smoothing the free box position; multiplied by the frame time.
        /// </summary>
        public float pipePlacementAdjustmentRate;

        public float pipeDraggingStartPitch;
        public float pipeDraggingMaxPitch;

        /// <summary>
        /// Looping drag sound and the extra loop played while the drag is at its limit.
        /// </summary>
        public AudioGroup pipe_drag;
        public AudioGroup pipe_dragmax;
        /// <summary>
        /// Played when a connector lock is gained, and when it is lost.
        /// </summary>
        public AudioGroup pipe_placementModeSwitch1;
        public AudioGroup pipe_placementModeSwitch2;
        /// <summary>
        /// Placement sound for pipe and box predictions.
        /// </summary>
        public AudioGroup pipe_placement1;
    }

    // Interfaces

    public interface IController
    {
        /// <summary>
        /// Ray from which all placement positions and connector searches start.
        /// </summary>
        Ray PlacementRay();
        bool FireAction();
        /// <summary>
        /// PlacingUpdate places on the release; the fence and pipe updates act on the press.
        /// </summary>
        bool FireActionUp();
        bool FireActionDown();
        /// <summary>
        /// When true, CurrentRotation is the yaw itself; otherwise it is added to the yaw each
        /// frame.
        /// </summary>
        bool UsesAbsoluteRotation();
        /// <summary>
        /// In fence placement, first drops the current segment and then ends placement.
        /// </summary>
        bool CancelActionDown();
        float CurrentRotation();
        /// <summary>
        /// Called to end the current mode: out of items, start lost, cancel, or a finished pipe
        /// connection.
        /// </summary>
        void PlacementOver();
        /// <summary>
        /// Receives the delay before placement effects start.
        /// </summary>
        void OnPlacementFX(float fxDelay);
        /// <summary>
        /// When true, the first fire release only arms single-object placement.
        /// </summary>
        bool IgnoreFirstFire();
    }

    #endregion
}
