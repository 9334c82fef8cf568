/*
 * Extension methods set explicit UI navigation on a Selectable and fetch an existing component or
 * add one.
 */
using UnityEngine;
using UnityEngine.UI;

public static class UIHelperStatic
{
    public static void SetExplicitNav(this Selectable target, Selectable up, Selectable down, Selectable left, Selectable right)
    {
        // Navigation is a struct, so it is edited as a local copy and then assigned back; changes
        // to the copy alone would not reach the Selectable.
        var nav = target.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnUp = up;
        nav.selectOnDown = down;
        nav.selectOnLeft = left;
        nav.selectOnRight = right;
        target.navigation = nav;
    }

    public static T GetOrNewComponent<T>(this GameObject gameObject) where T : MonoBehaviour
    {
        T comp = gameObject.GetComponent<T>();
        if(comp != null)
        {
            return comp;
        }
        return gameObject.AddComponent<T>();
    }
}
