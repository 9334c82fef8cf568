using UnityEngine;

/// <summary>
/// How a new world starts: the items each new player gets (startingItemCounts[i] of
/// startingItems[i]), the research every save has, and the chat that opens the first quest.
/// </summary>
public class UniverseGenerationParameters : ScriptableObject
{
    public InventoryItem[] startingItems;
    /// <summary>
    /// Parallel to startingItems.
    /// </summary>
    public int[] startingItemCounts;
    public ResearchNode[] startingResearch;
    public ChatDefinition startingQuest_Chat0;
}
