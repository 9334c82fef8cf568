/*
 * Spawns item drops around a world object when it is destroyed, using a DropOnDestroyParameters
 * asset. OnDestroy skips culls, and skips player-built objects if dropIfPlayerBuilt is off. It
 * then rolls dropChance and scatters free items within dropRadius at ground level.
 */
using System.Collections.Generic;
using UnityEngine;

public class DropOnDestroyParameters : ScriptableObject
{
    public float dropChance;
    public float dropRadius;
    public int dropNumber;
    public Item dropItem;
    public bool dropIfPlayerBuilt = true;
}

[DataDefinition(typeof(DropOnDestroyParameters))]
public class DropOnDestroy : WorldObjectProperty
{
    readonly DropOnDestroyParameters parameters;
    public DropOnDestroy(ScriptableObject parameters)
    {
        // This is a direct cast, so any other ScriptableObject type throws here.
        this.parameters = (DropOnDestroyParameters)parameters;
    }

    public override void OnBuild(Dictionary<string, object> data, WorldObject world)
    {
        
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        
    }

    public override void OnDestroy(bool cull, WorldObject world, ulong byObject)
    {
        if (cull)
            return;

        if (parameters.dropIfPlayerBuilt || !world.builtByPlayer)
        {
            if (world.manager.NextFloat() < parameters.dropChance)
            {
                int number = world.manager.random.Next(parameters.dropNumber);

                // The loop runs number + 1 times, so at least one item drops whenever the chance
                // roll passes.
                for (int i = 0; i <= number; i++)
                {
                    var pos = world.GetPos() + parameters.dropRadius * v3.random(world.manager.random);
                    // Each drop sits 0.3 above the terrain height at its point. SetStartingPos is
                    // then given the destroyed object's position.
                    pos.y = TetraConstruct.HeightFuncSafe(pos) + 0.3f;

                    world.manager.AddNewFreeObject(parameters.dropItem.type, pos, quat.identity).
                        SetStartingPos(world.GetPos());
                }
            }
        }
    }
}
