/*
 * Fills a scrolling list of research entries from a list of nodes. Existing child objects are
 * reused, and new ones are instantiated only when there are more nodes than children. Each entry
 * gets its node and listener, then explicit navigation: up and down to its neighbours, right to
 * rightSelection. Surplus children are hidden. The first and last entries come back through out
 * parameters, and the first one becomes the initial selection.
 */
using System;
using System.Collections.Generic;
using CydaRo.UItilities;
using UnityEngine;
using UnityEngine.UI;
using static Unity.Mathematics.math;

public class ResearchPicker : MonoBehaviour
{
    public ScrollRect scroll;
    public Transform researchList;
    public GameObject researchPrefab;

    public void Refill(List<ResearchNode> nodes, Action<ResearchNode> listener, Selectable rightSelection, out Selectable first, out Selectable last)
    {
        first = null;
        last = null;

        for (int i = 0; i < nodes.Count; i++)
        {
            GameObject obj;
            
            if (i >= researchList.childCount)
            {
                obj = Instantiate(researchPrefab, researchList, false);
                
                // KeepInScrollView is added only at the moment an entry is created here.
                obj.AddComponent<KeepInScrollView>().target = scroll;
            }
            else
            {
                obj = researchList.GetChild(i).gameObject;
                
                researchList.GetChild(i).gameObject.SetActive(true);
            }

            obj.GetComponent<ResearchDisplay>().SetResearch(nodes[i], listener);

            if (i == 0)
            {
                first = obj.GetComponent<Selectable>();
            }

            if (i == nodes.Count - 1)
            {
                last = obj.GetComponent<Selectable>();
            }
        }

        // This loop runs after the first loop, so every neighbouring child already exists. The
        // ends are clamped: entry 0 navigates up to itself and the last entry navigates down to
        // itself. With 3 nodes, entry 2 gets up = 1 and down = 2.
        for (int i = 0; i < nodes.Count; i++)
        {
            var upSelectable = researchList.GetChild(max(0, i - 1)).GetComponent<Selectable>();
            var downSelectable = researchList.GetChild(min(i + 1, nodes.Count - 1)).GetComponent<Selectable>();
            var thisSelectable = researchList.GetChild(i).GetComponent<Selectable>();

            var navigation = thisSelectable.navigation;
            
            navigation.mode = Navigation.Mode.Explicit;

            navigation.selectOnDown = downSelectable;
            navigation.selectOnUp = upSelectable;
            navigation.selectOnRight = rightSelection;

            thisSelectable.navigation = navigation;
        }

        // Children past nodes.Count stay in the hierarchy for later reuse but are deactivated.
        for (int i = nodes.Count; i < researchList.childCount; i++)
        {
            researchList.GetChild(i).gameObject.SetActive(false);
        }

        // With an empty node list, first stays null and no selection is made.
        if (first != null)
        {
            EventSystemManualSelectionOverride.SetFirstSelection(first.gameObject, true);
        }
    }
}
