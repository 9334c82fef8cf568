using I2.Loc;
using UnityEngine;

public class CompanyLevel : ScriptableObject
{
    public int id;
    public string title;
    /// <summary>
    /// Shows the I2 term picker, so displayName holds a localization term rather than shown text.
    /// </summary>
    [TermsPopup("")]
    public string displayName;

    // Dialog shown for level completion
    public string[] onFinishTexts;

    public Achievement[] unlockAchievements;

    /*
     * Commands:
     * - give;<item count>;<item name>;...
     * - despawn;<region>;<spawner ID>;...
     * - spawn;<region>;<spawner ID>;...
     * - event;<event name>;...
     */
    public string onComplete;

    public CompanyLevel nextLevel;
    public bool showPetCombos;

    public ReferenceInfo[] notifications;
}
