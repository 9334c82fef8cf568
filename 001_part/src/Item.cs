/*
 * Defines an item as Inspector-edited data plus values derived on demand from the recipe list
 * ItemDatabase.singleton.smeltPairs. smeltPair finds the recipe that outputs this item's type.
 * Ingredients, counts, times, base item totals, build depth and smelters used all follow from it,
 * the last three by recursing through ingredients. Non-serialized fields cache these results, and
 * several caches are rebuilt on every access in the editor so recipe edits show at once. ItemRef
 * saves an item as its type number for ProtoBuf and looks the Item up again on first use.
 */
using UnityEngine;
using System.Collections.Generic;
using I2.Loc;
using System;

public class Item : ScriptableObject
{
    /// <summary>
    /// type identifies the item in recipe matching, ItemRef and GetHashCode. Equals is not
    /// overridden in this class, so two Item assets with the same type are still different
    /// dictionary keys.
    /// </summary>
    public int type;
    public GameObject prefab;
    public float worldRadius;
    public float automatedPlacementRadius;
    public AudioGroup pickupAudio;
    public AudioGroup pokeAudio;
    public bool gridMember_canRotate = false;
    public bool gridMember_canDestroy;
    public bool gridMember_destroyGivesItem = true;

    public Color colorTheming = Color.white;

    public int coinValue;

    /// <summary>
    /// Position i here is node index i. movementNodeInputs and movementNodeOutputs list these
    /// indices by direction, and Both puts an index in both lists.
    /// </summary>
    public InputOutputCollider.InputOutput[] movementNode_connections;

    [System.NonSerialized]
    private MBox<int> typeMBox;

    [System.NonSerialized]
    private Material automationMaterial;

    [System.NonSerialized]
    private Dictionary<float, Material> automationMaterialDithers;

    [System.NonSerialized]
    private List<int> _movementNodeInputs;
    [System.NonSerialized]
    private List<int> _movementNodeOutputs;
    public v3[] movementNode_Normals;
    public v3[] movementNode_Positions;


    public bool ignoreHighlight;

    public bool raycastsIgnorePositions;

    public bool sectorAnchorOverride;
    public bool sectorAnchor;

    public string modelObjectType;

    public ScriptableObject buildParameters;

    public String[] propertyTypes;
    public ScriptableObject[] propertyParameters;

    public GameObject builderPrefab;

    // Linkage to a "real" item
    public Item manualBuildItem;

    [Tooltip("Item used for inventory manipulation. Use for items that are special-use versions of something else, like 2nd story boxes")]
    public Item inventoryRepresentative;



    public bool freePlacement;


    [System.NonSerialized]
    private List<SmeltPair> _smeltsInto;
    [System.NonSerialized]
    private SmeltPair _smeltPair;

    [System.NonSerialized]
    private bool _smeltPairSearched;
    [System.NonSerialized]
    private int _buildDepth = -1;

    /// <summary>
    /// An automatedPlacementRadius of 0 with a worldRadius of 1.5 gives 1.5.
    /// </summary>
    public float usingAutomatedRadius
    {
        get
        {
            return Mathf.Max(this.automatedPlacementRadius, this.worldRadius);
        }
    }
    /// <summary>
    /// The box is built from type on the first call; later changes to type do not reach it.
    /// </summary>
    public MBox< int> GetTypeMBox()
    {
        if(typeMBox == null)
        {
            typeMBox = new MBox<int>(this.type);
        }

        return typeMBox;
    }

    /// <summary>
    /// Copies the database's base material once per item; ItemDatabase.singleton and uiTexture must
    /// be set before the first call.
    /// </summary>
    public Material GetAutomationMaterial()
    {
        if(automationMaterial == null)
        {
            Material baseMat = ItemDatabase.singleton.baseAutomationViewerMaterial;
            automationMaterial = new Material(baseMat);
            automationMaterial.SetTexture("_MainTexture", uiTexture.texture);
        }

        return automationMaterial;
    }

