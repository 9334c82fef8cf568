using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the UI raycasters that pointer input goes through, so they can be switched off while the
/// menus are driven by buttons (the pointer then can't change what is hovered) and on again when
/// the mouse moves. Raycasters register themselves with RegisterRaycaster.
/// </summary>
public static class RaycastRegistrar
{
    static readonly List<Behaviour> raycasters = new List<Behaviour>();

    public static void RegisterRaycaster(Behaviour raycaster)
    {
        if (raycaster != null && !raycasters.Contains(raycaster))
        {
            raycasters.Add(raycaster);
        }
    }

    public static void UnregisterRaycaster(Behaviour raycaster)
    {
        raycasters.Remove(raycaster);
    }

    public static void DisableRegisteredRaycasters()
    {
        SetEnabled(false);
    }

    public static void EnableRegisteredRaycasters()
    {
        SetEnabled(true);
    }

    static void SetEnabled(bool enabled)
    {
        // Raycasters destroyed since they registered are dropped here.
        raycasters.RemoveAll(r => r == null);
        for (int i = 0; i < raycasters.Count; i++)
        {
            raycasters[i].enabled = enabled;
        }
    }
}
