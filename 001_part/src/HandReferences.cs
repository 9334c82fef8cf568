/*
 * Holds the hand's UI help texts and can blank both of them at once.
 */
using UnityEngine;
using UnityEngine.UI;

public class HandReferences : MonoBehaviour
{
    public Text interactionButton1HelpText;

    public Text triggerHelpText;

    public void ClearAllHelpTexts()
    {
        interactionButton1HelpText.text = "";
        triggerHelpText.text = "";
    }
}
