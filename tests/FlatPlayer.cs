using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

// Drives the flat-screen player of a running world as a person does, through the start's input lines
// only: the mouse moves the view (axes "Mouse X"/"Mouse Y", watched until the camera looks where
// wanted), W/S walk, the mouse pointer and buttons work the build menu, keys do the rest. It reads the
// game's own client state to know where to look (viewers, the placement ghost, the menu's buttons).
sealed class FlatPlayer
{
    readonly GameRun run;
    public readonly TetraConstruct tc;

    public FlatPlayer(GameRun run)
    {
        this.run = run;
        tc = GameRun.Find<TetraConstruct>();
        // Past the opening chat, then down to walking height (MoveDown), as the tests stand on the ground.
        for (int i = 0; i < 8 && State != "Moving"; i++) run.Run("key Return", "frames 20");
        run.Run("hold LeftControl", "frames 60", "release LeftControl", "frames 5");
    }

    public static object Field(object o, string name)
    {
        for (Type t = o.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (f != null) return f.GetValue(o);
        }
        throw new MissingFieldException(o.GetType().Name, name);
    }

    public string State => Field(tc, "currentState").ToString();
    public PlayerConstruction Construction => (PlayerConstruction)Field(tc, "player");
    public int Count(string item) => Construction.ItemCount(Item(item));
    public static Item Item(string name) => GameData.Get<Item>(name);
    public Transform Camera => tc.targetCamera.transform;
    public Vector3 Body => tc.fps.transform.position;
    public static WorldManager Manager => (WorldManager)Field(Overlord.main.controller, "manager");
    public Vector3 Ghost => (Vector3)(v3)Field(Field(tc, "placementSystem"), "lastPlacingPoint");

    static string N(float f) => f.ToString("F4", CultureInfo.InvariantCulture);
    public FlatPlayer Run(params string[] lines) { run.Run(lines); return this; }

    public static T[] Viewers<T>(string item) where T : WorldObjectViewer
        => UnityEngine.Object.FindObjectsOfType<T>().Where(v => v.item != null && v.item.name == "Items/" + item).ToArray();
    public static WorldObjectViewer Nearest(string item, Vector3 to)
        => Viewers<WorldObjectViewer>(item).Where(v => v.objectID > 0).OrderBy(v => (v.transform.position - to).sqrMagnitude).FirstOrDefault();
    /// <summary>The placed object's viewer once the server's object has reached the client.</summary>
    public WorldObjectViewer Placed(string item, Vector3 near)
    {
        for (int i = 0; i < 120; i++)
        {
            var v = Nearest(item, near);
            if (v != null && (v.transform.position - near).magnitude < 1.5f) return v;
            run.Run("frames 1");
        }
        return null;
    }

    /// <summary>Turns the view until the camera ray passes through target. The camera sits 1.6 above the
    /// body it turns about, so the view is aimed from the body and tilted by that offset.</summary>
    public void Aim(Vector3 target, float tolerance = 0.2f)
    {
        for (int i = 0; i < 60; i++)
        {
            Vector3 d = target - Body, f = Camera.forward;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg + Mathf.Asin(Mathf.Clamp(1.6f / d.magnitude, -1, 1)) * Mathf.Rad2Deg;
            float cy = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, cp = -Mathf.Atan2(f.y, new Vector2(f.x, f.z).magnitude) * Mathf.Rad2Deg;
            float ey = Mathf.DeltaAngle(cy, yaw), ep = pitch - cp;
            if (Mathf.Abs(ey) < tolerance && Mathf.Abs(ep) < tolerance) break;
            // sensitivity 2 (the default option); a vertical mouse move turns 0.8 as far
            run.Run("axis Mouse X " + N(ey * 0.5f), "axis Mouse Y " + N(-ep / 1.6f), "frames 1");
        }
        run.Run("axis Mouse X 0", "axis Mouse Y 0", "frames 1");
    }

    /// <summary>Walks (W or S, facing the target) until the body stands min..max from it on the ground.</summary>
    public void WalkTo(Vector3 target, float min, float max)
    {
        for (int i = 0; i < 20; i++)
        {
            Vector3 d = target - Body; d.y = 0;
            if (d.magnitude >= min && d.magnitude <= max) return;
            Aim(new Vector3(target.x, Body.y + 1.6f, target.z), 2f);
            string key = d.magnitude > max ? "W" : "S";
            for (int j = 0; j < 400; j++)
            {
                d = target - Body; d.y = 0;
                if (key == "W" ? d.magnitude < max - 0.3f : d.magnitude > min + 0.3f) break;
                run.Run("hold " + key, "frames 1");
            }
            run.Run("release " + key, "frames 30");
        }
    }

