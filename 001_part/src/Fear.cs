/*
 * Tracks a pet's fear level, with the tuning values held in FearParameters. Fear is loaded from
 * and saved to the object's data, together with the ID of one object to ignore. Update lowers fear
 * each call and, at each fearCheckInterval, scans the sensed objects. The scan raises fear to the
 * highest scariness of any sensed Scary object other than the ignored one, and then subtracts
 * friendsModifierValue when enough pets are nearby.
 */
using System.Collections.Generic;
using UnityEngine;

public class FearParameters : ScriptableObject
{
    public float fearDecreasePerMinute;

    public float fearCheckInterval;

    [Tooltip("Number of friends required to trigger fear modifier")]
    public int numFriendsForFriendModifier;

    [Tooltip("Constant fear modifier value when enough friends are nearby")]
    public float friendsModifierValue;
}

[DataDefinition(typeof(FearParameters))]
public class Fear : WorldObjectProperty, IUpdateRequester
{
    private FearParameters parameters;

    private PetBrain pet;

    [Debug]
    private float _fear = 0f;

    /// <summary>
    /// ID of one object whose Scary property the scan skips; it is saved with the fear value.
    /// </summary>
    private ulong ignoring;

    private const string fearKey = "fear_fear";

    private const string ignoringKey = "fear_ignoring";

    /// <summary>
    /// Holds the last non-ignored Scary object found in the most recent scan.
    /// </summary>
    public WorldObject scariest;

    private float lastCheck;

    public Fear(ScriptableObject parameters)
    {
        this.parameters = parameters as FearParameters;
    }

    public virtual float fear
    {
        get
        {
            return _fear;
        }
        set
        {
            _fear = value;
        }
    }

    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {
        pet = world as PetBrain;
        fear = WorldObject.sGetDataOrDefault(data, "fear_fear", 0f);
        ignoring = WorldObject.sGetDataOrDefault(data, "fear_ignoring", 0uL);
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        data["fear_fear"] = fear;
        data["fear_ignoring"] = ignoring;
    }

    public void SetFearIgnoring(WorldObject ignoring)
    {
        this.ignoring = ignoring.GetID();
    }

    public void Update(float dt)
    {
        // A decay step can push fear below zero; the next call sets it back to 0.
        if (fear > 0f)
        {
            // 0.01666 is about 1/60, so a per-minute rate is spread across dt; for example, a rate
            // of 6 with dt 1 lowers fear by about 0.1.
            fear -= parameters.fearDecreasePerMinute * 0.01666f * dt;
        }
        else
        {
            fear = 0f;
        }
        // The sensing scan runs only after fearCheckInterval has passed on the manager's clock
        // since the last scan.
        if (!(pet.manager.time > lastCheck + parameters.fearCheckInterval))
        {
            return;
        }
        lastCheck = pet.manager.time;
        WorldObject[] sensed = pet.GetSensed();
        int num = 0;
        for (int i = 0; i < sensed.Length; i++)
        {
            if (sensed[i] == null)
            {
                // The sensed array is read up to its first null entry.
                break;
            }
            if (sensed[i] is PetBrain)
            {
                num++;
            }
            if (sensed[i].GetProperty<Scary>() is Scary scary && sensed[i].GetID() != ignoring)
            {
                // Keeps the highest fear, so a sensed object that is less scary than the current
                // fear cannot lower it.
                fear = ((scary.scariness > fear) ? scary.scariness : fear);
                scariest = sensed[i];
            }
        }
        if (num >= parameters.numFriendsForFriendModifier)
        {
            // Applied once per scan, not every Update; this can take fear below zero until the
            // next decay step sets it back to 0.
            fear -= parameters.friendsModifierValue;
        }
    }
}
