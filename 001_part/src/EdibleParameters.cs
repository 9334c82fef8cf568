/*
 * Gives a world object a tastiness value read from EdibleParameters. If the owning world object
 * implements IEdibleModifier, each read passes the value through its EdibleChange.
 */
using System.Collections.Generic;
using UnityEngine;

public class EdibleParameters : ScriptableObject
{
    public float tastiness;
}

[DataDefinition(typeof(EdibleParameters))]
public class Edible : WorldObjectProperty
{
    float _tastiness;
    public float tastiness
    {
        get
        {
            return modifier != null ? modifier.EdibleChange(_tastiness) : _tastiness;
        }
    }

    IEdibleModifier modifier;

    public Edible(ScriptableObject parameters)
    {
        var edibleParameters = parameters as EdibleParameters;

        _tastiness = edibleParameters.tastiness;
    }
    
    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {
        // modifier is null before OnBuild runs or when the world object does not implement the
        // interface. In that case the raw tastiness is returned unchanged.
        modifier = world as IEdibleModifier;
    }
    
    public override void OnSave(Dictionary<string, object> data)
    {
        
    }
}
