using System.Collections.Generic;
using I2.Loc;
using UnityEngine;

/// <summary>
/// A node of the research tree. It is bought with buildItems (buildRequirements[i] of
/// buildItems[i], taken from the exported items) once every node in requirements is researched.
/// </summary>
public class ResearchNode : ScriptableObject
{
    public int id;
    public string title;
    /// <summary>
    /// An I2 term; localizedName is its translation.
    /// </summary>
    [TermsPopup("")]
    public string displayName;
    public Sprite sprite;
    public Color colorTheming = Color.white;

    public ResearchNode[] requirements;
    public Item[] buildItems;
    /// <summary>
    /// Parallel to buildItems.
    /// </summary>
    public int[] buildRequirements;

    /// <summary>
    /// Items handed to every player when the node is bought.
    /// </summary>
    public Item[] giveItemOnPurchase;
    /// <summary>
    /// Nodes researched along with this one.
    /// </summary>
    public ResearchNode[] giveOnPurchase;
    /// <summary>
    /// Name of a public PlayerSave method with no parameters, called when the node is researched;
    /// empty for none.
    /// </summary>
    public string onPurchase;

    public string localizedName
    {
        get
        {
            return LocalizationManager.GetTranslation(displayName);
        }
    }

    /// <summary>
    /// The database's items whose requiredResearch is this node, looked up on every read.
    /// </summary>
    public List<Item> itemsRequiredBy
    {
        get
        {
            List<Item> items = new List<Item>();
            ItemDatabase database = ItemDatabase.singleton;
            if (database == null || database.database == null)
            {
                return items;
            }
            for (int i = 0; i < database.database.Length; i++)
            {
                Item item = database.database[i];
                if (item != null && item.requiredResearch == this)
                {
                    items.Add(item);
                }
            }
            return items;
        }
    }
}
