using UnityEngine;

/// <summary>
/// Marks the scene's shared tooltip: placed on the tooltip (or its text), it publishes the
/// TooltipInfo above it as TooltipText.tooltip, which SimpleItemTooltip reads. tooltip is null
/// while no tooltip exists.
/// </summary>
public class TooltipText : MonoBehaviour
{
    public static TooltipInfo tooltip;

    private TooltipInfo published;

    private void Awake()
    {
        published = GetComponentInParent<TooltipInfo>();
        tooltip = published;
    }

    private void OnDestroy()
    {
        if (tooltip == published)
        {
            tooltip = null;
        }
    }
}
