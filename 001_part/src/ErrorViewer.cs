/*
 * Shows an error message with a glow, either alone or with an item's icon and name. HideError only
 * cools the glow; the text and item visibility stay as last set.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class ErrorViewer : MonoBehaviour
{
    public GlowAnim glow;

    public TextMeshProUGUI errorText;
    public Image errorItem;
    public TextMeshProUGUI errorItemTitle;

    public void ShowError(string text)
    {
        glow.SetGlow();

        // Hides any item left over from an earlier item error.
        errorItem.gameObject.SetActive(false);
        errorItemTitle.gameObject.SetActive(false);

        errorText.text = text;
    }

    public void ShowError(string text, Item item)
    {
        glow.SetGlow();

        errorText.text = text;

        errorItem.gameObject.SetActive(true);
        errorItemTitle.gameObject.SetActive(true);

        errorItem.sprite = item.uiTexture;
        errorItemTitle.text = item.displayName;

    }

    public void HideError()
    {
        glow.CoolGlow();
    }
}
