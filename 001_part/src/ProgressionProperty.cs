/*
 * World object property bound to ProgressionPropertyParameters; its constructor ignores the
 * parameters and its build and save hooks do nothing.
 */
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(ProgressionPropertyParameters))]
public class ProgressionProperty : WorldObjectProperty
{
    public ProgressionProperty(ScriptableObject parameters) {
    }

    public override void OnBuild(Dictionary<string, object> data, WorldObject world) {
        return;
    }

    public override void OnSave(Dictionary<string, object> data) {
        return;
    }
}
