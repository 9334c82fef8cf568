/*
 * Declares an empty parameters asset and a world-object property whose constructor, build hook and
 * save hook all do nothing, so it holds no state.
 */
using System.Collections.Generic;
using UnityEngine;

public class MightPetPropertyParameters : ScriptableObject
{
}

[DataDefinition(typeof(MightPetPropertyParameters))]
public class MightPetProperty : WorldObjectProperty
{
    public MightPetProperty(ScriptableObject parameters)
    {
    }

    public override void OnBuild(Dictionary<string, System.Object> save, WorldObject pet)
    {
    }

    public override void OnSave(Dictionary<string, System.Object> save)
    {
    }
}
