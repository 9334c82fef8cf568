using UnityEngine;

// Just a quick helper script to load the given database.
// Best attached to a reference scene in prod.

public class ItemDatabaseLoader : MonoBehaviour {
	public ItemDatabase databaseToLoad;

	// Awake is called before the vast majority of scripts, which lets us set global scope.
	void Awake () {
		ItemDatabase.SetDatabase(databaseToLoad);
	}
}
