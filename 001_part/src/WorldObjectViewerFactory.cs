/*
 * Instantiates an item's prefab through the Zenject container, so the injected members of its
 * components are filled. Any exception is logged with the item name and gives null. Validate
 * instantiates each prefab that is set.
 */
using System;
using Zenject;
using UnityEngine;

public class WorldObjectViewerFactory : PlaceholderFactory<Item, GameObject>, IValidatable {

    DiContainer container;

    public WorldObjectViewerFactory(DiContainer _container){
        container = _container;
    }

    public override GameObject Create(Item item){
        try {
            var result = container.InstantiatePrefab(item.prefab);
            return result;
        } catch (Exception e) {
            Debug.LogError("Missing prefab for item "+item.name+"\n"+e);
            return null;
        }
    }

    public override void Validate(){
        Item[] items = ItemDatabase.singleton.database;
        for (int i = 0; i < items.Length; i++) {
            // Items without a prefab are skipped.
            if(items[i].prefab != null){
                container.InstantiatePrefab(items[i].prefab);
            }
        }
    }
}
