/*
 * Computes a pet's overall happiness as the average of all its happiness-category properties.
 * OnBuild collects those categories from the owning PetBrain. Each Update shows or hides the pet
 * viewer's Happy toggle, depending on whether that average reaches 1.
 */
using System.Collections.Generic;
using UnityEngine;
using static PetViewer;

public class HappinessParameters : ScriptableObject
{
    
}

[DataDefinition(typeof(HappinessParameters))]
public class Happiness : WorldObjectProperty, IUpdateRequester
{
    private List<IHappinessCategory> categories;

    private HappinessParameters parameters;

    private PetBrain pet;
    
    public Happiness(ScriptableObject parameters)
    {
        this.parameters = parameters as HappinessParameters;
    }

    public float happiness
    {
        get
        {
            float val = 0f;
            for (int i = 0; i < categories.Count; i++)
            {
                val += categories[i].CurrentHappinessPercentage();
            }

            // With no categories, the division is 0/0, which gives NaN, and the threshold check
            // below is then false.
            return val / (float) categories.Count;
        }
    }

    public bool aboveBehaviorThreshold
    {
        get { return happiness >= 1f; }
    }
    
    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {
        // Assumes that the owning world object is a PetBrain.
        pet = world as PetBrain;

        categories = new List<IHappinessCategory>();

        for (int i = 0; i < pet.properties.Count; i++)
        {
            if (pet.properties[i] is IHappinessCategory)
            {
                categories.Add(pet.properties[i] as IHappinessCategory);
            }
        }
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        
    }

    public void Update(float dt)
    {
        // Does nothing while the pet has no current subscription.
        if (pet.GetCurrentSubscription() == null)
            return;

        pet.SetToggle(ViewToggles.Happy, aboveBehaviorThreshold);
    }
}
