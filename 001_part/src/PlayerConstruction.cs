/*
 * Client-side view of the local player that rebuilds an inventory from the player's subscription
 * on each view update and answers build questions against it. CanBuild and CanBuildItemWithMissing
 * run Player's static recipe simulation on a new inventory built from that view, with research
 * read from the save subscription. RequestBuild sends a request only when that local check passes.
 * Until the first update, the inventory is null, and CanBuild, ItemCount and SetCurrentItem report
 * false or zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class PlayerConstruction : IViewObject, IInitializable
{
	private PlayerRequestDispatcher requests;
	private WorldController controller;
	private NotificationManager notifier;
	
	private Item lastSelected;

	private UnboundedInventory dummyInventory;

	public bool cheatsActive;
	private ViewSubscription subscription;

	[Inject]
	public void Setup(NotificationManager notifier, WorldController controller, PlayerRequestDispatcher requests)
	{
		this.requests = requests;
		this.notifier = notifier;
		this.controller = controller;
	}

	public void Initialize()
	{
		controller.AddLocalPlayerViewer(this);
	}
	
	public Item CurrentItem()
	{
		return lastSelected;
	}
	
	public int ItemCount(Item item)
	{
		if (dummyInventory != null)
		{
			return dummyInventory.ItemCount(item.inventoryItem);
		}
		return 0;
	}
	
	public void RequestBuild(Item item)
	{
		if (CanBuild(item, 1))
			requests.RequestInventoryBuild(subscription.objectID, item, 1);
	}
	
	/// <summary>
	/// Selects the item only when the view inventory holds at least one, and selecting returns
	/// false. The result is true only when the inventory exists and the item is absent.
	/// </summary>
	public bool SetCurrentItem(Item item)
	{
		if (dummyInventory == null)
			return false;
	
		if (dummyInventory.ItemCount(item.inventoryItem) > 0)
		{
			lastSelected = item;
			return false;
		}

		return true;
	}
	
	public bool CanBuildItemWithMissing(Item item, int count, List<Item> missing)
	{
		var saveSub = controller.saveSubscription;
		return Player.CanBuildItemWithMissing(item, count, missing, new UnboundedInventory(dummyInventory), (i => PlayerSave.ResearchedFromSub(i, saveSub)));
	}
	
	public bool CanBuild(Item item, int count)
	{
		if (dummyInventory == null)
			return false;
			
		var saveSub = controller.saveSubscription;
		return Player.CanBuildItem(item, count, new UnboundedInventory(dummyInventory), (i => PlayerSave.ResearchedFromSub(i, saveSub)));
	}
	
	private readonly Dictionary<int, GameObject> queueMap = new Dictionary<int, GameObject>();
	
	/// <summary>
	/// Values above a million get an m suffix and values above a thousand a k suffix, printed with
	/// three significant digits: 2500 gives 2.5k and 1234567 gives 1.23m.
	/// </summary>
	public static string TickSpeedFormat(float speed)
	{
		int exponent;
		string suffix;
		if (speed > 1000000)
		{
			exponent = 6;
			suffix = "m";
		}
		else if (speed > 1000)
		{
			exponent = 3;
			suffix = "k";
		}
		else
		{
			exponent = 0;
			suffix = "";
		}
		
		return string.Format("{0:G3}" + suffix, speed / Math.Pow(10, exponent));
	}

	/// <summary>
	/// Requests a view update for this object as soon as the subscription is attached.
	/// </summary>
	public void SetSubscription(ViewSubscription subscription)
	{
		this.subscription = subscription;
		subscription.RequestViewUpdate(this);
	}

	public ViewSubscription GetSubscription()
	{
		return subscription;
	}

	public void ResetView()
	{
	}

	public void UpdateView()
	{
		dummyInventory = UnboundedInventory.BuildInventoryFromSubscription(subscription);
	}
}