    /// <summary>
    /// Keeps one material per distinct dither level, keyed by exact float value, so 0.5 and 0.5001
    /// produce two materials.
    /// </summary>
    public Material GetAutomationMaterial(float ditherLevel)
    {
        if(automationMaterialDithers == null)
        {
            automationMaterialDithers = new Dictionary<float, Material>();
        }

        if(!automationMaterialDithers.ContainsKey(ditherLevel))
        {
            Material baseMat = new Material(ItemDatabase.singleton.baseAutomationViewerMaterial);
            baseMat.mainTexture = uiTexture.texture;
            baseMat.SetFloat("_Dither", ditherLevel);
            automationMaterialDithers[ditherLevel] = baseMat;
        }

        return automationMaterialDithers[ditherLevel];
    }

    /// <summary>
    /// Only the movement node lists are dropped, so call this after changing
    /// movementNode_connections at run time; the recipe caches are not touched.
    /// </summary>
    public void ClearCachedValues()
    {
        _movementNodeInputs = null;
        _movementNodeOutputs = null;
    }

    /// <summary>
    /// Connections [Input, Output, Both] give [0, 2] here and [1, 2] from movementNodeOutputs.
    /// </summary>
    public List<int> movementNodeInputs
    {
        get
        {
            if(_movementNodeInputs == null)
            {
                _movementNodeInputs = new List<int>();
                for(int i = 0; i < movementNode_connections.Length; i++)
                {
                    if(movementNode_connections[i] == global::InputOutputCollider.InputOutput.Input || movementNode_connections[i] == global::InputOutputCollider.InputOutput.Both)
                    {
                        _movementNodeInputs.Add(i);
                    }
                }
            }

            return _movementNodeInputs;
        }
    }

    public List<int> movementNodeOutputs
    {
        get
        {
            if(_movementNodeOutputs == null)
            {
                _movementNodeOutputs = new List<int>();
                for(int i = 0; i < movementNode_connections.Length; i++)
                {
                    if(movementNode_connections[i] == global::InputOutputCollider.InputOutput.Output || movementNode_connections[i] == global::InputOutputCollider.InputOutput.Both)
                    {
                        _movementNodeOutputs.Add(i);
                    }
                }
            }

            return _movementNodeOutputs;
        }
    }

    public List<SmeltPair> smeltsInto
    {
        get
        {
            // In the editor the list is rebuilt on every read. The break means a recipe is added
            // once even if this item appears twice among its inputs.
            if(_smeltsInto == null || Application.isEditor)
            {
                // Need to search for any items that include this one as an ingredient.
                _smeltsInto = new List<SmeltPair>();
                _smeltsInto.Clear();

                SmeltPair[] smeltPairs = ItemDatabase.singleton.smeltPairs;

                for(int i = 0; i < smeltPairs.Length; i++)
                {
                    if(smeltPairs[i] != null && smeltPairs[i].inputs != null)
                    {
                        for(int j = 0; j < smeltPairs[i].inputs.Length; j++)
                        {
                            if(smeltPairs[i].inputs[j] != null && smeltPairs[i].inputs[j].type == this.type)
                            {
                                _smeltsInto.Add(smeltPairs[i]);

                                break;
                            }
                        }
                    }
                }
            }

            return _smeltsInto;
        }
    }

    /// <summary>
    /// Returns an empty array when no recipe makes this item, whereas smeltCounts and
    /// smeltBuildings return null then. baseItems and buildDepth rely on this array.
    /// </summary>
    public Item[] smeltIngredients
    {
        get
        {
            if(smeltPair == null)
            {
                return new Item[0];
            }

            return smeltPair.inputs;
        }
    }

    public int[] smeltCounts
    {
        get
        {
            if(smeltPair == null)
            {
                return null;
            }

            return smeltPair.inputCounts;
        }
    }

    public Item[] smeltBuildings
    {
        get
        {
            if(smeltPair == null)
            {
                return null;
            }

            return smeltPair.validSmeltBuilding;
        }
    }

    /// <summary>
    /// smeltTime and smeltChainNum read 0 when no recipe makes this item.
    /// </summary>
    public float smeltTime
    {
        get
        {
            if(smeltPair == null)
                return 0;
            else return smeltPair.smeltTime;
        }
    }

    public int smeltChainNum
    {
        get
        {
            if(smeltPair == null)
                return 0;
            else return smeltPair.smeltChainNum;
        }
    }