    /// <summary>While placing: moves the view until the placement ghost stands on target.</summary>
    public void GhostTo(Vector3 target, float tolerance = 0.25f)
    {
        Aim(target, 1f);
        for (int i = 0; i < 80; i++)
        {
            Vector3 g = Ghost, dg = g - Body, dt = target - Body; dg.y = 0; dt.y = 0;
            Vector3 e = g - target; e.y = 0;
            if (e.magnitude < tolerance) break;
            float ey = Vector3.SignedAngle(dg, dt, Vector3.up), ed = dg.magnitude - dt.magnitude;
            run.Run("axis Mouse X " + N(ey * 0.5f), "axis Mouse Y " + N(Mathf.Clamp(-ed * 1.5f, -5f, 5f)), "frames 1");
        }
        run.Run("axis Mouse X 0", "axis Mouse Y 0", "frames 1");
    }

    public static Vector3 Ground(Vector3 p) { p.y = TetraConstruct.HeightFuncSafe(new v3(p)); return p; }

    // ---- the build menu (Z), its buttons laid out by BuildAnim (example/Building.cs) -------------
    public Vector2 ButtonOf(string item)
    {
        var list = ItemDatabase.singleton.BuildableStructures;
        var save = Overlord.main.controller.saveSubscription;
        int n = 0;
        foreach (Item it in list)
        {
            if (it.category != ItemCategory.Structure || (Construction.ItemCount(it) == 0 && !PlayerSave.ResearchedFromSub(it, save))) continue;
            if (it.name == "Items/" + item) return new Vector2(960 + (n / 3) * 210 + 50, 200 + (n % 3) * 210 + 50);
            n++;
        }
        throw new ArgumentException(item + " has no button");
    }
    public void OpenMenu() { if (State != "ChoosingItemUI") run.Run("key Z", "frames 30"); }
    public void CloseMenu() { if (State == "ChoosingItemUI") run.Run("key Z", "frames 20"); }
    public void Hover(string item) { Vector2 b = ButtonOf(item); run.Run("mouse " + N(b.x) + " " + N(b.y), "frames 2"); }
    /// <summary>Left click on the item's button: chooses it if owned, else crafts one.</summary>
    public void Click(string item) { OpenMenu(); Hover(item); run.Run("key Mouse0", "frames 2"); }
    /// <summary>The menu's build key (F) on the item's button: crafts one.</summary>
    public void Craft(string item, int times = 1) { OpenMenu(); Hover(item); for (int i = 0; i < times; i++) run.Run("key F", "frames 20"); }
    public void WaitFor(string item, int count, int frames = 900)
    {
        for (int i = 0; i < frames / 10 && Count(item) < count; i++) run.Run("frames 10");
    }

    /// <summary>Chooses the owned item: the click starts placing it.</summary>
    public void StartPlacing(string item) { Click(item); }
    /// <summary>Places the chosen item as near target as the ground allows (a spot that is taken or too
    /// close to something is refused, so the next one along is tried), and returns its viewer.</summary>
    public WorldObjectViewer PlaceNear(string item, Vector3 target)
    {
        int before = Count(item);
        for (int k = 0; k < 6; k++)
        {
            Vector3 at = Ground(target + new Vector3((k % 2 == 0 ? 1 : -1) * (k + 1) / 2 * 1.5f, 0, 0));
            GhostTo(at);
            Vector3 ghost = Ghost;
            run.Run("key Mouse0", "frames 10");
            if (Count(item) < before) return Placed(item, ghost);
        }
        return null;
    }

    /// <summary>Places the chosen item with its ghost on target; rotate holds E (RotateRight) first.</summary>
    public void PlaceAt(Vector3 target, int rotateFrames = 0)
    {
        GhostTo(target);
        if (rotateFrames > 0) run.Run("hold E", "frames " + rotateFrames, "release E", "frames 30");
        run.Run("key Mouse0", "frames 10");
    }
}
