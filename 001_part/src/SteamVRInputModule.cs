using System.Collections.Generic;
using UnityEngine.EventSystems;

/// <summary>
/// The VR UI input module, added to the EventSystem once the hands' UI lasers exist: each frame
/// every WorldPointer in m_trackedControllers2 raycasts the world-space canvases and sends hover,
/// press and click events for its hand.
/// </summary>
public class SteamVRInputModule : BaseInputModule
{
    public WorldPointer[] m_trackedControllers2 = new WorldPointer[0];

    private readonly List<RaycastResult> raycastResults = new List<RaycastResult>();

    public override bool ShouldActivateModule()
    {
        return base.ShouldActivateModule() && m_trackedControllers2 != null && m_trackedControllers2.Length > 0;
    }

    public override bool IsPointerOverGameObject(int pointerId)
    {
        if (m_trackedControllers2 == null)
        {
            return false;
        }
        for (int i = 0; i < m_trackedControllers2.Length; i++)
        {
            if (m_trackedControllers2[i] != null && m_trackedControllers2[i].currentTarget != null)
            {
                return true;
            }
        }
        return false;
    }

    public override void Process()
    {
        if (m_trackedControllers2 == null)
        {
            return;
        }
        for (int i = 0; i < m_trackedControllers2.Length; i++)
        {
            if (m_trackedControllers2[i] != null)
            {
                m_trackedControllers2[i].Process(raycastResults);
            }
        }
    }

    public override void DeactivateModule()
    {
        // Hovers are let go when another module takes over.
        if (m_trackedControllers2 == null)
        {
            return;
        }
        for (int i = 0; i < m_trackedControllers2.Length; i++)
        {
            if (m_trackedControllers2[i] != null && m_trackedControllers2[i].eventData != null)
            {
                UIPointerRouting.HandleEnterExit(m_trackedControllers2[i].eventData, null);
            }
        }
    }
}
