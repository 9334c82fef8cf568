// Prefab kinds for generated world objects that show one of several looks (what their prefab files
// hold): "MeshVariants" (MeshGroupInstantiater: a few blank meshes for its child MeshFilter) and
// "PrefabVariants" (PrefabGroupInstantiator: a few small child prefabs). The viewer picks one by
// the object's id. Used by the resource deposits in data/Items.json.
using System.Linq;
using UnityEngine;

public static partial class Prefabs
{
    static Prefabs()
    {
        Kinds["MeshVariants"] = p =>
        {
            var v = Viewer<MeshGroupInstantiater>(p, 1f);   // its target: a child MeshFilter (Wiring.Fill)
            v.options = Enumerable.Range(0, 3).Select(i => (Mesh)Wiring.Blank(typeof(Mesh), p.name + "Mesh" + i)).ToArray();
        };
        Kinds["PrefabVariants"] = p =>
        {
            var v = Viewer<PrefabGroupInstantiator>(p, 1f);
            v.options = Enumerable.Range(0, 3).Select(i =>
            {
                GameObject option = Engine.NewPrefab(p.name + "Look" + i);
                option.AddComponent<MeshFilter>().sharedMesh = (Mesh)Wiring.Blank(typeof(Mesh), option.name);
                return option;
            }).ToArray();
        };
    }
}
