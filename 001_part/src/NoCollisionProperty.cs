/*
 * Declares an empty parameters asset and a world-object property whose constructor, save hook and
 * build hook are all empty, so it carries no data of its own.
 */
using System.Collections.Generic;
using UnityEngine;

public class NoCollisionParameters : ScriptableObject
{
}

[DataDefinition(typeof(NoCollisionParameters))]
public class NoCollision : WorldObjectProperty
{
    public NoCollision(ScriptableObject parameters)
    {
    }

    public override void OnSave(Dictionary<string, System.Object> data)
    {
    }

    public override void OnBuild(Dictionary<string, System.Object> data, WorldObject world)
    {
    }
}
