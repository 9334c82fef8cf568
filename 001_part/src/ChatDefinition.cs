/*
 * Dialogue asset whose per-line arrays give the speaker, localization term, panel set and
 * animation for each line.
 */
using UnityEngine;

public class ChatDefinition : ScriptableObject
{
    public int id;
    public string title;
    public CharacterDefinition[] characters;
    [I2.Loc.TermsPopup]
    public string[] texts;
    public int[] setIDs;
    public string[] anims;
}
