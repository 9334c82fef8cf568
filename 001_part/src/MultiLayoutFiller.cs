/*
 * Places UI children into a sequence of layout transforms, filling each one to its maxContents
 * before moving on to the next. FinalizeLayout pads the partly filled layout with blank elements
 * of the given width.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MultiLayoutFiller : MonoBehaviour
{
    [System.Serializable]
    public struct LayoutPair
    {
        public Transform layout;
        public int maxContents;
    }

    public List<LayoutPair> pairs;
    /// <summary>
    /// Number of items placed since the last Clear; it selects which layout the next item goes to.
    /// </summary>
    private int index;

    public int width;

    /// <summary>
    /// Returns the max number of items in this multi layout.
    /// </summary>
    /// <returns></returns>
    public int GetAvailableSize()
    {
        int max = 0;
        for (int i = 0; i < pairs.Count; i++)
        {
            max += pairs[i].maxContents;
        }
        return max;
    }

    public void Clear()
    {
        for (int i = 0; i < pairs.Count; i++)
        {
            for (int j = 0; j < pairs[i].layout.childCount; j++)
            {
                // Unity's Destroy is deferred to the end of the frame, so childCount does not
                // shrink while this loop runs.
                Destroy(pairs[i].layout.GetChild(j).gameObject);
            }
        }
        index = 0;
    }

    public void AddItem(RectTransform child)
    {
        int currentIndex = index;
        for (int i = 0; i < pairs.Count; i++)
        {
            // Subtracts capacities until the index goes negative; e.g. capacities 3 and 4 with
            // index 5 give 5 - 3 = 2, then 2 - 4 = -2, so the child goes into the second layout.
            currentIndex -= pairs[i].maxContents;
            if (currentIndex < 0)
            {
                child.SetParent(pairs[i].layout, false);
                index++;
                return;
            }
        }
        // Items beyond the total capacity are destroyed instead of placed.
        Destroy(child.gameObject);
    }

    public void FinalizeLayout()
    {
        int currentIndex = index;
        for (int i = 0; i < pairs.Count; i++)
        {
            currentIndex -= pairs[i].maxContents;
            if (currentIndex < 0)
            {
                // Free slots left in the current layout; e.g. capacities 3 and 4 with index 5 give
                // two blanks in the second layout. Later layouts get no padding, and a full layout
                // set gets none.
                int remaining = -currentIndex;
                for (int j = 0; j < remaining; j++)
                {
                    GameObject blank = new GameObject();
                    blank.AddComponent<LayoutElement>();

                    blank.GetComponent<LayoutElement>().preferredWidth = width;

                    blank.transform.SetParent(pairs[i].layout, false);
                }
                return;
            }
        }
    }
}
