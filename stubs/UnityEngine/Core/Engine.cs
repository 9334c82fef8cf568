// Stand-in for the Unity engine's native player loop (not a Unity type): the object registry, scene
// loading, MonoBehaviour messages, coroutines, Invoke timers and deferred Destroy.
//
// Driving API (for the start and the tests):
//   Engine.RunFrame() / RunFrames(n)      one frame: pending scene loads, Start, FixedUpdate (fixed
//                                         steps), Update, coroutines, Invoke timers, LateUpdate,
//                                         WaitForEndOfFrame coroutines, pending Destroy. Time advances
//                                         by Engine.frameTime (default 1/60 s) at the frame's start.
//   Engine.RegisterScene(name, build)     SceneManager.LoadScene(name) runs build (next frame, as Unity).
//   Engine.BuildScene(name, build)        creates scene `name` now, makes it active and runs build in it.
//                                         In both, Awake/OnEnable wait until build returns, then run
//                                         in [DefaultExecutionOrder] order.
//   Engine.NewPrefab(name[, types])       a GameObject that is an asset: in no scene, no messages; a
//                                         GameObject parented under it becomes part of it (parent it
//                                         before adding components). Object.Instantiate gives live clones.
//   Engine.Reset()                        destroys everything (scene registrations are kept); resets
//                                         time, input, prefs, Screen/Cursor/QualitySettings values.
//   Engine.Shutdown()                     OnApplicationQuit, then destroys all objects (DontDestroyOnLoad too).
//   Engine.SetKey/PressKey/SetAxis/SetMousePosition/SetMouseButton/SetScrollDelta   input feeding.
//   Engine.persistentDataPath, Engine.quitRequested (set by Application.Quit),
//   Engine.onLog (every Debug message: type and text).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        public static float frameTime = 1f / 60f;
        public static bool quitRequested;
        static string s_PersistentDataPath;
        public static string persistentDataPath
        {
            get
            {
                // The folder is created under the system temp directory, unlike Unity's
                // Application.persistentDataPath, which points at a per-platform folder named
                // after the company and product. Unlike Unity's read-only property, this path can
                // also be set.
                if (s_PersistentDataPath == null)
                    s_PersistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UnityStandIn", "persistent");
                System.IO.Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
            set => s_PersistentDataPath = value;
        }
        public static event Action<LogType, string> onLog;
        internal static void RaiseLog(LogType t, string s) => onLog?.Invoke(t, s);

        // ---- time ------------------------------------------------------------------------------
        internal static double s_Time, s_UnscaledTime, s_FixedTime, s_LevelLoadTime;
        internal static float s_DeltaTime = 1f / 60f, s_UnscaledDeltaTime = 1f / 60f, s_TimeScale = 1f, s_FixedDeltaTime = 0.02f;
        internal static int s_FrameCount, s_RenderedFrameCount, s_FixedStep;
        internal static bool s_InFrame, s_InEof, s_InFixed;

        // ---- registries ------------------------------------------------------------------------
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static List<MonoBehaviour> s_Unstarted = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Update = new MonoBehaviour[0], s_LateUpdate = new MonoBehaviour[0], s_FixedUpdate = new MonoBehaviour[0];
        static bool s_SortDirty, s_GoDirty;
        static int s_Seq;
        static readonly List<MonoBehaviour> s_Deferred = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> s_DeferredSet = new HashSet<MonoBehaviour>();
        static int s_BuildDepth;
        static readonly List<(Object obj, double due)> s_PendingDestroy = new List<(Object, double)>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();

        // ---- scenes ----------------------------------------------------------------------------
        static readonly Dictionary<string, (int index, Action build)> s_SceneBuilders = new Dictionary<string, (int, Action)>();
        internal static readonly List<SceneData> s_Scenes = new List<SceneData>();
        internal static SceneData s_ActiveScene, s_BuildScene, s_DontDestroyScene;
        static readonly List<(string name, LoadSceneMode mode)> s_PendingLoads = new List<(string, LoadSceneMode)>();
        static int s_SceneHandle;

        static Engine() { InitScenes(); }
        static void InitScenes()
        {
            s_Scenes.Clear();
            s_ActiveScene = new SceneData("Untitled", -1, ++s_SceneHandle) { isLoaded = true };
            s_Scenes.Add(s_ActiveScene);
            s_DontDestroyScene = new SceneData("DontDestroyOnLoad", -1, ++s_SceneHandle) { isLoaded = true };
        }

        public static void RegisterScene(string name, Action build)
        {
            int index = s_SceneBuilders.TryGetValue(name, out var old) ? old.index : s_SceneBuilders.Count;
            s_SceneBuilders[name] = (index, build);
        }

        public static Scene BuildScene(string name, Action build)
        {
            var sd = new SceneData(name, s_SceneBuilders.TryGetValue(name, out var b) ? b.index : -1, ++s_SceneHandle);
            s_Scenes.Add(sd);
            s_ActiveScene = sd;
            s_LevelLoadTime = s_Time;
            RunBuilder(sd, build);
            return new Scene(sd);
        }

        public static GameObject NewPrefab(string name) => new GameObject(name, null, true);
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            bool rect = components != null && components.Contains(typeof(RectTransform));
            var go = new GameObject(name, rect ? typeof(RectTransform) : null, true);
            if (components != null) foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        internal static void QueueSceneLoad(string name, LoadSceneMode mode) => s_PendingLoads.Add((name, mode));
        internal static string SceneName(int index)
        {
            foreach (var kv in s_SceneBuilders) if (kv.Value.index == index) return kv.Key;
            return null;
        }

        static void ProcessSceneLoads()
        {
            while (s_PendingLoads.Count > 0)
            {
                var (name, mode) = s_PendingLoads[0];
                s_PendingLoads.RemoveAt(0);
                if (!s_SceneBuilders.TryGetValue(name, out var b))
                {
                    Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                    continue;
                }
                if (mode == LoadSceneMode.Single)
                    foreach (SceneData s in s_Scenes.ToArray()) UnloadScene(s);
                var sd = new SceneData(name, b.index, ++s_SceneHandle);
                s_Scenes.Add(sd);
                if (mode == LoadSceneMode.Single) { s_ActiveScene = sd; s_LevelLoadTime = s_Time; }
                RunBuilder(sd, b.build);
            }
        }

        static void RunBuilder(SceneData sd, Action build)
        {
            SceneData prev = s_BuildScene;
            s_BuildScene = sd;
            s_BuildDepth++;
            try { build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_BuildDepth--; s_BuildScene = prev; }
            sd.isLoaded = true;
            if (s_BuildDepth == 0) FlushDeferred();
        }

        static void UnloadScene(SceneData sd)
        {
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && go.m_Scene == sd) DestroyGameObject(go);
            sd.isLoaded = false;
            s_Scenes.Remove(sd);
        }

        internal static SceneData SceneForNewObjects() => s_BuildScene ?? s_ActiveScene;
        internal static List<GameObject> RootsOf(SceneData sd)
        {
            var l = new List<GameObject>();
            foreach (GameObject go in s_GameObjects)
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && go.m_Scene == sd) l.Add(go);
            return l;
        }
        internal static int RootSiblingIndex(Transform t) => RootsOf(t.m_GO.m_Scene).IndexOf(t.m_GO);

        internal static void RegisterGameObject(GameObject go) => s_GameObjects.Add(go);

        internal static void SetSceneOfSubtree(Transform t, SceneData sd, bool asset)
        {
            t.m_GO.m_Scene = sd;
            t.m_GO.m_Asset = asset;
            foreach (Transform c in t.m_Children) SetSceneOfSubtree(c, sd, asset);
        }
        internal static void MoveToDontDestroy(GameObject root)
        {
            if (root.m_Asset) return;
            SetSceneOfSubtree(root.m_Transform, s_DontDestroyScene, false);
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool first)
        {
            var l = new List<Object>();
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || go.m_Asset || go.m_Scene == null) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) l.Add(go);
                else foreach (Component c in go.m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) l.Add(c);
                if (first && l.Count > 0) break;
            }
            return l;
        }

        // ---- messages --------------------------------------------------------------------------
        internal static object Call(Object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e, target); return null; }
        }
        static void CallAction(MonoBehaviour mb, Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        /// <summary>Brings a MonoBehaviour's Awake/OnEnable/OnDisable state in line with its object's state.</summary>
        internal static void Refresh(MonoBehaviour mb)
        {
            GameObject go = mb.m_GO;
            if (mb.m_Destroyed || go == null || go.m_Destroyed) return;
            bool active = !go.m_Asset && go.activeInHierarchy;
            bool want = active && mb.m_Enabled;
            if (s_BuildDepth > 0 && active && (!mb.m_Awoken || (want && !mb.m_EnableCalled)))
            {
                if (s_DeferredSet.Add(mb)) s_Deferred.Add(mb);
                return;
            }
            Messages msgs = Messages.For(mb.GetType());
            if (active && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Register(mb, msgs);
                if (msgs.Awake != null) Call(mb, msgs.Awake, null);
                if (mb.m_Destroyed || go.m_Destroyed) return;
                active = !go.m_Asset && go.activeInHierarchy;
                want = active && mb.m_Enabled;
            }
            if (want && !mb.m_EnableCalled)
            {
                mb.m_EnableCalled = true;
                if (msgs.OnEnable != null) Call(mb, msgs.OnEnable, null);
            }
            else if (!want && mb.m_EnableCalled)
            {
                mb.m_EnableCalled = false;
                if (msgs.OnDisable != null) Call(mb, msgs.OnDisable, null);
            }
            if (!active && mb.m_CoroutineCount > 0) StopCoroutines(mb, c => true);
        }

        internal static void RefreshHierarchy(GameObject go)
        {
            var l = new List<MonoBehaviour>();
            CollectBehaviours(go.m_Transform, l);
            foreach (MonoBehaviour mb in l) Refresh(mb);
        }
        static void CollectBehaviours(Transform t, List<MonoBehaviour> l)
        {
            foreach (Component c in t.m_GO.m_Components) if (c is MonoBehaviour mb) l.Add(mb);
            foreach (Transform ch in t.m_Children) CollectBehaviours(ch, l);
        }

        static void FlushDeferred()
        {
            if (s_Deferred.Count == 0) return;
            var batch = s_Deferred.Select((mb, i) => (mb, i)).OrderBy(p => Messages.For(p.mb.GetType()).order).ThenBy(p => p.i).Select(p => p.mb).ToList();
            s_Deferred.Clear();
            s_DeferredSet.Clear();
            foreach (MonoBehaviour mb in batch) Refresh(mb);
        }

        static void Register(MonoBehaviour mb, Messages msgs)
        {
            if (mb.m_Registered) return;
            mb.m_Registered = true;
            mb.m_Seq = ++s_Seq;
            mb.m_Update = MakeAction(mb, msgs.Update);
            mb.m_LateUpdate = MakeAction(mb, msgs.LateUpdate);
            mb.m_FixedUpdate = MakeAction(mb, msgs.FixedUpdate);
            s_Behaviours.Add(mb);
            s_Unstarted.Add(mb);
            s_SortDirty = true;
        }
        static Action MakeAction(MonoBehaviour mb, MethodInfo m)
        {
            if (m == null) return null;
            if (m.ReturnType == typeof(void)) return (Action)m.CreateDelegate(typeof(Action), mb);
            return () => m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal static void WakeScriptableObject(ScriptableObject so)
        {
            Messages msgs = Messages.For(so.GetType());
            if (msgs.Awake != null) Call(so, msgs.Awake, null);
            if (so.m_Destroyed) return;
            so.m_EnableCalled = true;
            if (msgs.OnEnable != null) Call(so, msgs.OnEnable, null);
        }

        // ---- destruction -----------------------------------------------------------------------
        internal static void QueueDestroy(Object o, float t) => s_PendingDestroy.Add((o, s_Time + Math.Max(0f, t)));

        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.m_Destroyed) return;
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform _: Debug.LogError("Destroying the transform component is not allowed."); break;
                case Component c:
                    if (c is MonoBehaviour mb) { DisableForDestroy(mb); EndForDestroy(mb); }
                    c.m_Destroyed = true;
                    c.m_GO?.m_Components.Remove(c);
                    s_SortDirty = true;
                    break;
                case ScriptableObject so:
                    Messages msgs = Messages.For(so.GetType());
                    if (so.m_EnableCalled) { so.m_EnableCalled = false; if (msgs.OnDisable != null) Call(so, msgs.OnDisable, null); }
                    if (msgs.OnDestroy != null) Call(so, msgs.OnDestroy, null);
                    so.m_Destroyed = true;
                    break;
                default: o.m_Destroyed = true; break;
            }
        }

        static void DisableForDestroy(MonoBehaviour mb)
        {
            if (mb.m_CoroutineCount > 0) StopCoroutines(mb, c => true);
            if (!mb.m_EnableCalled) return;
            mb.m_EnableCalled = false;
            MethodInfo m = Messages.For(mb.GetType()).OnDisable;
            if (m != null) Call(mb, m, null);
        }
        static void EndForDestroy(MonoBehaviour mb)
        {
            if (mb.m_CoroutineCount > 0) StopCoroutines(mb, c => true);
            CancelInvoke(mb, null);
            if (!mb.m_Awoken || mb.m_Destroyed) return;
            MethodInfo m = Messages.For(mb.GetType()).OnDestroy;
            if (m != null) Call(mb, m, null);
        }

        static void DestroyGameObject(GameObject root)
        {
            if (root.m_Destroyed) return;
            var gos = new List<GameObject>();
            CollectObjects(root.m_Transform, gos);
            var mbs = new List<MonoBehaviour>();
            CollectBehaviours(root.m_Transform, mbs);
            foreach (MonoBehaviour mb in mbs) DisableForDestroy(mb);
            foreach (MonoBehaviour mb in mbs) EndForDestroy(mb);
            foreach (GameObject go in gos)
            {
                foreach (Component c in go.m_Components) c.m_Destroyed = true;
                go.m_Destroyed = true;
            }
            Transform p = root.m_Transform.m_Parent;
            if (p != null) { p.m_Children.Remove(root.m_Transform); root.m_Transform.m_Parent = null; }
            s_GoDirty = s_SortDirty = true;
        }
        static void CollectObjects(Transform t, List<GameObject> l)
        {
            l.Add(t.m_GO);
            foreach (Transform c in t.m_Children) CollectObjects(c, l);
        }

        static void ProcessDestroys()
        {
            if (s_PendingDestroy.Count == 0) return;
            var due = new List<Object>();
            for (int i = 0; i < s_PendingDestroy.Count; i++)
                if (s_PendingDestroy[i].due <= s_Time + 1e-9) { due.Add(s_PendingDestroy[i].obj); s_PendingDestroy.RemoveAt(i--); }
            foreach (Object o in due) DestroyNow(o);
        }

        // ---- coroutines ------------------------------------------------------------------------
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string method)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            GameObject go = mb.m_GO;
            if (mb.m_Destroyed || go == null || go.m_Destroyed || go.m_Asset || !go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (go != null ? go.name : "") + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = mb, m_Root = routine, m_Method = method };
            co.m_Stack.Push(routine);
            mb.m_CoroutineCount++;
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Finish(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Done = true;
            co.m_Stack.Clear();
            co.m_Owner.m_CoroutineCount--;
        }

        internal static void StopCoroutines(MonoBehaviour mb, Func<Coroutine, bool> which)
        {
            if (mb.m_CoroutineCount == 0) return;
            foreach (Coroutine co in s_Coroutines.ToArray())
                if (!co.m_Done && co.m_Owner == (object)mb && which(co)) Finish(co);
        }

        static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_Owner); Finish(co); return; }
                if (co.m_Done) return;
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count > 0) continue;
                    Finish(co);
                    // A coroutine waiting on this one (yield return StartCoroutine(...)) goes on at once.
                    foreach (Coroutine w in s_Coroutines.ToArray())
                        if (!w.m_Done && w.m_Wait == Wait.Coroutine && w.m_WaitFor == co) { w.m_Wait = Wait.Frame; Step(w); }
                    return;
                }
                object y = top.Current;
                co.m_YieldFrame = s_FrameCount;
                co.m_YieldBeforeEof = s_InFrame && !s_InEof;
                co.m_YieldFixedStep = s_FixedStep;
                switch (y)
                {
                    case IEnumerator nested: co.m_Stack.Push(nested); continue;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        co.m_Wait = Wait.Coroutine; co.m_WaitFor = other; return;
                    case WaitForSeconds w: co.m_Wait = Wait.Seconds; co.m_Until = s_Time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: co.m_Wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: co.m_Wait = Wait.Fixed; return;
                    default: co.m_Wait = Wait.Frame; return;
                }
            }
        }

        enum Phase { Update, Fixed, EndOfFrame }
        static void ResumeCoroutines(Phase phase)
        {
            int n = s_Coroutines.Count;
            for (int i = 0; i < n; i++)
            {
                Coroutine co = s_Coroutines[i];
                if (co.m_Done) continue;
                bool resume = false;
                switch (co.m_Wait)
                {
                    case Wait.Frame: resume = phase == Phase.Update && s_FrameCount > co.m_YieldFrame; break;
                    case Wait.Seconds: resume = phase == Phase.Update && s_FrameCount > co.m_YieldFrame && s_Time + 1e-9 >= co.m_Until; break;
                    case Wait.Coroutine: resume = phase == Phase.Update && co.m_WaitFor.m_Done; break;
                    case Wait.Fixed: resume = phase == Phase.Fixed && s_FixedStep > co.m_YieldFixedStep; break;
                    case Wait.EndOfFrame: resume = phase == Phase.EndOfFrame && (s_FrameCount > co.m_YieldFrame || co.m_YieldBeforeEof); break;
                }
                if (resume) Step(co);
            }
            if (phase != Phase.Fixed) s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---- Invoke ----------------------------------------------------------------------------
        sealed class InvokeEntry { public MonoBehaviour mb; public string name; public double due; public float repeat; public int frame; public bool dead; }

        internal static void AddInvoke(MonoBehaviour mb, string name, float time, float repeat)
            => s_Invokes.Add(new InvokeEntry { mb = mb, name = name, due = s_Time + time, repeat = repeat, frame = s_FrameCount });
        internal static void CancelInvoke(MonoBehaviour mb, string name)
        {
            foreach (InvokeEntry e in s_Invokes) if (e.mb == (object)mb && (name == null || e.name == name)) e.dead = true;
        }
        static void ProcessInvokes()
        {
            int n = s_Invokes.Count;
            for (int i = 0; i < n; i++)
            {
                InvokeEntry e = s_Invokes[i];
                if (e.dead) continue;
                if (e.mb.m_Destroyed) { e.dead = true; continue; }
                if (s_FrameCount <= e.frame || s_Time + 1e-9 < e.due) continue;
                if (e.repeat > 0f) e.due += e.repeat; else e.dead = true;
                MethodInfo m = Messages.Find(e.mb.GetType(), e.name);
                if (m == null) Debug.LogError("Trying to Invoke method: " + e.mb.GetType().Name + "." + e.name + " couldn't be called.");
                else Call(e.mb, m, null);
            }
            s_Invokes.RemoveAll(e => e.dead);
        }

        // ---- the frame -------------------------------------------------------------------------
        static void SortIfDirty()
        {
            if (s_GoDirty) { s_GameObjects.RemoveAll(g => g.m_Destroyed); s_GoDirty = false; }
            if (!s_SortDirty) return;
            s_SortDirty = false;
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            var sorted = s_Behaviours.OrderBy(b => Messages.For(b.GetType()).order).ThenBy(b => b.m_Seq).ToArray();
            s_Update = sorted.Where(b => b.m_Update != null).ToArray();
            s_LateUpdate = sorted.Where(b => b.m_LateUpdate != null).ToArray();
            s_FixedUpdate = sorted.Where(b => b.m_FixedUpdate != null).ToArray();
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 8 && s_Unstarted.Count > 0; pass++)
            {
                var batch = s_Unstarted.OrderBy(b => Messages.For(b.GetType()).order).ThenBy(b => b.m_Seq).ToArray();
                s_Unstarted = new List<MonoBehaviour>();
                bool any = false;
                foreach (MonoBehaviour mb in batch)
                {
                    if (mb.m_Destroyed || mb.m_Started) continue;
                    if (!mb.m_EnableCalled) { s_Unstarted.Add(mb); continue; }
                    mb.m_Started = true;
                    any = true;
                    MethodInfo start = Messages.For(mb.GetType()).Start;
                    if (start == null) continue;
                    object r = Call(mb, start, null);
                    if (r is IEnumerator routine && !mb.m_Destroyed && mb.m_GO.activeInHierarchy) StartCoroutine(mb, routine, "Start");
                }
                if (!any) break;
            }
        }

        static void RunMessage(MonoBehaviour[] list, Func<MonoBehaviour, Action> pick)
        {
            foreach (MonoBehaviour mb in list)
                if (mb.m_Started && mb.m_EnableCalled && !mb.m_Destroyed) CallAction(mb, pick(mb));
        }

        public static void RunFrame()
        {
            s_InFrame = true; s_InEof = false;
            try
            {
                s_FrameCount++;
                s_UnscaledDeltaTime = frameTime;
                s_DeltaTime = frameTime * s_TimeScale;
                s_Time += s_DeltaTime;
                s_UnscaledTime += frameTime;
                Input.BeginFrame();

                ProcessSceneLoads();
                RunStarts();

                // Every fixed step that has fallen due is caught up in this one frame, with no
                // upper bound. In Unity, Time.maximumDeltaTime caps how far a single frame can
                // advance time. Here the only limit is frameTime times the time scale.
                while (s_FixedDeltaTime > 0f && s_FixedTime + s_FixedDeltaTime <= s_Time + 1e-9)
                {
                    s_FixedTime += s_FixedDeltaTime;
                    s_FixedStep++;
                    s_InFixed = true;
                    try
                    {
                        SortIfDirty();
                        RunMessage(s_FixedUpdate, b => b.m_FixedUpdate);
                        ResumeCoroutines(Phase.Fixed);
                    }
                    finally { s_InFixed = false; }
                }

                SortIfDirty();
                RunMessage(s_Update, b => b.m_Update);
                ResumeCoroutines(Phase.Update);
                ProcessInvokes();
                SortIfDirty();
                RunMessage(s_LateUpdate, b => b.m_LateUpdate);

                s_InEof = true;
                ResumeCoroutines(Phase.EndOfFrame);
                ProcessDestroys();
                SortIfDirty();
                s_RenderedFrameCount++;
            }
            finally { s_InFrame = false; s_InEof = false; }
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) RunFrame();
        }

        // ---- lifetime --------------------------------------------------------------------------
        public static void Shutdown()
        {
            SortIfDirty();
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_Awoken || mb.m_GO == null || !mb.m_GO.activeInHierarchy) continue;
                MethodInfo m = Messages.For(mb.GetType()).OnApplicationQuit;
                if (m != null) Call(mb, m, null);
            }
            DestroyAll();
        }

        static void DestroyAll()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) DestroyGameObject(go);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_Unstarted.Clear();
            s_Update = s_LateUpdate = s_FixedUpdate = new MonoBehaviour[0];
            s_PendingDestroy.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_Deferred.Clear();
            s_DeferredSet.Clear();
        }

        public static void Reset()
        {
            DestroyAll();
            s_PendingLoads.Clear();
            s_BuildScene = null;
            InitScenes();
            s_Time = s_UnscaledTime = s_FixedTime = s_LevelLoadTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 1f / 60f;
            s_TimeScale = 1f; s_FixedDeltaTime = 0.02f;
            s_FrameCount = s_RenderedFrameCount = s_FixedStep = 0;
            frameTime = 1f / 60f;
            quitRequested = false;
            Input.ResetState();
            PlayerPrefs.DeleteAll();
            Screen.ResetState();
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            QualitySettings.ResetState();
        }

        // ---- input feeding ---------------------------------------------------------------------
        public static void SetKey(KeyCode key, bool held) => Input.Feed(key, held, false);
        public static void PressKey(KeyCode key) => Input.Feed(key, true, true);
        public static void SetAxis(string axis, float value) => Input.s_Axes[axis] = value;
        public static void SetMousePosition(Vector3 position) => Input.s_MousePosition = position;
        public static void SetMouseButton(int button, bool held) => Input.Feed(KeyCode.Mouse0 + button, held, false);
    }

    internal enum Wait { Frame, Seconds, EndOfFrame, Fixed, Coroutine }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_Method;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done, m_YieldBeforeEof;
        internal Wait m_Wait;
        internal double m_Until;
        internal int m_YieldFrame, m_YieldFixedStep;
        internal Coroutine m_WaitFor;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        public readonly string name;
        public readonly int buildIndex, handle;
        public bool isLoaded;
        public SceneData(string name, int buildIndex, int handle) { this.name = name; this.buildIndex = buildIndex; this.handle = handle; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }
        public string name => m_Data?.name;
        public int buildIndex => m_Data?.buildIndex ?? -1;
        public bool isLoaded => m_Data != null && m_Data.isLoaded;
        public int handle => m_Data?.handle ?? 0;
        /// <summary>
        /// The path is always built from the scene name under Assets/Scenes. Unity instead reports
        /// the scene asset's real project path, wherever that asset lives.
        /// </summary>
        public string path => m_Data == null ? "" : "Assets/Scenes/" + m_Data.name + ".unity";
        public bool IsValid() => m_Data != null;
        public GameObject[] GetRootGameObjects() => m_Data == null ? new GameObject[0] : Engine.RootsOf(m_Data).ToArray();
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); if (m_Data != null) rootGameObjects.AddRange(Engine.RootsOf(m_Data)); }
        public bool Equals(Scene other) => m_Data == other.m_Data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(Engine.s_ActiveScene);
        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData s in Engine.s_Scenes) if (s.name == name) return new Scene(s);
            return default;
        }
        /// <summary>Queues the load; it happens at the start of the next frame, as in Unity.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.QueueSceneLoad(sceneName, mode);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            string n = Engine.SceneName(sceneBuildIndex);
            if (n == null) Debug.LogError("Cannot load scene: Invalid scene build index " + sceneBuildIndex);
            else Engine.QueueSceneLoad(n, mode);
        }
    }
}
