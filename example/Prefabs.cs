// The item prefabs (what Unity keeps as prefab files): one small prefab per model type, holding the
// viewer component that type's objects are shown with, a collider, and the InputOutputColliders
// (pipe ports) that pipes, placement and ItemDatabase.RenderMovementNodeInfo look up. Art fields
// get blanks through Wiring.Fill.
//
// Data files name a prefab as "#Prefab:Kind" or "#Prefab:Kind/Variant" (one prefab per distinct
// name, built once): Kind picks the builder below, which also places the kind's ports; the Variant
// only makes a separate prefab (e.g. Plain/Stone, Plain/OreDeposit).
//   Prefabs.Get(name) -> the prefab (an asset: Engine.NewPrefab), Prefabs.Clear() drops the cache.
//   Prefabs.Link(component, levels) -> gives a component the scene references a scene file would:
//     each null serialized field of a game component type is set to a component of that type already
//     under the same root (registered with Prefabs.Register), else (levels > 0) to a new child holding
//     one (linked in turn); then Wiring.Fill does the art, engine/UI components and plain fields.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using IO = InputOutputCollider.InputOutput;

public static partial class Prefabs
{
    static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();

    public static void Clear() => cache.Clear();

    public static GameObject Get(string name)
    {
        if (cache.TryGetValue(name, out var p) && p != null) return p;
        string kind = name.Split('/')[0];
        if (!Kinds.TryGetValue(kind, out var build)) throw new Exception("Prefabs: no prefab kind " + kind + " (" + name + ")");
        p = kind == "UIElement" ? Engine.NewPrefab(name, typeof(RectTransform)) : Engine.NewPrefab(name);
        build(p);
        cache[name] = p;
        return p;
    }

    // Ports: (index, type, local position, outward normal).
    static readonly Dictionary<string, Action<GameObject>> Kinds = new Dictionary<string, Action<GameObject>>
    {
        // plain assets settings blocks point at: an empty object, a UI element, particles, a line
        ["Blank"] = p => { },
        ["UIElement"] = p => { Wiring.Fill(p.AddComponent<Image>()); },
        ["Particles"] = p => { p.AddComponent<ParticleSystem>(); p.AddComponent<DelayParticles>(); },   // placement poofs play them delayed
        ["Line"] = p => { Wiring.Fill(p.AddComponent<LineRenderer>()); },
        // an item riding a pipe (ItemDatabase.automationPrefab): PipeViewer sets its material
        ["Automation"] = p => { p.AddComponent<MeshFilter>().sharedMesh = (Mesh)Wiring.Blank(typeof(Mesh), p.name); p.AddComponent<RendererReference>().target = p.AddComponent<MeshRenderer>(); },
        ["VR"] = VRPrefab,   // VR tools and build bar (VR.cs)
        // the remote player's body (the local one is the flat/VR player in GameScene)
        ["Player"] = p => { Viewer<PlayerViewer>(p, 0.5f); },
        // resource deposits, pickups, seeds, pet boxes, robots' towers, hats: a plain viewer
        ["Plain"] = p => { Viewer<WorldObjectViewer>(p, 0.5f); },
        ["Vegetable"] = p =>
        {
            var v = Viewer<VegetableViewer>(p, 0.5f);
            v.growStages = Enumerable.Range(0, 3).Select(i => Wiring.Child(p, "Stage" + i)).ToArray();
        },
        ["Pet"] = p =>
        {
            var v = Viewer<PetViewer>(p, 0.5f);
            // one (empty) animator list per PetViewer.AnimStates value, which UpdateView indexes
            v.animatorKeyPairs = new PetViewer.AnimatorPairList[Enum.GetValues(typeof(PetViewer.AnimStates)).Length];
            for (int i = 0; i < v.animatorKeyPairs.Length; i++) v.animatorKeyPairs[i].pairs = new PetViewer.AnimatorKeyPair[0];
        },
        // a pet the flat-screen player can pick up and throw (TetraConstruct's HoldingPet)
        ["GrabPet"] = p => { Kinds["Pet"](p); p.AddComponent<Rigidbody>(); p.AddComponent<Grabbable>(); },
        ["Fence"] = p => { Viewer<FenceViewer>(p, 0.2f); },
        ["Pipe"] = p =>
        {
            // the tube's ring size (its mesh, the colliders along it) and the connect animation
            var v = Viewer<PipeViewer>(p, 0.2f);
            v.vertexCount = 8; v.radius = 0.3f;
            v.manualBuildConnectTime = 0.5f;
            v.endConnectParticles = Get("Particles/PipeConnect");
        },
        ["Box"] = p => { Viewer<BoxViewer>(p, 1f); Port(p, 0, IO.Both, new Vector3(0, 0.5f, 1f), Vector3.forward); Port(p, 1, IO.Stack, new Vector3(0, 1f, 0), Vector3.up); },
        ["Hopper"] = p => { Viewer<BoxViewer>(p, 1f); Port(p, 0, IO.Output, new Vector3(0, 0.5f, 1f), Vector3.forward); },
        ["Miner"] = p => { Viewer<MinerViewer>(p, 1f); Port(p, 0, IO.Output, new Vector3(0, 0.5f, 1f), Vector3.forward); },
        ["Smelter"] = p => { Viewer<SmelterViewer>(p, 1f); Port(p, 0, IO.Input, new Vector3(0, 0.5f, -1f), Vector3.back); Port(p, 1, IO.Output, new Vector3(0, 0.5f, 1f), Vector3.forward); },
        ["Factory"] = p => { Viewer<FactoryViewer>(p, 1f); Port(p, 0, IO.Input, new Vector3(0, 0.5f, -1f), Vector3.back); Port(p, 1, IO.Output, new Vector3(0, 0.5f, 1f), Vector3.forward); },
        ["PetBuilder"] = p =>
        {
            // one centrifuge kind (a blank part) for every ingredient
            Viewer<PetBuilderViewer>(p, 1f).pairs = new[] { new PetBuilderViewer.CentrifugeItemPair { items = new List<Item>(), prefab = Get("Blank/Centrifuge"), width = 0.5f } };
            Port(p, 0, IO.Input, new Vector3(0, 0.5f, -1f), Vector3.back); Port(p, 1, IO.Output, new Vector3(0, 0.5f, 1f), Vector3.forward);
        },
        ["Elevator"] = p =>
        {
            var ev = Viewer<SpaceElevatorViewer>(p, 2f);
            ev.itemsPerBox = 10; ev.boxConstructionOffset = Vector3.up; ev.launchTrigger = "Launch";   // the launch's crates
            Port(p, 0, IO.Input, new Vector3(0, 0.5f, 2f), Vector3.forward); Port(p, 1, IO.Input, new Vector3(2f, 0.5f, 0), Vector3.right);
            Port(p, 2, IO.Input, new Vector3(0, 0.5f, -2f), Vector3.back); Port(p, 3, IO.Input, new Vector3(-2f, 0.5f, 0), Vector3.left);
        },
        ["Builder"] = p =>
        {
            var v = Viewer<BuilderViewer>(p, 1f);
            v.demoPosViewer.AddComponent<MeshFilter>(); v.demoPosViewer.AddComponent<MeshRenderer>();   // the aim's ghost mesh
            Port(p, 0, IO.Input, new Vector3(0, 0.5f, -1f), Vector3.back);
            var panel = Wiring.Child<TargetingControlPanelViewer>(p, "ControlPanel");
            Panel(panel);
            Wiring.Set(panel, "linkedViewer", v);
            Link(panel, 0);
        },
        ["Unbuilder"] = p =>
        {
            var v = Viewer<UnbuilderViewer>(p, 1f);
            Port(p, 0, IO.Output, new Vector3(0, 0.5f, 1f), Vector3.forward);
            v.controlPanel = Wiring.Child<ManualControlPanelViewer>(p, "ControlPanel");
            Panel(v.controlPanel);
            Wiring.Set(v.controlPanel, "linkedViewer", v);
            Link(v.controlPanel, 0);
        },
        ["UnbuilderRobot"] = p => { Viewer<UnbuilderRobotViewer>(p, 0.5f); },
        ["IndustrialPetter"] = p =>
        {
            var v = Viewer<IndustrialPetterViewer>(p, 1f);
            var panel = Wiring.Child<ManualControlPanelViewer>(p, "ControlPanel");
            Panel(panel);
            Wiring.Set(panel, "linkedViewer", v);
            Link(panel, 0);
        },
    };

