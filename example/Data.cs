// The game's data assets (what Unity keeps as .asset files): a small generic loader of ScriptableObjects
// from the JSON files in <AppContext.BaseDirectory>/data (copied from 001_part/data).
//
// DATA FORMAT (every data/*.json file; all files are read together, in name order):
//   {"assets": [ {"$type": "Item", "$name": "Stone", "type": 2, "title": "Stone", ...}, ... ]}
// - "$type": the ScriptableObject class (short name: Item, ResearchNode, GameSettings, SmeltPair,
//   MinerParameters...); "$name": the asset's name (Object.name), unique over all files. Any other
//   key is a serialized field of the class (public, or [SerializeField] private), by its C# name.
// - Values: numbers, strings, bools; enums by name ("Structure", or "Input" ...); arrays and lists
//   as JSON arrays; nested [Serializable] classes and structs (the GameSettings blocks, Vector2/3/4,
//   v2/v3/quat/Vector4i, Quaternion, Color, Rect...) as JSON objects of their fields ({"x":1,"y":2}).
// - References: in a field of a UnityEngine.Object type, "@Name" is the asset named Name (any file);
//   "#Prefab:Name" is the prefab Prefabs.Get("Name") builds (a GameObject, or its component when the
//   field is a Component type); "#Blank" is a blank placeholder of the field's art type (Material,
//   Texture2D, Sprite, Mesh, AudioClip, Shader...). In a field of type InventoryItem, "@Name" is
//   that item's inventory entry (new InventoryItem(item)). An AnimationCurve is an array of
//   [time, value] pairs: [[0,0],[1,1]].
// - As Unity does for serialized data, a field left out keeps its initializer, except that a null
//   string becomes "", a null array/list becomes empty and a null [Serializable] class becomes a new
//   instance (so every GameSettings block exists). UnityEngine.Object fields left out stay null.
// - ItemDatabase: an array field holding assets (database, research, playerUpgrades, terrain,
//   characters, chats, biomes, generationParameters, referenceInfos, smeltPairs, tutorials,
//   audioGroups...) that the file does not list is filled with every asset of its element type,
//   ordered by their "id" (or "type") field; `database` is always sorted by type (ItemSearch is a
//   binary search).
// API: GameData.LoadDatabase() -> the ItemDatabase, GameData.LoadSettings() -> the GameSettings,
//   GameData.Get<T>(name) -> the named asset, GameData.All<T>() -> every asset of a type,
//   GameData.Reload() drops the cache (assets are loaded once per process, on first use).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

public static class GameData
{
    static Dictionary<string, ScriptableObject> assets;
    static List<ScriptableObject> order;
    public static string DataDirectory = Path.Combine(AppContext.BaseDirectory, "data");

    public static ItemDatabase LoadDatabase() { EnsureLoaded(); return All<ItemDatabase>().First(); }
    public static GameSettings LoadSettings() { EnsureLoaded(); return All<GameSettings>().First(); }
    public static T Get<T>(string name) where T : UnityEngine.Object
    {
        EnsureLoaded();
        return assets.TryGetValue(name, out var a) ? a as T : null;
    }
    public static IEnumerable<T> All<T>() where T : ScriptableObject { EnsureLoaded(); return order.OfType<T>(); }
    public static void Reload() { assets = null; order = null; Prefabs.Clear(); }

