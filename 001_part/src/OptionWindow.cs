/*
 * Runs the options menu as a small state machine. Start maps each panel State to setup, cleanup
 * and per-frame update delegates, and SwitchState runs the old panel's cleanup, the new panel's
 * setup, then caches the new update for Unity's Update to call each frame. Graphics edits are held
 * as target and prev value pairs with a dirty flag: Apply writes them to OptionsManager and enters
 * Countdown, which reverts through DiscardSettings when time runs out unless KeepSettings runs
 * first. Other panels write to OptionsManager straight from UI callbacks. Start dereferences
 * options, so the injected Setup must run first.
 */
using System;
using UnityEngine;
using Zenject;
using System.Collections.Generic;
using MothershipMaker.UItilities;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class OptionWindow : MonoBehaviour
{
	public OptionWindow()
	{
		// These pools are handed to UIHelper.FillPooledListGeneric on each setup, so list entries
		// persist between visits to a panel.
		keyMapPool = new List<GameObject>();
		cosmeticsPool = new List<GameObject>();
	}
	
    private OptionsManager options = null;
	private WorldController controller = null;
    private KeyboardControlSystem keyboardControl;
	private PlayerConstruction construct = null;
    private PlayerRequestDispatcher requests = null;
	private List<GameObject> keyMapPool;
	private List<GameObject> cosmeticsPool;
    
	/// <summary>
	/// Hidden and NumMenuStates have no entries in these maps, so switching to them only runs the
	/// previous cleanup and leaves currentUpdate null.
	/// </summary>
	private Dictionary<State, Action> setup;
	private Dictionary<State, Action> cleanup;
	private Dictionary<State, Action> update;
	private Action currentUpdate = null;
    
    public enum State
	{
		General = 0,
		Graphics = 1,
		Controls = 2,
		ControlsVR = 3,
		Cosmetics = 4,
		Audio = 5,
        Countdown = 6,
        Hidden = 7,
		/// <summary>
		/// NumMenuStates equals the count of the states above it and has no panel of its own.
		/// </summary>
		NumMenuStates = 8,
    }

	/// <summary>
	/// Defaults to General (0), so the first SwitchState(General) in Start runs GeneralCleanup
	/// before GeneralSetup, which only hides an already hidden panel.
	/// </summary>
	public State currentState { get; private set; }

	[Inject]
	public void Setup([InjectOptional] WorldController _controller, [InjectOptional] PlayerConstruction construct, [InjectOptional] KeyboardControlSystem _keyboardControl
		, [InjectOptional] PlayerRequestDispatcher requests, OptionsManager _options)
	{
		this.requests = requests;
		options = _options;
		controller = _controller;
		this.construct = construct;
		keyboardControl = _keyboardControl;
        prevResolution = options.GetInt("ResolutionIndex");
        prevFullscreen = options.GetBool("Fullscreen");
        prevgreebles = options.GetBool("Greebles");
        prevvsync = options.GetInt("VSync") != 0;
        prevQuality = options.GetInt("GraphicsQuality");
    }

    public void Start()
    {
		setup = new Dictionary<State, Action>();
		cleanup = new Dictionary<State, Action>();
		update = new Dictionary<State, Action>();

		setup[State.General] = GeneralSetup;
		cleanup[State.General] = GeneralCleanup;
		update[State.General] = GeneralUpdate;

		setup[State.Graphics] = GraphicsSetup;
        cleanup[State.Graphics] = GraphicsCleanup;
        update[State.Graphics] = GraphicsUpdate;

		setup[State.Controls] = ControlsSetup;
		cleanup[State.Controls] = ControlsCleanup;
		update[State.Controls] = ControlsUpdate;

		setup[State.ControlsVR] = VRControlsSetup;
		cleanup[State.ControlsVR] = VRControlsCleanup;
		update[State.ControlsVR] = VRControlsUpdate;

		setup[State.Cosmetics] = CosmeticsSetup;
		cleanup[State.Cosmetics] = CosmeticsCleanup;
		update[State.Cosmetics] = CosmeticsUpdate;

        setup[State.Countdown] = CountdownSetup;
        cleanup[State.Countdown] = CountdownCleanup;
        update[State.Countdown] = CountdownUpdate;

		setup[State.Audio] = AudioSetup;
		cleanup[State.Audio] = AudioCleanup;
		update[State.Audio] = AudioUpdate;
		
		//mute all
		generalParent.SetActive(false);
		graphicsParent.SetActive(false);
		countdownParent.SetActive(false);
		controlsParent.SetActive(false);
		vrControlsParent.SetActive(false);
		cosmeticsParent.SetActive(false);
		audioParent.SetActive(false);

		switch (options.vrControlType)
		{
			case OptionsManager.VRControlType.Gladiator:
				// Setting isOn fires the toggle's onValueChanged listeners, unlike the
				// SetIsOnWithoutNotify calls in VRControlsSetup.
				vrGladiatorToggle.isOn = true;
				break;
			case OptionsManager.VRControlType.Teleport:
				vrTeleportToggle.isOn = true;
				break;
			case OptionsManager.VRControlType.Joystick:
				vrJoystickToggle.isOn = true;
				break;
		}

		SwitchState(State.General);
	}

    public void SwitchState(State newState)
    {
        // The old panel is hidden before the new one is built. Switching to the current state runs
        // its cleanup and then its setup again.
        if (cleanup.ContainsKey(currentState))
		{
			cleanup[currentState]();
		}

        if (setup.ContainsKey(newState))
        {
	        setup[newState]();
        }

        currentState = newState;

		// A state without an update entry clears currentUpdate, so the previous panel's per-frame
		// logic stops running.
		if (update.ContainsKey(currentState))
			currentUpdate = update[currentState];
		else
		{
			currentUpdate = null;
		}
    }

    void Update()
    {
        if (currentUpdate != null)
            currentUpdate();
    }

    // Note below we set this, for dirty propigating stuff
    #region Graphics Options

    private Resolution[] prevResolutions = null;

    [Header("Graphics")] 
    public TMPro.TMP_Dropdown resolutionDropdown;
    public TMPro.TMP_Dropdown qualityDropdown;
	public UnityEngine.UI.Toggle fullscreenToggle;
	public UnityEngine.UI.Toggle greeblesToggle;
	public UnityEngine.UI.Toggle vsyncToggle;

    Resolution[] resolutions;
    /// <summary>
    /// Index into resolutions. Each target/prev pair holds the pending value and the value to fall
    /// back to on discard.
    /// </summary>
    private int targetResolution;
    private int prevResolution = 0;
    private bool prevFullscreen = false;
    private bool prevgreebles = false;
    private bool prevvsync = false;
    private bool graphicsDirty = false;

    string[] qualityNames;
    private int targetQuality = 0;
	private int prevQuality = 0;

    private bool _fullscreen = false;
    public bool fullscreen
    {
        get { return _fullscreen; }
        // Each of these setters moves the old value into its prev field and marks graphics dirty,
        // so prev holds the value from just before the latest assignment.
        set
        {
            prevFullscreen = _fullscreen;
            _fullscreen = value;
            graphicsDirty = true;
        }
    }

    private bool _greebles = false;
    public bool greebles
    {
        get { return _greebles; }
        set
        {
			prevgreebles = _greebles;
            _greebles = value;
            graphicsDirty = true;
        }
    }

	private bool _vsync = false;
    public bool vsync
    {
        get { return _vsync; }
        set
        {
	        prevvsync = _vsync;
            _vsync = value;
            graphicsDirty = true;
        }
    }

	/// <summary>
	/// Listener for the resolution dropdown. newRes is an index into resolutions.
	/// </summary>
	public void ResolutionChanged(int newRes)
    {
        prevResolution = targetResolution;
        targetResolution = newRes;
        graphicsDirty = true;
    }

    /// <summary>
    /// Listener for the quality dropdown. Despite its name, newRes is the quality index.
    /// </summary>
    public void QualityChanged(int newRes)
    {
	    prevQuality = targetQuality;
        targetQuality = newRes;
        graphicsDirty = true;
    }

    #endregion

    public void SwitchToGeneral()
    {
	    SwitchState(State.General);
    }

    #region General Options

	[Header("General")] 
	public GameObject generalParent;
	public UnityEngine.UI.Toggle thirdPersonToggle;

    void GeneralSetup()
    {
        generalParent.SetActive(true);
        EventSystemManualSelectionOverride.globalEnable = true;
        
        EventSystemManualSelectionOverride.SetFirstSelection(thirdPersonToggle.gameObject);
		SetSidebarLayout(thirdPersonToggle);
		thirdPersonToggle.isOn = options.thirdPerson;
    }

    void GeneralCleanup()
    {
	    generalParent.SetActive(false);
    }

    void GeneralUpdate()
    {
        
    }

    #endregion

    public void SwitchToGraphics()
    {
	    SwitchState(State.Graphics);
    }

    #region Graphics Options

	[Header("Graphics")] 
	public GameObject graphicsParent;
	public Selectable applyButton;
	public Selectable resetButton;
	
    void GraphicsSetup()
    {
	    graphicsParent.SetActive(true);
        EventSystemManualSelectionOverride.globalEnable = true;
        
        // Gamepad and keyboard focus starts on the resolution dropdown, which also becomes the
        // sidebar's right-hand target.
        EventSystemManualSelectionOverride.SetFirstSelection(resolutionDropdown.gameObject);
        SetSidebarLayout(resolutionDropdown.GetComponent<Selectable>());

        resolutions = Screen.resolutions;

        List<string> propStrings = new List<string>();

        for (int i = 0; i < resolutions.Length; i++)
        {
            propStrings.Add(resolutions[i].width + " x " + resolutions[i].height);
        }

        // Keeps a stored index that no longer fits within the valid range. For example, a stored
        // 12 with 8 available resolutions becomes 7.
        targetResolution = Mathf.Clamp(options.GetInt("ResolutionIndex"), 0, resolutions.Length - 1);
        prevResolution = targetResolution;

        resolutionDropdown.ClearOptions();
        resolutionDropdown.AddOptions(propStrings);
        // The value is set before the listener is attached below, so loading does not call
        // ResolutionChanged.
        resolutionDropdown.value = targetResolution;
        resolutionDropdown.RefreshShownValue();

		// RemoveAllListeners clears only runtime listeners, so reopening the panel does not stack
		// duplicate ResolutionChanged handlers.
		resolutionDropdown.onValueChanged.RemoveAllListeners();
        resolutionDropdown.onValueChanged.AddListener(ResolutionChanged);

		fullscreen = options.GetBool("Fullscreen");
		// The fullscreen setter just wrote the old field into prevFullscreen. This line replaces
		// that with the loaded value so that prev and target agree.
		prevFullscreen = fullscreen;
		fullscreenToggle.isOn = fullscreen;

		greebles = options.GetBool("Greebles");
		prevgreebles = greebles;
		greeblesToggle.isOn = greebles;

		vsync = options.GetInt("VSync") != 0;
		prevvsync = vsync;
		vsyncToggle.isOn = vsync;
		
		var fullQualityNames = new List<string>(QualitySettings.names);

		// Only the first half of the quality names is translated. With integer division, 5 names
		// means indices 0 and 1, and the rest are shown as they are.
		for (int i = 0; i < fullQualityNames.Count/2; i++)
		{
			fullQualityNames[i] = I2.Loc.LocalizationManager.GetTranslation(fullQualityNames[i]);
		}

		prevQuality = options.GetInt("GraphicsQuality");
		targetQuality = prevQuality;
		
		qualityDropdown.ClearOptions();
		qualityDropdown.AddOptions(fullQualityNames);
        qualityDropdown.onValueChanged.RemoveAllListeners();
        qualityDropdown.onValueChanged.AddListener(QualityChanged);
        // The listener is already attached here, so this assignment can call QualityChanged and
        // raise graphicsDirty. The reset at the end of the method clears it.
        qualityDropdown.value = targetQuality;

        prevResolutions = new Resolution[Screen.resolutions.Length];
        Array.Copy(Screen.resolutions,prevResolutions, Screen.resolutions.Length);

        // Clears the dirty flag raised by the property setters and listeners above, so merely
        // loading values leaves Apply and Reset disabled.
        graphicsDirty = false;
    }

	void GraphicsCleanup()
    {
	    graphicsParent.SetActive(false);
    }

    void GraphicsUpdate()
    {
	    // Apply and Reset are only usable while there are unapplied edits.
	    applyButton.interactable = graphicsDirty;
	    resetButton.interactable = graphicsDirty;
    }

    public void RefreshGraphics()
    {
        if (prevResolutions == null)
        {
            return;
        }

        var mods = Screen.resolutions;
        // The flag stays true while the current list still matches the snapshot in both length and
        // entries. For example, 12 resolutions against a snapshot of 10 gives false and rebuilds
        // the panel.
        var dirty = mods.Length == prevResolutions.Length;
        for (int i = 0; dirty && i < mods.Length; i++)
        {
            dirty &= mods[i].Equals(prevResolutions[i]);
        }
        if (!dirty)
        {
            GraphicsSetup();
            Console.WriteLine("[OPTIONS] Current screen changed, refilling options window");
        }
        
    }
    
	/// <summary>
	/// Persists the pending values but leaves the prev fields alone, so the countdown can still
	/// revert them. Dirty is cleared after the switch to Countdown.
	/// </summary>
	public void Apply()
    {
        options.SetBool("Fullscreen", fullscreen);
        options.SetInt("ResolutionIndex", targetResolution);
        options.SetInt("GraphicsQuality", targetQuality);
        options.SetBool("Greebles", greebles);

        options.SetInt("VSync", vsync ? 1 : 0);

        SwitchState(State.Countdown);
        graphicsDirty = false;
	}

    /// <summary>
    /// Restores targets from prev and writes them back to options. Through the setter, fullscreen =
    /// prevFullscreen also swaps prevFullscreen to the rejected value, but the GraphicsSetup run by
    /// SwitchState reloads both from options.
    /// </summary>
    public void DiscardSettings()
    {
        targetResolution = prevResolution;
        targetQuality = prevQuality;
        fullscreen = prevFullscreen;
        greebles = prevgreebles;
        vsync = prevvsync;
        options.SetBool("Fullscreen", fullscreen);
        options.SetInt("ResolutionIndex", targetResolution);
        options.SetInt("GraphicsQuality", targetQuality);
        options.SetBool("Greebles", greebles);

        options.SetInt("VSync", vsync ? 1 : 0);

        // Setting the dropdown values fires QualityChanged and ResolutionChanged, which raise
        // graphicsDirty again. The flag is cleared after SwitchState below.
        qualityDropdown.value = targetQuality;
        resolutionDropdown.value = targetResolution;
        fullscreenToggle.isOn = fullscreen;
        greeblesToggle.isOn = greebles;
        vsyncToggle.isOn = vsync;
        
        SwitchState(State.Graphics);
        graphicsDirty = false;
    }

    /// <summary>
    /// Promotes the applied targets to prev, so a later discard returns to these values instead of
    /// the older ones.
    /// </summary>
    public void KeepSettings()
    {
        prevResolution = targetResolution;
        prevQuality = targetQuality;
        prevFullscreen = fullscreen;
        prevgreebles = greebles;
        prevvsync = vsync;
        
        options.SetBool("Fullscreen", fullscreen);
        options.SetInt("ResolutionIndex", targetResolution);
        options.SetInt("GraphicsQuality", targetQuality);
        options.SetBool("Greebles", greebles);
        options.SetInt("VSync", vsync ? 1 : 0);

        SwitchState(State.Graphics);
        graphicsDirty = false;
    }

    [Header("Counter")] 
    public float keepSettingsCountdownTime;
    public GameObject countdownParent;
    public TMPro.TextMeshProUGUI countdownText;
    private float keepSettingsStartTime;

    public GameObject keepSettingsFirstSelected = null;
    
    void CountdownSetup()
    {
	    countdownParent.SetActive(true);
        keepSettingsStartTime = Time.time;
        // Clears the current selection before the keep button is made the first selection.
        EventSystem.current.SetSelectedGameObject(null);
        EventSystemManualSelectionOverride.SetFirstSelection(keepSettingsFirstSelected);
    }
    
    void CountdownCleanup()
    {
	    countdownParent.SetActive(false);
    }

    void CountdownUpdate()
    {
        // Remaining seconds. For example, a duration of 15 with 4.6 seconds elapsed gives 10.4,
        // shown as "10". At zero or below, DiscardSettings switches to Graphics, which ends this
        // update.
        var time = keepSettingsCountdownTime - (Time.time - keepSettingsStartTime);
        countdownText.text = time.ToString("N0");
        if (time <= 0)
        {
            DiscardSettings();
        }
    }
    #endregion

    #region VR Control Options

	[Header("VR Controls")] 
	public GameObject vrControlsParent;
	public GameObject vrGladiatorOptions;
    public GameObject vrTeleportOptions;
    public GameObject vrJoystickOptions;
    public Toggle vrGladiatorToggle;
    public Toggle vrJoystickToggle;
    public Toggle vrTeleportToggle;
	public Slider vignetteSlider;
	public Toggle headLocalToggle;
	public Toggle handLocalToggle;
	public Toggle strafeToggle;
	public Toggle turn45Toggle;
	public Toggle turn90Toggle;
	public Toggle turn180Toggle;
	public Toggle canTurnToggle;
    public ToggleGroup turnAmountGroup;

	/// <summary>
	/// These VR properties read and write options directly with no local cache, so UI bindings
	/// always reflect the stored value.
	/// </summary>
	public bool joystickStrafing
	{
		get
		{
			return options.GetBool("VRAllowStrafing");
		}
		set
		{
			options.SetBool("VRAllowStrafing", value);
		}
	}
	
    public float vignette
    {
        get
        {
            return options.GetFloat("VRVignetteAmount", 0f);
        }
        set
        {
            options.SetFloat("VRVignetteAmount", value);
        }
    }

	public bool movementHeadLocal
	{
		get
		{
			return options.GetBool("VRHeadLocal");
		}
		set
		{
			options.SetBool("VRHeadLocal", value);
		}
	}

	/// <summary>
	/// Inverse view of the same VRHeadLocal key, so the head and hand toggles are two sides of one
	/// bool.
	/// </summary>
	public bool movementControllerLocal
	{
		get
		{
			return !options.GetBool("VRHeadLocal");
		}
		set
		{
			options.SetBool("VRHeadLocal", !value);
		}
	}

	public bool turnControls
	{
		get
		{
			return options.GetBool("VRAllowTurning");
		}
		set
		{
			options.SetBool("VRAllowTurning", value);
			// While turning is on, the group must keep one amount selected. When it is off, all
			// amount toggles may be off.
			turnAmountGroup.allowSwitchOff = !value;
			UpdateTurnToggles();
		}
	}

	/// <summary>
	/// Write-only toggle targets. Only true acts, so the off event from a toggle being deselected
	/// in the group changes nothing. Picking an amount also enables turning.
	/// </summary>
	public bool SetTurn45
	{
		set
		{
			if (value)
				SetTurningAmount(45f);
		}
	}
	
	public bool SetTurn90
	{
		set
		{
			if (value)
				SetTurningAmount(90f);
		}
	}
	
	public bool SetTurn180
	{
		set
		{
			if (value)
				SetTurningAmount(180f);
		}
	}

	public void SetTurningAmount(float amount)
	{
		options.SetFloat("VRTurningAmount", amount);
		turnControls = true;
	}

	public void SwitchToVRControls() => SwitchState(State.ControlsVR);

	public void SwitchVRControlType(OptionsManager.VRControlType type)
	{
		// Stored as the enum's integer value, and UpdateVRToggles then shows only the sub-panel
		// for that scheme.
		options.SetInt("VRControlScheme", (int) type);
		UpdateVRToggles();
	}

	public void VRControlsSetup()
	{
		switch (options.vrControlType)
		{
			case OptionsManager.VRControlType.Gladiator:
				// The WithoutNotify calls load stored values into the widgets without firing
				// listeners that would write back to options.
				vrGladiatorToggle.SetIsOnWithoutNotify(true);
				break;
			case OptionsManager.VRControlType.Teleport:
				vrTeleportToggle.SetIsOnWithoutNotify(true);
				break;
			case OptionsManager.VRControlType.Joystick:
				vrJoystickToggle.SetIsOnWithoutNotify(true);
				break;
		}

		vignetteSlider.SetValueWithoutNotify(vignette);

		if (options.vrMovementHeadLocal)
		{
			headLocalToggle.SetIsOnWithoutNotify(true);
		}
		else
		{
			handLocalToggle.SetIsOnWithoutNotify(true);
		}

		strafeToggle.SetIsOnWithoutNotify(options.vrMovementAllowStrafing);

		UpdateTurnToggles();
		UpdateVRToggles();

		vrControlsParent.SetActive(true);
	}

	private void UpdateTurnToggles()
	{
		// Amounts are compared exactly. The setters here only store the literals 45, 90 and 180,
		// and any other stored value leaves all three amount toggles off.
		float amount = options.vrMovementTurningAmount;
		bool allowTurning = options.vrMovementAllowTurning;

		canTurnToggle.SetIsOnWithoutNotify(allowTurning);

		turn45Toggle.SetIsOnWithoutNotify(allowTurning && amount == 45f);
		turn90Toggle.SetIsOnWithoutNotify(allowTurning && amount == 90f);
		turn180Toggle.SetIsOnWithoutNotify(allowTurning && amount == 180f);
	}

	public void UpdateVRToggles()
	{
		var currentControlType = options.vrControlType;
		vrGladiatorOptions.SetActive(currentControlType == OptionsManager.VRControlType.Gladiator);
		vrTeleportOptions.SetActive(currentControlType == OptionsManager.VRControlType.Teleport);
		vrJoystickOptions.SetActive(currentControlType == OptionsManager.VRControlType.Joystick);
	}

	public void VRControlsCleanup() => vrControlsParent.SetActive(false);

	public void VRControlsUpdate()
    {
	    
    }

    #endregion

    public void SwitchToControls()
    {
		// With VR enabled, the Controls entry opens the VR panel instead of the keyboard one.
		if (GlobalVREnabler.enabled)
		{
			SwitchState(State.ControlsVR);
		}
		else
		{
			SwitchState(State.Controls);
		}
	}

    #region Control Options

	[Header("Controls")] 
	public GameObject controlsParent;
	public Selectable firstControlSelected;
	public Selectable controlsButton;
	public Selectable controlAboveControlBox;
	public Selectable controlBelowControlBox;
	
	public Slider mouseSensitivitySlider;
	public GameObject keyMapPrefab;
	public Transform keyMapParent;
	public ScrollRect scroll;

	private bool controlRemapping = false;
    private ControlType currentRemappedControl;
    private int currentRemappedControlIndex = 0;
    

    void ControlsSetup()
    {
	    // The Action stored in the setup map binds to this parameterless overload.
	    ControlsSetup(false);
	}

    void ControlsSetup(bool ignoreSelectionOverride=false)
    {
        controlsParent.SetActive(true);
        EventSystemManualSelectionOverride.globalEnable = true;
        EventSystemManualSelectionOverride.SetFirstSelection(firstControlSelected.gameObject);
        SetSidebarLayout(firstControlSelected);
        
        // The listener is removed before the value is loaded, so loading does not write the
        // sensitivity straight back to options.
        mouseSensitivitySlider.onValueChanged.RemoveAllListeners();
		mouseSensitivitySlider.value = options.mouseSensitivity;
		mouseSensitivitySlider.onValueChanged.AddListener(MouseSensitivityChanged);

		// Without a keyboard control system, the key list is not built, and BeginControlRemap is
		// never wired, so ControlsUpdate's remap never runs without one.
		if (keyboardControl != null)
        {
            var controlOptions = new List<Selectable>();
            var values = Enum.GetValues(typeof (ControlType)) as ControlType[];
            // One pooled row per ControlType that is not a vector control. Each row's buttons are
            // its alternative key bindings, indexed by j.
            UIHelper.FillPooledListGeneric<ControlType>(((ui, control, i) =>
            {
                ui.GetComponent<TMProReferenceHolder>().texts[0].text = I2.Loc.LocalizationManager.GetTranslation("Actions/" + control);
                var buttons = ui.GetComponentsInChildren<Button>();
                for (int j=0; j<buttons.Length; j++)
                {
                    var keepInScrollViewOnSelect = UIHelperStatic.GetOrNewComponent<KeepInScrollView>(buttons[j].gameObject);
                    keepInScrollViewOnSelect.target = scroll;
                    keepInScrollViewOnSelect.additionalSpacing = 2f; //Extra space for comfort.

					// A C# for-loop variable is shared across iterations when captured, so j is
					// copied into j1 to give each click handler its own binding index.
					int j1 = j;
                    var control1 = control;
                    buttons[j].GetComponent<TMProReferenceHolder>().texts[0].text = keyboardControl.GetKeyCode(control, j);
					
                    buttons[j].onClick.RemoveAllListeners();
                    buttons[j].onClick.AddListener(() =>
                    {
                        BeginControlRemap(control1, j1);
                    });
                    controlOptions.Add(buttons[j]);
                }
            }), (type => !ControlUtility.IsVector(type)),
                ((IEnumerable<ControlType>)values).GetEnumerator(), keyMapPool, keyMapPrefab, keyMapParent);

            {
                // controlOptions is a flat, row-major list with numButtonsOnWidget entries per
                // row, taken from the prefab. It must be non-empty and a whole number of rows for
                // the indexing below.
                var numButtonsOnWidget = keyMapPrefab.GetComponentsInChildren<Button>().Length;
                
                //Make controls selectable
                Navigation nav;
                var auxillaryNav = controlAboveControlBox.GetComponent<Selectable>();
                nav = auxillaryNav.navigation;
                // Moving down from the control above the box lands on the first key button.
                nav.selectOnDown = controlOptions[0];
                auxillaryNav.navigation = nav;
                
                // With 2 buttons per row and 6 entries, entry 3 (i=2, j=1) gets left=2,
                // right=null, up=1 and down=5. Rows starting at i=4 or later go down to
                // controlBelowControlBox.
                for (int i = 0; i < controlOptions.Count; i += numButtonsOnWidget)
                {
	                for (int j = 0; j < numButtonsOnWidget; j++)
	                {
		                nav = controlOptions[i + j].navigation;

		                nav.mode = Navigation.Mode.Explicit;
		                nav.selectOnLeft = j == 0 ? controlsButton : controlOptions[i + j - 1];
		                nav.selectOnRight = j == numButtonsOnWidget - 1 ? null : controlOptions[i + j + 1];
		                nav.selectOnUp = i == 0 ? controlAboveControlBox : controlOptions[i - numButtonsOnWidget + j];

		                nav.selectOnDown = i >= controlOptions.Count - numButtonsOnWidget
			                ? controlBelowControlBox
			                : controlOptions[i + numButtonsOnWidget + j];
		                controlOptions[i + j].navigation = nav;
	                }
                }
            }
        }
        
    }

	void BeginControlRemap(ControlType control, int mappingIndex)
	{
		// Arms ControlsUpdate to bind the next pressed key to this control and binding index.
		controlRemapping = true;
		currentRemappedControl = control;
		currentRemappedControlIndex = mappingIndex;
	}

	public void ResetControls()
    {
        keyboardControl.ResetKeyMapping(true);
        ControlsSetup(true);
    }

    void ControlsCleanup()
    {
	    controlsParent.SetActive(false);
    }

    void ControlsUpdate()
    {
	    // While a remap is armed, every KeyCode is checked each frame. The first one pressed in
	    // enum order is bound, the flag clears, and the list is rebuilt so the labels show the new
	    // key.
	    if (controlRemapping)
		{
	        var supportedKeyCodes = Enum.GetValues(typeof(KeyCode)) as KeyCode[];
			for (int i = 0; i < supportedKeyCodes.Length; i++)
			{
				if (Input.GetKeyDown(supportedKeyCodes[i]))
				{
					keyboardControl.SetNewKeyMap(currentRemappedControl, supportedKeyCodes[i], currentRemappedControlIndex);
					controlRemapping = false;
					ControlsSetup(true);
					break;
				}
			}

		}
	    
	    // F5 resets all key mappings and rebuilds the list.
	    if (keyboardControl != null)
		    if(Input.GetKeyDown(KeyCode.F5))
		    {
		        keyboardControl.ResetKeyMapping(true);
		        ControlsSetup(true);
			}
	}

	public void MouseSensitivityChanged(float newSensitivity)
	{
		options.SetFloat("MouseSensitivity", newSensitivity);
	}

	public void thirdPerson(bool newThirdPerson)
	{
		options.SetBool("ThirdPerson", newThirdPerson);
	}

    #endregion

	#region Cosmetics

	[Header("Cosmetics")] 
	public GameObject cosmeticsParent;
	public Transform cosmeticListTransform;
	public GameObject cosmeticUIPrefab;
	public Graphic[] itemChangedGraphics;
	public float itemChangedNotificationAnimationTime;
	public AnimationCurve itemChangedAlphaCurve;

	private float lastGraphicChangeTime = 0f;

	public void SwitchToHats()
	{
		SwitchState(State.Cosmetics);
	}

	/// <summary>
	/// Lists every cosmetic that passes PlayerSave.ResearchedFromSub for the controller's save
	/// subscription. This relies on controller, construct and requests being present, although they
	/// were injected as optional.
	/// </summary>
	void CosmeticsSetup()
	{
        cosmeticsParent.SetActive(true);
        Selectable first = null;
		
		UIHelper.FillPooledListGeneric<Item>(((ui, item, i) =>
		{
			ui.GetComponent<ImageReference>().image.sprite = item.uiTexture;
			ui.GetComponent<Button>().onClick.RemoveAllListeners();
			// Keeps the first button created, as the sidebar's right-hand target. If no cosmetic
			// passes the filter, it stays null.
			first = first == null ? ui.GetComponent<Button>() : first;
			var itemHolder = item.type;
			ui.GetComponent<Button>().onClick.AddListener(() =>
			{
				// Requests the change for the player's own subscription object and stamps the time
				// that drives the fade in CosmeticsUpdate.
				var sub = construct.GetSubscription().objectID;
				requests.RequestChangeCosmetic(sub, itemHolder);
				lastGraphicChangeTime = Time.time;
			});
		}),
		item => PlayerSave.ResearchedFromSub(item, controller.saveSubscription),
		ItemDatabase.singleton.AllCosmetics.GetEnumerator(), 
		cosmeticsPool, cosmeticUIPrefab, cosmeticListTransform);
		
        SetSidebarLayout(first);
	}

	void CosmeticsCleanup()
	{
		cosmeticsParent.SetActive(false);
	}

	void CosmeticsUpdate()
	{
        // Progress through the notification animation. For example, with a duration of 0.5, a
        // click 0.25 seconds ago gives p=0.5, and the graphics' alpha becomes the curve's value at
        // 0.5.
        var p = (Time.time - lastGraphicChangeTime)/itemChangedNotificationAnimationTime;
        var alphaPercent = itemChangedAlphaCurve.Evaluate(p);
        for (int i = 0; i < itemChangedGraphics.Length; i++)
        {
            Color c = itemChangedGraphics[i].color;
            c.a = alphaPercent;
            itemChangedGraphics[i].color = c;
        }
    }

	public void SetCosmetic(int item)
	{
	}
	#endregion


	#region audio

	[Header("Audio")] 
	public GameObject audioParent;
	public GameObject topAudioSelection;
	public Slider fxSlider;
	public Slider musicSlider;
	public Slider masterSlider;
	
	public void SwitchToAudio()
	{
		SwitchState(State.Audio);
	}

	void AudioSetup()
	{
        audioParent.SetActive(true);
        EventSystemManualSelectionOverride.globalEnable = true;
        EventSystemManualSelectionOverride.SetFirstSelection(topAudioSelection);
        SetSidebarLayout(topAudioSelection.GetComponent<Selectable>());

		// Each value is assigned while the listener from an earlier visit is still attached, so
		// that listener writes the same loaded value back to options before it is replaced.
		fxSlider.value = options.GetFloat("FXVolume", 0f);
		fxSlider.onValueChanged.RemoveAllListeners();
		fxSlider.onValueChanged.AddListener(SetFXVolume);

		musicSlider.value = options.GetFloat("MusicVolume", 0f);
		musicSlider.onValueChanged.RemoveAllListeners();
		musicSlider.onValueChanged.AddListener(SetMusicVolume);

		masterSlider.value = options.GetFloat("MasterVolume", 0f);
		masterSlider.onValueChanged.RemoveAllListeners();
		masterSlider.onValueChanged.AddListener(SetMasterVolume);
	}

	void AudioCleanup()
	{
		audioParent.SetActive(false);
	}

	void AudioUpdate()
	{
	}


	public void SetFXVolume(float newV)
	{
		options.SetFloat("FXVolume", newV);
	}

	public void SetMusicVolume(float newV)
	{
		options.SetFloat("MusicVolume", newV);
	}

	public void SetMasterVolume(float newV)
	{
		options.SetFloat("MasterVolume", newV);
	}

	#endregion
	
	#region sidebar

	[Header("Sidebar")]
	public Selectable optionsButton;
	public Transform sidebarParent;

	/// <summary>
	/// Links the active, selectable sidebar children into a vertical chain whose two ends wrap to
	/// optionsButton, and sends right-hand navigation into the open panel. For example, with three
	/// buttons, the first goes up to optionsButton and the last goes down to it.
	/// </summary>
	private void SetSidebarLayout(Selectable mainAreaSelection)
	{
		var optionsSelections = new List<Selectable>();
		for (int i = 0; i < sidebarParent.childCount; i++)
		{
			var child = sidebarParent.GetChild(i).gameObject;
			// Inactive children and non-selectable children are skipped, so hidden entries never
			// receive focus.
			if (child.activeSelf && child.GetComponent<Selectable>() != null)
			{
				optionsSelections.Add(child.GetComponent<Selectable>());
			}
		}

		for (int i = 0; i < optionsSelections.Count; i++)
		{
			var sel = optionsSelections[i];
			var nav = sel.navigation;
			nav.mode = Navigation.Mode.Explicit;
			nav.selectOnRight = mainAreaSelection;
			nav.selectOnLeft = null;
			nav.selectOnUp = i == 0 ? optionsButton : optionsSelections[i-1];
			nav.selectOnDown = i == optionsSelections.Count - 1 ? optionsButton : optionsSelections[i+1];
			sel.navigation = nav;
		}
	}

	#endregion

}