    public SmeltPair smeltPair
    {
        get
        {
            // Scans every recipe without stopping at a match, so if several list this type among
            // their outputs, the last one wins. _smeltPairSearched lets a null result be cached
            // outside the editor too.
            if(!_smeltPairSearched || Application.isEditor)
            {
                _smeltPair = null;

                SmeltPair[] smeltPairs = ItemDatabase.singleton.smeltPairs;

                for(int i = 0; i < smeltPairs.Length; i++)
                {
                    if(smeltPairs[i] != null && smeltPairs[i].outputs != null)
                    {
                        for(int j = 0; j < smeltPairs[i].outputs.Length; j++)
                        {
                            if(smeltPairs[i].outputs[j] != null && smeltPairs[i].outputs[j].type == this.type)
                            {
                                _smeltPair = smeltPairs[i];
                            }
                        }
                    }
                }

                _smeltPairSearched = true;
            }

            return _smeltPair;
        }
    }

    /// <summary>
    /// Returns the count of the first recipe input whose type matches item, read from inputCounts
    /// at the same index. It returns 0 when item is null, this item has no recipe, or item is not
    /// an input.
    /// </summary>
    public int SmeltRequired(Item item)
    {
        if(item == null)
        {
            return 0;
        }

        if(this.smeltPair == null)
        {
            return 0;
        }

        for(int i = 0; i < this.smeltPair.inputs.Length; i++)
        {
            if(this.smeltPair.inputs[i].type == item.type)
            {
                return this.smeltPair.inputCounts[i];
            }
        }

        return 0;
    }

    [I2.Loc.TermsPopup("")]
    public string desc;
    [I2.Loc.TermsPopup("")]
    public string destroyTerm;
    [I2.Loc.TermsPopup("")]
    public string interactTerm;
    public string title;
    [I2.Loc.TermsPopup("")]
    public string name;

    public string displayName
    {
        get
        {
            return LocalizationManager.GetTranslation(this.name);
        }
    }

    public string displayDescription
    {
        get
        {
            return LocalizationManager.GetTranslation(this.desc);
        }
    }

    /// <summary>
    /// An item is a base item exactly when no recipe outputs it.
    /// </summary>
    public bool baseItem
    {
        get
        {
            return this.smeltPair == null;
        }
    }

    public bool levelEditorBlock;

    [System.NonSerialized]
    private Item[] _smeltersUsed;
    public Item[] smeltersUsed
    {
        get
        {   
            // Recomputed whenever the editor is not playing. Collects this recipe's buildings and,
            // recursively, every ingredient's, keeping duplicates; the setter discards its value.
            if(_smeltersUsed == null || (Application.isEditor && !Application.isPlaying))
            {
                List<Item> used = new List<Item>();
                if(smeltPair != null  && smeltPair.validSmeltBuilding != null)
                    used.AddRange(smeltPair.validSmeltBuilding);

                if(this.smeltIngredients != null)
                    for(int i = 0; i < this.smeltIngredients.Length; i++)
                    {
                        if(this.smeltIngredients[i] != null)
                            used.AddRange(this.smeltIngredients[i].smeltersUsed);
                    }
                _smeltersUsed = used.ToArray();
            }

            return _smeltersUsed;
        }
        set{;}
    }

    [System.NonSerialized]
    private Dictionary<Item, int> _baseItems;
    /// <summary>
    /// Totals base items by multiplying down the recipe tree. If this item takes 2 of A and A takes
    /// 3 of base item B, then A yields {B: 3} and this item {B: 6}. A base item maps to itself with
    /// a count of 1.
    /// </summary>
    public Dictionary<Item, int> baseItems
    {
        get
        {
            if(_baseItems == null || (Application.isEditor && !Application.isPlaying))
            {
                _baseItems = new Dictionary<Item, int>();
                if(this.smeltIngredients.Length == 0)
                {
                    _baseItems[this] = 1;
                }
                else
                    for(int i = 0; i < this.smeltIngredients.Length; i++)
                    {
                        foreach(KeyValuePair<Item, int> pair in this.smeltIngredients[i].baseItems)
                        {
                            if(!_baseItems.ContainsKey(pair.Key))
                            {
                                _baseItems[pair.Key] = 0;
                            }
                            _baseItems[pair.Key] += pair.Value * this.smeltCounts[i];
                        }
                    }
            }

            return _baseItems;
        }
    }

