/*
 * Gives world objects an item record and a list of property objects, and defines the attributes
 * that tag fields for debug output. The item names property classes and lists their parameters;
 * each property is built by reflection and kept in `properties`. OnBuild, OnSave and OnDestroy
 * pass each call to every property before doing their own work. Objects can ask to be told by id
 * when another object is destroyed, and the manager resolves those ids in OnDestroy. Once a
 * ViewSubscription is set, it receives the item type, the viewer-destruction flag, any client
 * prediction key and, on request, debug text.
 */
using UnityEngine;
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;

[AttributeUsage(AttributeTargets.Class)]
public class DataDefinitionAttribute : Attribute {
	public Type dataType;

	public DataDefinitionAttribute(Type dataType){
		this.dataType = dataType;
	}
}

/// <summary>
/// ObjectDebugString writes fields carrying this attribute into the debug text. Private fields
/// declared on a base class are not found, because GetFields on the runtime type does not return
/// them.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class DebugAttribute : Attribute {
}

/// <summary>
/// Marks a Debug field that holds a time. The field must be a float, since its boxed value is
/// unboxed to float. It is shown as its difference from manager.time, so 105 with manager.time at
/// 100 prints 5.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class TimeStartAttribute : Attribute {
}

[Serializable]
public class PlayerRequest {
	public ulong playerID;
	public string request;
}

public abstract class WorldObject{
	public WorldManager manager;

	protected readonly ulong id;
	protected readonly int itemType;
	public readonly Item item;

	/// <summary>
	/// Read from the "cl_p" build key and passed on to the subscription. OnSave does not write it
	/// back.
	/// </summary>
	private string clientPredictionKey;

	public bool doNotSave;
	public bool builtByPlayer;

	const string SKEY_BuiltByPlayer = "wobject_byplayer";
	const string SKEY_World = "wobject_inworld";
	public const string SKEY_Interactable = "wobject_interactable";

	//distributed destruction
	public List<ulong> destructionRequesters;

	//properties composition
	public List<WorldObjectProperty> properties;

	//rendering
	protected ViewSubscription subscription;
	public const string SKEY_Item = "WoI";
	public const string SKEY_ViewerDestructionHandled = "WoDh";
	/// <summary>
	/// SetSubscription passes this box object to the subscription under
	/// SKEY_ViewerDestructionHandled, and the setter passes it again after every change.
	/// </summary>
	MBox<bool> _viewerDestructionHandled = new MBox<bool>(false);

	public bool deleteFlag;
	public ulong deletedBy;

	public abstract v3 GetPos();
	public abstract quat GetRotation();

