/*
 * Asset describing one smelting recipe: input items and counts, output items and counts, the
 * buildings allowed to run it, a chain number and a time. OutputFor and SmeltRequired find an item
 * by index in the parallel arrays and return the count paired with it. WillConflict tests whether
 * two recipes clash. The static Search narrows the recipes to those shared by every input stack
 * and allowed in the given smelter, reusing one static list between calls.
 */
using System.Collections.Generic;
using UnityEngine;

public class SmeltPair : ScriptableObject
{
    public int id;

    public string title;

    public Item[] inputs;
    /// <summary>
    /// inputCounts runs parallel to inputs: inputCounts[i] is the amount of inputs[i]. outputCounts
    /// pairs with outputs the same way.
    /// </summary>
    public int[] inputCounts;

    public Item[] outputs;
    public int[] outputCounts;

    public Item[] validSmeltBuilding;

    public int smeltChainNum;

    public float smeltTime;

    public int OutputFor(Item item)
    {
        for (int i = 0; i < outputs.Length; i++)
        {
            // Matches by reference, while SmeltRequired compares item types. The first match is
            // returned, or 0 if the item is absent.
            if (outputs[i] == item)
                return outputCounts[i];
        }

        return 0;
    }

    public int SmeltRequired(Item item)
    {
        for (int i = 0; i < inputs.Length; i++)
        {
            if (inputs[i].type == item.type)
                return inputCounts[i];
        }

        return 0;
    }

    /// <summary>
    /// Two recipes conflict only when all three hold: they share at least one building, every input
    /// of this recipe also appears among the other's inputs, and their chain numbers are equal. The
    /// test runs one way, so the other recipe may have extra inputs.
    /// </summary>
    public bool WillConflict(SmeltPair otherPair)
    {
        bool sharesBuilding = false;

        for (int i = 0; i < validSmeltBuilding.Length; i++)
        {
            var otherBuildings = otherPair.validSmeltBuilding;
            
            for (int j = 0; j < otherBuildings.Length; j++)
            {
                // The scan continues after a match. The result is true if any pair of buildings is
                // equal.
                sharesBuilding |= validSmeltBuilding[i] == otherBuildings[j];
            }
        }
        
        if (!sharesBuilding)
            return false;
        
        for (int i = 0; i < inputs.Length; i++)
        {
            bool hasCommonInput = false;
            
            for (int j = 0; j < otherPair.inputs.Length; j++)
            {
                if (inputs[i] == otherPair.inputs[j])
                {
                    hasCommonInput = true;
                    break;
                }
            }
            if (!hasCommonInput)
                return false;
        }
        
        if (smeltChainNum != otherPair.smeltChainNum)
            return false;
        
        return true;
    }

    /// <summary>
    /// Shared result buffer. Search clears and refills it on every call, so a list returned earlier
    /// is overwritten by the next Search.
    /// </summary>
    [System.NonSerialized]
    private static List<SmeltPair> _commonSmelts;

    public static List<SmeltPair> Search(List<ItemStack> inputs, Item smelter)
    {
        if (_commonSmelts == null)
            _commonSmelts = new List<SmeltPair>(5);
        
        _commonSmelts.Clear();

        // The first non-null input fills the candidate set with its smeltsInto. Each later input
        // keeps only the recipes it also lists, which gives the intersection. Stacks with no item
        // are skipped, and if no stack has an item the result is empty.
        bool seenInput = false;

        for (int i = 0; i < inputs.Count; i++)
        {
            var item = inputs[i].item.item;

            if (item != null)
            {
                if (!seenInput)
                {
                    seenInput = true;
                    // Example: item A smelts into {P, Q} and item B into {Q, R}. After both, only
                    // Q remains.
                    _commonSmelts.AddRange(item.smeltsInto);
                }
                else
                {
                    var c = item.smeltsInto;
                    
                    for (int j = 0; j < _commonSmelts.Count; j++)
                    {
                        if (!c.Contains(_commonSmelts[j]))
                        {
                            _commonSmelts.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }
        }

        for (int i = 0; i < _commonSmelts.Count; i++)
        {
            var buildings = _commonSmelts[i].validSmeltBuilding;

            if (buildings != null)
            {
                // An empty building array lets any smelter run the recipe. A null array also
                // leaves the recipe in place, because the whole check is skipped.
                bool validBuilding = buildings.Length == 0;

                for (int j = 0; j < buildings.Length; j++)
                {
                    if (buildings[j].type == smelter.type)
                    {
                        validBuilding = true;
                        break;
                    }
                }

                if (!validBuilding)
                {
                    // After a removal, i steps back so the next recipe is not skipped.
                    _commonSmelts.RemoveAt(i);
                    i--;
                }
            }
        }
        
        return _commonSmelts;
    }
}
