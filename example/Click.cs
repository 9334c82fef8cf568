// The start's `click PATH` input line: a click delivered to a UI element, as the EventSystem delivers a
// pointer click, for buttons whose listeners the code adds itself (save rows, key remap rows, hats).
//   click PATH    PATH is '/'-separated names read upwards from the clicked object (its own name last);
//                 a segment that is a number N stands for the N-th child of its parent. The first active
//                 Selectable whose hierarchy ends with PATH gets OnPointerClick (a Button's onClick, a
//                 Toggle flips), only if it is interactable, as a real click.
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Start
{
    static void Click(string path)
    {
        string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (Selectable s in Object.FindObjectsOfType<Selectable>())
        {
            if (!s.isActiveAndEnabled || !PathEndsWith(s.transform, segments)) continue;
            foreach (IPointerClickHandler h in s.GetComponents<IPointerClickHandler>())
                h.OnPointerClick(new PointerEventData(EventSystem.current));
            return;
        }
        Debug.LogError("[START] Nothing active to click at " + path);
    }

    static bool PathEndsWith(Transform t, string[] segments)
    {
        for (int i = segments.Length - 1; i >= 0; i--, t = t.parent)
        {
            if (t == null) return false;
            bool index = int.TryParse(segments[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n);
            if (index ? t.parent == null || t.GetSiblingIndex() != n : t.name != segments[i]) return false;
        }
        return true;
    }
}
