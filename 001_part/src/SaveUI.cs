/*
 * UI entry for one save slot. Refill copies saveName into the displayed text.
 */
using UnityEngine;
using Zenject;
using UnityEngine.UI;

public class SaveUI : MonoBehaviour
{
    public MainMenu mainMenu;
    public Text saveNameText;

    public bool newSave;
    public string saveName;

    public void Refill()
    {
        saveNameText.text = saveName;
    }

    public void Load()
    {
        
    }

    public void Delete()
    {
        
    }
}
