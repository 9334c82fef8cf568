using UnityEngine;
using UnityEngine.UI;
using Zenject;

/// <summary>
/// Shows on its Image the icon that the control system gives for controlType, e.g. the key bound
/// to Place. The icon follows a change of controlType or of the bindings.
/// </summary>
[RequireComponent(typeof(Image))]
public class ControlTypeImageMapper : MonoBehaviour
{
    public ControlType controlType;

    private IControlSystem controlSystem;
    private Image image;

    [Inject]
    public void Inject(IControlSystem controlSystem)
    {
        this.controlSystem = controlSystem;
    }

    private void Awake()
    {
        image = GetComponent<Image>();
    }

    private void LateUpdate()
    {
        if (controlSystem == null || image == null)
        {
            return;
        }
        Sprite sprite = controlSystem.GetImage(controlType);
        if (image.sprite != sprite)
        {
            image.sprite = sprite;
        }
    }
}
