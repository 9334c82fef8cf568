/*
 * A world object for a player that owns an unbounded inventory, a list of owned upgrade IDs and a
 * queue of item builds, and mirrors all three to a view subscription. OnBuild restores state from
 * a save dictionary with per-key defaults, and OnSave writes the same keys back, so the two must
 * stay in step. Build requests go through QueueBuildItemInternal, which reserves ingredients in a
 * per-tree staging inventory and queues sub-builds to cover any shortfall. Update then completes
 * the front entry once its build time has passed and moves the results into the inventory. The
 * static CanBuildItem checks simulate the same recipe tree on a scratch inventory, and client-side
 * views share them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ProtoBuf;
using Zenject;
using Unity.Mathematics;

[DataDefinition(typeof(PlayerParameters))]
public class Player : FreeObject, IInventoryHolder, IUpdateRequester
{
    [Serializable]
    public class Settings
    {
        /// <summary>
        /// Upgrades given to a player whose save has no upgrade count key; see OnBuild.
        /// </summary>
        public PlayerUpgrade[] startingUpgrades;
    }

    private Settings settings;
    private FPSControl.Settings fpsSettings;

    public UnboundedInventory inventory;
	
	public string name;
	public int playerID;
	public string networkID;
	public bool connected;
	public int trackingPet;
	public int cosmetic;
	
	/// <summary>
	/// Upgrade IDs the player owns. AddUpgrade keeps duplicates out, and OnSave flattens the list
	/// into a count key plus one key per index.
	/// </summary>
	private List<int> currentUpgrades;
	private PlayerParameters parameters;
	
	private const string InventoryStr = "player_inventory_unbounded";
	private const string NameStr = "player_name";
	private const string PlayerStr = "local_player";
	private const string NetworkStr = "network_id";
	private const string CosmeticStr = "player_cosmetic";
	private const string UpgradeCount = "player_upgrade_count";
	/// <summary>
	/// Prefix joined with the list index, so the upgrade at index 2 is saved under this prefix
	/// followed by 2.
	/// </summary>
	private const string UpgradeIndex = "player_upgrade_";
	
	public const string TrackingStr = "tracking_pet";
	public const string PlayerNetworkID = "Nid";
	public const string PlayerLocalID = "Lid";
	public const string PlayerBuildMultiplier = "BuildMultiplier";
	/// <summary>
	/// Scariness read at build time; SetSpeed sets scariness from this baseline each call, so
	/// sprint bonuses never pile up.
	/// </summary>
	private float defaultScariness;
	
	/// <summary>
	/// Game time after which Update next scans for pickups.
	/// </summary>
	private float nextPickupCheck;

	public Player(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
	{
	}

	/// <summary>
	/// Zenject fills these after construction. OnBuild reads settings.startingUpgrades for a player
	/// without saved upgrades, so injection must happen before OnBuild.
	/// </summary>
	[Inject]
	public void Setup(FPSControl.Settings fpsSettings, Settings settings)
	{
		this.settings = settings;
		this.fpsSettings = fpsSettings;
	}

	public override void OnBuild(Dictionary<string, object> data)
	{
		base.OnBuild(data);
		// The item's build parameters must be a PlayerParameters asset, or this cast throws.
		parameters = (PlayerParameters) item.buildParameters;
		
		buildTimeMultiplier = parameters.buildTimeMultiplier;
		// Each missing key falls back to a default, so a save without player data gives an empty
		// inventory, the name "New Player", a local ID of 0, and -1 for tracking pet and cosmetic.
		inventory = (data.ContainsKey(InventoryStr)) ? (UnboundedInventory)data[InventoryStr] : new UnboundedInventory();
		name = (data.ContainsKey(NameStr)) ? (string)data[NameStr] : "New Player";
		playerID = (data.ContainsKey(PlayerStr)) ? (int)data[PlayerStr] : 0;
		networkID = (data.ContainsKey(NetworkStr)) ? (string)data[NetworkStr] : "";
		trackingPet = (data.ContainsKey(TrackingStr)) ? (int)data[TrackingStr] : -1;
		cosmetic = (data.ContainsKey(CosmeticStr)) ? (int)data[CosmeticStr] : -1;
		
		// A count of -1 means no upgrades were stored, and the starting upgrades are used. A
		// stored count of 0 stays an empty list. When a count is present, every indexed key from 0
		// to count-1 must exist or the lookup throws.
		int count = (data.ContainsKey(UpgradeCount)) ? (int)data[UpgradeCount] : -1;
		if (count >= 0)
		{
			currentUpgrades = new List<int>(count);
			for (int i = 0; i < count; i++)
			{
				int id = (int)data[UpgradeIndex+i];
				currentUpgrades.Add(id);
			}
		}
		else
		{
			currentUpgrades = new List<int>(settings.startingUpgrades.Length);
			for (int i = 0; i < settings.startingUpgrades.Length; i++)
			{
				int id = settings.startingUpgrades[i].id;
				currentUpgrades.Add(id);
			}
		}
		
		// Build staging is not saved, so a loaded player always starts with an empty queue and no
		// tree inventories.
		buildInventorys = new Dictionary<int, SimpleInventory>();
		buildAnticipationInventorys = new Dictionary<int, SimpleInventory>();
		buildQueue = new List<BuildQueueElement>();
		
		// The object must carry a Scary property here, and its current value becomes the baseline
		// for SetSpeed.
		Scary scariness = GetProperty<Scary>();
		defaultScariness = scariness.scariness;
	}

	public override void OnSave(Dictionary<string, object> data)
	{
		base.OnSave(data);
		data[InventoryStr] = inventory;
		data[NameStr] = name;
		data[PlayerStr] = playerID;
		data[NetworkStr] = networkID;
		data[TrackingStr] = trackingPet;
		data[CosmeticStr] = cosmetic;
		data[UpgradeCount] = currentUpgrades.Count;
		
		for (int i = 0; i < currentUpgrades.Count; i++)
		{
			data[UpgradeIndex+i] = currentUpgrades[i];
		}
	}

	public override void SetSubscription(ViewSubscription sub)
	{
		base.SetSubscription(sub);
		inventory.SetSubscription(sub);
		
		// These four keys go out with the delta flag set, unlike the keys that follow.
		sub.SetKey(PlayerNetworkID, networkID, true);
		sub.SetKey(PlayerLocalID, playerID, true);
		sub.SetKey(TrackingStr, trackingPet, true);
		sub.SetKey(PlayerBuildMultiplier, buildTimeMultiplier, true);
		
		//Send as no delta, as we want to see updates for this without requesting an update
		//which would be overwritten by the subscription descriptor
		sub.SetKey("p_cosmetic", cosmetic, false);

        Debug.Log($"[PLAYER] Upgrade Count: {currentUpgrades.Count}");
        for (int i = 0; i < currentUpgrades.Count; i++)
        {
			// Each owned upgrade becomes a key named by its subscription ID, with the value true.
			PlayerUpgrade upgrade = ItemDatabase.singleton.PlayerUpgradeSearch(currentUpgrades[i]);
            sub.SetKey(upgrade.subscriptionID, true, false);
            Debug.Log($"[PLAYER] Upgrade: {upgrade.subscriptionID}");
        }

        // The display name is published only for the player whose network ID is the literal
        // "local", and only while Steam is running.
        if (networkID == "local" && Steamworks.SteamAPI.IsSteamRunning())
        {
            sub.SetKey("p_displayName", Steamworks.SteamFriends.GetPersonaName(), false);
        }
	}
	
	public void SetCosmetic(int cosmetic)
	{
		this.cosmetic = cosmetic;
		if (subscription != null)
		{
			subscription.SetKey("p_cosmetic", cosmetic, false);
		}
	}
	
	/// <summary>
	/// Adds the upgrade only if it is not already owned and the owned costs plus its cost stay
	/// strictly below the save's limit. With a limit of 10 and owned costs of 6, an upgrade costing
	/// 4 is refused, because 10 is not less than 10. A refused upgrade changes nothing.
	/// </summary>
	public void AddUpgrade(PlayerUpgrade upgrade)
	{
		bool hasUpgrade = currentUpgrades.Contains(upgrade.id);
		bool underMaxValue = (currentUpgradeValue+upgrade.cost) < manager.GetSave().playerUpgradeMax;

		if (!hasUpgrade && underMaxValue)
		{
			currentUpgrades.Add(upgrade.id);
			RefreshUpgrades();
		}
	}
	
	/// <summary>
	/// Only the in-memory list changes; no subscription key is set here.
	/// </summary>
	public void RemoveUpgrade(PlayerUpgrade upgrade)
	{
		if (currentUpgrades.Contains(upgrade.id))
			currentUpgrades.Remove(upgrade.id);
	}
	
	public bool HasUpgrade(PlayerUpgrade upgrade)
	{
		return currentUpgrades.Contains(upgrade.id);
	}

	/// <summary>
	/// Re-sends a true key for every owned upgrade. This is skipped while there is no subscription,
	/// and SetSubscription publishes the upgrades once one is attached.
	/// </summary>
	private void RefreshUpgrades()
	{
		if (subscription != null)
		{
			for (int i = 0; i < currentUpgrades.Count; i++)
			{
				PlayerUpgrade upgrade = ItemDatabase.singleton.PlayerUpgradeSearch(currentUpgrades[i]);
				subscription.SetKey(upgrade.subscriptionID, true, false);
			}
		}
	}
	
	/// <summary>
	/// Sums the cost of every owned upgrade, with one item database search per upgrade on each
	/// read.
	/// </summary>
	private int currentUpgradeValue
	{
		get
		{
			int sum = 0;
			for (int i = 0; i < currentUpgrades.Count; i++)
			{
				PlayerUpgrade upgrade = ItemDatabase.singleton.PlayerUpgradeSearch(currentUpgrades[i]);
				sum += upgrade.cost;
			}
			return sum;
		}
	}
	
	/// <summary>
	/// Any speed above the speed in the FPS control settings counts as sprinting and sets scariness
	/// to the baseline plus the sprint bonus; any other speed restores the baseline.
	/// </summary>
	public void SetSpeed(float speed)
	{
		Scary scary = GetProperty<Scary>();
		scary.scariness = (speed > fpsSettings.speed) ? defaultScariness + parameters.additionalScarinessWhenSprinting : defaultScariness;
	}
	
	/// <summary>
	/// Game time at which the current front entry began. It is set when an entry finishes and when
	/// an item is queued into an empty queue.
	/// </summary>
	private float lastBuildTick;
	private float buildTimeMultiplier;
	/// <summary>
	/// Next tree number to hand out. Each top-level build gets its own tree, so its staging
	/// inventories and sub-builds stay apart from other builds.
	/// </summary>
	private int treeIndex;

	public void Update(float dt)
	{
		// The front entry completes once buildTicks times the build multiplier has passed since
		// lastBuildTick. With 4 ticks and a multiplier of 0.5, it finishes 2 time units after it
		// started. At most one entry completes per call.
		if (buildQueue.Count > 0 && manager.time > lastBuildTick + buildQueue[0].item.buildTicks*buildTimeMultiplier)
		{
			InventoryItem front = buildQueue[0].item;
			int frontTree = buildQueue[0].treeIndex;
			
			SimpleInventory treeInventory;
			treeInventory = buildInventorys[frontTree];
			
			buildQueue.RemoveAt(0);
			lastBuildTick = manager.time;
			
			for (int i = 0; i < front.buildRequirements.Length; i++)
			{
				// Requirements come from the tree's staged items first and the remainder from the
				// player's inventory, so sub-build outputs are used before the player's own stock.
				int requiredCount = front.buildRequirements[i];
				int usingCount = MathHelper.min(treeInventory.ItemCount(front.buildItems[i].inventoryItem), requiredCount);
				treeInventory.PopItem(front.buildItems[i].inventoryItem, usingCount);
				
				int restCount = requiredCount-usingCount;
				inventory.PopItem(front.buildItems[i].inventoryItem, restCount);
			}
			
			// The output goes into the tree inventory rather than the player's, so a parent entry
			// later in the queue can consume it as an ingredient.
			buildInventorys[frontTree].PushItem(front, front.item.smeltPair.outputCounts[0]);
			
			// When no queued entry remains for this tree, its staged items, including the finished
			// item, move to the player's inventory.
			if (!buildQueue.Exists(q => q.treeIndex == frontTree))
			{
				buildInventorys[frontTree].PushToInventory(inventory);
			}
			
			// An empty queue flushes every tree inventory to the player and drops them. Otherwise
			// the next entry's start time is published as now.
			if (buildQueue.Count == 0)
			{
				foreach (KeyValuePair<int, SimpleInventory> pair in buildInventorys)
				{
					pair.Value.PushToInventory(inventory);
				}
				
				buildInventorys.Clear();
			}
			else if (subscription != null)
			{
				ItemQueuePair pair = new ItemQueuePair();
				pair.itemType = buildQueue[0].item.item.type;
				pair.startTime = manager.time;
				subscription.SetKey(QueuePrefix+buildQueue[0].queueIndex, pair, false);
			}
			
			if (subscription != null)
			{
				RebuildQueueSubscription();
			}
		}

		if (manager.time > nextPickupCheck)
		{
			// Pickup scans run at a random interval of 0.2 to 0.5 time units, not every update.
			nextPickupCheck = manager.time + 0.2f + (float)(manager.random.NextDouble() * 0.3);

			// Gathers pickups within 5.5 of the player. A pickup is destroyed only if the
			// inventory can accept its whole count, so a stack that fits only partly stays in the
			// world.
			List<WorldObject> objs = manager.GetNearbyObjects(GetPos(), 5.5f, w => (w.GetProperty<Pickup>() != null));

			for (int i = 0; i < objs.Count; i++)
			{
				Pickup pickup = objs[i].GetProperty<Pickup>();
				if (inventory.AcceptingItem(pickup.pickedUpItem.inventoryItem, pickup.pickupCount) >= pickup.pickupCount)
				{
					manager.DestroyObject(objs[i].GetID(), GetID());
				}
			}

			PlayerSave save = manager.GetSave();
			// Every non-custom item in the inventory is marked as seen in the save on each scan.
			for (int i = 0; i < inventory.stacks.Count; i++)
			{
				if (!inventory.stacks[i].item.isCustom)
					save.SetSeen(inventory.stacks[i].item.item);
			}
		}
	}
	
	public void SetTracking(int petType)
	{
		trackingPet = petType;
		
		if (subscription != null)
		{
			subscription.SetKey(TrackingStr, petType, false);
		}
	}

	public Inventory GetInventory()
	{
		return inventory;
	}
	
	/// <summary>
	/// Queues one build of the item under a fresh tree number and republishes the queue list. The
	/// tree number advances even when the build was refused.
	/// </summary>
	public void BuildItem(Item item, int count)
	{
		QueueBuildItem(item, treeIndex);
		RebuildQueueSubscription();
		
		treeIndex++;
	}
	
	/// <summary>
	/// With maxNum set, this queues single builds while CanBuildItem still passes, up to 50 of
	/// them. Each takes a new tree number from the field rather than the treeIndex argument.
	/// Otherwise it queues one build under the given tree.
	/// </summary>
	private void QueueBuildItem(Item item, int treeIndex, bool forced = false, bool maxNum = false)
	{
		if (maxNum)
		{
			int i = 0;
			while (CanBuildItem(item, 1))
			{
				if (i >= 50)
					break;
				i++;
				QueueBuildItemInternal(item.inventoryItem, this.treeIndex, forced);
				this.treeIndex++;
			}
		}
		else
		{
			QueueBuildItemInternal(item.inventoryItem, treeIndex, forced);
		}
	}
	
	/// <summary>
	/// Recursively queues an item along with any ingredients it cannot cover, and silently skips
	/// custom items and items that fail CanBuildItem. Each tree has two inventories of capacity
	/// 1000. The tree inventory holds ingredients reserved for this tree's entries. The
	/// anticipation inventory holds surplus that sub-builds already queued in the tree will
	/// produce. Sub-builds join the queue before their parent, so they finish first.
	/// </summary>
	private void QueueBuildItemInternal(InventoryItem item, int treeIndex, bool forced = false)
	{
		if (item.isCustom || !CanBuildItem(item.item, 1))
		{
			return;
		}
	
		if (!buildInventorys.ContainsKey(treeIndex))
		{
			buildInventorys[treeIndex] = new SimpleInventory(1000);
		}
		
		if (!buildAnticipationInventorys.ContainsKey(treeIndex))
		{
			buildAnticipationInventorys[treeIndex] = new SimpleInventory(1000);
		}
		
		BuildQueueElement construction = new BuildQueueElement();
		
		SimpleInventory anticipation = buildAnticipationInventorys[treeIndex];
		SimpleInventory treeInventory = buildInventorys[treeIndex];
		for (int i = 0; i < item.buildRequirements.Length; i++)
		{
			// For each ingredient, the amount comes first from anticipated surplus, then from the
			// player's inventory, and any shortfall is covered by queuing sub-builds.
			int needed = item.item.smeltPair.inputCounts[i];
			
			int inAnticipation = anticipation.ItemCount(item.buildItems[i].inventoryItem);
			int inAnticipationUse = (inAnticipation > needed) ? needed : inAnticipation;
			
			anticipation.PopItem(item.buildItems[i].inventoryItem, inAnticipationUse);
			treeInventory.PushItem(item.buildItems[i].inventoryItem, inAnticipationUse);
			
			needed -= inAnticipationUse;
			
			int inPlayerInventory = inAnticipation;
			if (needed > 0)
			{
				inPlayerInventory = inventory.ItemCount(item.buildItems[i].inventoryItem);
				int inPlayerUse = (inPlayerInventory > needed) ? needed : inPlayerInventory;
				
				inventory.PopItem(item.buildItems[i].inventoryItem, inPlayerUse);
				treeInventory.PushItem(item.buildItems[i].inventoryItem, inPlayerUse);
			
				needed -= inPlayerUse;
			}
			
			// Each sub-build yields outputCounts[0] units, so the loop can overshoot, and the
			// negative remainder is the expected surplus. Needing 3 with an output of 2 queues two
			// sub-builds, still ends at -1, and 1 unit is recorded as anticipated for later use in
			// this tree.
			if (needed > 0)
			{
				int still = needed;
				while (still > 0)
				{
					QueueBuildItemInternal(item.buildItems[i].inventoryItem, treeIndex, true);
					
					SmeltPair smeltpair = item.buildItems[i].smeltPair;
					still -= smeltpair.outputCounts[0];
				}
				
				anticipation.PushItem(item.buildItems[i].inventoryItem, -still);
			}
		}
		
		// A build added to an empty queue starts timing now, not from the last completion.
		if (buildQueue.Count == 0)
		{
			lastBuildTick = manager.time;
		}
		
		construction.item = item;
		construction.treeIndex = treeIndex;
		// The counter only grows, so each entry keeps a distinct subscription key even after
		// earlier entries are removed.
		construction.queueIndex = queueIncrement;
		queueIncrement++;

		if (subscription != null)
		{
			ItemQueuePair pair = new ItemQueuePair();
			pair.itemType = item.item.type;
			// float.MaxValue marks an entry that has not started. RebuildQueueSubscription
			// replaces it with the current time once the entry reaches the front.
			pair.startTime = float.MaxValue;
			
			subscription.SetKey(QueuePrefix+construction.queueIndex, pair, false);
		}
		
		buildQueue.Add(construction);
	}
	
	private List<int> currentItems = new List<int>();
	
	//Temporary solution to reducing space on the wire
	private void RebuildQueueSubscription()
	{
		// Publishes the queue indices in queue order under QueueList and stamps the front entry's
		// start time if it still holds the not-started marker. The list is copied before SetKey,
		// so later clears of currentItems leave the published value unchanged.
		if (subscription != null)
		{
			currentItems.Clear();
			
			for (int i = 0; i < buildQueue.Count; i++)
			{
				currentItems.Add(buildQueue[i].queueIndex);
			}
			
			if (buildQueue.Count > 0)
			{
				ItemQueuePair pair = (ItemQueuePair) subscription.GetKey(QueuePrefix+buildQueue[0].queueIndex);
				if (pair.startTime == float.MaxValue)
				{
					pair.startTime = manager.time;
					subscription.SetKey(QueuePrefix+buildQueue[0].queueIndex, pair, false);
				}
			}
			
			subscription.SetKey(QueueList, new List<int>(currentItems), false);
		}
	}

	/// <summary>
	/// Published for each queue entry under QueuePrefix plus its queue index. The protobuf field
	/// numbers 1 and 2 must stay fixed so both ends agree.
	/// </summary>
	[Serializable]
	[ProtoContract]
	public struct ItemQueuePair : IEquatable<ItemQueuePair>
	{
		[ProtoMember(1)]
		public int itemType;
		[ProtoMember(2)]
		public float startTime;

		public bool Equals(ItemQueuePair other)
		{
			return itemType == other.itemType && startTime == other.startTime;
		}
	}
	
	private Dictionary<int, SimpleInventory> buildInventorys;
	private Dictionary<int, SimpleInventory> buildAnticipationInventorys;
	private List<BuildQueueElement> buildQueue;
	
	/// <summary>
	/// One queued build: the item, the tree whose staging inventory it draws on, and the queue
	/// index used in its subscription key.
	/// </summary>
	[Serializable]
	public struct BuildQueueElement
	{
		public InventoryItem item;
		public int treeIndex;
		public int queueIndex;
	}
	
	/// <summary>
	/// Entry keys join this prefix with the queue index, so queue index 7 gives "pqu7".
	/// </summary>
	public const string QueuePrefix = "pqu";
	public const string QueueList = "pqu_list";
	
	private int queueIncrement = 0;
	
	/// <summary>
	/// Does nothing without a subscription. The index rises on every call, so the same emote twice
	/// in a row still changes a key.
	/// </summary>
	public void QueueEmote(Emote emote)
	{
		if (subscription != null)
		{
			emoteIndex++;
			subscription.SetKey("p_emote", (int)emote, false);
			subscription.SetKey("p_emoteIndex", emoteIndex, false);
		}
	}
	
	private int emoteIndex;
	
	public enum Emote
	{
		None,
		Wave,
		Pet
	}
	
	/// <summary>
	/// Abandons a tree. Its staged ingredients go back to the player, both of its inventories are
	/// dropped, all its queued entries are removed, and the queue list is republished. Anticipated
	/// surplus is discarded because it was never produced.
	/// </summary>
	public void ClearBuildTree(int tree)
	{
		if (buildInventorys.ContainsKey(tree))
			buildInventorys[tree].PushToInventory(inventory);
		buildInventorys.Remove(tree);
		buildAnticipationInventorys.Remove(tree);
		
		buildQueue.RemoveAll(q => q.treeIndex == tree);
		RebuildQueueSubscription();
	}
	

	
	//A simplified build calculation from the skin of client, and server
	public bool CanBuildItem(Item item, int num)
	{
		PlayerSave save = manager.GetSave();
		return CanBuildItem(item, num, new UnboundedInventory(inventory), save.HasResearch);
	}
	
	/// <summary>
	/// Simulates the build on the given inventory and modifies that inventory in place. The recipe
	/// runs k = ceil(num / output) times: for num 3 and output 2, k is 2, each input needs twice
	/// its count, and the 1 surplus unit is pushed back for later checks on the same inventory.
	/// Shortfalls recurse into the input's own recipe.
	/// </summary>
	public static bool CanBuildItem(Item item, int num, UnboundedInventory usingInventory, System.Func<Item, bool> hasResearch)
	{
		if (!item.playerCanBuild)
			return false;

		if (item.smeltPair == null)
			return false;

        if (!hasResearch(item))
			return false;

		UnboundedInventory prediction = usingInventory;
		
		SmeltPair smelt = item.smeltPair;
		int oneIterationOutput = smelt.outputCounts[0];
		
		int k = ThreadSafeMath.CeilToInt(num / (float) oneIterationOutput);
			
		for (int i = 0; i < smelt.inputs.Length; i++)
		{
			Item input = smelt.inputs[i];
			int needed = k*smelt.inputCounts[i];
			int haveCount = prediction.ItemCount(input.inventoryItem);
			int use = (haveCount > needed) ? needed : haveCount;
			
			prediction.PopItem(input.inventoryItem, use);
			
			if (haveCount < needed)
			{
				// The recursive call sees the inventory after this input's available stock was
				// taken, so the same units are not counted twice.
				bool haveRequirements = CanBuildItem(input, needed-haveCount, prediction, hasResearch);
				if (!haveRequirements)
					return false;
			}
		}

		prediction.PushItem(item.inventoryItem, oneIterationOutput*k-num);
		
		return true;
	}

	public bool CanBuildItemWithMissing(Item item, int num, List<Item> missing)
	{
		PlayerSave save = manager.GetSave();
		return CanBuildItemWithMissing(item, num, missing, new UnboundedInventory(inventory), save.HasResearch);
	}
	
	/// <summary>
	/// Runs the same simulation as CanBuildItem but checks every input instead of stopping at the
	/// first failure, and appends each directly failing input to missing. A failure deeper inside
	/// an input's recipe is reported only as that input. If the item itself fails a check, only the
	/// item is added.
	/// </summary>
	public static bool CanBuildItemWithMissing(Item item, int num, List<Item> missing, UnboundedInventory usingInventory, System.Func<Item, bool> hasResearch)
	{
		if (item.smeltPair == null)
		{
			missing.Add(item);
			return false;
		}
	
		if (!item.playerCanBuild)
		{
			missing.Add(item);
			return false;
		}

        if (!hasResearch(item))
		{
			missing.Add(item);
			return false;
		}

		UnboundedInventory prediction = usingInventory;

		SmeltPair smelt = item.smeltPair;
		int oneIterationOutput = smelt.outputCounts[0];
		
		int k = ThreadSafeMath.CeilToInt(num / (float) oneIterationOutput);
		
		bool canBuild = true;
			
		for (int i = 0; i < smelt.inputs.Length; i++)
		{
			Item input = smelt.inputs[i];
			int needed = k*smelt.inputCounts[i];
			int haveCount = prediction.ItemCount(input.inventoryItem);
			int use = (haveCount > needed) ? needed : haveCount;
			
			prediction.PopItem(input.inventoryItem, use);
			
			if (haveCount < needed)
			{
				bool haveRequirements = CanBuildItem(input, needed-haveCount, prediction, hasResearch);
				canBuild &= haveRequirements;
				
				if (!haveRequirements)
				{
					missing.Add(input);
				}
			}
		}

		prediction.PushItem(item.inventoryItem, oneIterationOutput*k-num);
		
		return canBuild;
	}
}
