using UnityEngine;

// A tiny item database, installed as ItemDatabase.singleton, for the rules that look items up by
// type (inventory entries, recipes, saves). Ore and coal smelt into an ingot in the furnace; the
// factory makes gears from ingots once the gear research is bought.
sealed class TestDatabase
{
    public readonly Item ore, coal, ingot, gear, furnace, factory;
    public readonly SmeltPair smeltIngot, makeGear;
    public readonly ResearchNode gearResearch;

    public TestDatabase()
    {
        ore = NewItem(1, "ore");
        coal = NewItem(2, "coal");
        ingot = NewItem(3, "ingot");
        gear = NewItem(4, "gear");
        furnace = NewItem(10, "furnace");
        factory = NewItem(11, "factory");

        gearResearch = ScriptableObject.CreateInstance<ResearchNode>();
        gearResearch.id = 7;
        gearResearch.requirements = new ResearchNode[0];
        gear.requiredResearch = gearResearch;

        smeltIngot = NewPair(1, new[] { ore, coal }, new[] { 2, 1 }, ingot, 1, furnace);
        makeGear = NewPair(2, new[] { ingot }, new[] { 3 }, gear, 2, factory);

        var db = ScriptableObject.CreateInstance<ItemDatabase>();
        db.database = new[] { ore, coal, ingot, gear, furnace, factory }; // sorted by type
        db.smeltPairs = new[] { smeltIngot, makeGear };
        db.research = new[] { gearResearch };
        ItemDatabase.SetDatabase(db);
    }

    static Item NewItem(int type, string title)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.type = type;
        item.title = title;
        item.movementNode_connections = new InputOutputCollider.InputOutput[0];
        return item;
    }

    static SmeltPair NewPair(int id, Item[] inputs, int[] counts, Item output, int outputCount, Item building)
    {
        var pair = ScriptableObject.CreateInstance<SmeltPair>();
        pair.id = id;
        pair.inputs = inputs;
        pair.inputCounts = counts;
        pair.outputs = new[] { output };
        pair.outputCounts = new[] { outputCount };
        pair.validSmeltBuilding = new[] { building };
        pair.smeltTime = 2f;
        return pair;
    }
}
