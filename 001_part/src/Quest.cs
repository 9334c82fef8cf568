/*
 * Serializable quest made of ordered subgoals with an index cursor. CheckFinished moves past every
 * leading subgoal that reports finished, and Finished is true once the cursor passes the end. The
 * current-goal getters return fallback values when no goal remains. Static builders create
 * one-subgoal research and key-set quests. SubGoal builds localized text by type and checks
 * completion against the save subscription. Goto, resource-dump and custom-dump goals never report
 * finished, so only FinishCurrentGoal moves past them.
 */
using Steamworks;
using UnityEngine;

[System.Serializable]
public class Quest
{
    public enum GoalType { GotoSector, ResourceDump, CustomItemDump, ItemResearch, ItemBuilt, KeySet }

    /// <summary>
    /// Localization term keys passed to I2's translation lookup.
    /// </summary>
    private const string gotoDescString = "Quests/GotoSector";
    private const string resourceDumpString = "Quests/ResourceDump";
    private const string powerPlantDumpStart = "Quests/PowerPlantDumpStart";
    private const string powerPlantDumpComponent = "Quests/PowerPlantDumpComponent";
    private const string itemResearchStart = "Quests/ItemResearch";


    public string title;
    public string description;
    public int idHash;
    public string onComplete;
    public int currencyReward;
    public int researchReward = -1;

    //Subgoals
    public SubGoal[] goals;
    /// <summary>
    /// Index of the current subgoal; a value equal to goals.Length means the quest is complete.
    /// </summary>
    public int subGoalIndex;


    /// <summary>
    /// The save argument is unused here. idHash is a random non-negative int, so two quests can
    /// share one.
    /// </summary>
    public Quest(PlayerSave save, string title = "", string description = "") {
        System.Random random = new System.Random();
        idHash = random.Next();
        this.title = title;
        this.description = description;
    }


    /// <summary>
    /// Returns null once every subgoal is done.
    /// </summary>
    public SubGoal GetCurrentGoal() {
        if (subGoalIndex < goals.Length)
            return goals[subGoalIndex];
        return null;
    }

    public Vector3i GetCurrentGoalLocation() {
        if (subGoalIndex < goals.Length) {
            return goals[subGoalIndex].position;
        }
        // Vector3i.one is a fallback, so check Finished before using the result as a real
        // location.
        return Vector3i.one;
    }

    public ChatDefinition GetCurrentFinishedChat() {
        if (subGoalIndex < goals.Length) {
            return ItemDatabase.singleton.ChatSearch(goals[subGoalIndex].finishedChatIndex);
        }
        return null;
    }

    public GoalType GetCurrentGoalType() {
        if(subGoalIndex < goals.Length) {
            return goals[subGoalIndex].type;
        }
        // GotoSector is also the fallback, which makes a finished quest look like a goto goal
        // unless Finished is checked.
        return GoalType.GotoSector;
    }

    public bool Finished() {
        return subGoalIndex >= goals.Length;
    }

    public bool CheckFinished() {
        // Loops so several already satisfied goals are passed in one call. For example, with goals
        // [research done, research done, key unset], the index ends at 2 and the method returns
        // false.
        while(!Finished() && goals[subGoalIndex].finished) {
            FinishCurrentGoal();
        }
        return Finished();
    }

    public void FinishCurrentGoal() {
        subGoalIndex++;
    }

    public static SubGoal BuildGotoSubgoal(Vector3i position, ChatDefinition chat) {
        // A null chat is stored as -1, which GetCurrentFinishedChat later passes to ChatSearch.
        return new SubGoal { type = GoalType.GotoSector, position = position, finishedChatIndex = (chat == null) ? -1 : chat.id };
    }

    public static SubGoal BuildResearchSubgoal(ResearchNode node, string descriptionOverride = "") {
        SubGoal goal = new SubGoal { type = GoalType.ItemResearch, researchGoals = new int[1] };
        // Holds a single research id, or -1 when node is null.
        goal.researchGoals[0] = (node == null) ? -1 : node.id;
        goal.descriptionOverride = descriptionOverride;
        return goal;
    }

    public static SubGoal BuildKeySetSubgoal(string key, string descriptionOverride) {
        return new SubGoal { type = GoalType.KeySet, keySet = key, descriptionOverride = descriptionOverride };
    }

    public static Quest BuildResearchQuest(PlayerSave save, ResearchNode node, string title, string desc, string subgoalOverride) {
        Quest quest = new Quest(save, title, desc);
        quest.goals = new SubGoal[1];
        quest.goals[0] = BuildResearchSubgoal(node, subgoalOverride);
        return quest;
    }