    static void EnsureLoaded()
    {
        if (assets != null) return;
        assets = new Dictionary<string, ScriptableObject>();
        order = new List<ScriptableObject>();
        var pending = new List<(ScriptableObject so, JsonElement json)>();
        foreach (string file in Directory.GetFiles(DataDirectory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            foreach (JsonElement a in doc.RootElement.GetProperty("assets").EnumerateArray())
            {
                string typeName = a.GetProperty("$type").GetString(), name = a.GetProperty("$name").GetString();
                Type t = FindType(typeName);
                if (t == null || !typeof(ScriptableObject).IsAssignableFrom(t)) throw new Exception(Path.GetFileName(file) + ": unknown asset type " + typeName);
                if (assets.ContainsKey(name)) throw new Exception(Path.GetFileName(file) + ": asset name used twice: " + name);
                var so = ScriptableObject.CreateInstance(t);
                so.name = name;
                assets[name] = so;
                order.Add(so);
                pending.Add((so, a.Clone()));
            }
        }
        foreach (var (so, json) in pending) Fill(so, json, 0);
        foreach (var db in order.OfType<ItemDatabase>()) FillDatabase(db, pending.First(p => p.so == db).json);
    }

    static void FillDatabase(ItemDatabase db, JsonElement json)
    {
        foreach (FieldInfo f in SerializedFields(typeof(ItemDatabase)))
        {
            if (!f.FieldType.IsArray || json.TryGetProperty(f.Name, out _)) continue;
            Type e = f.FieldType.GetElementType();
            if (!typeof(ScriptableObject).IsAssignableFrom(e)) continue;
            var list = order.Where(e.IsInstanceOfType).OrderBy(SortKey).ToList();
            var arr = Array.CreateInstance(e, list.Count);
            for (int i = 0; i < list.Count; i++) arr.SetValue(list[i], i);
            f.SetValue(db, arr);
        }
        db.database = db.database.OrderBy(i => i.type).ToArray();
    }

    static int SortKey(ScriptableObject so)
    {
        var f = so.GetType().GetField("id") ?? so.GetType().GetField("type");
        return f != null && f.FieldType == typeof(int) ? (int)f.GetValue(so) : 0;
    }

    static readonly Assembly[] searched = { typeof(Item).Assembly, typeof(GameObject).Assembly };
    static Type FindType(string name)
    {
        foreach (var asm in searched)
        {
            Type t = asm.GetType(name) ?? asm.GetTypes().FirstOrDefault(x => x.Name == name || x.FullName == name);
            if (t != null) return t;
        }
        return null;
    }

    static IEnumerable<FieldInfo> SerializedFields(Type t)
    {
        for (; t != null && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
                    yield return f;
    }

    static FieldInfo FindField(Type t, string name) => SerializedFields(t).FirstOrDefault(f => f.Name == name);

    static void Fill(object target, JsonElement json, int depth)
    {
        Type t = target.GetType();
        foreach (JsonProperty p in json.EnumerateObject())
        {
            if (p.Name.StartsWith("$")) continue;
            FieldInfo f = FindField(t, p.Name);
            if (f != null) { f.SetValue(target, Convert(p.Value, f.FieldType, depth + 1, t.Name + "." + p.Name)); continue; }
            PropertyInfo prop = t.GetProperty(p.Name, BindingFlags.Instance | BindingFlags.Public);
            if (prop != null && prop.CanWrite && target.GetType().IsValueType) { prop.SetValue(target, Convert(p.Value, prop.PropertyType, depth + 1, p.Name)); continue; }
            throw new Exception("Data: " + t.Name + " has no serialized field " + p.Name);
        }
        UnityDefaults(target, depth);
    }

    // Unity never leaves a serialized string, array, list or [Serializable] class null.
    static void UnityDefaults(object target, int depth)
    {
        if (target.GetType().IsValueType || depth > 6) return;
        foreach (FieldInfo f in SerializedFields(target.GetType()))
        {
            if (f.GetValue(target) != null) continue;
            Type ft = f.FieldType;
            if (ft == typeof(string)) f.SetValue(target, "");
            else if (ft.IsArray) f.SetValue(target, Array.CreateInstance(ft.GetElementType(), 0));
            else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(target, Activator.CreateInstance(ft));
            else if (ft.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(ft) && ft.IsDefined(typeof(SerializableAttribute), false)
                     && !ft.IsAbstract && ft.GetConstructor(Type.EmptyTypes) != null)
            {
                object o = Activator.CreateInstance(ft);
                UnityDefaults(o, depth + 1);
                f.SetValue(target, o);
            }
        }
    }

    static object Convert(JsonElement v, Type t, int depth, string where)
    {
        if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (typeof(UnityEngine.Object).IsAssignableFrom(t)) return Reference(v.GetString(), t, where);
        if (t == typeof(InventoryItem) && v.ValueKind == JsonValueKind.String) return new InventoryItem((Item)Reference(v.GetString(), typeof(Item), where));
        if (t == typeof(string)) return v.GetString();
        if (t == typeof(bool)) return v.GetBoolean();
        if (t.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString()) : Enum.ToObject(t, v.GetInt64());
        if (t.IsPrimitive) return System.Convert.ChangeType(v.GetDouble(), t, System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(AnimationCurve))
            return new AnimationCurve(v.EnumerateArray().Select(k => new Keyframe(k[0].GetSingle(), k[1].GetSingle())).ToArray());
        if (t.IsArray)
        {
            var items = v.EnumerateArray().ToList();
            var arr = Array.CreateInstance(t.GetElementType(), items.Count);
            for (int i = 0; i < items.Count; i++) arr.SetValue(Convert(items[i], t.GetElementType(), depth, where), i);
            return arr;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(t);
            foreach (JsonElement e in v.EnumerateArray()) list.Add(Convert(e, t.GetGenericArguments()[0], depth, where));
            return list;
        }
        if (v.ValueKind == JsonValueKind.Object)
        {
            object o = t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(t)
                     : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            Fill(o, v, depth);   // boxed structs are filled in place
            return o;
        }
        throw new Exception("Data: can't read " + v + " as " + t.Name + " (" + where + ")");
    }

    static UnityEngine.Object Reference(string s, Type t, string where)
    {
        if (string.IsNullOrEmpty(s)) return null;
        if (s == "#Blank") return (UnityEngine.Object)Wiring.Blank(t, where) ?? throw new Exception("Data: no blank " + t.Name + " (" + where + ")");
        if (s.StartsWith("#Prefab:"))
        {
            GameObject prefab = Prefabs.Get(s.Substring(8));
            if (t == typeof(GameObject) || t == typeof(UnityEngine.Object)) return prefab;
            if (typeof(Component).IsAssignableFrom(t)) return prefab.GetComponent(t);
            throw new Exception("Data: a prefab can't fill " + t.Name + " (" + where + ")");
        }
        if (s.StartsWith("@") && assets.TryGetValue(s.Substring(1), out var a))
        {
            if (!t.IsInstanceOfType(a)) throw new Exception("Data: @" + a.name + " is a " + a.GetType().Name + ", not a " + t.Name + " (" + where + ")");
            return a;
        }
        throw new Exception("Data: unknown reference " + s + " (" + where + ")");
    }
}
