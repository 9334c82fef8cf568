/*
 * Describes a tutorial or tip asset and decides whether it may start. Tips are checked against a
 * view subscription and per-save PlayerPrefs flags, while full tutorials are checked against a
 * PlayerSave's completion record and keys. Each CanStart overload returns false for the other
 * kind, since the first requires isTip and the second rejects it.
 */
using I2.Loc;
using UnityEngine;

[System.Serializable]
public class Tutorial : ScriptableObject
{
    public int id;
    public string title;
    public bool isTip;
    [TermsPopup("")]
    public string[] texts;
    public Sprite[] images;

    public string identifier;

    public Tutorial[] dependencies;
    public string[] saveKeyDependencies;
    public string[] localKeyDependencies;
    public string[] saveKeyCompletionDependencies;

    /// <summary>
    /// Tip check: every save key must read "1", and every local key, with the save name appended,
    /// must hold the PlayerPrefs int 1.
    /// </summary>
    public bool CanStart(ViewSubscription sub)
    {
        if (!isTip) return false;
        foreach(string t in saveKeyDependencies)
        {
            if ((string)sub.GetKey(t) != "1") return false;
        }
        string saveName = null;
        sub.TryGetObjectKey<string>("saveName", out saveName);
        foreach (string k in localKeyDependencies)
        {
            if (PlayerPrefs.GetInt(k+saveName) != 1) return false;
        }
        return true;
    }

    /// <summary>
    /// Non-tip check: fails if this tutorial is already complete, if any listed save key isn't "1",
    /// or if any dependency's id isn't complete. Null key or dependency arrays are skipped rather
    /// than failing.
    /// </summary>
    public bool CanStart(PlayerSave save)
    {
        if (isTip) return false;
        if (save.TutorialComplete(id)) return false;
        if (saveKeyDependencies != null)
        {
            foreach (string s in saveKeyDependencies)
            {
                if (save.GetKey(s) != "1") return false;
            }
        }
        if (dependencies != null)
        {
            foreach (Tutorial t in dependencies)
            {
                if (!save.TutorialComplete(t.id)) return false;
            }
        }
        return true;
    }
}
