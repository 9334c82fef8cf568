/*
 * Creates world objects by reflection and hands each to the Zenject container for injection. The
 * type comes either from an item's modelObjectType name or is passed in directly with property
 * types and parameters. A name is looked up by simple name in the assembly that defines
 * WorldObject, and the result is cached. Validate builds one object per item whose type name
 * resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenject;

public class WorldObjectFactory : IValidatable {

    DiContainer container;

    Dictionary<string, Type> typeLookups = new Dictionary<string, Type>();

    public WorldObjectFactory(DiContainer _container){
        container = _container;
    }

    /// <summary>
    /// The named type must resolve and declare a public (ulong, WorldManager, int) constructor;
    /// item.type becomes the object's item type.
    /// </summary>
    public WorldObject Create(Item item, ulong id, WorldManager manager){
        Type t = GetType(item.modelObjectType);
        WorldObject made = (WorldObject)t.GetConstructor(new System.Type[]{typeof(ulong), typeof(WorldManager), typeof(int)}).Invoke(new object[]{id, manager, item.type});
        container.Inject(made);
        return made;
    }

    public WorldObject Create(Type objectType, List<Type> propertyTypes, List<object> parameters, ulong id, WorldManager manager){
        WorldObject made = (WorldObject)objectType.GetConstructor(new Type[] {typeof(ulong), typeof(WorldManager), typeof(List<Type>), typeof(List<object>)}).Invoke(new object[]{id, manager, propertyTypes, parameters});
        container.Inject(made);
        return made;
    }

    public void Validate(){
        Item[] items = ItemDatabase.singleton.database;
        // A throwaway manager built with null arguments; every test object gets id 0.
        var tObj = new WorldManager(null, this, null);
        //must test creating every object type
	    for (int i = 0; i < items.Length; i++) {
            if(GetType(items[i].modelObjectType) != null){
                Create(items[i], 0, tObj);
            }
	    }
    }

    private Type GetType(string type){
        Type results;
        // Misses are cached as null too, so an unknown name scans the assembly only once. When two
        // types share a simple name in different namespaces, the first type found wins.
        if(typeLookups.TryGetValue(type, out results)){
            return results;
        }

        results = typeof(WorldObject).Assembly.GetTypes().FirstOrDefault(x => x.Name == type);
        typeLookups[type] = results;

        return results;
    }
}