    static T Viewer<T>(GameObject p, float size) where T : Component
    {
        var col = p.AddComponent<BoxCollider>();
        col.size = Vector3.one * size * 2f;
        col.center = new Vector3(0, size, 0);
        T v = p.AddComponent<T>();
        Link(v, 1);
        return v;
    }

    /// <summary>A control panel stands out at the back of its machine (local -z), where the player
    /// looks at it and drives with Interact.</summary>
    static void Panel(Component panel)
    {
        panel.transform.localPosition = new Vector3(0, 1f, -1.3f);
        panel.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.5f);
    }

    static void Port(GameObject p, int index, IO type, Vector3 pos, Vector3 normal)
    {
        GameObject go = Wiring.Child(p, "Port" + index);
        go.transform.localPosition = pos;
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
        var io = go.AddComponent<InputOutputCollider>();
        io.index = index; io.type = type; io.normal = normal;
        io.highlightObject = Wiring.Child(go, "Highlight");
    }

    // ---- scene references ------------------------------------------------------------------
    static readonly Assembly s_Engine = typeof(UnityEngine.Object).Assembly;
    const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly Dictionary<GameObject, List<Component>> registered = new Dictionary<GameObject, List<Component>>();

    /// <summary>Makes c the answer for fields of its type under the same root (see Link).</summary>
    public static T Register<T>(T c) where T : Component
    {
        GameObject root = c.transform.root.gameObject;
        if (!registered.TryGetValue(root, out var list)) registered[root] = list = new List<Component>();
        list.Add(c);
        return c;
    }

    public static T Link<T>(T c, int levels) where T : Component
    {
        GameObject root = c.transform.root.gameObject;
        for (Type t = c.GetType(); t != null && t.Assembly != s_Engine; t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(Inst | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) continue;
                Type ft = f.FieldType;
                if (!typeof(Component).IsAssignableFrom(ft) || ft.Assembly == s_Engine || ft.Assembly == typeof(TMPro.TMP_Text).Assembly) continue;
                if (f.GetValue(c) is UnityEngine.Object o && o != null) continue;
                Component found = registered.TryGetValue(root, out var list) ? list.FirstOrDefault(x => x != null && ft.IsInstanceOfType(x)) : null;
                if (found == null && levels > 0 && !ft.IsAbstract && !ft.IsInterface && !ft.ContainsGenericParameters)
                {
                    GameObject go = Wiring.Child(c, f.Name);
                    found = go.AddComponent(ft);
                    if (found != null) Link(found, levels - 1);
                }
                if (found != null) f.SetValue(c, found);
            }
        Wiring.Fill(c);
        return c;
    }
}
