/*
 * Watches the local player's inventory subscription and turns count changes into notifications and
 * pickup sounds. Each UpdateView builds a fresh inventory from the subscription and compares it
 * with the previous one for every item present in the new one. Each change is posted as a signed
 * amount with the item's icon and name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class PlayerInventoryObserver : IViewObject, IInitializable
{
	[Serializable]
	public class Settings
	{
		public AudioGroup defaultPickupSound;
	}
	
	private Settings settings;
	private NotificationManager notifier;
	private WorldController controller;
	
	private UnboundedInventory dummyInventory;

	private ViewSubscription subscription;

	[Inject]
	public void Setup(WorldController controller, Settings settings, NotificationManager notifier)
	{
		this.notifier = notifier;
		this.settings = settings;
		this.controller = controller;
	}
	
	public void Initialize()
	{
		controller.AddLocalPlayerViewer(this);
	}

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

	HashSet<Item> checkItems = new HashSet<Item>();
	
	public void UpdateView()
	{
		// The first update has no previous inventory, so it only sets the baseline and posts
		// nothing.
		UnboundedInventory lastInventory = dummyInventory;
		
		checkItems.Clear();
		dummyInventory = UnboundedInventory.BuildInventoryFromSubscription(subscription);

		List<ItemStack> stacks = dummyInventory.stacks;
		for (int i = 0; i < stacks.Count; i++)
		{
			// Only items in the new inventory are compared, so an item whose stacks disappeared
			// entirely produces no notification.
			checkItems.Add(stacks[i].item.item);
		}
		
		if (lastInventory != null)
		{
			foreach (Item item in checkItems)
			{
				if (item != null)
				{
					int count = dummyInventory.ItemCount(item.inventoryItem);
					int lastCount = lastInventory.ItemCount(item.inventoryItem);
					if (lastCount != count)
					{
						// Gains get an explicit plus sign, and losses carry the minus from
						// formatting: going from 5 to 8 posts +3 followed by the display name.
						// Only gains play a sound, using the item's own pickup audio or else the
						// default.
						notifier.AddNotification(item.uiTexture, String.Format("{0}{1:N0} {2}", (count > lastCount) ? "+" : "", count-lastCount, item.displayName));
						if (count > lastCount)
						{
							if (item.pickupAudio != null)
							{
								AudioGroupSystem.fxSystem.PlayUIFXGroup(item.pickupAudio, notifier.transform);
							}
							else
							{
								AudioGroupSystem.fxSystem.PlayUIFXGroup(settings.defaultPickupSound, notifier.transform);
							}
						}
					}
				}
			}
		}
	}
}
