/*
 * Analyses an item's whole recipe tree. RawItemCostCalc supplies raw costs, and the constructor
 * recurses into each ingredient to total construction time and find the slowest chain. A static
 * set of items under analysis stops recursion around recipe loops. Ingredients that are null or
 * loop are skipped.
 */
using System.Collections.Generic;
using UnityEngine;
public class ItemAnalysis
{
    public List<ItemDatabase.RawItemTuple> rawCosts;
    public List<float> rawItemCoinValues;
    public List<ItemDatabase.RawItemTuple> parentValueMultipliers;
    public float maxConstructionTime;
    public float totalConstructionTime;

    private static HashSet<Item> inProgress = new HashSet<Item>();

    public ItemAnalysis(Item item)
    {
        if(item.smeltIngredients == null)
        {
            return;
        }

        rawCosts = ItemDatabase.singleton.RawItemCostCalc(item);
        float maxTime = 0f;

        Item[] ingredients = item.smeltIngredients;
        List<ItemAnalysis> childAnalysises = new List<ItemAnalysis>();

        int[] smeltCounts = item.smeltCounts;

        // The set holds only the current chain of ancestors, since each item leaves it after its
        // ingredients. An ingredient reached by two branches is therefore analysed twice rather
        // than treated as a loop.
        inProgress.Add(item);
        for(int i = 0;i < ingredients.Length; i++)
        {
            if(ingredients[i] == null)
            {
                childAnalysises.Add(null);
                continue;
            }
            if(inProgress.Contains(ingredients[i]))
            {
                Debug.Log("Looping smelt pair for item " + item.title + " with ingredient " + ingredients[i].title);
                childAnalysises.Add(null);
                continue;
            }
            try
            {
                childAnalysises.Add(new ItemAnalysis(ingredients[i]));
            }
            catch(System.StackOverflowException )
            {
                Debug.Log("Looping smelt pair for item " + item.title + " with ingredient " + ingredients[i].title);
                childAnalysises.Add(null);
            }

        }
        inProgress.Remove(item);

        // The total adds each child total times its count; the max adds the item's own time to the
        // largest count-weighted child max. smeltTime 5 with A ×2 (time 3) and B ×1 (time 4) gives
        // a total of 5 + 6 + 4 = 15 and a max of 5 + 6 = 11.
        totalConstructionTime = item.smeltTime;
        for(int i = 0;i < ingredients.Length; i++)
        {
            // childAnalysises holds null for null or looping ingredients, so its indices match
            // the ingredient indices.
            if(i >= childAnalysises.Count || childAnalysises[i] == null)
            {
                continue;
            }
            totalConstructionTime += childAnalysises[i].totalConstructionTime * smeltCounts[i];
            float maxChange = childAnalysises[i].maxConstructionTime * smeltCounts[i];
            maxTime = maxChange > maxTime ? maxChange : maxTime;
        }

        maxTime = item.smeltTime + maxTime;


        maxConstructionTime = maxTime;

        SmeltPair pair = item.smeltPair;
    }
}
