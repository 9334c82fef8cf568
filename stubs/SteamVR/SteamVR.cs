// Stand-in for SteamVR's Unity plugin (Valve.VR): a device at rest. SteamVR.enabled starts the input
// system, the game's generated SteamVR_Actions builds its actions, and each input action reports what the
// start has set on it (else idle: false / zero); vibrations and fades are recorded, nothing else happens.
//
// Driving API (stand-in only, for the start and tests):
//   var grip = SteamVR_Input.GetAction<SteamVR_Action_Boolean>("GrabGrip");   // short name or full path
//   grip.SetState(SteamVR_Input_Sources.RightHand, true);   // held from the next frame on
//   grip.Press(SteamVR_Input_Sources.RightHand);            // down next frame, up the frame after
//   SteamVR_Input.GetAction<SteamVR_Action_Vector2>("SmoothMove").SetAxis(SteamVR_Input_Sources.LeftHand, new Vector2(0, 1));
//   SteamVR_Input.GetAction<SteamVR_Action_Vibration>("Haptic").pulses   // the pulses the game triggered
//   SteamVR_Input.ResetInputState()   // all actions idle again (tests, after Engine.Reset)
// A value set while frame N is current (Time.frameCount == N) is what the game reads from frame N+1 on,
// as SteamVR reads the device once at the start of a frame; GetStateDown/GetStateUp are true on the one
// frame where the value changed. Reading source Any combines every source. Copies of an action (the
// game's SteamVR_Actions hands out copies) share its state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valve.VR
{
    public enum SteamVR_Input_Sources
    {
        Any, LeftHand, RightHand, LeftFoot, RightFoot, LeftShoulder, RightShoulder, Waist, Chest, Head,
        Gamepad, Camera, Keyboard, Treadmill,
    }

    /// <summary>The runtime as a whole.</summary>
    public class SteamVR
    {
        static bool _enabled;

        /// <summary>Turning SteamVR on (GlobalVREnabler does, once XR has loaded OpenVR) starts the input system.</summary>
        public static bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (value) SteamVR_Input.Initialize();
            }
        }
    }

    /// <summary>Fades the headset view to a colour. No view here: the last request is kept.</summary>
    public class SteamVR_Fade : MonoBehaviour
    {
        /// <summary>Stand-in only: the colour of the last fade asked for, and its duration.</summary>
        public static Color targetColor { get; private set; } = Color.clear;
        public static float targetDuration { get; private set; }

        public static void Start(Color newColor, float duration, bool fadeOverlay = false)
        {
            targetColor = newColor;
            targetDuration = duration;
        }
    }

    public static class SteamVR_Input
    {
        public static SteamVR_ActionSet[] actionSets;
        public static SteamVR_Action[] actions;
        public static ISteamVR_Action_In[] actionsIn;
        public static ISteamVR_Action_Out[] actionsOut;
        public static SteamVR_Action_Boolean[] actionsBoolean;
        public static SteamVR_Action_Single[] actionsSingle;
        public static SteamVR_Action_Vector2[] actionsVector2;
        public static SteamVR_Action_Vector3[] actionsVector3;
        public static SteamVR_Action_Pose[] actionsPose;
        public static SteamVR_Action_Skeleton[] actionsSkeleton;
        public static SteamVR_Action_Vibration[] actionsVibration;
        public static ISteamVR_Action_In[] actionsNonPoseNonSkeletonIn;

        public static bool initialized { get; private set; }

        static readonly Dictionary<string, SteamVR_ActionSet> setsByPath = new Dictionary<string, SteamVR_ActionSet>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, SteamVR_Action> actionsByPath = new Dictionary<string, SteamVR_Action>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Runs the generated Valve.VR.SteamVR_Actions.PreInitialize once (found by name, as SteamVR does).</summary>
        public static void Initialize(bool force = false)
        {
            if (initialized && !force) return;
            initialized = true;
            var generated = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("Valve.VR.SteamVR_Actions", false)).FirstOrDefault(t => t != null);
            generated?.GetMethod("PreInitialize", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.Invoke(null, null);
        }

        public static void PreinitializeActionSetDictionaries()
        {
            setsByPath.Clear();
            foreach (var set in actionSets ?? Array.Empty<SteamVR_ActionSet>()) setsByPath[set.fullPath] = set;
        }

        public static void PreinitializeActionDictionaries()
        {
            actionsByPath.Clear();
            foreach (var action in actions ?? Array.Empty<SteamVR_Action>()) actionsByPath[action.fullPath] = action;
        }

        /// <summary>Gives each action set the actions under its path.</summary>
        public static void PreinitializeFinishActionSets()
        {
            foreach (var set in actionSets ?? Array.Empty<SteamVR_ActionSet>())
                set.data.allActions = (actions ?? Array.Empty<SteamVR_Action>())
                    .Where(a => a.fullPath.StartsWith(set.fullPath + "/", StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>An action by its full path ("/actions/default/in/GrabGrip"), or null.</summary>
        public static T GetActionFromPath<T>(string path) where T : SteamVR_Action, new()
        {
            Initialize();
            return actionsByPath.TryGetValue(path, out var a) ? a as T : null;
        }

        /// <summary>An action by its short name ("GrabGrip") or full path, or null.</summary>
        public static T GetAction<T>(string actionName, bool caseSensitive = false) where T : SteamVR_Action, new()
        {
            Initialize();
            if (actionName != null && actionName.StartsWith("/")) return GetActionFromPath<T>(actionName);
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return actionsByPath.Values.OfType<T>().FirstOrDefault(a => string.Equals(a.GetShortName(), actionName, cmp));
        }

        public static SteamVR_ActionSet GetActionSet(string actionSetName)
        {
            Initialize();
            return setsByPath.TryGetValue(actionSetName, out var s) ? s
                : setsByPath.Values.FirstOrDefault(x => string.Equals(x.GetShortName(), actionSetName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class SteamVR_ActionSet : IEquatable<SteamVR_ActionSet>
    {
        internal sealed class Data { public string fullPath; public SteamVR_Action[] allActions = Array.Empty<SteamVR_Action>(); }
        internal Data data;

        public string fullPath => data?.fullPath;
        public SteamVR_Action[] allActions => data?.allActions;
        public string GetShortName() => fullPath?.Substring(fullPath.LastIndexOf('/') + 1);

        public static CreateType Create<CreateType>(string newSetPath) where CreateType : SteamVR_ActionSet, new()
            => new CreateType { data = new Data { fullPath = newSetPath } };

        /// <summary>Another instance of the same set.</summary>
        public CreateType GetCopy<CreateType>() where CreateType : SteamVR_ActionSet, new() => new CreateType { data = data };

        public bool Equals(SteamVR_ActionSet other) => other is object && other.data == data;
        public override bool Equals(object other) => other is SteamVR_ActionSet s && Equals(s);
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
        public override string ToString() => fullPath;
    }

    public interface ISteamVR_Action { string fullPath { get; } string GetShortName(); }
    public interface ISteamVR_Action_In : ISteamVR_Action { }
    public interface ISteamVR_Action_Out : ISteamVR_Action { }

    public abstract class SteamVR_Action : IEquatable<SteamVR_Action>, ISteamVR_Action
    {
        internal sealed class Data { public string fullPath; public object state; }
        internal Data data;

        public string fullPath => data?.fullPath;
        public string GetShortName() => fullPath?.Substring(fullPath.LastIndexOf('/') + 1);

        internal virtual object NewState() => null;

        public static CreateType Create<CreateType>(string newActionPath) where CreateType : SteamVR_Action, new()
        {
            var action = new CreateType();
            action.data = new Data { fullPath = newActionPath, state = action.NewState() };
            return action;
        }

        /// <summary>Another instance of the same action; it shares the action's state.</summary>
        public CreateType GetCopy<CreateType>() where CreateType : SteamVR_Action, new() => new CreateType { data = data };

        public bool Equals(SteamVR_Action other) => other is object && other.data == data;
        public override bool Equals(object other) => other is SteamVR_Action a && Equals(a);
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
        public override string ToString() => fullPath;
    }

    /// <summary>Per-source values over frames: each change takes effect on the frame after it is made.</summary>
    internal sealed class SourceTimeline<T>
    {
        readonly Dictionary<SteamVR_Input_Sources, List<(int frame, T value)>> bySource = new Dictionary<SteamVR_Input_Sources, List<(int, T)>>();

        /// <summary>From frame <paramref name="frame"/> on, <paramref name="source"/> reads <paramref name="value"/>
        /// (changes planned for that frame or later are dropped).</summary>
        public void Set(SteamVR_Input_Sources source, T value, int frame)
        {
            if (!bySource.TryGetValue(source, out var list)) bySource[source] = list = new List<(int, T)>();
            list.RemoveAll(c => c.frame >= frame);
            list.Add((frame, value));
            // changes wholly in the past are only needed for the value they left
            int now = Time.frameCount;
            while (list.Count > 2 && list[1].frame <= now - 1) list.RemoveAt(0);
        }

        public T Get(SteamVR_Input_Sources source, int frame)
        {
            T v = default;
            if (bySource.TryGetValue(source, out var list))
                foreach (var c in list) { if (c.frame <= frame) v = c.value; else break; }
            return v;
        }

        public IEnumerable<SteamVR_Input_Sources> Sources => bySource.Keys;
    }

    /// <summary>Input actions: their state is per source, set by the start, read by the game.</summary>
    public abstract class SteamVR_Action_In<T> : SteamVR_Action, ISteamVR_Action_In
    {
        internal override object NewState() => new SourceTimeline<T>();
        internal SourceTimeline<T> Timeline => (SourceTimeline<T>)data.state;

        internal static int NextFrame => Time.frameCount + 1;

        /// <summary>Value on frame <paramref name="frame"/>; Any gives the first set (non-default) value of any source.</summary>
        internal T ValueAt(SteamVR_Input_Sources source, int frame)
        {
            if (source != SteamVR_Input_Sources.Any) return Timeline.Get(source, frame);
            T any = Timeline.Get(SteamVR_Input_Sources.Any, frame);
            if (!EqualityComparer<T>.Default.Equals(any, default)) return any;
            foreach (var s in Timeline.Sources)
            {
                T v = Timeline.Get(s, frame);
                if (!EqualityComparer<T>.Default.Equals(v, default)) return v;
            }
            return default;
        }
    }

    public class SteamVR_Action_Boolean : SteamVR_Action_In<bool>
    {
        public bool GetState(SteamVR_Input_Sources inputSource) => ValueAt(inputSource, Time.frameCount);
        public bool GetLastState(SteamVR_Input_Sources inputSource) => ValueAt(inputSource, Time.frameCount - 1);
        public bool GetStateDown(SteamVR_Input_Sources inputSource) => GetState(inputSource) && !GetLastState(inputSource);
        public bool GetStateUp(SteamVR_Input_Sources inputSource) => !GetState(inputSource) && GetLastState(inputSource);
        public bool state => GetState(SteamVR_Input_Sources.Any);
        public bool stateDown => GetStateDown(SteamVR_Input_Sources.Any);

        /// <summary>Stand-in only: the button is held (or released) from the next frame on.</summary>
        public void SetState(SteamVR_Input_Sources inputSource, bool held) => Timeline.Set(inputSource, held, NextFrame);

        /// <summary>Stand-in only: a click: held on the next frame, released on the frame after.</summary>
        public void Press(SteamVR_Input_Sources inputSource)
        {
            Timeline.Set(inputSource, true, NextFrame);
            Timeline.Set(inputSource, false, NextFrame + 1);
        }
    }

    public class SteamVR_Action_Single : SteamVR_Action_In<float>
    {
        public float GetAxis(SteamVR_Input_Sources inputSource) => ValueAt(inputSource, Time.frameCount);
        public float axis => GetAxis(SteamVR_Input_Sources.Any);
        /// <summary>Stand-in only: the axis reads <paramref name="value"/> from the next frame on.</summary>
        public void SetAxis(SteamVR_Input_Sources inputSource, float value) => Timeline.Set(inputSource, value, NextFrame);
    }

    public class SteamVR_Action_Vector2 : SteamVR_Action_In<Vector2>
    {
        public Vector2 GetAxis(SteamVR_Input_Sources inputSource) => ValueAt(inputSource, Time.frameCount);
        public Vector2 axis => GetAxis(SteamVR_Input_Sources.Any);
        /// <summary>Stand-in only: the axis reads <paramref name="value"/> from the next frame on.</summary>
        public void SetAxis(SteamVR_Input_Sources inputSource, Vector2 value) => Timeline.Set(inputSource, value, NextFrame);
    }

    public class SteamVR_Action_Vector3 : SteamVR_Action_In<Vector3>
    {
        public Vector3 GetAxis(SteamVR_Input_Sources inputSource) => ValueAt(inputSource, Time.frameCount);
        public Vector3 axis => GetAxis(SteamVR_Input_Sources.Any);
        /// <summary>Stand-in only: the axis reads <paramref name="value"/> from the next frame on.</summary>
        public void SetAxis(SteamVR_Input_Sources inputSource, Vector3 value) => Timeline.Set(inputSource, value, NextFrame);
    }

    /// <summary>A tracked pose. The device is at rest: the poses are where the Hand transforms are put.</summary>
    public class SteamVR_Action_Pose : SteamVR_Action, ISteamVR_Action_In { }

    /// <summary>Finger tracking; nothing here reads it.</summary>
    public class SteamVR_Action_Skeleton : SteamVR_Action, ISteamVR_Action_In { }

    public class SteamVR_Action_Vibration : SteamVR_Action, ISteamVR_Action_Out
    {
        /// <summary>Stand-in only: one haptic pulse asked of the device.</summary>
        public struct Pulse
        {
            public int frame;
            public SteamVR_Input_Sources source;
            public float secondsFromNow, durationSeconds, frequency, amplitude;
        }

        internal override object NewState() => new List<Pulse>();

        public void Execute(float secondsFromNow, float durationSeconds, float frequency, float amplitude, SteamVR_Input_Sources inputSource)
        {
            var list = (List<Pulse>)data.state;
            list.Add(new Pulse { frame = Time.frameCount, source = inputSource, secondsFromNow = secondsFromNow, durationSeconds = durationSeconds, frequency = frequency, amplitude = amplitude });
            if (list.Count > 64) list.RemoveAt(0);
        }
    }
}
