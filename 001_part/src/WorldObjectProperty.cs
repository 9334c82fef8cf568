using System.Collections.Generic;
using UnityEngine;
using Steamworks;
using Zenject;

/// <summary>
/// The diverse properties which make up how we define objects. Most definitions only have one, but some have more.
/// </summary>
public abstract class WorldObjectProperty {

    /// <summary>
    /// The definition of a world object is given, this function is responsible for building this class's part of the object in the world.
    /// For the difference between the saved data and the definition's properties, see the documentation of the save system.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="world"></param>
    public abstract void OnBuild(Dictionary<string, object> data, WorldObject world);

    /// <summary>
    /// Called when the object is saved and culled. Assume (for most properties) that the proper things have already
    /// been saved on the object itself (i.e. x, y, z, objectType, and objectID)
    /// </summary>
    /// <param name="data"></param>
    public abstract void OnSave(Dictionary<string, object> data);

    /// <summary>
    /// Called on destruction of the world object - either a destroy event or on culling. Important to differentiate.
    /// </summary>
    /// <param name="cull"></param>
    public virtual void OnDestroy(bool cull, WorldObject world, ulong byObject) {
    }

}