    /// <summary>
    /// -1 marks the cache as unset. Base items have depth 0 and every other item one more than its
    /// deepest ingredient: B is 0, A made from B is 1, and an item made from A is 2.
    /// </summary>
    public int buildDepth
    {
        get
        {
            if(_buildDepth == -1 || (Application.isEditor && !Application.isPlaying))
            {
                if(this.smeltIngredients == null || this.smeltIngredients.Length == 0)
                {
                    _buildDepth = 0;
                }
                else
                {
                    int max = -1;
                    for(int i = 0; i < this.smeltIngredients.Length; i++)
                    {
                       if(this.smeltIngredients[i].buildDepth > max)
                            max = this.smeltIngredients[i].buildDepth;
                    }
                    _buildDepth = max + 1;
                }
            }

            return _buildDepth;
        }
    }

    public Sprite uiTexture;

    public Sprite libraryTexture;

    public ResearchNode requiredResearch;

    /// <summary>
    /// Returns the first parameter object of type T or a subclass, or null if there is none.
    /// </summary>
    public T GetPropertyParameters<T>() where T : ScriptableObject
    {
        for(int i = 0; i < propertyParameters.Length; i++)
        {
            if(propertyParameters[i] is T) return propertyParameters[i] as T;
        }
        return null;
    }


    public ItemCategory category;
    public string categoryText
    {
        get
        {
            return CategoryLocalization(category);
        }
    }

    /// <summary>
    /// Cosmetic and any category not listed return an empty string.
    /// </summary>
    public static string CategoryLocalization(ItemCategory category)
    {
        switch(category)
        {
            case ItemCategory.Cosmetic:
                return "";
            case ItemCategory.Pet:
                return I2.Loc.ScriptLocalization.UI_ItemCategory.Pets;
            case ItemCategory.Part:
                return I2.Loc.ScriptLocalization.UI_ItemCategory.Parts;
            case ItemCategory.Structure:
                return I2.Loc.ScriptLocalization.UI_ItemCategory.Buildings;
            case ItemCategory.Resource:
                return I2.Loc.ScriptLocalization.UI_ItemCategory.Resources;
            default:
                return ""; 
        }
    }
    
    public int manualStackSize;
    public bool playerPlaceable;



    [System.NonSerialized]
    private InventoryItem _invItem;
    /// <summary>
    /// Created once, for inventoryRepresentative when it is set and otherwise for this item; the
    /// setter discards its value.
    /// </summary>
    public InventoryItem inventoryItem
    {
        get
        {
            if(_invItem == null)
            {
                _invItem = new InventoryItem(inventoryRepresentative == null ? this : inventoryRepresentative);
            }
            return _invItem;
        }
        set{;}
    }


    public override int GetHashCode()
    {
        return this.type;
    }

    public bool playerCanBuild = true;

    /// <summary>
    /// Only Structure counts as buildable.
    /// </summary>
    public static bool BuildableCategory(ItemCategory category)
    {
        return     category == ItemCategory.Structure;
    }

    public enum GenerationType
    {
        Blob,
        Field,
        Floating
    }

    public class SmeltInfo
    {

        public Item item;
        public int count;

        public Item catalyst;
        public int catalystCount;

        public Item smelter;
        public int time;
    }

}
/// <summary>
/// Only _itemType is serialized, as ProtoBuf member 1; -1 stands for no item, and _item is resolved
/// lazily.
/// </summary>
[System.Serializable]
[global::ProtoBuf.ProtoContract]
public class ItemRef
{
    [global::ProtoBuf.ProtoMember(1)]
    public int _itemType;

    [System.NonSerialized]
    private Item _item;

    public ItemRef(Item item)
    {
        this.item = item;
    }

    public ItemRef()
    {
        this.item = null;
    }

    public Item item
    {
        get
        {
            // Looks the item up by type on first read; if the search leaves _item null, the next
            // read searches again.
            if(_item == null && _itemType != -1)
            {
                int unused;
                ItemDatabase.singleton.ItemSearch(_itemType, out unused, out _item);
                return _item;
            }

            return _item;
        }

        set
        {
            // Storing -1 for null makes the getter skip the search.
            if(value == null)
            {
                _itemType = -1;
            }
            else
            {
                _itemType = value.type;
            }
            _item = value;
        }
    }
}
