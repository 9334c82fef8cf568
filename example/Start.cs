// The start: what the Unity player does before and around the game's code. It builds the project-wide
// context (OptionsInstaller + GameSettings, as Zenject's ProjectContext prefab would hold), registers a
// builder for each scene (Boot, TitleScreen, AutomationGame), loads Boot and runs the player loop on
// the input lines it is given.
//
// Input lines (Execute):
//   frames N                  run N frames (as fast as they go)
//   wait S                    run frames at real-time pace (Engine.frameTime each) for S seconds, so that
//                             the game's worker threads (save list, world generation) get time to finish
//   key K                     press key K (a KeyCode name: Space, W, Escape, Mouse0...) and run 1 frame
//   hold K / release K        hold or release key K (takes effect on the next frame)
//   axis NAME V               set an input axis ("Mouse X", "Mouse ScrollWheel"...)
//   mouse X Y                 mouse position;  mousebutton N 0|1   mouse button N up/down
//   click PATH                a pointer click on the UI element at PATH (see Click.cs)
//   vr ACTION SOURCE VALUE    a SteamVR action (short name) for a source (Any, LeftHand, RightHand...):
//                             true/false/press for a button, a float, or x,y for a 2D axis
//   Type.Method args...       call the public method on the first active component of that type in the
//                             loaded scenes (or a static method of that type), as a UI button's listener
//                             would; args are converted to the parameter types (int, float, bool,
//                             string, enum by name); a last string parameter takes the rest of the line;
//                             `Type.Property value` sets a property
//   VRInput.Pose/Turn/Hover/AimAt ...   (with `vrmode vive`) pose a VR hand, point it at an object; see VR.cs
//   # comment                 ignored
// Commands log nothing of their own except errors. The start reports each scene it loads, and after each
// frame the item database once the title screen is up, and every change of MainMenu's state (with the error text on ErrorPopup) and of the shown OptionWindow's page ("[START] ..." lines).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valve.VR;
using Zenject;
using Object = UnityEngine.Object;

public static partial class Start
{
    public static ProjectContext project;

    public static void Boot()
    {
        SteamVR_Input.Initialize();

        GameSettings gameSettings = GameData.LoadSettings();

        var pgo = new GameObject("ProjectContext");
        var options = pgo.AddComponent<OptionsInstaller>();
        options.keyboardSettings = new KeyboardControlSystem.Settings
        {
            imageMap = KeyImages(),
            mouseImage = (Sprite)Wiring.Blank(typeof(Sprite), "Mouse"),
        };
        Wiring.Fill(options);   // the steam control settings' button images
        project = pgo.AddComponent<ProjectContext>();
        project.Installers.Add(options);
        project.ScriptableObjectInstallers.Add(gameSettings);
        project.Install();

        Register("Boot", BuildBoot);
        Register("TitleScreen", TitleScene.Build);
        Register("AutomationGame", GameScene.Build);

        SceneManager.LoadScene("Boot");
        Frames(1);
    }

    static void Register(string name, Action build) => Engine.RegisterScene(name, () =>
    {
        Debug.Log("[START] Loading scene " + name);
        build();
    });

    /// <summary>The first scene: turns VR on when asked, then goes to the title screen.</summary>
    static void BuildBoot()
    {
        new GameObject("GlobalVREnabler").AddComponent<GlobalVREnabler>();
        new GameObject("LoadTitle").AddComponent<LoadSceneAndSetupVR>().scene = "TitleScreen";
    }

    /// <summary>Key icons for the keyboard prompts (blank sprites named after the key).</summary>
    static KeyImageMap[] KeyImages()
    {
        var keys = new List<KeyCode>();
        for (KeyCode k = KeyCode.A; k <= KeyCode.Z; k++) keys.Add(k);
        for (KeyCode k = KeyCode.Alpha0; k <= KeyCode.Alpha9; k++) keys.Add(k);
        for (KeyCode k = KeyCode.F1; k <= KeyCode.F12; k++) keys.Add(k);
        keys.AddRange(new[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.Space,
            KeyCode.Return, KeyCode.Escape, KeyCode.Tab, KeyCode.Backspace, KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2 });
        return keys.Select(k => new KeyImageMap { code = k, sprite = (Sprite)Wiring.Blank(typeof(Sprite), k.ToString()) }).ToArray();
    }

    // ---- the player loop -------------------------------------------------------------------------
    public static void Frames(int n)
    {
        for (int i = 0; i < n && !Engine.quitRequested; i++)
        {
            Engine.RunFrame();
            Watch();
        }
    }

