/*
 * Holds one player's persistent game state and moves it to and from a save file, either in Steam
 * Cloud or in the local persistent data folder. Most progress flags live as strings in the `pairs`
 * dictionary; `SetKey` mirrors every write to an attached `ViewSubscription`, so the static
 * `...FromSub` helpers can read the same state from a view. Saving writes a BinaryFormatter
 * header, then a fixed sequence of length-prefixed protobuf sections, then a hand-written stream
 * of per-object dictionaries. `LoadFromStream` must read these back in exactly the same order.
 * `SetThreadSafeStatics` has to run before saving or loading, because those paths read its cached
 * path and time, and `LoadOrNew` ends with `CheckSave` to fill defaults and repair research.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Mathematics;
using ProtoBuf;
using Steamworks;
using System.Reflection;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Globalization;

/// <summary>
/// Serializable player state. Only the fields that `SaveToStream` writes explicitly reach the file,
/// in the order that method lists them.
/// </summary>
[Serializable]
public class PlayerSave{

    /// <summary>
    /// Sector records keyed by the `ToString()` form of their `Vector3i` map position; `GetSector`
    /// builds the same key for its lookups.
    /// </summary>
    public Dictionary<string, SectorInfo> nodeSectors = new Dictionary<string, SectorInfo>();

    /// <summary>
    /// Seed table handed to `Noise.SetHash` after loading. `CheckSave` regenerates it when a save
    /// lacks one.
    /// </summary>
    public int[] worldNoiseHash;

    public UnboundedInventory globalAchievementInventory = new UnboundedInventory();
    /// <summary>
    /// Items the player has exported. `HasEnoughForResearchPuchase` checks research costs against
    /// these counts, and `SetSubscription` attaches the inventory to the view.
    /// </summary>
    public UnboundedInventory exportedItemsInventory = new UnboundedInventory();
    public List<ClientInfo> previousClients = new List<ClientInfo>();

    /// <summary>
    /// Objects placed in the world, keyed by id. Their `nodeDictionary` contents are not protobuf
    /// members, so `SaveToStream` writes them as a separate block after this dictionary.
    /// </summary>
    public Dictionary<ulong, FreeObjectInfo> freeObjects;

    /// <summary>
    /// Titles of achievement tiers already done. The achievement factories count consecutive titles
    /// here to pick the next tier.
    /// </summary>
    public List<string> finishedAchievements = new List<string>();
    public List<Achievement> achievementProgress = new List<Achievement>();

    /// <summary>
    /// Time value at load or at the last save. `SaveToStream` adds the time elapsed since then to
    /// the stored total.
    /// </summary>
    [NonSerialized] float currentLoadStartTime;

    public const string TotalTimeKey = "SaveTotalTime";
    public const string TimeKey = "SaveTime";

    /// <summary>
    /// String key/value store for most flags and counters. It is written through `SetKey` so that
    /// any attached subscription stays in step.
    /// </summary>
    public Dictionary<string, string> pairs = new Dictionary<string, string>();
    /// <summary>
    /// Ids of research nodes the player owns. `CheckSave` drops ids the item database no longer
    /// knows.
    /// </summary>
    public List<int> researched = new List<int>();
    
    public MBox<float> currentTime = new MBox<float>(0);

    [Serializable]
    [ProtoContract]

    public class TerrainInfo
    {
        [ProtoMember(1)] public Vector4i pos;
        [ProtoMember(2)] public int terrainId;

    }
    /// <summary>
    /// An item paired with a signed per-item rate. Sectors keep lists of these that `TotalPairs`
    /// and the merge helpers sum by item.
    /// </summary>
    [Serializable]
    [ProtoContract]

    public class EconPair
    {
        [ProtoMember(1)] public InventoryItem item;
        [ProtoMember(2)] public int rate;

        public EconPair() { }

        /// <summary>
        /// Copies both fields from another pair, so changing the new pair's rate leaves the source
        /// pair untouched.
        /// </summary>
        public EconPair(EconPair pair)
        {
            this.item = pair.item;
            this.rate = pair.rate;
         }
    }

    /// <summary>
    /// Records a client id with the player ids linked to it, kept in `previousClients`.
    /// </summary>
    [Serializable]
    [ProtoContract]

    public class ClientInfo
    {
        [ProtoMember(1)] public string clientID;
        [ProtoMember(2)] public List<ulong> playerIDs;

    }

    /// <summary>
    /// Saved description of one map sector. The protobuf members persist; the `[NonSerialized]`
    /// fields near the end hold runtime data rebuilt after loading.
    /// </summary>
    [Serializable]
    [ProtoContract]

    public class SectorInfo
    {
        [ProtoMember(1)] public const int sectorSize = 100;
        [ProtoMember(2)] public bool set = false;
        [ProtoMember(3)] public bool empty = false;
        [ProtoMember(4)] public bool generativeSet = false;
        [ProtoMember(5)] public Vector3i mapPos;
        [ProtoMember(6)] public Vector4i pos;
        [ProtoMember(7)] public int[] noiseHash;
        [ProtoMember(9)] public string representingTown;
        [ProtoMember(10)] public string nodeRepresented;

        [ProtoMember(11)] public Vector4i lowerBound;
        [ProtoMember(12)] public Vector4i upperBound;
        [ProtoMember(13)] public v3 bgPos;
        /// <summary>
        /// -1 is the default before any generation parameters are assigned.
        /// </summary>
        [ProtoMember(15)] public int genParameters = -1;
        [ProtoMember(16)] public int biome;
        [ProtoMember(17)] public List<EconPair> econPairs;
        [ProtoMember(18)] public List<EconPair> tradePairs;
        [ProtoMember(19)] public int price;
        /// <summary>
        /// Defaults to `Vector4i.one` rather than zero when no offset has been stored.
        /// </summary>
        [ProtoMember(20)] public Vector4i savedShipOffset = Vector4i.one;
        /// <summary>
        /// -1 means no designed level; the `designedLevel` property looks up a level only for
        /// indexes of zero or more.
        /// </summary>
        [ProtoMember(21)] public int designedLevelIndex = -1;
        [ProtoMember(22)] public bool useFog;
        [ProtoMember(23)] public float fogDensity;
        [ProtoMember(24)] public float fogR;
        [ProtoMember(25)] public float fogG;
        [ProtoMember(26)] public float fogB;
        [ProtoMember(27)] public byte[] imageData;

        /// <summary>
        /// Runtime-only fields, not protobuf members, so they are empty or null after loading until
        /// the game fills them again.
        /// </summary>
        [NonSerialized] public Texture imageTexture;

        [NonSerialized]
        public HashSet<Vector4i> terrainSet;
        [NonSerialized]
        public SerializableMesh[] generatedMeshes;
        [NonSerialized]
        public List<GameObject> generatedMeshHolders;
        [NonSerialized]
        public List<GameObject> otherVisibles;
        [NonSerialized]
        public List<FreeObjectInfo> generatedFree;

        [NonSerialized] DesignedLevel _designedLevel;
        /// <summary>
        /// Looks the level up in `ItemDatabase` on first access and caches it. A null lookup result
        /// leaves the cache empty, so the next access searches again.
        /// </summary>
        public DesignedLevel designedLevel { get {
                if (designedLevelIndex >= 0 && _designedLevel == null) _designedLevel = ItemDatabase.singleton.DesignedLevelSearch(designedLevelIndex);
                return _designedLevel;
            } }
    }

    /// <summary>
    /// A world object with position, rotation, item type and unique id. Only these four fields are
    /// protobuf members.
    /// </summary>
    [Serializable]
    [ProtoContract]

    public class FreeObjectInfo
    {
        [ProtoMember(1)] public v3 pos;
        [ProtoMember(2)] public quat rot;
        [ProtoMember(3)] public int item;
        [ProtoMember(4)] public ulong id;

        public Inventory inventory;
        /// <summary>
        /// Per-object named values. `SaveToStream` writes them with a type code and a length for
        /// each, and `LoadFromStream` rebuilds them by matching on `id`.
        /// </summary>
        public Dictionary<string, object> nodeDictionary;
        public FreeObjectInfo() { }


        public FreeObjectInfo(v3 pos, quat rot, int item, ulong id, Inventory inventory, Dictionary<string,object> nodeDictionary)
        {
            this.pos = pos;
            this.rot = rot;
            this.item = item;
            this.id = id;
            this.inventory = inventory;
            this.nodeDictionary = nodeDictionary;

        }

    }

    /// <summary>
    /// View that receives copies of key writes. It stays null until `SetSubscription` runs, and
    /// every push method checks for null first.
    /// </summary>
    [NonSerialized] ViewSubscription subscription;

    /// <summary>
    /// Attaches a view and immediately pushes the current research flags, every pair, the exported
    /// inventory and the noise hash, so the view starts out matching this save.
    /// </summary>
    public void SetSubscription(ViewSubscription sub) {
        subscription = sub;
        UpdateSubscriptionResearchKeys();
        UpdateSubscriptionPairs();
        exportedItemsInventory.SetSubscription(sub);
        sub.SetKey(NoiseHashKey, worldNoiseHash, false);
    }

    /// <summary>
    /// Keys shared with subscription readers. Research flags use `ResearchSubscriptionKeyPrefix`
    /// plus the node id, so id 12 becomes "Sr12".
    /// </summary>
    public const string NoiseHashKey = "SNH";
    public const string SKEY_MostRecentConnectionNotification = "Src";
    public const string SKEY_TotalResearched = "Save_Researched";
    public const string ResearchSubscriptionKeyPrefix = "Sr";

    /// <summary>
    /// Writes `true` for each owned research id, plus the owned count. It never clears keys, so
    /// removed ids keep their old flag in the view.
    /// </summary>
    void UpdateSubscriptionResearchKeys() {
        if (subscription == null) return;
        for (int i = 0; i < researched.Count; i++) {
            subscription.SetKey(GetKeyForResearchSubscription(researched[i]), true, false);
        }
        subscription.SetKey(SKEY_TotalResearched, researched.Count, false);
    }
    public static string GetKeyForResearchSubscription(int id) { return ResearchSubscriptionKeyPrefix + id; }

    /// <summary>
    /// Reads the exported count of an item from the view instead of from this save's inventory.
    /// </summary>
    public static int GetExportedItemCountFromSubscription(Item item, ViewSubscription subscription) {
        return UnboundedInventory.TotalCountFromSubscription(subscription, item.inventoryItem);
    }
    /// <summary>
    /// An item with no required research counts as researched. Otherwise it returns the stored
    /// flag, or false when the view has no key for that node.
    /// </summary>
    public static bool ResearchedFromSub(Item item, ViewSubscription subscription) {
        if (item.requiredResearch == null) return true;
        int id = item.requiredResearch.id;
        bool b;
        if (subscription.TryGetStructKey(GetKeyForResearchSubscription(id), out b)) return b;
        return false;
    }
    /// <summary>
    /// Same lookup by raw node id. A missing key reads as not researched.
    /// </summary>
    public static bool ResearchedFromSub(int nodeID, ViewSubscription subscription) {
        bool b;
        if (subscription.TryGetStructKey(GetKeyForResearchSubscription(nodeID), out b)) return b;
        return false;
    }

    /// <summary>
    /// Pushes every stored pair to the view, used when a subscription is first attached.
    /// </summary>
    void UpdateSubscriptionPairs() {
        if (subscription == null) return;
        foreach (var pair in pairs) {
            subscription.SetKey(pair.Key, pair.Value, false);
        }
    }


    const string miningUpgradeStr = "MiningUpgrade";
    /// <summary>
    /// Lazy cache of the parsed value. The key must already hold an integer before the first read,
    /// and `InitializeSave` sets it for new saves.
    /// </summary>
    int? _miningUpgrade;
    public int miningUpgrade {
        get { if (_miningUpgrade == null) _miningUpgrade = int.Parse(GetKey(miningUpgradeStr), CultureInfo.InvariantCulture); return _miningUpgrade.Value; }
        set { _miningUpgrade = value; SetKey(miningUpgradeStr, value.ToString(CultureInfo.InvariantCulture)); }
    }


    public const string SKEY_CoinCountString = "PS_CC";
    int? _coinCount;
    public int coinCount
    {
        get { if (_coinCount == null) _coinCount = int.Parse(GetKey(SKEY_CoinCountString), CultureInfo.InvariantCulture); return _coinCount.Value; }
        // The setter updates the cache and the stored string together. The first time coins reach
        // 3 or more, it also stores the "CanPurchaseFirstTech" flag.
        set { _coinCount = value; SetKey(SKEY_CoinCountString, value.ToString(CultureInfo.InvariantCulture));
            if (!setCoin && (_coinCount >= 3))
            {
                SetKey("CanPurchaseFirstTech", "1");
                setCoin = true;
            }
        }
    }
    /// <summary>
    /// Guards the one-time flag write above. `CheckSave` restores it from the flag's presence, so a
    /// reloaded save does not write the flag again.
    /// </summary>
    bool setCoin;

    const string playerUpgradeMaxStr = "PlayerUpgradeMax";
    int? _playerUpgradeMax;
    public int playerUpgradeMax
    {
        get { if (_playerUpgradeMax == null) _playerUpgradeMax = int.Parse(GetKey(playerUpgradeMaxStr), CultureInfo.InvariantCulture); return _playerUpgradeMax.Value; }
        set { _playerUpgradeMax = value; SetKey(playerUpgradeMaxStr, value.ToString(CultureInfo.InvariantCulture)); }
    }
    public void UpgradeElevator()
    {
        SpaceElevator.Upgrade();
    }

    const string objectIdString = "objectIDCounter";
    /// <summary>
    /// Reads and writes `pairs` directly instead of going through `GetKey`/`SetKey`. A missing key
    /// throws on read, and writes are not mirrored to the subscription. `InitializeSave` starts the
    /// counter at 1.
    /// </summary>
    public ulong objectIDCounter { get { return ulong.Parse(pairs[objectIdString], CultureInfo.InvariantCulture); } set { pairs[objectIdString] = value.ToString(CultureInfo.InvariantCulture); } }

    public const string currentTutorial = "tutorialIndex";
    public const string completedTutorialPrefix = "tutorialCompleted_";
    /// <summary>
    /// A tutorial counts as complete only when its key holds exactly "1"; a missing key reads as an
    /// empty string and so counts as incomplete.
    /// </summary>
    public bool TutorialComplete(int index) { return GetKey(completedTutorialPrefix + index) == "1"; }
    public void SetTutorialComplete(int index) { SetKey(completedTutorialPrefix + index, "1"); }


    public const string communicationCall = "communicationCall";

    /// <summary>
    /// Returns null when no sector is stored under the position's string form.
    /// </summary>
    public SectorInfo GetSector(Vector3i pos)
    {
        string key = pos.ToString();
        return nodeSectors.ContainsKey(key) ? nodeSectors[key] : null;
    }

    /// <summary>
    /// Sums econ rates by item across all sectors into new pair objects, so the sector lists are
    /// not changed. Items whose rates cancel are dropped. For example, iron +3 in one sector and
    /// iron -3 in another gives a total of 0, and iron is removed.
    /// </summary>
    public List<EconPair> TotalPairs()
    {
        List<EconPair> total = new List<EconPair>();
        
        foreach (var m in nodeSectors)
        {
            var node = m.Value;
            if (node.econPairs != null && node.econPairs.Count > 0)
            {
                var source = node.econPairs;
                for (int j = 0; j < source.Count; j++)
                {
                    bool foundMatch = false;
                    for (int k = 0; k < total.Count; k++)
                    {
                        // Items are compared with `==`, so matching depends on how `InventoryItem`
                        // defines equality.
                        if (total[k].item == source[j].item)
                        {
                            EconPair np = total[k];
                            np.rate += source[j].rate;
                            total[k] = np;
                            foundMatch = true;
                        }
                    }
                    if (!foundMatch)
                    {
                        //if we didn't find a match in the total list, add it
                        EconPair np = new EconPair();
                        np.item = source[j].item;
                        np.rate = source[j].rate;
                        total.Add(np);
                    }
                }
            }
        }
        // Removes zero-rate entries in place. Stepping `i` back after `RemoveAt` keeps the element
        // that slides into slot `i` from being skipped.
        for (int i = 0; i < total.Count; i++)
        {
            if (total[i].rate == 0)
            {
                total.RemoveAt(i);
                i--; continue;
            }
        }
        return total;
    }
    public List<EconPair> TotalPairsExcluding(SectorInfo excludingSector)
    {

        List<EconPair> total = new List<EconPair>();
        return total;
    }

    /// <summary>
    /// Adds exported items to the global export inventory, then grants the item's required research
    /// if it is not owned yet. Items with no required research count as researched, so nothing is
    /// granted for them.
    /// </summary>
    public void AddToExported(Item export, int num) {
        exportedItemsInventory.PushItem(export.inventoryItem, num, false);

        if (!Researched(export.requiredResearch)) GiveResearch(export.requiredResearch);
    }

    /// <summary>
    /// `buildItems` and `buildRequirements` are parallel arrays. Every index is checked with no
    /// early exit, and an empty cost list returns true.
    /// </summary>
    public bool HasEnoughForResearchPuchase(ResearchNode target)
    {
        var totalVal = true;
        for (int i = 0; i < target.buildItems.Length; i++)
        {
            var valid = exportedItemsInventory.ItemCount(target.buildItems[i].inventoryItem) >= target.buildRequirements[i];
            totalVal = totalVal && valid;
        }
        return totalVal;
    }

    /// <summary>
    /// Stores the literal "null" when there is no target, otherwise the node id as text.
    /// </summary>
    public void SetCurrentResearchTarget(ResearchNode target) {
        if (target == null) SetKey(currentResearchTargetString, "null");
        else SetKey(currentResearchTargetString, target.id.ToString());
    }
    const string currentResearchTargetString = "currentResearchTarget";
    /// <summary>
    /// Resolves the stored id text through the item database on every read; nothing is cached.
    /// </summary>
    public ResearchNode currentResearchTarget {
        get {
            var idString = GetKey(currentResearchTargetString);
            return ItemDatabase.singleton.ResearchSearchID(idString);
        }
    }
    /// <summary>
    /// Returns null when the view has no target key; otherwise the lookup is the same as the
    /// instance property's.
    /// </summary>
    public static ResearchNode CurrentResearchTarget(ViewSubscription subscription) {
        string key;
        if (subscription.TryGetObjectKey(currentResearchTargetString, out key)) {
            return ItemDatabase.singleton.ResearchSearchID(key);
        }
        else {
            return null;
        }
    }


    /// <summary>
    /// One list reused by `AchievementsForItem`, so each call clears and refills the list that the
    /// previous call returned.
    /// </summary>
    [NonSerialized] List<Achievement> achievementList;

    /// <summary>
    /// For a plain item it returns that item's income and total tiers. For a custom item it returns
    /// the rate and total tiers for its subtype count, then a pair for each build item, so n build
    /// items give 2 + 2n entries. Anything else gives null.
    /// </summary>
    public List<Achievement> AchievementsForItem(InventoryItem item) {
        if (achievementList == null) achievementList = new List<Achievement>();

        if (item.item != null) {
            achievementList.Clear();
            achievementList.Add(AchievementForItem(item.item));
            achievementList.Add(CountAchievementForItem(item.item));
            return achievementList;
        }
        else if (item.isCustom) {
            // A custom item's tier is the number of build items it has.
            int itemSubtypeCount = item.custom.buildItems.Length;
            achievementList.Clear();
            achievementList.Add(RateAchievementForCustomItem(itemSubtypeCount));
            achievementList.Add(TotalAchievementForCustomItem(itemSubtypeCount));
            foreach (var i in item.custom.buildItems) {
                achievementList.Add(AchievementForItem(i));
                achievementList.Add(CountAchievementForItem(i));
            }
            return achievementList;
        }

        return null;
    }
	/// <summary>
	/// Finds the first tier index `i` whose title is not in `finishedAchievements` and reuses a
	/// matching progress entry if one exists; if several match, the last one wins. A new entry
	/// targets a rate of 64 shifted left by `i` (i = 2 gives 256) and a reward of 5(i + 1).
	/// </summary>
	public Achievement RateAchievementForCustomItem(int itemSubtypeCount) {
        int itemTier = itemSubtypeCount;

        // Counts consecutive finished tiers from 0 upward, stopping at the first gap.
        int i = 0;
        while (finishedAchievements.Contains("c_" + itemTier + "_2_6_" + i)) i++;

        Achievement completedAchievement = null;
        // Matches on type and tier only. The `total` field carries the subtype count here, not a
        // progress target.
        for (int j = 0; j < achievementProgress.Count; j++) {
            if (achievementProgress[j].type == Achievement.Type.CustomItemCountIncome && achievementProgress[j].total == itemTier) {
                completedAchievement = achievementProgress[j];
            }
        }
        if (completedAchievement == null) {
            completedAchievement = new Achievement();
            completedAchievement.type = Achievement.Type.CustomItemCountIncome;
            completedAchievement.total = itemTier;
            completedAchievement.rate = 1 << (6 + i);
            completedAchievement.title = "c_" + itemTier + "_2_6_" + i;
            completedAchievement.reward = 5 * (i + 1);
            achievementProgress.Add(completedAchievement);
        }
        return completedAchievement;
    }

    /// <summary>
    /// Total-count tier for a custom subtype count. The target is 128 &lt;&lt; j, and tiers after
    /// the first start at 64 &lt;&lt; j, which is half the target and equals the previous tier's
    /// target; for example, j = 1 gives target 256 and starting progress 128.
    /// </summary>
    public Achievement TotalAchievementForCustomItem(int itemSubtypeCount) {
        int itemTier = itemSubtypeCount;

        int j = 0;
        while (finishedAchievements.Contains("c_total_" + itemTier + "_2_7_" + j)) j++;

        Achievement completedAchievement = null;
        for (int k = 0; k < achievementProgress.Count; k++) {
            if (achievementProgress[k].type == Achievement.Type.CustomItemTotal && achievementProgress[k].total == itemTier) {
                completedAchievement = achievementProgress[k];
            }
        }
        if (completedAchievement == null) {
            completedAchievement = new Achievement();
            completedAchievement.type = Achievement.Type.CustomItemTotal;
            completedAchievement.total = itemTier;
            completedAchievement.num = 1 << (7 + j);
            // Tier 0 starts from the default progress, and later tiers carry the previous tier's
            // target forward as their starting progress.
            if (j > 0) {
                completedAchievement.currentProgress = 1 << (6 + j);
            }
            completedAchievement.title = "c_total_" + itemTier + "_2_7_" + j;
            achievementProgress.Add(completedAchievement);
        }
        return completedAchievement;
    }
    /// <summary>
    /// Income tier for a plain item. It matches existing progress by referenced item and otherwise
    /// creates the next tier with a rate of 64 &lt;&lt; i and a reward of i + 1.
    /// </summary>
    public Achievement AchievementForItem(Item item) {
        int i = 0;
        while (finishedAchievements.Contains(item.title + "_2_6_" + i)) i++;

        Achievement completedAchievement = null;
        for (int j = 0; j < achievementProgress.Count; j++) {
            // Only the last matching entry is kept, because the loop does not break.
            if (achievementProgress[j].type == Achievement.Type.ItemIncome && achievementProgress[j].item.item == item) {
                completedAchievement = achievementProgress[j];
            }
        }

        if (completedAchievement == null) {
            completedAchievement = new Achievement();
            completedAchievement.type = Achievement.Type.ItemIncome;
            completedAchievement.item = new ItemRef(item);
            completedAchievement.rate = 1 << (6 + i);
            completedAchievement.title = item.title + "_2_6_" + i;
            completedAchievement.reward = i + 1;
            achievementProgress.Add(completedAchievement);
        }
        return completedAchievement;
    }

    /// <summary>
    /// Lifetime-count tier for a plain item, with a target of 64 &lt;&lt; i. For i &gt; 0, starting
    /// progress is 32 &lt;&lt; i, the previous tier's target; for example, i = 2 gives target 256
    /// and starting progress 128.
    /// </summary>
    public Achievement CountAchievementForItem(Item item) {
        int i = 0;
        while (finishedAchievements.Contains(item.title + "_2_6_total_" + i)) i++;

        Achievement completedAchievement = null;
        for (int j = 0; j < achievementProgress.Count; j++) {
            if (achievementProgress[j].type == Achievement.Type.ItemTotal && achievementProgress[j].item.item == item) {
                completedAchievement = achievementProgress[j];
            }
        }
        if (completedAchievement == null) {
            completedAchievement = new Achievement();
            completedAchievement.type = Achievement.Type.ItemTotal;
            completedAchievement.item = new ItemRef(item);
            completedAchievement.num = 1 << (6 + i);
            if (i > 0) {
                completedAchievement.currentProgress = 1 << (5 + i);
            }
            completedAchievement.title = item.title + "_2_6_total_" + i;
            completedAchievement.reward = i + 1;
            achievementProgress.Add(completedAchievement);
        }

        return completedAchievement;
    }

    /// <summary>
    /// Checks completion against the stored progress entries. Flags must read exactly "true"; a
    /// missing flag reads as an empty string and counts as false. For income and total types, only
    /// the first compatible progress entry decides the result, and no entry means false.
    /// </summary>
    public bool AchievementComplete(Achievement achievement) {

        switch (achievement.type) {
            case Achievement.Type.FlagSet:
                return achievement.flag != null && GetKey(achievement.flag).Equals("true");
            case Achievement.Type.ItemIncome:
            case Achievement.Type.CustomItemCountIncome:
                for (int i = 0; i < achievementProgress.Count; i++) {
                    if (achievementProgress[i].Compatible(achievement)) {
                        return achievement.rate <= achievementProgress[i].currentProgress;
                    }
                }
                return false;
            case Achievement.Type.CustomItemTotal:
            case Achievement.Type.ItemTotal:
                for (int i = 0; i < achievementProgress.Count; i++) {
                    if (achievementProgress[i].Compatible(achievement)) {
                        return achievement.num <= achievementProgress[i].currentProgress;
                    }
                }
                return false;
            default:
                return false;
        }
    }


    /// <summary>
    /// Returns an empty string instead of throwing when the key is absent, so callers compare
    /// against expected values rather than check for presence.
    /// </summary>
    public string GetKey(string key)
    {
        if (pairs.ContainsKey(key))
            return pairs[key];
        return "";
    }

    /// <summary>
    /// The single write path for flags that the view should see; writes made straight to `pairs`
    /// skip the subscription.
    /// </summary>
    public void SetKey(string key, string val)
    {
        pairs[key] = val;
        if (subscription != null) subscription.SetKey(key, val, false);
    }

    //Static functions for generating and loading saves.
    public static int2 SectorPosFromPos(Vector3 pos)
    {
        // Divides the position by 100 and floors x and z into a 2D sector index. For example,
        // (250, 7, -30) gives (2, -1), because -0.3 floors to -1.
        float3 test = pos / 100;
        return new int2(Mathf.FloorToInt(test.x), Mathf.FloorToInt(test.z));

    }


    /// <summary>
    /// Folds `listB` into `listA`: a matching entry in A has its rate increased in place, and an
    /// unmatched B entry is copied into a new pair. `listB` is left unchanged.
    /// </summary>
    public static void MergeEconLists(List<EconPair> listA, List<EconPair> listB)
    {
        
        for (int i = 0; i < listB.Count; i++)
        {
            bool foundMatch = false;
            for (int j = 0; j < listA.Count; j++)
            {
                if (listA[j].item == listB[i].item)
                {
                    listA[j].rate += listB[i].rate;
                    foundMatch = true;
                    break;
                }
            }
            if (!foundMatch)
            {
                EconPair newPair = new EconPair();
                newPair.item = listB[i].item;
                newPair.rate = listB[i].rate;
                listA.Add(newPair);
            }
        }
    }

    /// <summary>
    /// Adds a rate to the matching entry. With no match it appends `toAdd` itself rather than a
    /// copy, so later merges into that entry also change the caller's object.
    /// </summary>
    public static void EconListAdd(List<EconPair> list, EconPair toAdd)
    {
        bool foundMatch = false;
        for (int j = 0; j < list.Count; j++)
        {
            if (toAdd.item == list[j].item)
            {
                foundMatch = true;
                list[j].rate += toAdd.rate;
                break;
            }
        }
        if (!foundMatch)
            list.Add(toAdd);
    }



    /// <summary>
    /// A null node counts as researched, which lets callers pass optional requirements straight in.
    /// </summary>
    public bool Researched(ResearchNode node) {
        if (node == null) return true;
        return researched.Contains(node.id);
    }
    /// <summary>
    /// True when the item needs no research or its research is owned; the strict form below returns
    /// false for items that need no research.
    /// </summary>
    public bool HasResearch(Item item)
    {
        return item.requiredResearch == null || researched.Contains(item.requiredResearch.id);
    }
    public bool HasResearchStrict(Item item) {
        return item.requiredResearch != null && researched.Contains(item.requiredResearch.id);
    }
    /// <summary>
    /// Checks prerequisites against a view instead of local state. A null requirement is logged and
    /// skipped rather than blocking.
    /// </summary>
    public static bool CanResearch(ResearchNode node, ViewSubscription sub) {
        for (int i = 0; i < node.requirements.Length; i++) {
            if (node.requirements[i] == null) Debug.Log("[SAVE] Research node " + node.displayName + "has null requirement");
            else if (!ResearchedFromSub(node.requirements[i].id, sub)) return false;
        }
        return true;
    }
    public bool CanResearch(ResearchNode node)
    {
        for (int i = 0; i < node.requirements.Length; i++)
        {
            if (node.requirements[i] == null) Debug.Log("[SAVE] Research node " + node.displayName + "has null requirement");
            else if (!researched.Contains(node.requirements[i].id)) return false;
        }
        return true;

    }

    /// <summary>
    /// Built and seen flags are keyed by the item's type followed by "_built" or "_seen" and store
    /// "1"; the static overloads read the same keys from a view.
    /// </summary>
    public void SetBuilt(Item item) {
        string keyString = item.type + "_built";
        SetKey(keyString, "1");
    }
    public bool ItemBuilt(Item item) {
        string keyString = item.type + "_built";
        return GetKey(keyString) == "1";
    }

    public static bool ItemBuilt(Item item, ViewSubscription sub) {
        string keyString = item.type + "_built";
        string s;
        return sub.TryGetObjectKey(keyString, out s) && s == "1";
    }

    public void SetSeen(Item item)
    {
        string keyString = item.type + "_seen";
        SetKey(keyString, "1");
    }
    public bool ItemSeen(Item item)
    {
        string keyString = item.type + "_seen";
        return GetKey(keyString) == "1";
    }
    public static bool ItemSeen(Item item, ViewSubscription sub) {
        string keyString = item.type + "_seen";
        string s;
        return sub.TryGetObjectKey(keyString, out s) && s == "1";
    }

    /// <summary>
    /// Filters the database's valid exports down to those whose research is owned or that need
    /// none.
    /// </summary>
    List<Item> ResearchedExportableItems()
    {
        List<Item> items = new List<Item>();
        List<Item> AllItems = ItemDatabase.singleton.ValidExports;
        for (int i = 0; i < AllItems.Count; i++)
        {
            if (HasResearch(AllItems[i]))
            {
                items.Add(AllItems[i]);
            }
        }

        return items;
    }

    /// <summary>
    /// Collects structures whose own research is not owned but whose every prerequisite is, then
    /// returns one of them at random. It returns null when none qualify.
    /// </summary>
    public Item GetPurchasableStructureResearchNode()
    {
        List<Item> all = ItemDatabase.singleton.Structures;
        List<Item> purchasable = new List<Item>();
        for (int i = 0; i < all.Count; i++)
        {
            // A structure with no required research counts as researched here and is therefore
            // never a candidate.
            if (!Researched(all[i].requiredResearch)) {
                bool reqsMet = true;
                var node = all[i].requiredResearch;
                // `Researched` treats null entries as met, so a null prerequisite does not block a
                // candidate.
                for (int j = 0; j < node.requirements.Length; j++) {
                    reqsMet = reqsMet && Researched(node.requirements[j]);
                }
                if (reqsMet) purchasable.Add(all[i]);
            }
        }

        if (purchasable.Count > 0) return purchasable[UnityEngine.Random.Range(0, purchasable.Count)];
        return null;
    }

    /// <summary>
    /// Grants one node and then its chained grants. Null nodes, owned nodes and the database's
    /// cheat node are ignored.
    /// </summary>
    public void GiveResearch(ResearchNode node) {
        if (node != null && !researched.Contains(node.id) && node != ItemDatabase.singleton.cheatResearch) {
            // The id is added before any recursion, so a grant chain that loops back to this node
            // stops at the owned check.
            researched.Add(node.id);
            if (node.onPurchase != "" && node.onPurchase != null) {
                // `onPurchase` names a public instance method of this class that takes no
                // arguments, such as `UpgradeElevator`, and it is invoked through reflection.
                var m = typeof(PlayerSave).GetMethod(node.onPurchase);
                object[] arr = { };
                m.Invoke(this, arr);
            }
            if (node.giveOnPurchase != null) {
                for (int i = 0; i < node.giveOnPurchase.Length; i++) {
                    GiveResearch(node.giveOnPurchase[i]);
                }
            }
            // Runs after each grant, nested ones included, so the view's research flags and count
            // match `researched`.
            UpdateSubscriptionResearchKeys();
        }
    }

    /// <summary>
    /// Builds the whole save in memory first. A copy goes to a background check, then the bytes are
    /// written to Steam Cloud when Steam is running, or otherwise to a ".save" file in the
    /// persistent data folder.
    /// </summary>
    public void Save(string saveName) {

        string savename = saveName + ".save";

        using (MemoryStream stream = new MemoryStream()) {
            SaveToStream(saveName, stream);

            // The check gets its own copy because `stream` is disposed when this method returns,
            // while the background task may still be reading.
            MemoryStream verificationStream = new MemoryStream();
            stream.Seek(0, SeekOrigin.Begin);
            stream.CopyTo(verificationStream);
            verificationStream.Seek(0, SeekOrigin.Begin);
            // Runs on a thread-pool task and does not block saving. Its outcome only shows up in
            // logs and crash reports.
            new System.Threading.Tasks.Task(() => { VerifyLoadable(verificationStream); }).Start();

            stream.Seek(0, SeekOrigin.Begin);
            byte[] saveData;
            if (SteamManager.Initialized) {
                // `ToArray` copies the whole buffer regardless of the stream position.
                saveData = stream.ToArray();
                if (SteamRemoteStorage.FileWrite(savename, (saveData), saveData.Length)) {
                    Debug.Log("[SAVE] Steam Cloud Write successful! " + saveData.Length + " bytes");
                }
                else {
                    Debug.Log("[SAVE] Steam Cloud Write unsuccessful!");
                }
            }
            else {
                // `FileMode.Create` replaces any existing file, and the copy starts from the
                // position reset above.
                FileStream fileStream = System.IO.File.Open(Path.Combine(applicationPersistantDataPath, savename), FileMode.Create);
                stream.CopyTo(fileStream);
                fileStream.Close();
            }
        }
    }

    /// <summary>
    /// Reads the header strictly, then the whole save from the start, which checks that the bytes
    /// just written parse back. The loaded result is discarded.
    /// </summary>
    void VerifyLoadable(Stream stream) {
        LoadHeaderFromStream(stream, "", false);
        stream.Seek(0, SeekOrigin.Begin);
        // `LoadFromStream` reads the header again itself, which is why the stream is rewound
        // first.
        LoadFromStream(stream);
        stream.Dispose();
    }

    /// <summary>
    /// Deserializes only the header object and leaves the stream just past it. Most failures give
    /// null. A changed type gives an empty `Header` when `allowInconsistencies` is true; otherwise
    /// it is logged and reported, and null is returned.
    /// </summary>
    static PlayerSave.Header LoadHeaderFromStream(Stream stream, string defaultSaveName = "", bool allowInconsistencies = true) {

        // The binder limits what this formatter will build to the `Header` type.
        BinaryFormatter bf = new BinaryFormatter { Binder = new HeaderBinder() };
        Header header = null;
        try {
            header = bf.Deserialize(stream) as Header;
        }
        catch (System.Runtime.Serialization.SerializationException e) {
            Debug.LogError("[SAVE]\tFailed to deserialize header: " + e.Message);
        }
        catch (InvalidCastException e) {
            Debug.LogError("[SAVE]\tStream is something else? Fatal PlayerSave loading error: " + e.Message);
        }
        catch (EndOfStreamException e) {
            Debug.LogError("[SAVE]\tCorrupt save file header..." + e.Message);
        }
        catch (System.ArgumentException e) {
            if (allowInconsistencies) {
                Debug.Log("[SAVE]\tPart of the header structure got a type changed..." + e.Message);
                header = new Header();
            }
            else {
                Debug.Log("[SAVE]\tPart of the header structure got a type changed...");
                Debug.LogException(e);
                UnityCrashAnalyticsTosser.AddToss(e);
            }
        }
        catch (System.TypeLoadException e) {
            if (allowInconsistencies) {
                Debug.Log("[SAVE]\tHeader types changed....." + e.Message);
                header = new Header();
            }
            else {
                Debug.Log("[SAVE]\tHeader types changed.....");
                Debug.LogException(e);
                UnityCrashAnalyticsTosser.AddToss(e);
            }
        }

        // With the default of true, `LoadHeader` returns a non-null empty header after a type
        // change, so `LoadOrNew` still goes on to a full load.
        return header;
    }

    public const string visibleSaveNameKey = "saveName";
    /// <summary>
    /// Static copies of Unity values, filled by `SetThreadSafeStatics`, so that the save and load
    /// code never calls those Unity APIs itself.
    /// </summary>
    static string applicationPersistantDataPath;
    static float applicationTime;

    /// <summary>
    /// Updates the play-time total, then writes the header and each section in a fixed order that
    /// `LoadFromStream` reads back in the same order. Adding or reordering a section here requires
    /// the same change there.
    /// </summary>
    public void SaveToStream(string saveName, Stream stream) {
        BinaryFormatter bf = new BinaryFormatter();

        string totalTimeString;
        double totalTime = 0;

        // The literal equals `TotalTimeKey`. An unparsable stored value leaves the total at 0.
        if (pairs.TryGetValue("SaveTotalTime", out totalTimeString)) {
            double.TryParse(totalTimeString, NumberStyles.Float, CultureInfo.InvariantCulture, out totalTime);
        }
        // The elapsed time since load or since the last save is added, then the start point moves
        // forward so it is not counted twice. For example, a stored 100, a load at 20 and a save
        // at 50 give 130; a later save at 60 gives 140.
        totalTime += applicationTime - currentLoadStartTime;
        currentLoadStartTime = applicationTime;
        SetKey(TotalTimeKey, totalTime.ToString(CultureInfo.InvariantCulture));


        Header header = new Header();
        header.saveName = saveName;
        header.visibleSaveName = GetKey(visibleSaveNameKey);
        header.timePlayed = totalTime;
        header.coins = coinCount;
        // The header is the only part written with BinaryFormatter, so listings can read it
        // without parsing the rest.
        bf.Serialize(stream, header);
        // A fixed 32-bit length prefix before each section lets the reader deserialize exactly one
        // section at a time from the shared stream.
        Serializer.SerializeWithLengthPrefix<Dictionary<string, SectorInfo>>(stream, nodeSectors, PrefixStyle.Fixed32);
        Serializer.SerializeWithLengthPrefix<int[]>(stream, worldNoiseHash, PrefixStyle.Fixed32);

        Serializer.SerializeWithLengthPrefix<UnboundedInventory>(stream, globalAchievementInventory, PrefixStyle.Fixed32);
        Serializer.SerializeWithLengthPrefix<UnboundedInventory>(stream, exportedItemsInventory, PrefixStyle.Fixed32);

        Serializer.SerializeWithLengthPrefix<List<ClientInfo>>(stream, previousClients, PrefixStyle.Fixed32);

        Serializer.SerializeWithLengthPrefix(stream, finishedAchievements, PrefixStyle.Fixed32);
        Serializer.SerializeWithLengthPrefix<List<Achievement>>(stream, achievementProgress, PrefixStyle.Fixed32);

        Serializer.SerializeWithLengthPrefix(stream, pairs, PrefixStyle.Fixed32);
        Serializer.SerializeWithLengthPrefix(stream, researched, PrefixStyle.Fixed32);

        // Writes the free objects' protobuf fields only; their node dictionaries follow below, in
        // the iteration order of this dictionary.
        Serializer.SerializeWithLengthPrefix(stream, freeObjects, PrefixStyle.Fixed32);


        // Record layout: the object id (ulong), the count of non-null values (int), then for each
        // value its key string, a type code byte, a byte length (ushort) and the protobuf bytes.
        // The writer leaves `stream` open.
        using (MemoryStream ms = new MemoryStream(2000))
        using (BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            foreach (var info in freeObjects) {
                writer.Write(info.Key);
                // Null values are left out of the count here and skipped below, so the count the
                // reader receives matches the entries actually written.
                writer.Write(info.Value.nodeDictionary.Count(p => p.Value != null));

                foreach (var pair in info.Value.nodeDictionary) {
                    if (pair.Value == null) {
                        var exception = new System.InvalidOperationException("[SAVE] ERROR ON SAVING, KEY " + pair.Key + " HAS NULL VALUE IN OBJECT OF TYPE " + ItemDatabase.singleton.ItemFromType(info.Value.item).title);
                        Debug.LogException(exception);
                        UnityCrashAnalyticsTosser.AddToss(exception);
                        continue;
                    }
                    writer.Write(pair.Key);
                    // The type code lets the loader choose the deserialization type through
                    // `WorldController.GetTypeFromCode`.
                    byte code = WorldController.GetCodeFromType(pair.Value.GetType());
                    writer.Write(code);
                    ms.Position = 0;
                    ms.SetLength(0);
                    Serializer.Serialize(ms, pair.Value);
                    // After serializing from position 0, `ms.Position` equals the value's byte
                    // length, which is written as a 16-bit value.
                    writer.Write((ushort)ms.Position);
                    writer.Write(ms.ToArray());
                }
            }
            // Cuts the stream off at the end of the data written, so any longer earlier contents
            // of a reused stream do not remain after the save.
            var pos = stream.Position;
            stream.SetLength(pos);
        }

        Debug.Log("[SAVE] Saving: " + saveName);
    }


    /// <summary>
    /// An existing header means a full load, and a failed load gives null rather than a new save.
    /// With no header a fresh save is initialized. Both paths then run `CheckSave` and install the
    /// noise hash.
    /// </summary>
    public static PlayerSave LoadOrNew(string saveName, string saveTitle) {


        Debug.Log("[SAVE] Loading: " + saveName);
        PlayerSave pSave;
        {
            // `LoadHeader` opens and closes its own stream, and `Load` opens the save again from
            // the start.
            if (LoadHeader(saveName + ".save", saveTitle) != null) {
                pSave = Load(saveName);
                if (pSave == null) {
                    Debug.Log("[SAVE] Broken save: " + saveName);
                    return null;
                }
            }
            else {
                pSave = new PlayerSave();
                pSave.InitializeSave();
            }
        }
        Debug.Log("[SAVE] Updating: " + saveName);
        // Runs on loaded and new saves alike, so older saves get any defaults they are missing.
        pSave.CheckSave();
        Noise.SetHash(pSave.worldNoiseHash);
        return pSave;
    }

    /// <summary>
    /// Must be called on the main thread, because these Unity APIs belong there. `applicationTime`
    /// keeps this value until the next call, so play-time totals only advance when this is
    /// refreshed.
    /// </summary>
    public static void SetThreadSafeStatics() {
        applicationPersistantDataPath = Application.persistentDataPath;
        applicationTime = Time.time;
    }

    /// <summary>
    /// Brings a loaded or new save up to date. It fills missing defaults and containers, grants
    /// starting research, strips the cheat node and the obsolete time key, drops unknown research
    /// ids and re-grants each owned node's chained research.
    /// </summary>
    public void CheckSave()
    {
        if (worldNoiseHash == null) worldNoiseHash = Noise.RegenerateHash();

        // Assigning through the properties also mirrors the defaults to the view and sets their
        // caches.
        if (!pairs.ContainsKey(SKEY_CoinCountString))
            coinCount = 0;

        if (!pairs.ContainsKey(playerUpgradeMaxStr))
            playerUpgradeMax = 10;

        ItemDatabase ind = ItemDatabase.singleton;

        var ug = ind.standardUniverseGenerationParameters;
        for (int i = 0; i < ug.startingResearch.Length; i++)
        {
            var sr = ug.startingResearch[i];
            if (!researched.Contains(sr.id))
            {
                GiveResearch(sr);
            }
        }
        // Removes the cheat node even if a save somehow holds it, since `GiveResearch` refuses to
        // add it.
        researched.Remove(ItemDatabase.singleton.cheatResearch.id);
        if (pairs.ContainsKey(TimeKey))
            pairs.Remove(TimeKey);

        string s;
        // Only the presence of the key matters; its value is ignored.
        setCoin = pairs.TryGetValue("CanPurchaseFirstTech", out s);

        if (freeObjects == null) freeObjects = new Dictionary<ulong, FreeObjectInfo>();
        if (previousClients == null) previousClients = new List<ClientInfo>();
        if (globalAchievementInventory == null) globalAchievementInventory = new UnboundedInventory();
        if (exportedItemsInventory == null) exportedItemsInventory = new UnboundedInventory();
        // The loop re-reads `Count`, so ids appended by `GiveResearch` during the loop are visited
        // too.
        for (int i = 0; i < researched.Count; i++) {
            ResearchNode node = ind.ResearchSearch(researched[i]);

            // Ids the database no longer knows are removed, and `i` steps back so the next id is
            // not skipped.
            if (node == null) {
                researched.RemoveAt(i);
                i--; continue;
            }
            if (node.giveOnPurchase != null) {
                for (int j = 0; j < node.giveOnPurchase.Length; j++) {
                    GiveResearch(node.giveOnPurchase[j]);
                }
            }
        }
    }

    /// <summary>
    /// Sets up a brand-new save: the visible name (or "Unnamed" when no title was chosen), the
    /// starting counters, a fresh noise hash, starting research and the object id counter.
    /// </summary>
    public void InitializeSave()
    {
        SetKey("FirstLoad", "1");

        var visibleName = Overlord.newSaveTitle ?? "Unnamed";
        SetKey(visibleSaveNameKey, visibleName);

        Debug.Log("[SAVE] Generating save \"" + visibleName + "\"");


        UniverseGenerationParameters ug = ItemDatabase.singleton.standardUniverseGenerationParameters;

        // The assignments go through the properties, so the stored strings exist before any lazy
        // getter reads them.
        miningUpgrade = 1;

        coinCount = 0;
        worldNoiseHash = Noise.RegenerateHash();
        // Starting ids are added directly, so their `onPurchase` hooks do not run here;
        // `CheckSave` later grants their chained research.
        for (int i = 0; i < ug.startingResearch.Length; i++)
            researched.Add(ug.startingResearch[i].id);

        // Object ids start at 1.
        objectIDCounter = 1;
        currentLoadStartTime = applicationTime;

    }

    /// <summary>
    /// Returns null when there is no save file or the header fails to parse; the stream is disposed
    /// in either case.
    /// </summary>
    public static PlayerSave.Header LoadHeader(string saveFile, string saveName) {
        Header header = null;
        using (Stream stream = GetSaveStream(saveFile)) {
            if (stream != null)
                header = LoadHeaderFromStream(stream, saveName);
        }
        return header;
    }

    /// <summary>
    /// Returns a stream positioned at the start, or null when there is no file. A Steam Cloud file
    /// is copied into memory, reading at most 1048576 bytes, and a local file is opened directly.
    /// </summary>
    static Stream GetSaveStream(string saveFile) {
        Stream stream = null;
        if (SteamManager.Initialized) {
            if (SteamRemoteStorage.FileExists(saveFile)) {
                stream = new MemoryStream();
                byte[] data = new byte[1048576];
                int readBytes = 0;
                readBytes = SteamRemoteStorage.FileRead(saveFile, data, 1048576);
                stream.Write(data, 0, readBytes);

                // A zero-byte read is treated the same as a missing file.
                if (readBytes == 0) stream = null;
                else {
                    Debug.Log("[SAVE] Steam Cloud Read Successful! " + readBytes + " bytes");
                    stream.Seek(0, SeekOrigin.Begin);
                }
            }
            else {
                Debug.Log("[SAVE] Steam cloud file \"" + saveFile + "\" missing, not loading anything");
            }
        }
        else {
            // Uses the cached path, so this also works off the main thread.
            string path = Path.Combine(applicationPersistantDataPath, saveFile);
            if (File.Exists(path))
                stream = File.Open(path, FileMode.Open);
        }
        return stream;
    }

    /// <summary>
    /// Returns null when the file is missing or unreadable.
    /// </summary>
    public static PlayerSave Load(string saveName)
    {
        return LoadFromStream(GetSaveStream(saveName + ".save"));
    }

    /// <summary>
    /// Reads a save in the order `SaveToStream` wrote it. Any exception during the read logs the
    /// error, reports it and gives null, and the stream is always disposed.
    /// </summary>
    public static PlayerSave LoadFromStream(Stream stream) {
        BinaryFormatter bf = new BinaryFormatter { Binder = new HeaderBinder() };
        PlayerSave playerSave = null;
        if (stream != null) {
            try {
                // The header is read and discarded only to move the stream past it.
                bf.Deserialize(stream);

                // The object is built only after the header parsed, so a bad header never yields a
                // partly filled save.
                playerSave = new PlayerSave();
                playerSave.nodeSectors = Serializer.DeserializeWithLengthPrefix<Dictionary<string, SectorInfo>>(stream, PrefixStyle.Fixed32);
                playerSave.worldNoiseHash = Serializer.DeserializeWithLengthPrefix<int[]>(stream, PrefixStyle.Fixed32);
                playerSave.globalAchievementInventory = Serializer.DeserializeWithLengthPrefix<UnboundedInventory>(stream, PrefixStyle.Fixed32);
                playerSave.exportedItemsInventory = Serializer.DeserializeWithLengthPrefix<UnboundedInventory>(stream, PrefixStyle.Fixed32);
                playerSave.previousClients = Serializer.DeserializeWithLengthPrefix<List<ClientInfo>>(stream, PrefixStyle.Fixed32);
                playerSave.finishedAchievements = Serializer.DeserializeWithLengthPrefix<List<string>>(stream, PrefixStyle.Fixed32);
                playerSave.achievementProgress = Serializer.DeserializeWithLengthPrefix<List<Achievement>>(stream, PrefixStyle.Fixed32);
                playerSave.pairs = Serializer.DeserializeWithLengthPrefix<Dictionary<string, string>>(stream, PrefixStyle.Fixed32);
                playerSave.researched = Serializer.DeserializeWithLengthPrefix<List<int>>(stream, PrefixStyle.Fixed32);
                playerSave.freeObjects = Serializer.DeserializeWithLengthPrefix<Dictionary<ulong, FreeObjectInfo>>(stream, PrefixStyle.Fixed32);

                // The record loop assumes one record per free object, in the same order the save
                // wrote them.
                using (MemoryStream ms = new MemoryStream(2000))
                using (PettingReader reader = new PettingReader(stream, false)) {
                    // An id missing from `freeObjects` throws here, and the general catch below
                    // turns that into a failed load.
                    for (int i = 0; i < playerSave.freeObjects.Count; i++) {
                        ulong key = reader.ReadUInt64();
                        int count = reader.ReadInt32();
                        Dictionary<string, object> dict = new Dictionary<string, object>();
                        for (int j = 0; j < count; j++) {
                            string str = reader.ReadString();
                            Type t = WorldController.GetTypeFromCode(reader.ReadByte());
                            ushort size = reader.ReadUInt16();
                            byte[] arr = reader.ReadBytes(size);
                            // The shared buffer is rewritten and trimmed to this value's length so
                            // the deserializer sees only this value's bytes.
                            ms.Position = 0;
                            ms.Write(arr, 0, arr.Length);
                            ms.Position = 0;
                            ms.SetLength(arr.Length);
                            // A single value that fails to deserialize is logged and left out, and
                            // the rest of the object's dictionary still loads.
                            try {
                                dict[str] = Serializer.Deserialize(t, ms);
                            }
                            catch (Exception e) {
                                Debug.Log("[SAVE]\tUnexpected exception on deserializing item dictionary for item type " + playerSave.freeObjects[key].item +  "\n" + e);
                                Debug.LogException(e);
                                UnityCrashAnalyticsTosser.AddToss(e);
                            }                            
                        }
                        // Replaces the object's dictionary with the rebuilt one, which holds only
                        // the values that parsed.
                        playerSave.freeObjects[key].nodeDictionary = dict;
                    }
                }

                // Elapsed play time for the next save is measured from the time cached by
                // `SetThreadSafeStatics`.
                playerSave.currentLoadStartTime = applicationTime;
            }
            catch (System.Runtime.Serialization.SerializationException e) {
                Debug.Log("[SAVE]\tFailed to deserialize: " + e.Message);
                Debug.LogException(e);
                UnityCrashAnalyticsTosser.AddToss(e);
                playerSave = null;
            }
            catch (InvalidCastException e) {
                Debug.Log("[SAVE]\tStream is something else? Fatal PlayerSave loading error: " + e.Message);
                Debug.LogException(e);
                UnityCrashAnalyticsTosser.AddToss(e);
                playerSave = null;
            }
            catch (EndOfStreamException e) {
                Debug.Log("[SAVE]\tCorrupt save file, hit end of stream..." + e.Message);
                Debug.LogException(e);
                UnityCrashAnalyticsTosser.AddToss(e);
                playerSave = null;
            }
            catch (System.ArgumentException e) {
                Debug.Log("[SAVE]\tPart of the save structure got a type changed, deleting..." + e.Message);
                Debug.LogException(e);
                UnityCrashAnalyticsTosser.AddToss(e);
                playerSave = null;
            }
            catch (System.TypeLoadException e) {
                Debug.Log("[SAVE]\tTypes changed in file....." + e.Message);
                Debug.LogException(e);
                UnityCrashAnalyticsTosser.AddToss(e);
                playerSave = null;
            }
            catch (Exception e) {
                Debug.Log("[SAVE]\tUnexpected exception, failed to deserialize: " + e.Message);
                Debug.LogException(e);
                UnityCrashAnalyticsTosser.AddToss(e);
                playerSave = null;
            }
            finally {
                stream.Dispose();
            }
        }


        return playerSave;
    }

    /// <summary>
    /// Small summary written ahead of the save data: internal name, display name, play time and
    /// coin count. Being separate, it can be read without loading the whole save.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class Header {
        [ProtoMember(1)] public string saveName;
        [ProtoMember(2)] public string visibleSaveName;
        [ProtoMember(3)] public double timePlayed;
        [ProtoMember(4)] public int coins;
        public Header() { }

    }

    /// <summary>
    /// The header is the only object a save file holds for BinaryFormatter; any other type named in
    /// the file is refused before it is made.
    /// </summary>
    class HeaderBinder : System.Runtime.Serialization.SerializationBinder {
        /// <summary>
        /// Type names are matched by full name only; the assembly name is ignored.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName) {
            if (typeName == typeof(Header).FullName) {
                return typeof(Header);
            }
            throw new System.Runtime.Serialization.SerializationException("Save header holds another type: " + typeName);
        }
    }

}
