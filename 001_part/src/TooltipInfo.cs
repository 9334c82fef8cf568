using UnityEngine;

/// <summary>
/// The shared tooltip panel. SimpleItemTooltip writes its Text child, shows it through the
/// Animator's "Visible" bool and moves it under the mouse, converting through tooltipCamera when
/// the tooltip sits on a camera-space canvas (null means screen space).
/// </summary>
[RequireComponent(typeof(Animator))]
public class TooltipInfo : MonoBehaviour
{
    public Camera tooltipCamera;
}
