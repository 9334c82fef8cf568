/*
 * Keeps every player option in an OptionsSave and pushes each value into the engine or into cached
 * properties. Setup runs at injection, loads the save and builds defaultOptions, a table that ties
 * each key to its value type, its default and its change callback. Initialize then walks that
 * table, reads each stored value or its default, and writes it back through SetInt, SetFloat,
 * SetBool or SetString. Each setter stores the value and calls ApplySetting, which finds the key's
 * row and runs its callback, and the callback reads the value back and applies it. Values reach
 * disk only through Save, which Dispose also calls.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.Universal;
using Zenject;
using Unity.Mathematics;
using Resolution = UnityEngine.Resolution;

public class OptionsManager : IDisposable, IInitializable
{
    /// <summary>
    /// Inspector-filled assets; the volume callbacks use mixer, and each audio key names the mixer
    /// parameter that one volume option drives.
    /// </summary>
    [System.Serializable]
    public class Settings
    {
        public UniversalRenderPipelineAsset[] qualityAssets;

        [Header("Audio")]
        public AudioMixer mixer;
        public string masterAudioKey;
        public string fxAudioKey;
        public string musicAudioKey;
    }
    private Settings _settings;
    /// <summary>
    /// In-memory store behind every getter and setter here; it is written to disk only by Save.
    /// </summary>
    private OptionsSave save;

    /// <summary>
    /// Keys shared by OptionsSave and defaultOptions; a key must match a row's stringMap for
    /// ApplySetting to run that row's callback.
    /// </summary>
    public const string StrFullscreen = "Fullscreen";
    public const string StrVSync = "VSync";
    public const string StrResolutionIndex = "ResolutionIndex";
    public const string StrGreebles = "Greebles";
    public const string StrGraphicsQuality = "GraphicsQuality";
    public const string StrMouseSensitivity = "MouseSensitivity";
    public const string StrMusicVolume = "MusicVolume";
    public const string StrFXVolume = "FXVolume";
    public const string StrMasterVolume = "MasterVolume";
    public const string StrLastSave = "LastSave";
    public const string StrThirdPerson = "ThirdPerson";
    public const string StrVRHeadLocal = "VRHeadLocal";
    public const string StrVRAllowStrafing = "VRAllowStrafing";
    public const string StrVRAllowTurning = "VRAllowTurning";
    public const string StrVRTurningAmount = "VRTurningAmount";
    public const string StrVignetteAmount = "VRVignetteAmount";
    public const string StrVRControlScheme = "VRControlScheme";
    /// <summary>
    /// Stored as its int value under StrVRControlScheme and cast back in VRControlChanged.
    /// </summary>
    public enum VRControlType 
    { 
        Teleport = 0,
        Joystick,
        Gladiator
    }

    /// <summary>
    /// Chooses which OptionsSave list Initialize uses and which cast it applies to a row's default.
    /// </summary>
    public enum MappingType
    {
        Int,
        Float,
        Bool,
        String,
    }
    /// <summary>
    /// One row of the defaults table. The boxed val must have exactly the runtime type that the
    /// row's type names, because Initialize unboxes it with a direct cast.
    /// </summary>
    public class OptionsMapping
    {
        public string stringMap;
        public Action changedCallback;
        public MappingType type;
        public object val;
    }
    public OptionsMapping[] defaultOptions;

    /// <summary>
    /// Called by Zenject before Initialize, so both save and defaultOptions exist by the time the
    /// table is applied.
    /// </summary>
    [Inject]
    public void Setup(Settings settings)
    {
        _settings = settings;
        save = OptionsSave.ManualLoad();


        // Default values mapping
        int num = Screen.resolutions.Length;
        // With no reported resolutions this becomes -1.
        int index = num - 1;

        // The result is unused. On a save that lacks the key, this call stores num - 1 (the last
        // listed resolution), so Initialize later finds that stored value instead of the table's
        // -1.
        save.GetInt(StrResolutionIndex, index);


        // Rows are applied top to bottom, so Fullscreen is stored before ResolutionChanged reads
        // it with GetBool.
        defaultOptions = new OptionsMapping[] {
            new OptionsMapping()
            {
                type = MappingType.Bool, stringMap = StrFullscreen, changedCallback = FullscreenChanged, val = true,
            },
            new OptionsMapping()
            {
                type = MappingType.Int, stringMap = StrVSync, changedCallback = VSyncChanged, val = 1,
            },
            new OptionsMapping()
            {
                type = MappingType.Int, stringMap = StrResolutionIndex, changedCallback = ResolutionChanged, val= -1,
            },
            new OptionsMapping()
            {
                type = MappingType.Bool, stringMap = StrGreebles, changedCallback = GreeblesChanged, val= true
            },
            new OptionsMapping()
            {
                type = MappingType.Int, stringMap = StrGraphicsQuality, changedCallback = GraphicsChanged, val = 1
            },
            new OptionsMapping()
            {
                type = MappingType.Float, stringMap = StrMouseSensitivity, changedCallback = MouseSensitivityChanged, val = 2f
            },
            new OptionsMapping()
            {
                type = MappingType.Float, stringMap = StrMusicVolume, changedCallback = MusicVolumeChanged, val = 1f
            },
            new OptionsMapping()
            {
                type = MappingType.Float, stringMap = StrFXVolume, changedCallback = FXVolumeChanged, val = 1f
            },
            new OptionsMapping()
            {
                type = MappingType.Int, stringMap = StrVRControlScheme, changedCallback = VRControlChanged, val = 0
            },
            new OptionsMapping()
            {
                type = MappingType.Float, stringMap = StrMasterVolume, changedCallback = MasterVolumeChanged, val = 1f
            },
            new OptionsMapping()
            {
                type = MappingType.Float, stringMap = StrVRTurningAmount, changedCallback = VRTurningAmountChanged, val = 45f
            },
            new OptionsMapping()
            {
                type = MappingType.Bool, stringMap = StrVRAllowTurning, changedCallback = VRAllowTurningChanged, val = false
            },
            new OptionsMapping()
            {
                type = MappingType.Float, stringMap = StrVignetteAmount, changedCallback = VRVignetteAmountChanged, val = 0f
            },
            new OptionsMapping()
            {
                type = MappingType.Bool, stringMap = StrVRAllowStrafing, changedCallback = StrafingChanged, val = false
            },
            new OptionsMapping()
            {
                type = MappingType.Bool, stringMap = StrVRHeadLocal, changedCallback = HeadLocalChanged, val = true
            },
            new OptionsMapping()
            {
                type = MappingType.String, stringMap = StrLastSave, changedCallback = EmptyCallback, val = null
            },
            new OptionsMapping()
            {
                type = MappingType.Bool, stringMap = StrThirdPerson, changedCallback = ThirdPersonChanged, val = false
            },
        };
    }

    /// <summary>
    /// For each row, reads the saved value, or the default when the key is missing (the OptionsSave
    /// getter also adds the key). It then writes the value back through the matching setter, whose
    /// callback applies it, so every option takes effect at startup.
    /// </summary>
    public void Initialize()
    {
        for (int i = 0; i < defaultOptions.Length; i++)
        {
            // A failing row is logged and reported, and the loop goes on with the next row. One
            // example is an int default on a Float row, which makes the unboxing cast throw.
            try
            {
                switch (defaultOptions[i].type)
                {
                    case MappingType.Int:
                        SetInt(defaultOptions[i].stringMap, save.GetInt(defaultOptions[i].stringMap, (int)defaultOptions[i].val));
                        break;
                    case MappingType.Float:
                        SetFloat(defaultOptions[i].stringMap, save.GetFloat(defaultOptions[i].stringMap, (float)defaultOptions[i].val));
                        break;
                    case MappingType.Bool:
                        SetBool(defaultOptions[i].stringMap, save.GetBool(defaultOptions[i].stringMap, (bool)defaultOptions[i].val));
                        break;
                    case MappingType.String:
                        SetString(defaultOptions[i].stringMap, save.GetString(defaultOptions[i].stringMap, (string)defaultOptions[i].val));
                        break;
                }
            }
            catch(Exception e)
            {
                Debug.LogException(e);
                Debug.LogError("[OPTIONS] Bad type in default options! Option: " + defaultOptions[i].stringMap);
                UnityCrashAnalyticsTosser.AddToss(e);
            }
        }
    }

    /// <summary>
    /// Looks only in the list for the given type. Because the OptionsSave getters add missing keys,
    /// this is true for every row that Initialize processed without error.
    /// </summary>
    public bool HasKey(string key, MappingType type)
    {
        switch (type)
        {
            case MappingType.Int:
                return save.intStrings.Contains(key);
            case MappingType.Float:
                return save.floatStrings.Contains(key);
            case MappingType.Bool:
                return save.boolStrings.Contains(key);
            case MappingType.String:
                return save.stringStrings.Contains(key);
            default:
                return false;
        }
    }

    /*
     * Helper functions to Setget options
     */
    public void SetInt(string map, int val)
    {
        // Stores the value in memory and then runs the key's callback; nothing reaches disk until
        // Save.
        save.SetInt(map, val);
        ApplySetting(map);
    }
    /// <summary>
    /// An unknown key is added to the save with 0, and 0 is returned.
    /// </summary>
    public int GetInt(string map)
    {
        return save.GetInt(map);
    }

    public void SetFloat(string map, float val)
    {
        save.SetFloat(map, val);
        ApplySetting(map);
    }
    /// <summary>
    /// The stored float is returned; an unknown key is added with 0 and 0 is returned.
    /// </summary>
    public float GetFloat(string map, float def = 0)
    {
        return save.GetFloat(map);
    }

    public void SetBool(string map, bool val)
    {
        save.SetBool(map, val);
        ApplySetting(map);
    }
    public bool GetBool(string map)
    {
        return save.GetBool(map);
    }

    public void SetString(string map, string val)
    {
        save.SetString(map, val);
        ApplySetting(map);
    }
    public string GetString(string map)
    {
        return save.GetString(map);
    }

    /*
     * Disposable function
     */
    public void Dispose()
    {
        // Zenject calls this when the container is torn down, so options changed during the
        // session are written to disk at that point.
        Save();
    }
    public void Save()
    {
        save.Save();
    }

    /// <summary>
    /// Linear search: only the first row with the key has its callback run, and a key with no row
    /// does nothing.
    /// </summary>
    public void ApplySetting(string map)
    {
        for (int i = 0; i < defaultOptions.Length; i++)
        {
            if(defaultOptions[i].stringMap == map)
            {
                defaultOptions[i].changedCallback();
                break;
            }
        }
    }

    /// <summary>
    /// Keeps the current screen size and switches only the fullscreen mode.
    /// </summary>
    private void FullscreenChanged()
    {
        bool v = GetBool(StrFullscreen);

        Resolution currentResolution = Screen.currentResolution;
        Screen.SetResolution(currentResolution.width, currentResolution.height, v);
    }

    private void VSyncChanged()
    {
        QualitySettings.vSyncCount = GetInt(StrVSync);
    }

    /// <summary>
    /// The clamp pulls stale or negative indexes into range. For example, index 12 with 8
    /// resolutions uses entry 7, and -1 uses entry 0.
    /// </summary>
    private void ResolutionChanged()
    {
        int index = GetInt(StrResolutionIndex);
        Resolution[] resolutions = Screen.resolutions;
        int i = Mathf.Clamp(index, 0, resolutions.Length - 1);

        Screen.SetResolution(resolutions[i].width, resolutions[i].height, GetBool(StrFullscreen));
    }

    private void GreeblesChanged()
    {
        GreebleBuilder.globalEnable = GetBool(StrGreebles);
    }

    /// <summary>
    /// Quality levels are treated as two equal halves, the first for flat screen and the second for
    /// VR, and v picks a level within one half. Example: with 6 levels and v = 5, the half is 3 and
    /// v clamps to 2, giving level 5 with VR on and level 2 with VR off.
    /// </summary>
    private void GraphicsChanged()
    {
        int v = GetInt(StrGraphicsQuality);
        int _GraphicQualities = QualitySettings.names.Length / 2;

        int i = (GlobalVREnabler.enabled? _GraphicQualities : 0) + math.clamp(v, 0, _GraphicQualities - 1);

        Debug.Log("[OPTIONS] Using quality level : " + i);
        QualitySettings.SetQualityLevel(i);
    }

    public float mouseSensitivity { get; private set; }
    private void MouseSensitivityChanged()
    {
        mouseSensitivity = GetFloat(StrMouseSensitivity);
    }

    /// <summary>
    /// FPSControl may not exist yet when Initialize runs; the property still keeps the value for
    /// later reads.
    /// </summary>
    public bool thirdPerson { get; private set; } = false;
    private void ThirdPersonChanged()
    {
        thirdPerson = GetBool(StrThirdPerson);

        if(FPSControl.singleton != null)
        {
            FPSControl.singleton.SetThirdPerson(thirdPerson);
        }
    }

    /// <summary>
    /// The VR properties below only cache the stored values; setting them changes no engine state.
    /// </summary>
    public bool vrMovementHeadLocal { get; private set; } = false;
    private void HeadLocalChanged()
    {
        vrMovementHeadLocal = GetBool(StrVRHeadLocal);
    }

    public bool vrMovementAllowStrafing { get; private set; } = false;
    private void StrafingChanged()
    {
        vrMovementAllowStrafing = GetBool(StrVRAllowStrafing);
    }

    public float vrMovementTurningAmount { get; private set; }
    private void VRTurningAmountChanged()
    {
        vrMovementTurningAmount = GetFloat(StrVRTurningAmount);
    }

    public bool vrMovementAllowTurning { get; private set; } = false;
    private void VRAllowTurningChanged()
    {
        vrMovementAllowTurning = GetBool(StrVRAllowTurning);
    }

    public float vrVignetteAmount { get; private set; } = 0f;
    private void VRVignetteAmountChanged()
    {
        vrVignetteAmount = GetFloat(StrVignetteAmount);
    }

    public VRControlType vrControlType { get; private set; } = VRControlType.Teleport;
    private void VRControlChanged()
    {
        vrControlType = (VRControlType)GetInt(StrVRControlScheme);
    }

    /// <summary>
    /// Maps a 0..1 slider value to decibels. The 0.3 power lifts low values before the -80..0 dB
    /// lerp. Example: 0.5 gives 0.5^0.3 ≈ 0.81, about -15 dB. A value of 0 gives -80 dB, and 1 or
    /// more gives 0 dB because Lerp clamps.
    /// </summary>
    private void MusicVolumeChanged()
    {
        float f = Mathf.Pow(GetFloat(StrMusicVolume), 0.3f);
        float num = Mathf.Lerp(-80f, 0f, f);
        _settings.mixer.SetFloat(_settings.musicAudioKey, num);
    }

    /// <summary>
    /// Same curve as music, applied to the FX mixer parameter.
    /// </summary>
    private void FXVolumeChanged()
    {
        float f = Mathf.Pow(GetFloat(StrFXVolume), 0.3f);
        float num = Mathf.Lerp(-80f, 0f, f);
        _settings.mixer.SetFloat(_settings.fxAudioKey, num);
    }

    /// <summary>
    /// Same curve again, applied to the master mixer parameter.
    /// </summary>
    private void MasterVolumeChanged()
    {
        float f = Mathf.Pow(GetFloat(StrMasterVolume), 0.3f);
        float num = Mathf.Lerp(-80f, 0f, f);
        _settings.mixer.SetFloat(_settings.masterAudioKey, num);
    }

    /// <summary>
    /// Row callback for LastSave, which is stored but has no side effect.
    /// </summary>
    private void EmptyCallback()
    {

    }
}
