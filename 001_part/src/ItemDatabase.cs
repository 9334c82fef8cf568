/*
 * Central ScriptableObject catalog of game content (items, research, upgrades, biomes, audio,
 * levels and other definitions) plus fixed references to particular assets. A static slot filled
 * by SetDatabase lets other code reach it through singleton, and SetDatabase also precomputes the
 * movement-node data on item prefabs. The id lookups scan an array and return null when nothing
 * matches, while item lookup is a binary search over database by type. Derived item lists are
 * built on first access and cached. RawItemCostCalc walks smelt recipes recursively to total the
 * raw materials an item needs.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

public class ItemDatabase : ScriptableObject {
	const string databasePath = "Assets/Databases/";
	public string version = "0.0.180";
	[TextArea]
	public List<string> changelogs;

	/// <summary>
	/// Backing store for singleton; it is assigned in SetDatabase.
	/// </summary>
	static ItemDatabase _database;

	public static ItemDatabase singleton {
		// Writes through this setter are discarded, so the property cannot replace the database.
		set { }

		get 
		{ 
			return _database; 
		}
	}

	// Must be called before CENTER hub is loaded.
	public static void SetDatabase(ItemDatabase database) {
		_database = database;
		// Item movement-node data is computed right after the database is installed.
		_database.RenderMovementNodeInfo();
	}

	public int typeCounter;
	public Item[] database;

	public int researchCounter;
	public ResearchNode[] research;

	public int playerUpgradeCounter;
	public PlayerUpgrade[] playerUpgrades;

	public int terrainCounter;
	public TerrainNode[] terrain;

	public int audioGroupCounter;
	public AudioGroup[] audioGroups;

	public int characterCounter;
	public CharacterDefinition[] characters;

	public int chatCounter;
	public ChatDefinition[] chats;

	public GameObject automationPrefab;
	public UnityEngine.Sprite[] customItemSprites;

	public int musicArrangementCounter;
	public MusicArrangement[] musicArrangements;

	public Greeble[] greebles;
	public int greebleCounter;

	public BiomeDefinition[] biomes;
	public int biomeCounter;

	public DesignedLevel[] designedLevels;
	public int designedLevelCounter;

	public ProgressDefinition[] progressDefinitions;
	public int progressCounter;

	public GenerationParameters[] generationParameters;
	public int generationParameterCounter;

	public ReferenceInfo[] referenceInfos;
	public int referenceInfoCounter;

	public CompanyLevel[]      companyLevelDefinitions;
	public int                 companyLevelCounter;

	public CityBlockDefinition[] cityBlockDefinitions;
	public int                   cityBlockCounter;

	public MaterialReference[]  materialReferences;
	public int                 materialReferenceCounter;

	public SmeltPair[] smeltPairs;
	public int smeltPairCounter;

	public Tutorial[] tutorials;
	public int tutorialCounter;

	public UniverseGenerationParameters standardUniverseGenerationParameters;

	[Header("Some helpful references")]
	public ResearchNode cheatResearch;
	public ResearchNode stickResearchNode;
	public ResearchNode firstResearch;
	public Item playerItem;
	public Item elevatorItem, littleElevatorItem;
	public Item pipeItem;
	public Item boxItem;
	public Item boxItemT2;
	public Item defaultFactory;
	public Item petFactory;

	public UnityEngine.Audio.AudioMixerGroup fxGroup;
	public UnityEngine.Audio.AudioMixerGroup musicGroup;
	public UnityEngine.Sprite emptyItemSprite;
	public UnityEngine.Sprite unresearchedItemSprite;
	public Material baseAutomationViewerMaterial;
	public Material defaultSkybox;
	public Material ghostMaterial;
	[Header("Highlight Group Prefabs")]
	public GameObject highlightPrefab;

	[Header("Pet Purr Groups")]
	public AudioGroup[] petPurrGroups;

	[Header("Some useful parameters")]
	public GenerationParameters centerParameters;
	public GenerationParameters genericForestParameters;

	public Sprite tutorialTipSprite;
	public GameObject tutorialTipNotificationPrefab;
	[Header("Static upgrade references")]
    public PlayerUpgrade constructionUpgrade, pettingUpgrade1;
    
    [Header("Notification references")]
    public ReferenceInfo startingNotification;

    public GameObject poofObject;

	[I2.Loc.TermsPopup("")] public string itemLocalizedString;
	[I2.Loc.TermsPopup("")] public string coinLocalizedString;

	/// <summary>
	/// Linear scan that returns the first entry whose id matches, or null. The int-id searches
	/// below follow the same pattern.
	/// </summary>
	public ProgressDefinition ProgressSearch(int id) {
		for (int i = 0; i < progressDefinitions.Length; i++) {
			if (progressDefinitions[i].id == id) {
				return progressDefinitions[i];
			}
		}

		return null;
	}

	public AudioGroup AudioGroupSearch(int id) {
		for (int i = 0; i < audioGroups.Length; i++) {
			if (audioGroups[i].id == id) {
				return audioGroups[i];
			}
		}

		return null;
	}

	public GenerationParameters GenerationParameterSearch(int id) {
		for (int i = 0; i < generationParameters.Length; i++) {
			if (generationParameters[i].id == id) {
				return generationParameters[i];
			}
		}

		return null;
	}

	public DesignedLevel DesignedLevelSearch(int id) {
		for (int i = 0; i < designedLevels.Length; i++) {
			if (designedLevels[i].id == id) {
				return designedLevels[i];
			}
		}

		return null;
	}

	public MaterialReference MaterialSearch(int id) {
		for (int i = 0; i < materialReferences.Length; i++) {
			if (materialReferences[i].id == id) {
				return materialReferences[i];
			}
		}

		return null;
	}

	public ChatDefinition ChatSearch(int id) {
		for (int i = 0; i < chats.Length; i++) {
			if (chats[i].id == id) {
				return chats[i];
			}
		}
		return null;
	}

	public ReferenceInfo ReferenceSearch(int id) {
		for (int i = 0; i < referenceInfos.Length; i++) {
			if (referenceInfos[i].id == id) {
				return referenceInfos[i];
			}
		}
		return null;
	}

	public CompanyLevel CompanyProgressSearch(int id) {
		for (int i = 0; i < companyLevelDefinitions.Length; i++) {
			if (companyLevelDefinitions[i].id == id) {
				return companyLevelDefinitions[i];
			}
		}
		return null;
	}

	public PlayerUpgrade PlayerUpgradeSearch(int id) {
		for (int i = 0; i < playerUpgrades.Length; i++) {
			if (playerUpgrades[i].id == id) {
				return playerUpgrades[i];
			}
		}
		return null;
	}

	public SmeltPair SmeltPairSearch(int id) {
		for (int i = 0; i < smeltPairs.Length; i++) {
			if (smeltPairs[i].id == id) {
				return smeltPairs[i];
			}
		}
		
		return null;
	}

	public BiomeDefinition BiomeSearch(int id) {
		for (int i = 0; i < biomes.Length; i++) {
			if (biomes[i].id == id) {
				return biomes[i];
			}
		}
		
		return null;
	}

	/// <summary>
	/// The parameter is compared against each tutorial's id.
	/// </summary>
	public Tutorial TutorialSearch(int type) {
		for (int i = 0; i < tutorials.Length; i++) {
			if (tutorials[i].id == type) {
				return tutorials[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Tier 0 gives boxItem and tier 1 gives boxItemT2. Any other tier, negative or 2 and up, falls
	/// back to boxItem.
	/// </summary>
	public Item BoxForTier(int tier) {
		switch (tier) {
			case 0:
				return boxItem;
			case 1: 
				return boxItemT2;
		}
		return boxItem;
	}

	/// <summary>
	/// Discards the index from ItemSearch and returns null when no item has this type.
	/// </summary>
	public Item ItemFromType(int type) {
		Item item;
		int index;
		ItemSearch(type, out index, out item);
		return item;
	}

	/// <summary>
	/// Binary search over database, which must be sorted ascending by type for entries to be found.
	/// A null slot compares as type -1, and the outputs stay -1 and null when nothing matches.
	/// Example with types 1, 3, 5, 8 searching for 5: mid 1 holds 3, so bot becomes 2; mid 2 holds
	/// 5 and is returned with index 2.
	/// </summary>
	public void ItemSearch(int type, out int index, out Item item) {
		index = -1;
		item = null;
		int bot = 0;
		int top = database.Length-1;

		while (bot <= top) {
			int mid = (bot+top)/2;
			if (mid < 0 || mid > database.Length) {
				Debug.Log("Error in item search! Looking for index "+mid+" in database of size" + database.Length +": type " + type);
			}
			int comp = database[mid] != null ? database[mid].type : -1;
			if (comp == type) {
				index = mid; 
				item = database[mid];
				return;
			} else if (comp < type) {
				bot = mid + 1;
			} else {
				top = mid - 1;
			}
		}
	}

	public ResearchNode ResearchSearch(int id) {
		for (int i = 0; i < research.Length; i++) {
			if (research[i].id == id) {
				return research[i];
			}
		}
		
		return null;
	}

	/// <summary>
	/// Parses idStr as an integer with invariant culture. Text that does not parse yields null
	/// instead of throwing.
	/// </summary>
	public ResearchNode ResearchSearchID(string idStr) {
		if (int.TryParse(idStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) {
			return ResearchSearch(id);
		} 
		
		return null;
	}

	/// <summary>
	/// string.Equals compares ordinally and case-sensitively; the first matching title wins.
	/// </summary>
	public ResearchNode ResearchSearch(string name) {
		for (int i = 0; i < research.Length; i++) {
			if (research[i].title.Equals(name)) {
				return research[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Pairs a raw item with the quantity needed; counts are summed in place by RawItemCostCalc.
	/// </summary>
	public struct RawItemTuple {
		public Item  item;
		public float count;
	}

	// This function determines what items are necessary for crafting a certain number of the specified item.
	// All according to the original research graph.

	public List<RawItemTuple> RawItemCostCalc(Item item, int num = 1, CrateInventory usingInventory = null) {

		// Collects the raw totals for this call, one entry per raw item, with counts from every
		// branch merged. A null item returns an empty list.
		List<RawItemTuple> tot = new List<RawItemTuple>();

		if (item == null)
			return tot;

		// A base item is its own raw cost, so num is returned unchanged.
		if (item.baseItem) {
			RawItemTuple raw;
			raw.item  = item;
			raw.count = num;
			tot.Add(raw);
		} else {
			// This item is not a raw material. We'll find the root nodes, and rise up to put together both counts of 
			// necessary raw inputs, and items able to be crafted along the way.

			// Look for a crate inventory for tools, etc.
			CrateInventory stack = usingInventory == null ? new CrateInventory(100, 100) : usingInventory;

			// Find smelt pair
			SmeltPair pair = item.smeltPair;

			// Amount we get from smelting
			int each = 1;
			// each is how many of this item one recipe run yields; it stays 1 if the pair does not
			// list the item as an output.
			for (int i = 0; i < pair.outputs.Length; i++) {
				if (pair.outputs[i].type == item.type) {
					each = pair.outputCounts[i];
					break;
				}
			}

			// Number of times to run through this smelt pair.
			int recipesNeeded = Mathf.CeilToInt(num / (float)each);
			// Example: num 7 with each 3 gives ceil(7/3) = 3 runs. An input needing 2 per run then
			// needs 6; if the inventory holds 4, those 4 are popped and only diff 2 is costed
			// recursively.
			for (int i = 0; i < pair.inputs.Length; i++) {
				Item ingredient = pair.inputs[i];

				// Skips missing ingredients and inputs that have no matching count entry.
				if (ingredient == null || pair.inputCounts.Length <= i)
					continue;

				// Check how much we have around
				int count = stack.ItemCount(ingredient.inventoryItem);
				int needed = recipesNeeded * pair.inputCounts[i];
				int diff = needed - count;
				
				// Consumes what is available so later ingredients and recursive calls cannot count
				// the same stock twice.
				stack.PopItem(ingredient.inventoryItem, Mathf.Min(needed, count));

				// If we don't have enough what's necessary, we can craft it by getting the raw input requirements for the diff amount.
				if (diff > 0) {
					// The recursive call shares the same stack, so stock consumed or surplus
					// pushed deeper is visible to later siblings.
					List<RawItemTuple> below = RawItemCostCalc(ingredient, diff, stack);
					for (int j = 0; j < below.Count; j++) {
						bool found = false;
						for (int k = 0; k < tot.Count; k++) {
							// Entries are matched by Item reference, so each raw item keeps a
							// single entry in tot.
							if (below[j].item == tot[k].item) {
								RawItemTuple modified = tot[k];
								modified.count += below[j].count;
								tot[k] = modified;
								found = true;
								break;
							}
						}
						if (!found) {
							RawItemTuple raw;
							raw.item  = below[j].item;
							raw.count = below[j].count;
							tot.Add(raw);
						}
					}
				}
			}

			// Surplus from rounding runs up (3*3-7 = 2 in the example) goes back into the shared
			// inventory for later calculations to draw on.
			stack.PushItem(item.inventoryItem, ((each * recipesNeeded) - num), true);
		}

		return tot;
	}

	/// <summary>
	/// Resets the cached lists listed here so the next property access rebuilds them, then asks
	/// each item to clear its own caches. Every database entry must be non-null here.
	/// </summary>
	public void ClearCachedValues() {
		_pets = null;
		_structures = null;
		_buildableStructures = null;
		_validExports = null;
		_resources = null;
		_allSmelters = null;

		for (int i = 0; i < database.Length; i++) {
			database[i].ClearCachedValues();
		}
	}

	/// <summary>
	/// NonSerialized keeps this cache out of the saved asset, so it starts null and is built on
	/// first use.
	/// </summary>
	[NonSerialized]
	List<Item> _pets;
	/// <summary>
	/// Exact string match on modelObjectType against the two pet type names.
	/// </summary>
	public List<Item> Pets {
		get {
			if (_pets == null) {
				_pets = new List<Item>();
				for (int i = 0; i < database.Length; i++) {
					if (database[i].modelObjectType == "PetBrain") {
						_pets.Add(database[i]);
					}
					if (database[i].modelObjectType == "BasicPet") {
						_pets.Add(database[i]);
					}
				}
			}
			return _pets;
		}
	}

	[NonSerialized]
	List<Item> _structures;
	/// <summary>
	/// Items in the Structure category.
	/// </summary>
	public List<Item> Structures {
		get {
			if (_structures == null) {
				_structures = new List<Item>();
				for (int i = 0; i < database.Length; i++) {
					if (database[i].category == ItemCategory.Structure) {
						_structures.Add(database[i]);
					}
				}
			}
			return _structures;
		}
	}

	[NonSerialized]
	List<Item> _buildableStructures;
	/// <summary>
	/// Every item flagged playerPlaceable, whatever its category.
	/// </summary>
	public List<Item> BuildableStructures {
		get {
			if (_buildableStructures == null) {
				_buildableStructures = new List<Item>();
				for (int i = 0; i < database.Length; i++) {
					if (database[i].playerPlaceable) {
						_buildableStructures.Add(database[i]);
					}
				}
			}
			return _buildableStructures;
		}
	}

	[NonSerialized]
	List<Item> _validExports;
	/// <summary>
	/// Exportable items are those in the Resource category.
	/// </summary>
	public List<Item> ValidExports {
		get {
			if (_validExports == null) {
				_validExports = new List<Item>();
				for (int i = 0; i < database.Length; i++) {
					if (database[i].category == ItemCategory.Resource) {
						_validExports.Add(database[i]);
					}
				}
			}
			return _validExports;
		}
	}

	[NonSerialized]
	List<Item> _resources;
	/// <summary>
	/// Items whose prefab has a Resource component but no CustomResource component; items without a
	/// prefab are skipped.
	/// </summary>
	public List<Item> AllResources {
		get {
			if (_resources == null) {
				_resources = new List<Item>();
				for (int i = 0; i < database.Length; i++) {
					if (database[i].prefab != null) {
						if (database[i].prefab.GetComponent<Resource>() != null && database[i].prefab.GetComponent<CustomResource>() == null) {
							_resources.Add(database[i]);
						}
					}
				}
			}
			return _resources;
		}
	}
	[NonSerialized]
	List<Item> _cosmetics;
	/// <summary>
	/// Cosmetic-category items, cached on first access like the lists above.
	/// </summary>
	public List<Item> AllCosmetics {
		get {
			if (_cosmetics == null) {
				_cosmetics = new List<Item>();
				for (int i = 0; i < database.Length; i++) {
					if (database[i].category == ItemCategory.Cosmetic) {
						_cosmetics.Add(database[i]);
					}
				}
			}
			return _cosmetics;
		}
	}

	[NonSerialized]
	List<Item> _allSmelters;
	/// <summary>
	/// Items whose prefab has a Smelter component.
	/// </summary>
	public List<Item> AllSmelters {
		get {
			if (_allSmelters == null) {
				_allSmelters = new List<Item>();
				for (int i = 0; i < database.Length; i++) {
					if (database[i].prefab != null) {
						if (database[i].prefab.GetComponent<Smelter>() != null) {
							_allSmelters.Add(database[i]);
						}
					}
				}
			}
			return _allSmelters;
		}
	}

	[NonSerialized]
	List<string> interactableItemTypes;

	/// <summary>
	/// The first call resolves each distinct modelObjectType name to a type by reflection and
	/// records the names whose type implements IInteractable. Null, empty and unresolvable names
	/// count as not interactable. Later calls only check the recorded names and do not rescan
	/// database.
	/// </summary>
	public bool IsInteractable(Item item) {
		if (interactableItemTypes == null) {
			interactableItemTypes = new List<string>();
			List<string> nonInteractableItemTypes = new List<string> {null, ""};
			for (int i = 0; i < database.Length; i++) {
				if (!nonInteractableItemTypes.Contains(database[i].modelObjectType) && !interactableItemTypes.Contains(database[i].modelObjectType)) {
					// Assembly.GetType searches only the executing assembly and needs the full
					// type name; anything else resolves to null.
					var type = Assembly.GetExecutingAssembly().GetType(database[i].modelObjectType);
					if (type == null) {
						nonInteractableItemTypes.Add(database[i].modelObjectType);
					}
					if (typeof(IInteractable).IsAssignableFrom(type)) {
						interactableItemTypes.Add(database[i].modelObjectType);
					} else {
						nonInteractableItemTypes.Add(database[i].modelObjectType);
					}
				}
			}
		}
		return interactableItemTypes.Contains(item.modelObjectType);
	}

	/// <summary>
	/// For each item that has a prefab, except pipeItem, stores each InputOutputCollider child's
	/// connection type, position and normal in the prefab root's local space. Arrays are sized to
	/// the collider count and filled by each collider's index, so indices must be unique and lie in
	/// 0 to count minus one.
	/// </summary>
	public void RenderMovementNodeInfo() {
		// Add movement nodes for all models.
		for (int i = 0; i < database.Length; i++) {
			Item item = database[i];
			if (item == pipeItem)
				continue;

			GameObject obj = item.prefab;
			if (item.prefab != null) {
				InputOutputCollider[] collidersInChildren = item.prefab.GetComponentsInChildren<InputOutputCollider>();
				// Positions go through MultiplyPoint and normals through MultiplyVector, so
				// normals get rotation and scale but no translation.
				Matrix4x4 worldToLocal = obj.transform.worldToLocalMatrix;
				item.movementNode_connections = new InputOutputCollider.InputOutput[collidersInChildren.Length];
				item.movementNode_Normals     = new v3[collidersInChildren.Length];
				item.movementNode_Positions   = new v3[collidersInChildren.Length];
				for (int j = 0; j < collidersInChildren.Length; j++) {
					InputOutputCollider ioc = collidersInChildren[j];
					item.movementNode_connections[ioc.index] = ioc.type;
					item.movementNode_Positions[ioc.index]   = worldToLocal.MultiplyPoint(ioc.transform.position);
					item.movementNode_Normals[ioc.index]     = worldToLocal.MultiplyVector(ioc.normal);
				}
			}
		}
	}
}
