/*
 * Asset describing a purchasable player upgrade with localized name and description terms, cost,
 * icon, required research and a lazily built subscription key.
 */
using I2.Loc;
using UnityEngine;

public class PlayerUpgrade : ScriptableObject
{
    public int id;
    public string title;
    [TermsPopup]
    public string displayName;
    [TermsPopup]
    public string description;
    public int cost;
    public Sprite sprite;
    public ResearchNode requiredResearch;

    /// <summary>
    /// Built on first read and cached, so id 7 yields "playerUpgrade_7". Changing id after that
    /// first read leaves the old key.
    /// </summary>
    public string subscriptionID {
        get {
            if(_subscriptionID == "") {
                _subscriptionID = "playerUpgrade_" + id;
            }
            return _subscriptionID;
        }
    }
    private string _subscriptionID = "";
}
