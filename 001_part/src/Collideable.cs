/*
 * Declares an empty parameter asset and a world object property tied to it through DataDefinition,
 * whose constructor, save and build hooks all do nothing.
 */
using UnityEngine;
using System.Collections.Generic;

public class CollideableParameters : ScriptableObject
{
}

[DataDefinition(typeof(CollideableParameters))]
public class Collideable : WorldObjectProperty
{
    public Collideable(ScriptableObject parameters)
    {}

    public override void OnSave(Dictionary<string, object> data)
    {}

    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {}
}
