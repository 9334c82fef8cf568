using UnityEngine;
using UnityEngine.Events;
using Valve.VR.InteractionSystem;
using Zenject;

/// <summary>
/// The VR placing tool. Taking it opens the hand's build bar; choosing an item there starts
/// placement through the hand's PlacementSystem, which aims along the hand and sends the same
/// build requests as the flat-screen player. Placement ends when the items run out
/// (PlacementSystem calls PlacementOver through the hand) or the menu button cancels it, and the
/// build bar opens again for the next choice. While placing, the tool keeps the menu button.
/// </summary>
[ToolType(eVRTool.Placer)]
[SettingsAttribute(typeof(PlacingTool.Settings))]
public class PlacingTool : MonoBehaviour, IVRTool, BuildAnim.ISelectionCallback
{
    [System.Serializable]
    public class Settings : IToolSettings
    {
        [Header("Summon tool variables")]
        public GameObject prefab;

        public GameObject GetPrefab()
        {
            return prefab;
        }
    }

    public UnityEvent onAttach, onPlacingStart, onPlacingEnd;

    private Settings settings;
    private VRPlayerInteraction.HandVRStateInfo handInfo;
    private bool placing;

    [Inject]
    public void Inject(Settings settings)
    {
        this.settings = settings;
    }

    public void Attach(VRPlayerInteraction.HandVRStateInfo hand)
    {
        handInfo = hand;
        handInfo.hand.TriggerHapticPulse(1200);
        if (onAttach != null) onAttach.Invoke();
        OpenBuildBar();
    }

    public void Detach()
    {
        if (placing)
        {
            StopPlacing();
        }
        if (handInfo.buildBar != null)
        {
            handInfo.buildBar.SetCallback(null);
            handInfo.buildBar.Hide();
        }
        handInfo.highlights.ClearHighlighted();
        handInfo.inputOutput.Clear(true);
    }

    private void OpenBuildBar()
    {
        if (handInfo.buildBar != null)
        {
            handInfo.buildBar.SetCallback(this);
            handInfo.SetupBuildBar();
        }
    }

    /// <summary>
    /// Called by the build bar with the chosen item and, in VR, the ghost dragged out of it.
    /// </summary>
    public void SetBuildItem(Item item, GameObject uiObject)
    {
        if (item == null || handInfo == null)
        {
            return;
        }
        if (placing)
        {
            StopPlacing();
        }
        handInfo.currentItem = item;
        handInfo.selectedGhost = uiObject;
        handInfo.placementSystem.PlacingSetup(item);
        placing = true;
        if (onPlacingStart != null) onPlacingStart.Invoke();
        // Hiding the bar is what hands over a dragged ghost, so this returns at once when the bar
        // is already hiding.
        handInfo.buildBar.Hide();
    }

    public void HandAttachedUpdate(Hand hand)
    {
        if (!placing)
        {
            return;
        }
        if (handInfo.CancelActionDown())
        {
            PlacementOver();
            return;
        }
        handInfo.placementSystem.PlacingUpdate();
    }

    /// <summary>
    /// Ends placement and opens the build bar again. Sent by the hand when the placed item runs out.
    /// </summary>
    public void PlacementOver()
    {
        if (!placing)
        {
            return;
        }
        StopPlacing();
        OpenBuildBar();
    }

    private void StopPlacing()
    {
        placing = false;
        handInfo.placementSystem.PlacingCleanup();
        if (handInfo.selectedGhost != null)
        {
            Destroy(handInfo.selectedGhost);
            handInfo.selectedGhost = null;
        }
        handInfo.currentItem = null;
        if (onPlacingEnd != null) onPlacingEnd.Invoke();
    }

    public bool CapturingMenuButton()
    {
        return placing;
    }
}