    public static Quest BuildKeySetQuest(PlayerSave save, string key, string title, string desc, string subgoalDescription) {
        Quest quest = new Quest(save, title, desc);
        quest.goals = new SubGoal[1];
        quest.goals[0] = BuildKeySetSubgoal(key, subgoalDescription);
        return quest;
    }

    [System.Serializable]
    public class SubGoal {
        public GoalType type;

        //Type gotosector
        public Vector3i position;
        public int finishedChatIndex = -1;

        //Resource dump 
        public InventoryItem dumpItem;
        public int dumpCurrent;
        public int dumpGoal;

        //Power plant dump
        public InventoryItem[] powerPlantDumpComponents;

        //Research
        public int[] builtItems;
        public int[] researchGoals;

        //Key set
        public string keySet;


        public string descriptionOverride;

        public string description {
            get {
                // A non-empty override term always replaces the text chosen by type.
                if (!string.IsNullOrEmpty(descriptionOverride)) {
                    return I2.Loc.LocalizationManager.GetTranslation(descriptionOverride, true, 0, true, false, null, null);
                }
                switch (type) {
                    case GoalType.GotoSector:
                        return I2.Loc.LocalizationManager.GetTranslation(gotoDescString, true, 0, true, false, null, null);
                    case GoalType.ResourceDump:
                        // The translated string is formatted with the item name, the current count
                        // and the goal count as arguments 0, 1 and 2.
                        return string.Format(I2.Loc.LocalizationManager.GetTranslation(resourceDumpString, true, 0, true, false, null, null), dumpItem.displayName, dumpCurrent, dumpGoal);
                    case GoalType.CustomItemDump:
                        // Gives a header formatted with the counts, then each component's name on
                        // its own tab-indented line.
                        string desc = string.Format(I2.Loc.LocalizationManager.GetTranslation(powerPlantDumpStart, true, 0, true, false, null, null) + "\n", dumpCurrent, dumpGoal);
                        for (int i = 0; i < powerPlantDumpComponents.Length; i++) {
                            desc = desc + "\t" + powerPlantDumpComponents[i].displayName + "\n";
                        }
                        return desc;
                    case GoalType.ItemResearch:
                        string desc2 = I2.Loc.LocalizationManager.GetTranslation(itemResearchStart, true, 0, true, false, null, null) + "\n";
                        for (int i = 0; i < researchGoals.Length; i++) {
                            ResearchNode research = ItemDatabase.singleton.ResearchSearch(researchGoals[i]);
                            desc2 = desc2 + "\t" + research.displayName + "\n";
                        }
                        return desc2;
                    case GoalType.ItemBuilt:
                        // ItemBuilt reuses the item research header term.
                        string desc3 = I2.Loc.LocalizationManager.GetTranslation(itemResearchStart, true, 0, true, false, null, null) + "\n";
                        for (int i = 0; i < builtItems.Length; i++) {
                            Item item = ItemDatabase.singleton.ItemFromType(builtItems[i]);
                            desc3 = desc3 + "\t" + item.displayName + "\n";
                        }
                        return desc3;
                }
                // A KeySet goal without an override has an empty description.
                return "";
            }
        }

        /// <summary>
        /// Recomputed on each read from the live save subscription; nothing is cached.
        /// </summary>
        public bool finished {
            get {
                switch (type) {
                    case GoalType.GotoSector:
                        return false;
                    case GoalType.ResourceDump:
                        return false;
                    case GoalType.CustomItemDump:
                        return false;
                    case GoalType.ItemResearch:
                        ViewSubscription so = Overlord.main.controller.saveSubscription;
                        bool ok = true;
                        for (int i = 0; i < researchGoals.Length; i++) {
                            ResearchNode node = ItemDatabase.singleton.ResearchSearch(researchGoals[i]);
                            // Every listed node must be researched, so an empty list counts as
                            // finished.
                            ok &= PlayerSave.ResearchedFromSub(node.id, so);
                        }
                        return ok;
                    case GoalType.ItemBuilt:
                        ViewSubscription so2 = Overlord.main.controller.saveSubscription;
                        bool ok2 = true;
                        for (int i = 0; i < builtItems.Length; i++) {
                            Item item = ItemDatabase.singleton.ItemFromType(builtItems[i]);
                            ok2 &= PlayerSave.ItemBuilt(item, so2);
                        }
                        return ok2;
                    case GoalType.KeySet:
                        string retr;
                        // Finished only when the key exists and holds exactly the string "1".
                        return Overlord.main.controller.saveSubscription.TryGetObjectKey<string>(keySet, out retr) && retr == "1";
                }
                return false;
            }
        }
    }
}
