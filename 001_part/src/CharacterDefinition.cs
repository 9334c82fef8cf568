/*
 * Unity data asset holding a character's id, title, sprite, model, talking audio and name.
 */
using UnityEngine;

public class CharacterDefinition : ScriptableObject {
    public int id;
    public string title;
    public Sprite sprite;
    public GameObject model;
    public AudioGroup talking;
    /// <summary>
    /// The inspector picks a localization term for this field rather than literal text.
    /// </summary>
    [I2.Loc.TermsPopup]
    public string displayName;
}
