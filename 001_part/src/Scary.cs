/*
 * World object property that carries only a scariness value copied from its ScaryParameters asset.
 * It saves and restores nothing.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(ScaryParameters))]
public class Scary : WorldObjectProperty
{
    public float scariness;

    public Scary(ScriptableObject parameters)
    {
        ScaryParameters param = parameters as ScaryParameters;

        scariness = param.scariness;
    }
    
    public override void OnSave(Dictionary<string, object> data)
    {
    }

    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {
    }
}
