using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This is a file which lets us specify the normal difficulty curve of the world - by piling on a bunch of generationparameters
/// for a bunch of stages. This way if we want to change internal values, there's little downside to doing so because the quests
/// are built dynamically off of points this object gives them. This object is defined in Saves, an asset created at the opening
/// of the game, so links can reference generationparameters in their items in saves.
/// </summary>
public class ProgressDefinition : ScriptableObject
{
    public int id;
    public string title;

    public float mapFreeDistance;
    public float mapInspectDistance;


    /// <summary>
    /// Generation parameter sets per settlement kind; numHamlets, numCountry and numTown give how
    /// many of each are placed.
    /// </summary>
    public GenerationParameters[] hamletParameters;
    public GenerationParameters[] countryParameters;
    public GenerationParameters[] townParameters;
    public GenerationParameters[] cityParameters;
    public int numHamlets;
    public int numCountry;
    public int numTown;

    public GameObject cityPrefab;

    /// <summary>
    /// The stage that follows this one once it is complete.
    /// </summary>
    public ProgressDefinition nextProgress;

    //List all of the research nodes that are automatically rewarded at the start of this progress
    //section. "Waiting times" (for lack of a better term) in research definitions should be zero except
    //for ones that are not awarded here / require some other research to be awarded here.
    public ResearchNode[] awardedResearch;

    //Pass along for us to indicate the end of the "main quest" or something of the like
    public string onComplete;
}
