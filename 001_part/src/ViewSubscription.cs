/*
 * Holds the networked state of one object: position, rotation, and values stored under the KeyHash
 * of a string name. It also tracks the Steam users subscribed to the object and the local viewers
 * that redraw it. SetKey stores a value and reports it to the controller's dirty list. UpdateKeys
 * stores incoming pairs without reporting them and then calls UpdateView on each registered
 * viewer.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

public class ViewSubscription
{
	/// <summary>
	/// Both sets both bits, so OnServer and OnClient each return true for it.
	/// </summary>
	[Flags]
	public enum Side { Server = 1, Client = 2, Both = Server | Client }

	public v3 pos;
	public quat rot;
	public IDirtyRequest controller;
	public Dictionary<int, object> data = new Dictionary<int, object>();
	public Side side;
	public ulong objectID;
	public bool saveSubscription;
	public GameObject representing = null;
	/// <summary>
	/// Location and manual subscribers are kept in separate lists, each holding an ID at most once
	/// because of the Contains checks; HasLocationSubscriber looks at only the first list.
	/// </summary>
	private readonly List<CSteamID> subscribers = new List<CSteamID>();
	private readonly List<CSteamID> manualSubscribers = new List<CSteamID>();
	private readonly List<IViewObject> viewers = new List<IViewObject>();

	public ViewSubscription(IDirtyRequest controller, Side side)
	{
		this.controller = controller;
		this.side = side;
	}

	public void ClearSubscribers(Func<CSteamID, bool> filter)
	{
		// Stepping i back after RemoveAt makes the element that shifted into slot i get tested
		// too; without it, the second of two adjacent matches would be skipped.
		for (var i = 0; i < subscribers.Count; i++)
		{
			if (filter(subscribers[i]))
			{
				subscribers.RemoveAt(i);
				i--;
			}
		}
		for (var i = 0; i < manualSubscribers.Count; i++)
		{
			if (filter(manualSubscribers[i]))
			{
				manualSubscribers.RemoveAt(i);
				i--;
			}
		}
	}

	public void AddSubscriber(CSteamID subscriber)
	{
		if (!subscribers.Contains(subscriber))
		{
			subscribers.Add(subscriber);
		}
	}

	public void AddManualSubscriber(CSteamID subscriber)
	{
		if (!manualSubscribers.Contains(subscriber))
		{
			manualSubscribers.Add(subscriber);
		}
	}

	public bool HasSubscriber(CSteamID subscriber)
	{
		return subscribers.Contains(subscriber) || manualSubscribers.Contains(subscriber);
	}

	public bool HasLocationSubscriber(CSteamID subscriber)
	{
		return subscribers.Contains(subscriber);
	}

	public void RemoveSubscriber(CSteamID subscriber)
	{
		if (subscribers.Contains(subscriber))
		{
			subscribers.Remove(subscriber);
		}
		if (manualSubscribers.Contains(subscriber))
		{
			manualSubscribers.Remove(subscriber);
		}
	}

	public int NumSubscribers()
	{
		return subscribers.Count + manualSubscribers.Count;
	}

	public void ForSubscribers(Action<CSteamID, ulong> action)
	{
		// Each count is read once, so IDs that the callback adds are not visited in this pass.
		var count = subscribers.Count;
		for (var i = 0; i < count; i++)
		{
			action(subscribers[i], objectID);
		}
		var count2 = manualSubscribers.Count;
		for (var i = 0; i < count2; i++)
		{
			action(manualSubscribers[i], objectID);
		}
	}

	public void SetPosDirty()
	{
		// Sends key 0 with a null value and forces the entry onto the dirty list even if the
		// subscription is otherwise clean.
		controller.AddToDirtyList(this, 0, null, saveSubscription, forceEvenIfSubscriptionIsNotDirty: true);
	}

	public void SetRotDirty()
	{
		controller.AddToDirtyList(this, 0, null, saveSubscription, forceEvenIfSubscriptionIsNotDirty: true);
	}

	public void SetKey(string key, object val, bool force = false)
	{
		var keyHash = KeyHash(key);
		// The write is skipped only when it is not forced and the stored value is an IDirtyable
		// that reports itself clean; for example, setting the same unchanged object twice returns
		// early the second time.
		if (!force && data.TryGetValue(keyHash, out var oldVal) && oldVal is IDirtyable oldValDirty && !oldValDirty.IsDirty())
		{
			return;
		}
		data[keyHash] = val;
		controller.AddToDirtyList(this, keyHash, val, saveSubscription);
		if (val is IDirtyable valDirty)
		{
			// Cleaning after the report lets a later SetKey with the unchanged object be skipped
			// by the check above.
			valDirty.Clean();
		}
	}

	public bool OnServer()
	{
		return (side & Side.Server) != 0;
	}

	public bool OnClient()
	{
		return (side & Side.Client) != 0;
	}

	public bool TryGetStructKey<T>(string key, out T data) where T : IEquatable<T>
	{
		if (this.data.TryGetValue(KeyHash(key), out var obj))
		{
			if (obj is T cast)
			{
				data = cast;
				return true;
			}
			else if (obj is MBox<T> castB)
			{
				data = castB.value;
				return true;
			}
			else
			{
				if (obj == null)
				{
					Debug.Log("[DESERIALIZATION] Subscription type error: object is null for key " + key);
					Debug.Log(Environment.StackTrace);
					data = default(T);
					return false;
				}
				Debug.Log("[DESERIALIZATION] Subscription type error: tried to get " + typeof(T) + ", found a " + obj.GetType() + " for key " + key + "\n" + Environment.StackTrace);
				data = default(T);
				return false;
			}
		}
		data = default(T);
		return false;
	}

	public bool TryGetObjectKey<T>(string key, out T data) where T : class
	{
		if (this.data.TryGetValue(KeyHash(key), out var obj))
		{
			if (obj is T cast)
			{
				data = cast;
				return true;
			}
			Debug.Log("[DESERIALIZATION] Subscription type error: tried to get " + typeof(T) + ", found a " + obj.GetType());
			Debug.Log(Environment.StackTrace);
			data = default(T);
			return false;
		}
		data = default(T);
		return false;
	}

	public object GetKey(string key)
	{
		if (data.TryGetValue(KeyHash(key), out var obj))
		{
			return obj;
		}
		return null;
	}

	/// <summary>
	/// Returns false when the key is missing or holds something other than a bool.
	/// </summary>
	public bool TrueKey(string key)
	{
		var val = false;
		return TryGetStructKey(key, out val) && val;
	}

	public void UpdateKeys(List<SubscriptionPair> missingPairs)
	{
		for (var i = 0; i < missingPairs.Count; i++)
		{
			// These keys are already hashes, and the writes do not go onto the dirty list.
			data[missingPairs[i].key] = missingPairs[i].obj;
		}
		for (var i = 0; i < viewers.Count; i++)
		{
			viewers[i].UpdateView();
		}
	}

	public void RequestViewUpdate(IViewObject viewer)
	{
		if (!viewers.Contains(viewer))
		{
			viewers.Add(viewer);
		}
	}

	public void UnrequestViewUpdate(IViewObject viewer)
	{
		viewers.Remove(viewer);
	}

	/// <summary>
	/// Keys go between processes (host, guests) as hashes, so a key's hash must be the same in every
	/// process; string.GetHashCode changes from run to run on .NET.
	/// </summary>
	public static int KeyHash(string key)
	{
		int hash = 5381;
		for (int i = 0; i < key.Length; i++)
		{
			// Unchecked int arithmetic wraps on overflow; for "a", (5381 * 33) ^ 97 = 177573 ^ 97
			// = 177604.
			hash = (hash * 33) ^ key[i];
		}
		return hash;
	}
}
