/*
 * Maps each ControlType to a list of keyboard and mouse keys, answers held, pressed, released and
 * axis queries through Unity's Input, and stores rebindings through OptionsManager. The
 * constructor builds the default bindings and loads saved ones over them. When Steam is not
 * initialized, it also registers itself as an I2 localization parameter manager, so "control_"
 * parameters in text resolve to key icon glyphs. Initialize registers those icon sprites. Each
 * query, except the icon and key-name lookups and AnyButtonDown, first goes through
 * ControlTypeValid, which checks a per-control disable time and whether the current ActionSet
 * allows the control.
 */
using I2.Loc;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class KeyboardControlSystem : IControlSystem, ILocalizationParamsManager, IInitializable
{
    private OptionsManager options;
    private Settings settings;
    private CustomTextMeshProSpriteManager spriteManager;
    public KeyboardControlSystem(Settings settings, OptionsManager options, CustomTextMeshProSpriteManager spriteManager)
    {
        controlMap = new List<List<KeyCode>>();
        // Each inner list holds the bindings for one ControlType, matched by position to the
        // enum's integer values, so this order must follow the enum; an empty list leaves that
        // control unbound by default.
        defaultMap = new List<List<KeyCode>>
        {
            //move Forwards
            new List<KeyCode>
            {
                KeyCode.W,
                KeyCode.UpArrow
            },
            //move backwards
            new List<KeyCode>
            {
                KeyCode.S,
                KeyCode.DownArrow
            },
            //move left
            new List<KeyCode>
            {
                KeyCode.A,
                KeyCode.LeftArrow
            },
            //move right
            new List<KeyCode>
            {
                KeyCode.D,
                KeyCode.RightArrow
            },
            //jump
            new List<KeyCode>
            {
                KeyCode.Space
            },
            new List<KeyCode>
            {
                KeyCode.LeftControl
            },
            new List<KeyCode>() { },
            new List<KeyCode>()
            {
                KeyCode.Q
            },
            new List<KeyCode>()
            {
                KeyCode.E
            },
            new List<KeyCode>() { },
            new List<KeyCode>()
            {
                KeyCode.F
            },
            new List<KeyCode>()
            {
                KeyCode.Mouse0
            },
            new List<KeyCode>()
            {
                KeyCode.Mouse1
            },
            new List<KeyCode>()
            {
                KeyCode.G
            },
            new List<KeyCode>()
            {
                KeyCode.Z
            },
            new List<KeyCode>()
            {
                KeyCode.Tab,
                KeyCode.Escape
            },
            new List<KeyCode>()
            {
                KeyCode.LeftShift
            },
            new List<KeyCode>() { },
            new List<KeyCode>()
            {
                KeyCode.Mouse0
            },
            new List<KeyCode>()
            {
                KeyCode.Space,
                KeyCode.Return
            },
            new List<KeyCode>()
            {
                KeyCode.Mouse1
            },
            new List<KeyCode>() { },
            new List<KeyCode>()
            {
                KeyCode.Tab,
                KeyCode.Escape
            },
            new List<KeyCode>()
            {
                KeyCode.E
            },
            new List<KeyCode>()
            {
                KeyCode.Q
            },
            new List<KeyCode>
            {
                KeyCode.W,
                KeyCode.UpArrow
            },
            new List<KeyCode>
            {
                KeyCode.S,
                KeyCode.DownArrow
            },
            new List<KeyCode>
            {
                KeyCode.A,
                KeyCode.LeftArrow
            },
            new List<KeyCode>
            {
                KeyCode.D,
                KeyCode.RightArrow
            },
            new List<KeyCode>()
            {
                KeyCode.F
            }
        };

        this.settings = settings;
        this.options = options;
        this.spriteManager = spriteManager;
        // Starts in the Menu action set until SetActionSet changes it.
        current = ActionSet.Menu;

        // One expiry time per ControlType; zero is never later than Time.time, so no control
        // starts disabled.
        disableTimings = new float[System.Enum.GetValues(typeof(ControlType)).Length];
        for (int i = 0; i < disableTimings.Length; ++i)
        {
            disableTimings[i] = 0.0f;
        }
        // Names in the same order as the enum's values, used by GetParameterValue to turn a
        // parameter suffix back into a controlMap index.
        enumNames = System.Enum.GetNames(typeof(ControlType));

        if (!SteamManager.Initialized)
        {
            RegisterControlMapping();
        }

        // Runs after the fields above are set, because loading writes back through options via
        // SetNewKeyMap.
        LoadKeyMapping();
    }

    /// <summary>
    /// Stores the key under a per-slot options entry, then puts it into slot remapIndex of the
    /// control's list. If the list is too short, it is first padded with copies of the same key: a
    /// list [W] with remapIndex 2 becomes [W, key, key]. The stored count is then updated to the
    /// new list length.
    /// </summary>
    public void SetNewKeyMap(ControlType type, KeyCode key, int remapIndex)
    {
        options.SetInt(PrefsMap(type, remapIndex), (int)key);
        while (controlMap[(int)type].Count - 1 < (int)remapIndex)
        {
            controlMap[(int)type].Add(key);
        }
        controlMap[(int)type][(int)remapIndex] = key;

        options.SetInt(PrefsCountMap(type), controlMap[(int)type].Count);
    }

    private string PrefsCountMap(ControlType type)
    {
        // Options entry holding how many bindings a control has, e.g. "keyMap_MoveLeft_count".
        return keyMapPrefix + type.ToString() + "_count";
    }

    private string PrefsMap(ControlType type, int index)
    {
        // Options entry for one binding slot, e.g. "keyMap_MoveLeft_1" for the second binding.
        return keyMapPrefix + type.ToString() + "_" + index;
    }

    private void LoadKeyMapping()
    {
        // Starts from the defaults without saving, then overlays each saved slot in index order.
        // Controls with no stored count keep their defaults, and a missing slot entry is skipped.
        // Because SetNewKeyMap writes back, each loaded key and count is stored again.
        ResetKeyMapping(false);
        ControlType[] controls = System.Enum.GetValues(typeof(ControlType)) as ControlType[];
        foreach (ControlType control in controls)
        {
            string countS = PrefsCountMap(control);
            if (options.HasKey(countS, OptionsManager.MappingType.Int))
            {
                int count = options.GetInt(countS);
                for (int i = 0; i < count; i++)
                {
                    string keyName = PrefsMap(control, i);
                    if (options.HasKey(keyName, OptionsManager.MappingType.Int))
                    {
                        int key = options.GetInt(keyName);
                        SetNewKeyMap(control, (KeyCode)key, i);
                    }
                }
            }
        }
    }

    public void ResetKeyMapping(bool save)
    {
        // Rebuilds the live bindings as copies of the defaults, so later rebinding never changes
        // defaultMap. With save true, each default key is written through SetNewKeyMap, which also
        // rewrites the count; controls whose default list is empty write nothing, so any count
        // stored for them earlier is kept.
        controlMap.Clear();
        for (int i = 0; i < defaultMap.Count; i++)
        {
            controlMap.Add(new List<KeyCode>());
            controlMap[i].AddRange(defaultMap[i]);
            if (save)
            {
                for(int j = 0; j < controlMap[i].Count; j++)
                {
                    SetNewKeyMap((ControlType)i, controlMap[i][j], j);
                }
            }
        }
    }

    public void RegisterControlMapping()
    {
        // Adds this object to I2's global list of parameter managers, so GetParameterValue is
        // asked for parameter values in localized text.
        LocalizationManager.ParamManagers.Add(this);
    }

    public string GetParameterValue(string val)
    {
        // For a parameter such as "control_Look", the suffix is matched against the enum names,
        // and the first key bound to that control becomes a sprite glyph string looked up by its
        // KeyCode name. With no binding, Look and MoveMouse fall back to the "Mouse" glyph and any
        // other control gives an empty string. Anything that is not a known control parameter
        // returns null.
        if (val.StartsWith("control_"))
        {
            string controlName = val.Substring("control_".Length);
            for (int i = 0; i < enumNames.Length; i++)
            {
                if (controlName.Equals(enumNames[i]))
                {
                    List<KeyCode> keys = controlMap[i];
                    if(keys != null && keys.Count > 0)
                    {
                        string name = System.Enum.GetName(typeof(KeyCode), keys[0]);
                        return spriteManager.GetUnicodeStringForName(name);
                    }
                    else
                    {
                        if(controlName.Equals("Look") || controlName.Equals("MoveMouse"))
                        {
                            return spriteManager.GetUnicodeStringForName("Mouse");
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
            }
        }

        return null;
    }

    //registers the key icons with the sprite manager
    public void Initialize()
    {
        // Each sprite is registered under its KeyCode's enum name, the same name GetParameterValue
        // looks up later; the mouse image goes under "Mouse".
        for (int i = 0; i < settings.imageMap.Length; ++i)
        {
            Sprite sprite = settings.imageMap[i].sprite;
            spriteManager.AddSprite(sprite, System.Enum.GetName(typeof(KeyCode), settings.imageMap[i].code));
        }

        spriteManager.AddSprite(settings.mouseImage, "Mouse");
    }

    //gets an output of moving mouse or the difference between keyboard keys etc.
    public Vector2 GetVector(ControlType type)
    {
        // Move sums the held direction keys into whole numbers without normalizing: MoveLeft with
        // MoveForward gives (-1, 1), while MoveLeft with MoveRight cancels to 0. Look and
        // MoveMouse use the raw mouse axes scaled by the options sensitivity, and Scroll returns
        // Unity's scroll delta as is. Other controls and gated ones give zero.
        if(!ControlTypeValid(type)) { return Vector2.zero; }

        if (type == ControlType.Move)
        {
            int horizontal = (GetButton(ControlType.MoveLeft) ? -1 : 0) + (GetButton(ControlType.MoveRight) ? 1 : 0);
            int vertical = (GetButton(ControlType.MoveForward) ? 1 : 0) + (GetButton(ControlType.MoveBack) ? -1 : 0);
            return new Vector2(horizontal, vertical);
        }
        else if(type == ControlType.MoveMouse || type == ControlType.Look)
        {
            float horizontalMouse = Input.GetAxisRaw("Mouse X");
            float verticalMouse = Input.GetAxisRaw("Mouse Y");

            return new Vector2(horizontalMouse, verticalMouse) * options.mouseSensitivity;
        }
        else if (type == ControlType.Scroll)
        {
            return Input.mouseScrollDelta;
        }

        return Vector2.zero;
    }

    //simple is this key / button pressed?
    public bool GetButton(ControlType type)
    {
        // True when any bound key is held; the range check also covers an index past the loaded
        // lists and an empty binding list.
        if (!ControlTypeValid(type)) { return false; }
        int typeint = (int)type;
        if (typeint >= 0 && typeint < controlMap.Count && controlMap[typeint].Count > 0)
        {
            for(int i = 0; i < controlMap[typeint].Count; i++)
            {
                if(Input.GetKey(controlMap[typeint][i]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool GetButtonDown(ControlType type)
    {
        // Same scan as GetButton, but true only on the frame any bound key goes down.
        if (!ControlTypeValid(type)) { return false; }
        int typeint = (int)type;
        if (typeint >= 0 && typeint < controlMap.Count && controlMap[typeint].Count > 0)
        {
            for (int i = 0; i < controlMap[typeint].Count; i++)
            {
                if (Input.GetKeyDown(controlMap[typeint][i]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool GetButtonUp(ControlType type)
    {
        // Same scan as GetButton, but true only on the frame any bound key is released.
        if (!ControlTypeValid(type)) { return false; }
        int typeint = (int)type;
        if (typeint >= 0 && typeint < controlMap.Count && controlMap[typeint].Count > 0)
        {
            for (int i = 0; i < controlMap[typeint].Count; i++)
            {
                if (Input.GetKeyUp(controlMap[typeint][i]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private bool ControlTypeValid(ControlType type)
    {
        int typeint = (int)type;
        // A control is refused while its DisableButton expiry is still in the future, and also
        // when the current action set's entry in ControlUtility.setMap does not contain it.
        if(disableTimings[typeint] > Time.time)
        {
            return false;
        }
        return ControlUtility.setMap[current].Contains(type);
    }
    public bool AnyButtonDown()
    {
        // Reports any key or mouse button pressed this frame, ignoring bindings, action sets and
        // disable times.
        return Input.anyKeyDown;
    }

    /// <summary>
    /// Look and MoveMouse always show the mouse image. Other controls show the icon of their first
    /// binding only, or null when the control is unbound or that key has no imageMap entry.
    /// </summary>
    public Sprite GetImage(ControlType type)
    {
        if (type == ControlType.MoveMouse || type == ControlType.Look)
        {
            return settings.mouseImage;
        }
        else
        {
            var keys = controlMap[(int)type];
            if(keys.Count > 0)
            {
                KeyCode key = keys[0];
                for (int i = 0; i < settings.imageMap.Length; ++i)
                {
                    if (settings.imageMap[i].code == key)
                    {
                        return settings.imageMap[i].sprite;
                    }
                }
            }
        }

        return null;
    }

    public string GetKeyCode(ControlType type, int controlIndex)
    {
        var keys = controlMap[(int)type];
        // Gives the slot's KeyCode name, or an empty string when controlIndex is past the bound
        // keys.
        if(keys.Count > controlIndex)
        {
            return keys[controlIndex].ToString();
        }
        return "";
    }
    public void SetActionSet(ActionSet set)
    {
        current = set;
    }
    public ActionSet GetActionSet()
    {
        return current;
    }

    public void TriggerFeedback(FeedbackType feedback)
    {
        // Does nothing for this control system.
        return;
    }

    public void DisableButton(ControlType type, float time)
    {
        // Example: at Time.time 10 with time 0.5, every gated query ignores the control until
        // Time.time passes 10.5. A later call replaces the earlier expiry rather than adding to
        // it.
        disableTimings[(int)type] = Time.time + time;
    }

    private const string keyMapPrefix = "keyMap_";
    private string[] enumNames;
    /// <summary>
    /// Live bindings, one list per ControlType index; the first entry is the one used for icons and
    /// localized text.
    /// </summary>
    private List<List<KeyCode>> controlMap;
    /// <summary>
    /// Built once in the constructor and only copied from afterwards.
    /// </summary>
    private List<List<KeyCode>> defaultMap;
    private ActionSet current;
    private float[] disableTimings;

    [System.Serializable]
    public class Settings
    {
        public KeyImageMap[] imageMap;
        public Sprite mouseImage;
    }
}

[System.Serializable]
public class KeyImageMap
{
    public KeyCode code;
    public Sprite sprite;
}
