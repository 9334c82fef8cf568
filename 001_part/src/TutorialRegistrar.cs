/*
 * A lazily created singleton maps block identifiers to registered blocks and tracks the block
 * currently open. Showing a tutorial first closes whichever block was shown before it.
 */
using System.Collections.Generic;
using UnityEngine;

public class TutorialRegistrar
{
    public static TutorialRegistrar singleton
    {
        get
        {
            if (_singleton == null)
            {
                _singleton = new TutorialRegistrar();
            }
            return _singleton;
        }
    }

    private static TutorialRegistrar _singleton;

    private Dictionary<string, TutorialBlockRegistrant> registrants = new Dictionary<string, TutorialBlockRegistrant>();
    private TutorialBlockRegistrant previous;

    public static void RegisterBlock(TutorialBlockRegistrant block)
    {
        // Indexer assignment means a later block with the same identifier replaces the earlier
        // one.
        singleton.registrants[block.identifier] = block;
    }

    public static void SetTutorial(Tutorial tutorial)
    {
        Debug.Log("[TUTORIAL] Tutorial set to " + tutorial.title);
        // The previous block is closed even when the new tutorial's block is missing. In that
        // case, previous still points at the closed block.
        if(singleton.previous != null)
        {
            singleton.previous.CloseTutorial();
        }
        // A block only receives tutorials after its Awake has registered it.
        if(singleton.registrants.TryGetValue(tutorial.identifier, out TutorialBlockRegistrant block))
        {
            block.SetTutorial(tutorial);
            singleton.previous = block;
        }
        else
        {
            Debug.LogError("[TUTORIAL] Missing tutorial block \"" + tutorial.identifier + "\"");
        }
    }

    public static void CloseTutorial()
    {
        if (singleton.previous != null)
        {
            singleton.previous.CloseTutorial();
            singleton.previous = null;
        }
    }
}
