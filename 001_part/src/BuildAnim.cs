/*
 * Runs a build menu that fans item buttons out of category panels, previews items as mesh ghosts,
 * and turns selections into build requests. Show filters the buildable list, lays the buttons out
 * in columns of three and records start and target positions. Update then animates them through
 * the Deploying, Deployed, Hiding and Hidden states using the shared animLerpVal. SetGhost copies
 * item prefab meshes into a pool of reusable mesh objects, and ClearGhosts returns them to that
 * pool. In the Deployed state, clicks and controller input go to OnButtonClick, and in VR Hide
 * hands a cloned ghost to the selecting hand. Start must run before Show, because it creates the
 * lists and the pool.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using Zenject;
using Valve.VR.InteractionSystem;
using TMPro;

public class BuildAnim : MonoBehaviour, IViewObject
{
	private ErrorViewer errorViewer;
	/// <summary>
	/// Reused buffer passed to CanBuildItemWithMissing in AttemptBuild; it is cleared before each
	/// attempt, and its first entry is shown in the error.
	/// </summary>
	private List<Item> missingList = new List<Item>();

	private PlayerConstruction player;

	/// <summary>
	/// Optional receiver of the chosen item; every use checks it for null first.
	/// </summary>
	private ISelectionCallback callback;
	/// <summary>
	/// Optional injection; Hide drags a ghost into the world only when this is set and an item is
	/// being inspected.
	/// </summary>
	private Transform vrTransform;
	private IController controls;
	private PlayerRequestDispatcher requests;

	/// <summary>
	/// Tuning values: deployTime is the seconds animLerpVal takes to move by 1, the spacings are
	/// added between button cells, and the curves are evaluated at each button's staggered time.
	/// </summary>
	[System.Serializable]
	public class Settings
	{
		public float deployTime;
		public float horizontalSpacing;
		public float verticalSpacing;
		public AnimationCurve expandCurve;
		public AnimationCurve scaleCurve;
		public AnimationCurve horizontalScaleCurve;
		[TermsPopup]
		public string cantBuildError;
	}
	Settings settings;

	/// <summary>
	/// Polled every frame, but only in the Deployed state and only while an item is inspected;
	/// BuildAnimSelect is checked before BuildAnimBuild.
	/// </summary>
	public interface IController
	{
		bool BuildAnimSelect();
		bool BuildAnimBuild();
	}

	public interface ISelectionCallback
	{
		void SetBuildItem(Item item,GameObject uiObject);
	}
	/// <summary>
	/// Zenject fills these dependencies; vrTransform and errorViewer are optional and may arrive as
	/// null, and errorViewer can also be replaced later through SetErrorViewer.
	/// </summary>
	[Inject]
	public void Construct(Settings settings, PlayerConstruction player, IController controls,[Inject(Optional = true)] Transform vrTransform, PlayerRequestDispatcher requests, [Inject(Optional = true)] ErrorViewer errorViewer)
	{
		this.requests = requests;
		this.errorViewer = errorViewer;
		this.player = player;
		this.settings = settings;
		this.vrTransform = vrTransform;
		this.controls = controls;
	}

	public void SetCallback(ISelectionCallback callback)
	{
		this.callback = callback;
	}

	public void SetErrorViewer(ErrorViewer viewer)
	{
		errorViewer = viewer;
	}

	public GameObject buttonPrefab;
	public Canvas canvas;
	public RectTransform structureParent;
	public RectTransform miscParent;
	public RectTransform seedParent;
	public RectTransform toolParent;

	/// <summary>
	/// Next free slot per category during Show; it sets each button's grid cell and the width of
	/// its category panel, and is reset to zero on every Show.
	/// </summary>
	private int structureCount, miscCount, seedCount, toolCount;

	public GameObject[] additionalVisibleObjects;

	public AudioGroup whooshGroup;
	public AudioGroup finishNoise;
	public AudioGroup cantBuildClip;

	public Camera ghostCamera;
	public Valve.VR.InteractionSystem.Hand selectingHand;

	/// <summary>
	/// The button pool persists across Show calls; only the first usingButtons entries are live,
	/// and starts and targets hold exactly one entry for each of them, by index.
	/// </summary>
	private List<RectTransform> buttons;
	private List<Vector2> starts;
	private List<Vector2> targets;
	/// <summary>
	/// Root objects of ghost groups made by SetGhost; ClearGhosts destroys them all and empties the
	/// list.
	/// </summary>
	private List<GameObject> ghostParents;
	private Vector2 buttonSize;

	public ViewSubscription playerSubscription;
	///<summary>Provides access to the playter's subscription, which updates the view of this UI object when the player's save data changes.</summary>
	public void SetSubscription(ViewSubscription subscription)
	{
		// Registers this view for updates before storing the subscription, which Show later passes
		// to each button's InventoryTotalMonitor.
		subscription.RequestViewUpdate(this);
		playerSubscription = subscription;
	}

	public RaycastPositioner ghostPositioner;

	///<summary>IViewObject functionality, used to update the dispaly of totals.</summary>
	public void UpdateView()
	{

		// Forces a rebuild of the inspection text so that counts follow save changes; because the
		// item is unchanged, the ghost preview is not rebuilt.
		if(currentlyInspected != null)
			SetInspected(currentlyInspected, true, useInspectionUI);
	}

	public void ResetView()
	{

	}

	public float buttonScaling = 1f;
	public bool useInspectionUI = true;
	public float ghostScaling = 0.01f;

	private State state;


	/// <summary>
	/// Sets up state and pools: buttonSize is the prefab rect scaled by buttonScaling, so a 100×50
	/// rect at scaling 1.5 gives 150×75.
	/// </summary>
	private void Start()
	{
		animLerpVal = 0;
		state = State.Hidden;
		buttons = new List<RectTransform>();
		targets = new List<Vector2>();
		starts = new List<Vector2>();
		ghostParents = new List<GameObject>();
		buttonSize.x = buttonPrefab.GetComponent<RectTransform>().rect.width * buttonScaling;
		buttonSize.y = buttonPrefab.GetComponent<RectTransform>().rect.height * buttonScaling;
		// The pool parent must exist before AddGhost runs below, because every pooled ghost is
		// parented to it.
		popupGhostParent = new GameObject("Popup Ghost Parent");
		popupGhostParent.transform.SetParent(transform, false);
		structureParent.gameObject.SetActive(false);
		miscParent.gameObject.SetActive(false);
		seedParent.gameObject.SetActive(false);
		toolParent.gameObject.SetActive(false);
		// Pre-creates 50 pooled ghost mesh objects; SetGhost adds more through AddGhost when the
		// pool runs out.
		for (int i = 0; i < 50; i++)
			AddGhost();
	}

	/// <summary>
	/// Number of buttons filled by the last Show; it bounds the animation loops in Update and the
	/// search in Hide.
	/// </summary>
	int usingButtons;

	#region Inspection UI

	public Vector3 ghostOffset;
	public float randomSpinSpeed;
	public float randomSpinVectorChangeSpeed;

	[Header("Inspection UI")]
	public Vector3 percentagePos;
	public float ghostScale;

	private GameObject currentGhost;

	public TextMeshProUGUI displayName;
	public TextMeshProUGUI description;
	public GameObject requirementUI;
	public Transform requirementParent;
	public Color canBuildColor;
	public Color cantBuildColor;
	public int setGhostToLayer;

	Item currentlyInspected;

	///<summary>Shows the point where a select button has been pushed. After some previow screen is exited i.e. by pushing a button to build a structure this function can be called to return to that point in the menu flow.</summary>
	public void SetInspected(Item item, bool force = false, bool useUI = true)
	{
		// Unless forced, re-inspecting the same item does nothing; a forced call on the same item
		// rebuilds the text but keeps the ghost, since anew stays false.
		if(!force && currentlyInspected == item) return;
		bool anew = (currentlyInspected != item);
		currentlyInspected = item;

		// With useUI false, only the item is recorded, which is still enough for the controller
		// input in Update to act on it.
		if(!useUI) return;
		// The panel contracts here and expands again at the end, so a rebuilt panel re-animates
		// in.
		inspectorScaling.Contract();
		if(anew)
		{
			if(currentGhost != null)
			{
				currentGhost.GetComponent<AnimatedScaling>().Contract();
			}

			// ClearGhosts returns every pooled mesh and destroys every entry in ghostParents, so
			// any ghosts Show made for the buttons are removed as well.
			ClearGhosts();

			SetGhost(Vector3.zero, item, out GameObject ghost, out Bounds totalBounds);
			// The largest bounds extent is scaled to ghostScale: with ghostScale 2 and bounds of
			// 4×1×2, max is 4 and the scale is 0.5.
			float max = Mathf.Max(totalBounds.size.z, Mathf.Max(totalBounds.size.x, totalBounds.size.y));

			if(max != 0)
			{
				ghost.transform.localScale = new Vector3(ghostScale / max, ghostScale / max, ghostScale / max);
			}
			else
			{
				// An item with no usable meshes leaves the bounds empty, so the ghost gets zero
				// scale instead of a division by zero.
				ghost.transform.localScale = Vector3.zero;
			}

			ghost.transform.rotation = Quaternion.AngleAxis(-30, Vector3.right);
			
			// The ghost reuses the panel's curves, expanding 1.2 times slower and contracting at
			// 0.8 times the panel's time; its contracted size keeps x and flattens y and z to
			// zero.
			AnimatedScaling scaling = ghost.AddComponent<AnimatedScaling>();
			scaling.expandedSize = ghost.transform.localScale;
			scaling.expandCurve = inspectorScaling.expandCurve;
			scaling.expandTime = inspectorScaling.expandTime * 1.2f;
			scaling.contractedSize = new Vector3(ghost.transform.localScale.x, 0, 0);
			scaling.contractCurve = inspectorScaling.contractCurve;
			scaling.contractTime = inspectorScaling.contractTime * 0.8f;
			ghost.transform.localScale = scaling.contractedSize;
			currentGhost = ghost;
			// Tracked in ghostParents so that the next ClearGhosts destroys it.
			ghostParents.Add(currentGhost);
			scaling.Expand(false);
		}

		displayName.text = item.displayName;
		UIHelper.ClearTransform(requirementParent);
		// When the player holds the item, two rows are added: a label and the count with group
		// separators, for example 12345 shown as 12,345 in cultures that group by commas.
		int count = player.ItemCount(item);

		if(count > 0)
		{
			TextMeshProUGUI textHolder = UnityEngine.Object.Instantiate(requirementUI, requirementParent, false).GetComponent<TMProHolder>().texts[0];
			textHolder.text = ScriptLocalization.UI_Library.ItemsAvailable;
			textHolder = UnityEngine.Object.Instantiate(requirementUI, requirementParent, false).GetComponent<TMProHolder>().texts[0];
			textHolder.text = string.Format("{0:N0}", count);
		}

		// Only items with a smelt recipe get the requirements, recipe and building sections.
		SmeltPair pair = item.smeltPair;
		if(pair != null)
		{
			// After the check, this list is read to colour each recipe input: inputs found in it
			// use cantBuildColor.
			List<Item> exceptions = new List<Item>();
			if(!player.CanBuildItemWithMissing(item, 1, exceptions))
			{
				TextMeshProUGUI textHolder = UnityEngine.Object.Instantiate(requirementUI, requirementParent, false).GetComponent<TMProHolder>().texts[0];
				textHolder.text = ScriptLocalization.UI_Notification.CantBuild;
				textHolder.color = cantBuildColor;
			}
			// A 5-unit-high spacer between sections.
			GameObject empty = new GameObject("Empty");
			empty.transform.SetParent(requirementParent, false);
			empty.AddComponent<RectTransform>().sizeDelta = Vector2.up * 5f;

			TextMeshProUGUI itemReqHolder = UnityEngine.Object.Instantiate(requirementUI, requirementParent, false).GetComponent<TMProHolder>().texts[0];
			itemReqHolder.text = ScriptLocalization.UI_Library.Recipe;
			SmeltPair req = item.smeltPair;
			if(req != null)
			{
				for(int j = 0; j < req.inputs.Length; j++)
				{
					itemReqHolder = UnityEngine.Object.Instantiate(requirementUI, requirementParent, false).GetComponent<TMProHolder>().texts[0];
					// Each input row reads as its name followed by the count in brackets, for
					// example Ore[3].
					itemReqHolder.text = req.inputs[j].displayName + "[" + req.inputCounts[j] + "]";
					itemReqHolder.color =  exceptions.Contains(req.inputs[j]) ? cantBuildColor : canBuildColor;
				}
			}
			
			GameObject empty2 = new GameObject("Empty");
			empty2.transform.SetParent(requirementParent, false);
			empty2.AddComponent<RectTransform>().sizeDelta = Vector2.up * 5f;

			TextMeshProUGUI buildingHolder = UnityEngine.Object.Instantiate(requirementUI, requirementParent, false).GetComponent<TMProHolder>().texts[0];
			buildingHolder.text = ScriptLocalization.UI_Library.BuiltIn;
			// One row for each building listed as able to smelt the item.
			for(int j = 0; j < pair.validSmeltBuilding.Length; j++)
			{
				buildingHolder = UnityEngine.Object.Instantiate(requirementUI, requirementParent, false).GetComponent<TMProHolder>().texts[0];
				buildingHolder.text = pair.validSmeltBuilding[j].displayName;
			}
		}

		inspectorScaling.Expand(false);
	}

	/// <summary>
	/// Clears only when the given item is the one inspected, so an unset from another button leaves
	/// the current inspection alone.
	/// </summary>
	public void UnsetInspected(Item item)
	{
		if(currentlyInspected == item)
			CleanupInspection();
	}

	/// <summary>
	/// Contracts the ghost rather than destroying it; the ghost object stays until the next
	/// ClearGhosts.
	/// </summary>
	private void CleanupInspection()
	{
		inspectorScaling.Contract();
		currentlyInspected = null;
		if(currentGhost != null)
		{
			currentGhost.GetComponent<AnimatedScaling>().Contract();
		}
	}

	#endregion

	#region Button Callback

	/// <summary>
	/// Tools are ignored. A left click first tries SetCurrentItem: if that fails, the callback
	/// receives the item with no UI object; if it succeeds, a build is attempted. Any other click
	/// always attempts a build.
	/// </summary>
	public void OnButtonClick(Item item, bool left)
	{
		if(item.category != ItemCategory.Tool)
		{
			if(left)
			{
				if(!player.SetCurrentItem(item))
				{
					if(callback != null)
						callback.SetBuildItem(item, null);
				}
				else
				{
					AttemptBuild(item);
				}
			}
			else
			{
				AttemptBuild(item);
			}
		}
	}

	/// <summary>
	/// Builds one unit, for the first local player, when the player can afford it; otherwise it
	/// plays the failure sound and shows the error with the first missing item.
	/// </summary>
	private void AttemptBuild(Item item)
	{
		missingList.Clear();

		if(player.CanBuildItemWithMissing(item, 1, missingList))
		{
			WorldController controller = Overlord.main.controller;
			requests.RequestInventoryBuild(controller.GetLocalPlayers()[0], item, 1);
		}
		else
		{
			AudioGroupSystem.fxSystem.PlayUIFXGroup(cantBuildClip, transform);
			errorViewer.ShowError(LocalizationManager.GetTranslation(settings.cantBuildError, true, 0, true, false, null, null), missingList[0]);
		}
	}

	#endregion

	#region Animations

	public float timingOffset = 0.1f;
	float animLerpVal;

	/// <summary>
	/// Acts only from Hidden or Hiding; animLerpVal is not reset, so showing during Hiding runs the
	/// deploy animation from the current value.
	/// </summary>
	public void Show()
	{
		if(state == State.Hidden || state == State.Hiding)
		{
			state = State.Deploying;
			if(ghostCamera != null)
			{
				ghostCamera.gameObject.SetActive(true);
			}

			// Resets ghostIndex to 0, so this Show fills the ghost pool from its first slot.
			ClearGhosts();

			for(int i = 0; i < additionalVisibleObjects.Length; i++)
				additionalVisibleObjects[i].SetActive(true);

			structureCount = 0;
			miscCount = 0;
			seedCount = 0;
			toolCount = 0;
			List<Item> structures = ItemDatabase.singleton.BuildableStructures;
			targets.Clear();
			starts.Clear();
			usingButtons = 0;
			ViewSubscription saveSubscription = Overlord.main.controller.saveSubscription;
			for(int i = 0; i < structures.Count; i++)
			{
				// A tool gets a button only if it is researched and its ToolParameterSettings
				// report the related upgrade key as true; otherwise it is skipped.
				if(structures[i].category == ItemCategory.Tool)
				{
					bool ignore = false;
					if(PlayerSave.ResearchedFromSub(structures[i], saveSubscription))
					{
						ToolParameterSettings settings = structures[i].GetPropertyParameters<ToolParameterSettings>();
						if(settings != null && saveSubscription.TrueKey(settings.relatedUpgrade.subscriptionID))
						{
							ignore = true;
						}
					}
					if(!ignore)
						continue;
				}
				else if(player.ItemCount(structures[i]) == 0 && !PlayerSave.ResearchedFromSub(structures[i], saveSubscription))
				{
					// A non-tool item is skipped when the player holds none of it and it has not
					// been researched.
					continue;
				}

				// Pooled buttons are reused, and a new one is instantiated only when the pool runs
				// out; it is reparented to its category panel below.
				if(usingButtons >= buttons.Count)
				{
					//out of buttons - instantiate one
					GameObject spawned = Instantiate(buttonPrefab);
					spawned.transform.SetParent(transform, false);
					spawned.transform.SetAsFirstSibling();
					spawned.transform.localPosition = Vector3.zero;
					buttons.Add(spawned.GetComponent<RectTransform>());
				}

				buttons[usingButtons].gameObject.SetActive(true);
				buttons[usingButtons].transform.localScale = buttonScaling * Vector3.one;
				// Every IItemReferenceHolder on the button gets the item, and the total monitor
				// also gets the player subscription.
				IItemReferenceHolder[] holders = buttons[usingButtons].GetComponents<IItemReferenceHolder>();
				InventoryTotalMonitor monitor = buttons[usingButtons].GetComponent<InventoryTotalMonitor>();
				monitor.SetItem(structures[i]);
				monitor.SetSubscription(playerSubscription);
				for(int j = 0; j < holders.Length; j++)
				{
					holders[j].SetItem(structures[i]);
				}

				// With a selecting hand set, the button shows a spinning 3D ghost; otherwise it is
				// wired as a plain ItemSelectionButton.
				if(selectingHand != null)
				{
					//VR setup
					buttons[usingButtons].GetComponent<VRStructureSelection>().buildAnim = this;
					//create ghost
					SetGhost(Vector3.zero, structures[i], out GameObject ghost, out Bounds totalBounds);
					float max = Mathf.Max(totalBounds.size.z, Mathf.Max(totalBounds.size.x, totalBounds.size.y));
					// Show adds one ghost here for each button, in the same order, which is what
					// lets Hide find a button's ghost by its index.
					ghostParents.Add(ghost);
					ghost.transform.SetParent(buttons[usingButtons], false);
					ghost.transform.localScale = new Vector3(ghostScaling / max, ghostScaling / max, ghostScaling / max);
					ghost.transform.localPosition = ghostOffset;
					RandomSpin spin = ghost.AddComponent<RandomSpin>();
					spin.speed = randomSpinSpeed;
					spin.vectorChangeSpeed = randomSpinVectorChangeSpeed;

					//give ghost to selection, to set during hover
					buttons[usingButtons].GetComponent<AnimatedHover>().targetTransform = ghost.transform;
					buttons[usingButtons].GetComponent<AnimatedHover>().ResetStart();
					HoverMaterialChange changer = buttons[usingButtons].GetComponent<HoverMaterialChange>();
					// The ghost's children are the pooled mesh objects SetGhost moved under it,
					// one renderer each, so the hover can recolour all of them.
					changer.targetRenderers = new MeshRenderer[ghost.transform.childCount];
					for(int j = 0; j < ghost.transform.childCount; j++)
					{
						changer.targetRenderers[j] = ghost.transform.GetChild(j).GetComponent<MeshRenderer>();
					}
				}
				else
				{
					ItemSelectionButton selection = buttons[usingButtons].GetComponent<ItemSelectionButton>();
					selection.player = player;
					selection.build = this;
				}
				RectTransform parent = null;
				int amount = 0;
				// Resource items go to the misc panel. Any category not listed leaves parent null
				// and amount 0.
				switch(structures[i].category)
				{
					case ItemCategory.Structure:
						parent = structureParent;
						amount = structureCount;
						structureCount++;
						break;
					case ItemCategory.Resource:
						parent = miscParent;
						amount = miscCount;
						miscCount++;
						break;
					case ItemCategory.Tool:
						parent = toolParent;
						amount = toolCount;
						toolCount++;
						break;
				}

				// Columns hold three buttons: amount 7 gives column 2 and row 1.
				int x = amount / 3;
				int y = amount % 3;

				buttons[usingButtons].transform.SetParent(parent, false);
				// The x value is column × (width + horizontal spacing) + half a width: with width
				// 100, spacing 10 and column 2, x is 270. Each button starts at y 0.
				buttons[usingButtons].anchoredPosition = new Vector3(x * (buttonSize.x + settings.horizontalSpacing) + buttonSize.x * 0.5f, 0, 0);

				starts.Add(new Vector2(buttons[usingButtons].anchoredPosition.x, 0));
				// Target y is row × (height + vertical spacing) + half a height: with height 50,
				// spacing 5 and row 1, it is 80.
				targets.Add(new Vector2(buttons[usingButtons].anchoredPosition.x, y * (buttonSize.y + settings.verticalSpacing) + buttonSize.y * 0.5f));

				usingButtons++;
			}

			// A panel is shown only when it has buttons, and its width covers its columns: 7
			// structures need 3 columns, which is 330 with the sizes above.
			if(structureCount == 0)
			{
				structureParent.gameObject.SetActive(false);
			}
			else
			{
				structureParent.gameObject.SetActive(true);
				structureParent.sizeDelta = new Vector2(Mathf.CeilToInt(structureCount / 3f) * (buttonSize.x + settings.horizontalSpacing), 0);
			}

			if(seedCount == 0)
			{
				seedParent.gameObject.SetActive(false);
			}
			else
			{
				seedParent.gameObject.SetActive(true);
				seedParent.sizeDelta = new Vector2(Mathf.CeilToInt(seedCount / 3f) * (buttonSize.x + settings.horizontalSpacing), 0);
			}


			if(toolCount == 0)
			{
				toolParent.gameObject.SetActive(false);
			}
			else
			{
				toolParent.gameObject.SetActive(true);
				toolParent.sizeDelta = new Vector2(Mathf.CeilToInt(toolCount / 3f) * (buttonSize.x + settings.horizontalSpacing), 0);
			}

			if(miscCount == 0)
			{
				miscParent.gameObject.SetActive(false);
			}
			else
			{
				miscParent.gameObject.SetActive(true);
				miscParent.sizeDelta = new Vector2(Mathf.CeilToInt(miscCount / 3f) * (buttonSize.x + settings.horizontalSpacing), 0);
			}

			// Pooled buttons not used by this Show are hidden.
			for(int i = usingButtons; i < buttons.Count; i++)
			{
				buttons[i].gameObject.SetActive(false);
			}

			EventSystemManualSelectionOverride.SetFirstSelection(buttons[0].gameObject, true);

			// Deactivates pool slots from ghostIndex onward that this Show left unused.
			CleanRemainingGhosts();
		}
	}

	/// <summary>
	/// Only starts the hide; Update plays the animation in reverse and performs the final cleanup
	/// when animLerpVal reaches 0.
	/// </summary>
	public void Hide()
	{
		if(state == State.Hidden || state == State.Hiding)
			return;
		state = State.Hiding;
		errorViewer.HideError();
		for(int i = 0; i < additionalVisibleObjects.Length; i++)
			additionalVisibleObjects[i].SetActive(false);

		for(int i = 0; i < buttons.Count; i++)
		{
			buttons[i].GetComponent<InventoryTotalMonitor>().ResetView();
		}

		if(vrTransform != null && currentlyInspected != null)
		{
			// The default is index 0 when no live button holds the inspected item.
			int ind = 0;
			for(int i = 0; i < usingButtons; i++)
			{
				if(buttons[i].GetComponent<IItemReferenceHolder>().GetItem() == currentlyInspected)
				{
					ind = i;
					break;
				}
			}
			//drag the current ghost into the world -> needs to be done before cleanup as it relies on the existing ghosts
			GameObject dragged = GameObject.Instantiate(ghostParents[ind]);
			dragged.transform.position = ghostParents[ind].transform.position;
			dragged.transform.rotation = ghostParents[ind].transform.rotation;
			Vector3 dragScaling = ghostParents[ind].transform.localScale;
			dragScaling.Scale(vrTransform.localScale);
			// Final scale = ghost local scale × VR rig scale × 0.005: a ghost at 0.02 with a rig
			// scale of 2 becomes 0.0002.
			dragScaling *= 5e-3f;
			dragged.transform.localScale = dragScaling; //default 5e-3 * vrTransform player size
			RandomSpin randomSpin = dragged.GetComponent<RandomSpin>();
			// Copying the spin state lets the clone keep rotating without a jump.
			ghostParents[ind].GetComponent<RandomSpin>().CopyStateTo(randomSpin);
			// set ghost as inactive instead of destroying it
			ghostParents[ind].gameObject.SetActive(false);

			VRItemSelectedGhostFollow followScript = dragged.AddComponent<VRItemSelectedGhostFollow>();
			followScript.target = selectingHand.transform;
			followScript.targetOffset = followOffset;
			followScript.heightDisplacement = followHeightDisplacement;
			followScript.heightDisplacementMultiplier = followHeightDisplacementMultiplier;
			followScript.planarDisplacement = followPlanarDisplacement;
			followScript.totalTime = followTime;
			// Configures the follow motion toward the selecting hand and restarts its timing from
			// now.
			followScript.ResetStartTime();

			AudioGroupSystem.fxSystem.PlayFXGroup(finishNoise, dragged.transform.position, 0, 0.6f, 0);

			if(callback != null)
			{
				// The receiver gets the chosen item together with the world-space ghost that now
				// follows the hand.
				callback.SetBuildItem(buttons[ind].GetComponent<IItemReferenceHolder>().GetItem(), dragged);
			}
		}
	}

	/// <summary>
	/// Scaling animation of the inspection panel; its curves and times are also reused for the
	/// inspection ghost.
	/// </summary>
	public AnimatedScaling inspectorScaling;

	[Header("Hand attaching follow object parameters")]
	public AnimationCurve followHeightDisplacement;
	public float followHeightDisplacementMultiplier;
	public AnimationCurve followPlanarDisplacement;
	public float followTime;
	public Vector3 followOffset;

	#endregion

	#region Ghost related

	public Material ghostMaterial;

	/// <summary>
	/// The pool lists are parallel and share one index per slot. ghostIndex is the next slot
	/// SetGhost will try, and ghostsUsed marks slots already assigned since the last ClearGhosts.
	/// </summary>
	private GameObject popupGhostParent;
	private List<bool> ghostsUsed;
	private List<MeshRenderer> ghostRenderers;
	private List<MeshFilter> ghostFilters;
	private int ghostIndex;


	/// <summary>
	/// Creates the lists on first use; it needs popupGhostParent to exist already.
	/// </summary>
	private void AddGhost()
	{
		if(ghostRenderers == null)
		{
			ghostRenderers = new List<MeshRenderer>();
			ghostFilters = new List<MeshFilter>();
			ghostsUsed = new List<bool>();
		}
		GameObject newGhost = new GameObject("Ghost Filter");
		ghostFilters.Add(newGhost.AddComponent<MeshFilter>());
		ghostRenderers.Add(newGhost.AddComponent<MeshRenderer>());
		ghostsUsed.Add(false);
		newGhost.transform.SetParent(popupGhostParent.transform, false);
	}

	/// <summary>
	/// Copies each active mesh of the item prefab that lacks IgnoreHighlight into a pool slot,
	/// using ghostMaterial and the ghost layer. It then centres the group on localPos and parents
	/// it under a new object named after the item, returned together with the meshes' combined
	/// bounds.
	/// </summary>
	private void SetGhost(Vector3 localPos, Item item, out GameObject newParent, out Bounds totalBounds)
	{
		MeshFilter[] orgFilters = item.prefab.GetComponentsInChildren<MeshFilter>(true);
		if(ghostRenderers == null)
		{
			ghostRenderers = new List<MeshRenderer>();
			ghostFilters = new List<MeshFilter>();
			ghostsUsed = new List<bool>();
		}
		newParent = new GameObject(item.displayName);
		newParent.transform.SetParent(transform, false);
		totalBounds = new Bounds();
		bool foundFirst = false;
		List<int> used = new List<int>();
		for(int i = 0; i < orgFilters.Length; i++)
		{
			if(orgFilters[i].gameObject.activeSelf && !orgFilters[i].GetComponent<IgnoreHighlight>())
			{
				if(ghostIndex >= ghostRenderers.Count)
					AddGhost();

				if(!ghostsUsed[ghostIndex])
				{
					// The slot is detached to the scene root so the world position, rotation and
					// scale set below apply directly.
					ghostFilters[ghostIndex].transform.SetParent(null, false);
					ghostFilters[ghostIndex].gameObject.SetActive(true);
					ghostFilters[ghostIndex].sharedMesh = orgFilters[i].sharedMesh;
					//set material
					ghostRenderers[ghostIndex].sharedMaterial = ghostMaterial;
					ghostRenderers[ghostIndex].gameObject.layer = setGhostToLayer;
					//set position, scale and rotation
					ghostFilters[ghostIndex].transform.rotation = orgFilters[i].transform.rotation;
					// Positions are relative to the prefab root, so the ghost does not depend on
					// where the prefab asset sits.
					ghostFilters[ghostIndex].transform.position = orgFilters[i].transform.position - item.prefab.transform.position;
					ghostFilters[ghostIndex].transform.localScale = orgFilters[i].transform.lossyScale;
					//exit
					ghostsUsed[ghostIndex] = true;
					if(!foundFirst)
					{
						// The first mesh's bounds replace the default Bounds(), whose zero-size
						// box at the origin would otherwise be pulled into the union by
						// Encapsulate.
						totalBounds = ghostRenderers[ghostIndex].bounds;
						foundFirst = true;
					}
					else
					{
						totalBounds.Encapsulate(ghostRenderers[ghostIndex].bounds);
					}
					used.Add(ghostIndex);
					ghostIndex++;
				}
			}
		}
		foundFirst = false;
		Bounds localBounds = totalBounds;
		foreach(int i in used)
		{
			// Shifting by localPos minus the bounds centre puts the group's centre at localPos
			// once it is parented.
			ghostFilters[i].transform.localPosition += localPos - totalBounds.center;
			ghostFilters[i].transform.SetParent(newParent.transform, false);

			if(!foundFirst)
			{
				localBounds = ghostRenderers[i].bounds;
				foundFirst = true;
			}
			else
			{
				localBounds.Encapsulate(ghostRenderers[i].bounds);
			}
		}
	}

	/// <summary>
	/// Hides slots beyond the ones the current Show used, so they do not stay visible from earlier
	/// use.
	/// </summary>
	private void CleanRemainingGhosts()
	{
		for(int i = ghostIndex; i < ghostFilters.Count; i++)
		{
			ghostFilters[i].gameObject.SetActive(false);
		}
	}

	private void ClearGhosts()
	{
		for(int i = 0; i < ghostFilters.Count; i++)
		{
			// Slots are pulled back under the pool parent before the groups are destroyed, so the
			// pooled meshes survive the Destroy calls below.
			ghostFilters[i].transform.SetParent(popupGhostParent.transform, false);
			ghostFilters[i].gameObject.SetActive(false);
			ghostsUsed[i] = false;
		}
		for(int i = 0; i < ghostParents.Count; i++)
		{
			Destroy(ghostParents[i]);
		}
		ghostParents.Clear();
		ghostIndex = 0;
	}

	#endregion

	/// <summary>
	/// Drives the state machine: Deploying and Hiding move animLerpVal and pose the buttons,
	/// Deployed spins the ghost and polls the controller, and Hidden does nothing.
	/// </summary>
	private void Update()
	{
		switch(state)
		{
			case State.Hidden:
				break;
			case State.Deploying:
				float startAnimLerpVal = animLerpVal;
				// animLerpVal rises by 1 per deployTime seconds and finishes at 1 + usingButtons ×
				// timingOffset: 10 buttons with an offset of 0.1 end at 2.0, which takes 1 second
				// when deployTime is 0.5.
				animLerpVal += Time.deltaTime / settings.deployTime;
				if(animLerpVal >= 1 + usingButtons * timingOffset)
				{
					//set all to final state
					animLerpVal = 1 + usingButtons * timingOffset;
					state = State.Deployed;
					for(int i = 0; i < usingButtons; i++)
					{
						buttons[i].transform.localScale = buttonScaling * Vector3.one;
						buttons[i].anchoredPosition = targets[i];
					}
					
					toolParent.localScale = Vector3.one;
					seedParent.localScale = Vector3.one;
					structureParent.localScale = Vector3.one;
					miscParent.localScale = Vector3.one;
				}
				else
				{
					for(int i = 0; i < usingButtons; i++)
					{
						// Each button lags by timingOffset × its index: at animLerpVal 0.7, button
						// 3 evaluates its curves at 0.4.
						float startTime = startAnimLerpVal - timingOffset * i;
						float endTime = animLerpVal - timingOffset * i;
						// The whoosh plays in the frame when a button's own time crosses 0.4, in
						// either direction.
						if(Mathf.Sign(startTime - 0.4f) != Mathf.Sign(endTime - 0.4f))
							AudioGroupSystem.fxSystem.PlayFXGroup(whooshGroup, buttons[i].transform.position, 0, 1, 0);
						buttons[i].transform.localScale = buttonScaling * new Vector3(1, settings.scaleCurve.Evaluate(endTime), 1);
						buttons[i].anchoredPosition = Vector2.Lerp(starts[i], targets[i], settings.expandCurve.Evaluate(endTime));
					}

					// The panels' horizontal scale follows the overall animLerpVal rather than any
					// one button's time.
					float scale = settings.horizontalScaleCurve.Evaluate(animLerpVal);
					Vector3 transformScale = new Vector3(scale, 1, 1);
					toolParent.localScale = transformScale;
					seedParent.localScale = transformScale;
					structureParent.localScale = transformScale;
					miscParent.localScale = transformScale;
				}
				break;
			case State.Deployed:
				// Spins the inspection ghost, and maps the two controller actions to a left or
				// right click on the inspected item.
				if(currentGhost != null)
				{
					currentGhost.transform.Rotate(Vector3.up * randomSpinSpeed * Time.deltaTime);
				}
				if(currentlyInspected != null)
				{
					if(controls.BuildAnimSelect())
					{
						OnButtonClick(currentlyInspected, true);
					}
					else if(controls.BuildAnimBuild())
					{
						OnButtonClick(currentlyInspected, false);
					}
				}
				break;
			case State.Hiding:
				float priorAnimLerpVal = animLerpVal;
				// Runs the same curves backward from the deployed value, so the buttons stagger
				// out in reverse.
				animLerpVal -= Time.deltaTime / settings.deployTime;
				if(animLerpVal <=0)
				{
					//set all to final state
					animLerpVal = 0;
					state = State.Hidden;
					if(ghostCamera != null)
					{
						ghostCamera.gameObject.SetActive(false);
					}
					for(int i = 0; i < usingButtons; i++)
					{
						buttons[i].gameObject.SetActive(false);
						buttons[i].anchoredPosition = starts[i];
					}
					// Panels collapse to zero width and height, keeping z at 1.
					toolParent.localScale = Vector3.forward;
					seedParent.localScale = Vector3.forward;
					structureParent.localScale = Vector3.forward;
					miscParent.localScale = Vector3.forward;
					// Returns all ghosts to the pool once the menu is fully hidden.
					ClearGhosts();
				}
				else
				{
					for(int i = 0; i < usingButtons; i++)
					{
						float startTime = priorAnimLerpVal - timingOffset * i;
						float endTime = animLerpVal - timingOffset * i;
						if(Mathf.Sign(startTime - 0.4f) != Mathf.Sign(endTime - 0.4f))
							AudioGroupSystem.fxSystem.PlayFXGroup(whooshGroup, buttons[i].transform.position, 0, 1, 0);
						buttons[i].transform.localScale = buttonScaling * new Vector3(1, settings.scaleCurve.Evaluate(endTime), 1);
						buttons[i].anchoredPosition = Vector3.Lerp(starts[i], targets[i], settings.expandCurve.Evaluate(endTime));
					}

					float scale = settings.horizontalScaleCurve.Evaluate(animLerpVal);
					Vector3 transformScale = new Vector3(scale, 1, 1);
					toolParent.localScale = transformScale;
					seedParent.localScale = transformScale;
					structureParent.localScale = transformScale;
					miscParent.localScale = transformScale;
				}
				break;
		}
	}

	private enum State
	{
		Deploying,
		Deployed,
		Hidden,
		Hiding
	}
}
