/*
 * Reacts to heard sounds by looking up the sound type in a parameters asset and pushing a fear or
 * investigate action onto the owning pet. The sounds and responses arrays are parallel: the
 * response at index i applies to the sound at index i, so responses needs an entry for each index
 * of sounds. Every matching index is acted on, so one sound can trigger several responses. OnBuild
 * must run before NewSoundHeard, since it supplies the pet whose properties provide the actions.
 */
using System.Collections.Generic;
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PetSoundResponseParameters : ScriptableObject
{
    public HearingSense.SoundType[] sounds;
    public PetSoundResponse.Response[] responses;
    public int investigatePriority = 6;
}

[DataDefinition(typeof(PetSoundResponseParameters))]
public class PetSoundResponse : WorldObjectProperty, IHearingRequester
{
    public enum Response
    {
        Fear, Investigate
    }

    private PetSoundResponseParameters parameters;
    private PetBrain pet;

    public PetSoundResponse(ScriptableObject parameters) {
        this.parameters = parameters as PetSoundResponseParameters;
    }

    public override void OnBuild(Dictionary<string, object> keys, WorldObject onObject) {
        pet = onObject as PetBrain;
    }

    public override void OnSave(Dictionary<string, object> keys) {

    }

    public void NewSoundHeard(HearingSense.SoundType type, v3 pos, float volume) {
        for (int i = 0; i < parameters.sounds.Length; i++) {
            if (parameters.sounds[i] == type) {
                switch (parameters.responses[i]) {
                    // Every property of the pet that implements IFearResponse is asked, and each
                    // non-null action it returns is added with that property's own priority.
                    case Response.Fear:
                        int propertyLength = pet.properties.Count;
                        for (int j = 0; j < propertyLength; j++) {
                            IFearResponse fearResponse = pet.properties[j] as IFearResponse;
                            var response = fearResponse?.GetResponse(pos);
                            if (fearResponse != null && response != null) {
                                pet.AddAndClearStack(response, false, false, fearResponse.GetPriority(), "Fear");
                            }
                        }
                        break;
                    case Response.Investigate:
                        // A single property found by interface supplies the action, and nothing is
                        // added when the pet has none.
                        IInvestigateResponse investigate = pet.GetPropertyWithInterface<IInvestigateResponse>() as IInvestigateResponse;
                        if (investigate != null) {
                            pet.AddAndClearStack(investigate.GetResponse(pos), false, true, investigate.InvestigatePriority(), "Investigate");
                        }

                        break;
                }
            }

        }
    }
}
