// The start's one generic way of giving a built component what a scene or prefab file would have given it:
// its null serialized fields get blank art and child objects, as the Unity editor's saved references would.
//
//   Wiring.Fill(c[, depth])      every null serialized field (public, or [SerializeField]) declared by the
//                                component's game classes:
//                                - art (Mesh, Material, Shader, Texture/Texture2D, Sprite, AudioClip,
//                                  AnimationCurve (linear 0..1), ComputeShader, AudioMixer(Group),
//                                  RuntimeAnimatorController, TMP_SpriteAsset) -> a blank placeholder;
//                                - GameObject -> a new child named after the field; if the name says
//                                  "Prefab", an inactive prefab asset (Engine.NewPrefab) instead;
//                                - a Component type -> a child (or a prefab, as above) holding that
//                                  component, itself Filled with depth-1. Engine/UI/TMPro types always;
//                                  game types only when they are plain holders (no Awake/Start/Update...
//                                  message of their own), so no second live game system appears;
//                                  nothing at depth 0;
//                                - string -> "", array -> empty, List -> empty, [Serializable] class ->
//                                  a new instance filled the same way (as Unity's deserializer does);
//                                - other ScriptableObjects (game data) stay null: GameData gives them.
//                                Fields already set are left alone, so set the real references first.
//   Wiring.Child(parent, name) / Child<T>(parent, name)   a child GameObject (RectTransform under a
//                                RectTransform) parented before its component is added (prefab-safe).
//   Wiring.Set(obj, "field", value) / Get<T>(obj, "field")   a serialized field by name (private too),
//                                as the inspector sets it.
//   Wiring.Blank(type)           the placeholder used for an art type (null if not an art type).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

public static class Wiring
{
    const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Assembly s_Engine = typeof(Object).Assembly;
    static readonly string[] s_Messages = { "Awake", "Start", "OnEnable", "Update", "LateUpdate", "FixedUpdate", "OnDisable", "OnDestroy" };

    public static T Fill<T>(T c, int depth = 1) where T : Component
    {
        if (c == null) return c;
        foreach (FieldInfo f in SerializedFields(c.GetType()))
        {
            if (f.GetValue(c) is object v && !(v is Object o && o == null)) continue;
            object value = MakeValue(f.FieldType, f.Name, c.gameObject, depth, 0);
            if (value != null) f.SetValue(c, value);
        }
        return c;
    }

    /// <summary>Serialized fields declared by non-engine classes of the type's chain (base first).</summary>
    static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        var chain = new List<Type>();
        for (Type t = type; t != null && t != typeof(object) && t.Assembly != s_Engine; t = t.BaseType) chain.Insert(0, t);
        foreach (Type t in chain)
            foreach (FieldInfo f in t.GetFields(Inst))
            {
                if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                yield return f;
            }
    }

    static object MakeValue(Type type, string name, GameObject owner, int depth, int nest)
    {
        object art = Blank(type, name);
        if (art != null) return art;
        if (type == typeof(string)) return "";
        if (type.IsArray) return type.GetArrayRank() == 1 ? Array.CreateInstance(type.GetElementType(), 0) : null;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
        if (type == typeof(GameObject))
        {
            if (owner == null || depth <= 0) return null;
            return IsPrefabName(name) ? NewPrefab(name) : Child(owner, name);
        }
        if (typeof(Component).IsAssignableFrom(type))
        {
            if (owner == null || depth <= 0 || !CanAutoAdd(type)) return null;
            GameObject go = IsPrefabName(name) ? NewPrefab(name) : Child(owner, name);
            Component c = go.GetComponent(type) ?? go.AddComponent(type);
            if (c != null) Fill(c, depth - 1);
            return c;
        }
        if (typeof(Object).IsAssignableFrom(type)) return null;   // ScriptableObjects: data, not art
        if (nest < 6 && IsPlainSerializable(type))
        {
            object inst;
            try { inst = Activator.CreateInstance(type, true); } catch { return null; }
            foreach (FieldInfo f in SerializedFields(type))
                if (f.GetValue(inst) == null)
                {
                    object v = MakeValue(f.FieldType, f.Name, null, 0, nest + 1);
                    if (v != null) f.SetValue(inst, v);
                }
            return inst;
        }
        return null;
    }

#pragma warning disable SYSLIB0050
    static bool IsPlainSerializable(Type t) => t.IsClass && !t.IsAbstract && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t)
        && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
#pragma warning restore SYSLIB0050

    static bool IsPrefabName(string name) => name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;

    static bool CanAutoAdd(Type type)
    {
        if (type.IsAbstract || type.IsInterface || type.ContainsGenericParameters) return false;
        if (type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour)) return false;
        if (type.Assembly == s_Engine) return true;
        for (Type t = type; t != null && t.Assembly != s_Engine; t = t.BaseType)
            foreach (string m in s_Messages)
                if (t.GetMethod(m, Inst) != null) return false;
        return true;
    }

    static GameObject NewPrefab(string name)
    {
        GameObject p = Engine.NewPrefab(name);
        p.SetActive(false);
        return p;
    }

    /// <summary>A blank placeholder for an art type, or null when the type holds no art.</summary>
    public static object Blank(Type type, string name = "blank")
    {
        if (type == typeof(Mesh)) return new Mesh { name = name };
        if (type == typeof(Material)) return new Material(Shader.Find("Blank")) { name = name };
        if (type == typeof(Shader)) return Shader.Find("Blank");
        if (type == typeof(Texture) || type == typeof(Texture2D)) return new Texture2D(4, 4) { name = name };
        if (type == typeof(Sprite))
        {
            Sprite s = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }
        if (type == typeof(AudioClip)) return AudioClip.Create(name, 1, 1, 44100, false);
        if (type == typeof(AnimationCurve)) return AnimationCurve.Linear(0f, 0f, 1f, 1f);
        if (type == typeof(ComputeShader)) return new ComputeShader { name = name };
        if (type == typeof(RuntimeAnimatorController)) return new RuntimeAnimatorController { name = name };
        if (type == typeof(AudioMixer)) return new AudioMixer { name = name };
        if (type == typeof(AudioMixerGroup)) return new AudioMixerGroup { name = name, audioMixer = new AudioMixer { name = name } };
        if (type == typeof(TMPro.TMP_SpriteAsset))
        {
            var a = ScriptableObject.CreateInstance<TMPro.TMP_SpriteAsset>();
            a.name = name;
            return a;
        }
        return null;
    }

    // ---- building helpers --------------------------------------------------------------------
    public static GameObject Child(Component parent, string name) => Child(parent.gameObject, name);
    public static GameObject Child(GameObject parent, string name)
    {
        GameObject go = parent != null && parent.transform is RectTransform
            ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        return go;
    }
    public static T Child<T>(Component parent, string name) where T : Component => Child<T>(parent.gameObject, name);
    public static T Child<T>(GameObject parent, string name) where T : Component
    {
        GameObject go = parent != null && (parent.transform is RectTransform || typeof(T) == typeof(RectTransform))
            ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    public static void Set(object obj, string field, object value)
    {
        FieldInfo f = FindField(obj.GetType(), field);
        if (f == null) throw new MissingFieldException(obj.GetType().Name, field);
        f.SetValue(obj, value);
    }
    public static T Get<T>(object obj, string field)
    {
        FieldInfo f = FindField(obj.GetType(), field);
        if (f == null) throw new MissingFieldException(obj.GetType().Name, field);
        return (T)f.GetValue(obj);
    }
    static FieldInfo FindField(Type type, string field)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(field, Inst);
            if (f != null) return f;
        }
        return null;
    }
}