    public static void Wait(float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int frame = 1; clock.Elapsed.TotalSeconds < seconds && !Engine.quitRequested; frame++)
        {
            Frames(1);
            double ahead = frame * (double)Engine.frameTime - clock.Elapsed.TotalSeconds;
            if (ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
    }

    static Scene s_Scene;
    static MainMenu s_Menu;
    static OptionWindow s_Options;
    static MainMenu.State s_MenuState = MainMenu.State.NumMainMenuStates;
    static OptionWindow.State s_OptionsState = OptionWindow.State.NumMenuStates;

    static void Watch()
    {
        Scene active = SceneManager.GetActiveScene();
        if (active != s_Scene)
        {
            s_Scene = active;
            s_Menu = FindComponent(typeof(MainMenu), true) as MainMenu;
            s_Options = FindComponent(typeof(OptionWindow), true) as OptionWindow;
            s_MenuState = MainMenu.State.NumMainMenuStates;
            s_OptionsState = OptionWindow.State.NumMenuStates;
            ItemDatabase db = ItemDatabase.singleton;
            if (active.name == "TitleScreen" && db != null)
                Debug.Log("[START] Item database " + db.name + " " + db.version + " loaded: " + (db.database?.Length ?? 0) + " items, "
                    + (db.research?.Length ?? 0) + " research nodes, " + (db.changelogs?.Count ?? 0) + " changelogs");
        }
        VRInput.Watch();
        if (s_Menu != null && s_Menu.currentState != s_MenuState)
        {
            s_MenuState = s_Menu.currentState;
            Debug.Log("[START] MainMenu: " + s_MenuState + (s_MenuState == MainMenu.State.ErrorPopup && s_Menu.errorText != null ? " " + s_Menu.errorText.text : ""));
        }
        if (s_Options != null && !s_Options.isActiveAndEnabled) s_OptionsState = OptionWindow.State.NumMenuStates;
        else if (s_Options != null && s_Options.currentState != s_OptionsState)
        {
            s_OptionsState = s_Options.currentState;
            Debug.Log("[START] OptionWindow: " + s_OptionsState);
        }
    }

    // ---- input lines -----------------------------------------------------------------------------
    public static void Execute(string line)
    {
        line = line?.Trim();
        if (string.IsNullOrEmpty(line) || line.StartsWith("#")) return;
        string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (t[0].ToLowerInvariant())
            {
                case "frames": Frames(t.Length > 1 ? int.Parse(t[1], CultureInfo.InvariantCulture) : 1); return;
                case "wait": Wait(Num(t[1])); return;
                case "key": Engine.PressKey(Key(t[1])); Frames(1); return;
                case "hold": Engine.SetKey(Key(t[1]), true); return;
                case "release": Engine.SetKey(Key(t[1]), false); return;
                case "axis":
                    Engine.SetAxis(string.Join(" ", t.Skip(1).Take(t.Length - 2)), Num(t[t.Length - 1])); return;
                case "mouse": Engine.SetMousePosition(new Vector3(Num(t[1]), Num(t[2]), 0f)); return;
                case "mousebutton": Engine.SetMouseButton(int.Parse(t[1], CultureInfo.InvariantCulture), Bool(t[2])); return;
                case "click": Click(line.Substring(t[0].Length).Trim()); return;
                case "vr": SetVR(t[1], (SteamVR_Input_Sources)Enum.Parse(typeof(SteamVR_Input_Sources), t[2], true), t[3]); return;
            }
            int dot = t[0].LastIndexOf('.');
            if (dot > 0 && dot < t[0].Length - 1)
            {
                Call(t[0].Substring(0, dot), t[0].Substring(dot + 1), line.Substring(t[0].Length).Trim());
                return;
            }
            Debug.LogError("[START] Unknown input line: " + line);
        }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
        {
            Debug.LogError("[START] Bad input line '" + line + "': " + e.Message);
        }
        catch (Exception e) { Debug.LogException(e); }
    }

    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    static bool Bool(string s) => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase);

    static void SetVR(string action, SteamVR_Input_Sources source, string value)
    {
        if (SteamVR_Input.GetAction<SteamVR_Action_Boolean>(action) is SteamVR_Action_Boolean b)
        {
            if (value.Equals("press", StringComparison.OrdinalIgnoreCase)) b.Press(source);
            else b.SetState(source, Bool(value));
        }
        else if (SteamVR_Input.GetAction<SteamVR_Action_Single>(action) is SteamVR_Action_Single f) f.SetAxis(source, Num(value));
        else if (SteamVR_Input.GetAction<SteamVR_Action_Vector2>(action) is SteamVR_Action_Vector2 v)
        {
            string[] xy = value.Split(',');
            v.SetAxis(source, new Vector2(Num(xy[0]), Num(xy[1])));
        }
        else Debug.LogError("[START] No SteamVR input action " + action);
    }

    // ---- Type.Method args ------------------------------------------------------------------------
    static void Call(string typeName, string member, string rest)
    {
        Type type = FindType(typeName);
        if (type == null) { Debug.LogError("[START] No type " + typeName); return; }
        string[] args = rest.Length == 0 ? new string[0] : rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Where(m => m.Name == member).ToList();
        if (methods.Count == 0 && type.GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static) is PropertyInfo p && p.SetMethod != null && p.SetMethod.IsPublic)
            methods.Add(p.SetMethod);
        if (methods.Count == 0) { Debug.LogError("[START] " + type.Name + " has no public method " + member); return; }

        MethodInfo method = null;
        object[] values = null;
        foreach (MethodInfo m in methods.OrderBy(m => m.GetParameters().Length))
            if (TryConvert(m.GetParameters(), args, out values)) { method = m; break; }
        if (method == null) { Debug.LogError("[START] Arguments '" + rest + "' don't fit " + type.Name + "." + member); return; }

        object target = null;
        if (!method.IsStatic)
        {
            if (!typeof(Component).IsAssignableFrom(type)) { Debug.LogError("[START] " + type.Name + " is not a component"); return; }
            target = FindComponent(type, false);
            if (target == null)
            {
                Debug.LogError("[START] No active " + type.Name + (FindComponent(type, true) != null ? " (only an inactive one)" : "") + " in the loaded scenes");
                return;
            }
        }
        method.Invoke(target, values);
    }

    /// <summary>The first enabled component of the type (by its class name) in the loaded scenes;
    /// with includeInactive, also one on an inactive object.</summary>
    public static Component FindComponent(Type type, bool includeInactive)
    {
        Object[] found = Object.FindObjectsOfType(type, includeInactive);
        foreach (Object o in found)
            if (o is Behaviour b ? b.isActiveAndEnabled : ((Component)o).gameObject.activeInHierarchy) return (Component)o;
        return includeInactive && found.Length > 0 ? (Component)found[0] : null;
    }

    static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();
    static Type FindType(string name)
    {
        if (s_Types.TryGetValue(name, out Type t)) return t;
        foreach (Assembly a in new[] { typeof(MainMenu).Assembly, typeof(Object).Assembly, typeof(Start).Assembly })
        {
            t = a.GetType(name) ?? a.GetTypes().FirstOrDefault(x => x.Name == name || x.FullName == name);
            if (t != null) break;
        }
        return s_Types[name] = t;
    }

    static bool TryConvert(ParameterInfo[] ps, string[] args, out object[] values)
    {
        values = new object[ps.Length];
        bool restIsString = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(string) && args.Length > ps.Length;
        if (args.Length > ps.Length && !restIsString) return false;
        for (int i = 0; i < ps.Length; i++)
        {
            if (i >= args.Length)
            {
                if (!ps[i].HasDefaultValue) return false;
                values[i] = ps[i].DefaultValue;
                continue;
            }
            string s = i == ps.Length - 1 && restIsString ? string.Join(" ", args.Skip(i)) : args[i];
            if (!TryParse(ps[i].ParameterType, s, out values[i])) return false;
        }
        return true;
    }

    static bool TryParse(Type type, string s, out object value)
    {
        value = null;
        var inv = CultureInfo.InvariantCulture;
        if (type == typeof(string)) { value = s; return true; }
        if (type == typeof(int) && int.TryParse(s, NumberStyles.Integer, inv, out int i)) { value = i; return true; }
        if (type == typeof(float) && float.TryParse(s, NumberStyles.Float, inv, out float f)) { value = f; return true; }
        if (type == typeof(double) && double.TryParse(s, NumberStyles.Float, inv, out double d)) { value = d; return true; }
        if (type == typeof(long) && long.TryParse(s, NumberStyles.Integer, inv, out long l)) { value = l; return true; }
        if (type == typeof(ulong) && ulong.TryParse(s, NumberStyles.Integer, inv, out ulong u)) { value = u; return true; }
        if (type == typeof(bool))
        {
            if (bool.TryParse(s, out bool b)) { value = b; return true; }
            if (s == "0" || s == "1") { value = s == "1"; return true; }
            return false;
        }
        if (type.IsEnum && Enum.TryParse(type, s, true, out object e)) { value = e; return true; }
        return false;
    }
}