	/// <summary>
	/// Pairs each name in item.propertyTypes with the parameter at the same index in
	/// item.propertyParameters. Properties are built only when both arrays are set, and the
	/// parameters must be at least as long as the names. Each name must resolve through
	/// Type.GetType, and each class needs a public constructor taking one ScriptableObject.
	/// </summary>
	protected WorldObject(ulong id, WorldManager manager, int itemType){
		this.id = id;
		this.manager = manager;
		this.itemType = itemType;
		this.item = ItemDatabase.singleton.ItemFromType(itemType);

		properties = new List<WorldObjectProperty>();
		var pms = item.propertyParameters;
		var types = item.propertyTypes;
		if(pms != null && types != null){
			for(int i=0; i<types.Length; i++){
				var propT = Type.GetType(types[i]);
				var prop = (WorldObjectProperty)propT.GetConstructor(new Type[]{typeof(ScriptableObject)}).Invoke(new object[]{pms[i]});
				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// Builds from explicit types and parameters instead of an item record. itemType becomes -1 and
	/// item is a fresh empty Item, so ToString and SetSubscription see that blank item and -1.
	/// parameters must be at least as long as propertyTypes.
	/// </summary>
	protected WorldObject(ulong id, WorldManager manager, List<Type> propertyTypes, List<object> parameters){
		this.id = id;
		this.manager = manager;
		this.itemType = -1; //loading this operation a nontrivial time later
		this.item = ScriptableObject.CreateInstance<Item>();

		properties = new List<WorldObjectProperty>();
		if(propertyTypes != null){
			for(int i=0; i<propertyTypes.Count; i++){
				var propT = propertyTypes[i];
				var prop = (WorldObjectProperty)propT.GetConstructor(new Type[]{typeof(ScriptableObject)}).Invoke(new object[]{parameters[i]});
				properties.Add(prop);
			}
		}
	}

	public ulong GetID(){
		return id;
	}

	public int GetItemType(){
		return itemType;
	}

	//retained for debug info
	//returns false if not currently subscribed.
	public bool SetDebugToSubscription(){
		// Returns false and writes nothing when no subscription is set. Otherwise it joins the
		// text for this object and then for each property in list order.
		if(subscription == null){
			return false;
		}else{
			string debugVals = ObjectDebugString(this);
            for (int i = 0; i < properties.Count; i++)
            {
				debugVals += ObjectDebugString(properties[i]);
            }
			subscription.SetKey("debug_vals", debugVals);
			return true;
		}
	}

	/// <summary>
	/// Builds a header line with the runtime type name, then one "name: value" line per Debug
	/// field. A non-time Debug field must hold a non-null value, since ToString is called on it.
	/// </summary>
	string ObjectDebugString(object o){
        Type ourType = o.GetType();
        FieldInfo[] myFields = ourType.GetFields(BindingFlags.Public| BindingFlags.NonPublic| BindingFlags.Instance);
		string generatedString = ourType.ToString() + "\n";
        foreach (FieldInfo myField in myFields)
        {
            if (myField.GetCustomAttributes(typeof(DebugAttribute), true).Length > 0)
            {
				string debugField;
				if(myField.GetCustomAttributes(typeof(TimeStartAttribute), true).Length > 0){
					float val = (float)myField.GetValue(o);
					debugField = myField.Name + ": " + (val - manager.time) + "\n";
				}else{
					debugField = myField.Name + ": " + myField.GetValue(o).ToString() + "\n";
				}
				
                generatedString += debugField;
            }
        }
        return generatedString;
    }

	public override string ToString(){
		return "" + item.title + "\t" + id;
	}

	/// <summary>
	/// Properties read the data before this object reads its own two keys. Missing keys fall back
	/// to null and false.
	/// </summary>
	public virtual void OnBuild(Dictionary<string, object> data){
		//load the properties
		for(int i=0; i<properties.Count; i++){
			properties[i].OnBuild(data, this);
		}
		clientPredictionKey = GetDataOrDefault<string>(data, "cl_p", null);
		builtByPlayer = GetDataOrDefault(data, SKEY_BuiltByPlayer, false);
	}

	/// <summary>
	/// The default is used only when the key is absent. A present value of another type throws
	/// InvalidCastException, and a null value throws when T is a value type.
	/// </summary>
	protected T GetDataOrDefault<T>(Dictionary<string, object> data, string key, T defaultVal){
		if(data.ContainsKey(key)){
			return (T) data[key];
		}
		return defaultVal;
	}

	/// <summary>
	/// Static form of the same lookup, for callers without an instance.
	/// </summary>
	public static T sGetDataOrDefault<T>(Dictionary<string, object> data, string key, T defaultVal){
		if(data.ContainsKey(key)){
			return (T) data[key];
		}
		return defaultVal;
	}

	/// <summary>
	/// Properties write first, so this object's builtByPlayer entry wins if a property used the
	/// same key.
	/// </summary>
	public virtual void OnSave(Dictionary<string, object> data){
		//put the properties into the dictionary
		for(int i=0; i<properties.Count; i++){
			properties[i].OnSave(data);
		}
		data[SKEY_BuiltByPlayer] = builtByPlayer;
	}

	/// <summary>
	/// Properties are told first. Then each registered requester that the manager still finds gets
	/// ObjectDestroyed with this object's id, and requesters not found are skipped.
	/// </summary>
	public virtual void OnDestroy(bool cull, ulong byObject){
		for(int i=0; i<properties.Count; i++){
			properties[i].OnDestroy(cull, this, byObject);
		}

		//distributed notifications
        if (destructionRequesters != null) {
            // The count is read once, so requesters added while notifying are not notified in this
            // pass.
            for (int i = destructionRequesters.Count, loc = 0; loc < i; loc++) {
                WorldObject receiver = manager.GetWorldObject(destructionRequesters[loc]);

                if (receiver != null) {
                    receiver.ObjectDestroyed(id, cull);
                }
            }
        }
	}

	/// <summary>
	/// Empty hook for subclasses. id belongs to the object that was destroyed, not this one.
	/// </summary>
	public virtual void ObjectDestroyed(ulong id, bool cull){

	}

	/// <summary>
	/// The list is created on first use and duplicates are kept, so a requester registered twice is
	/// notified twice.
	/// </summary>
	public void RequestDestructionNotice(ulong requester){
		destructionRequesters = destructionRequesters ?? new List<ulong>();

		destructionRequesters.Add(requester);
	}

	/// <summary>
	/// List.Remove drops only the first matching entry, so a requester registered twice needs two
	/// calls.
	/// </summary>
	public void UnrequestDestructionNotice(ulong requester){

		if(destructionRequesters != null){
			destructionRequesters.Remove(requester);
		}
	}

	/// <summary>
	/// Returns the first property in list order that is T or derives from it, or null.
	/// </summary>
	public virtual T GetProperty<T>() where T : WorldObjectProperty{
		for(int i=0; i<properties.Count; i++){
			if(properties[i] is T){
				return (T)properties[i];
			}
		}
		return null;
	}

	/// <summary>
	/// The same search without the class constraint, so T can be an interface. The match comes back
	/// typed as WorldObjectProperty.
	/// </summary>
	public virtual WorldObjectProperty GetPropertyWithInterface<T>(){
		for(int i=0; i<properties.Count; i++){
			if(properties[i] is T){
				return properties[i];
			}
		}
		return null;
	}

	/// <summary>
	/// True once deleteFlag is set, or for a Player whose connected flag is false.
	/// </summary>
	public bool destroyedOrDisconnected {
		get {
			var asPlayer = this as Player;
			return deleteFlag || ( asPlayer != null && !asPlayer.connected );
		}
	}

	/// <summary>
	/// The item type is always sent. The destruction box is sent only when the flag is already
	/// true, and the prediction key only when one was built.
	/// </summary>
	public virtual void SetSubscription(ViewSubscription subscription){
		this.subscription = subscription;

		subscription.SetKey(SKEY_Item, itemType);

		if(viewerDestructionHandled){
			subscription.SetKey(SKEY_ViewerDestructionHandled, _viewerDestructionHandled);
		}

		if(clientPredictionKey != null){
			subscription.SetKey("cl_p", clientPredictionKey);
		}
	}

	public virtual ViewSubscription GetCurrentSubscription(){
		return subscription;
	}

	public virtual void ClearSubscription(){
		subscription = null;
	}

	/// <summary>
	/// Setting the flag sends the box again when a subscription exists. With none, SetSubscription
	/// sends it later if the value is true.
	/// </summary>
	public bool viewerDestructionHandled {
		get {
			return _viewerDestructionHandled.value;
		}
		set {
			_viewerDestructionHandled.value = value;

			if(subscription != null){
				subscription.SetKey(SKEY_ViewerDestructionHandled, _viewerDestructionHandled);
			}
		}
	}
}
