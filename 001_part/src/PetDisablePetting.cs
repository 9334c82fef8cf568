/*
 * A pet property with no parameters or saved state that turns off the pet's CanPet view toggle
 * when the pet is built.
 */
using System.Collections.Generic;
using UnityEngine;

public class PetDisablePettingParameters : ScriptableObject
{
}

public class PetDisablePetting : WorldObjectProperty
{
    public override void OnBuild(Dictionary<string, object> save, WorldObject o)
    {
        PetBrain p = o as PetBrain;
        p.SetToggle(PetViewer.ViewToggles.CanPet, false);
    }

    public override void OnSave(Dictionary<string, object> save)
    {
    }
}
