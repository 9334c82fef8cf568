/*
 * Drives the unbuilder panel. SetSubscription sets the title and icon from the "WoI" item type and
 * registers for view updates. UpdateView shows the filter item's total crate count and plays add
 * or remove sounds as the count of the stacks in crateStrings changes. FillFilterPicker lists
 * nearby destroyable item types other than the unbuilder's own, and sends the chosen one to the
 * server as an item interaction.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class UnbuilderUI : GridUI
{
	[Inject]
	public void Construct(PlayerRequestDispatcher requests)
	{
		this.requests = requests;
	}

	public override void UpdateView()
	{
		Item item = null;
		int filterType;
		if (this.unbuilderSubscription.TryGetStructKey<int>("unbuilder_filter", out filterType))
		{
			item = ItemDatabase.singleton.ItemFromType(filterType);
		}
		// The count and icon are hidden while the filter key is missing or does not resolve to an
		// item, such as -1.
		this.countParent.SetActive(item != null);
		this.filterImage.gameObject.SetActive(item != null);
		if (item != null)
		{
			int filterTotal = CrateInventory.TotalCountFromSubscription(this.unbuilderSubscription, item.inventoryItem);
			this.filterCount.text = string.Format("{0:N0}", filterTotal);
			this.filterImage.sprite = item.uiTexture;
		}
		int count = 0;
		for (int i = 0; i < this.crateStrings.Count; i++)
		{
			ItemStack stack;
			if (this.unbuilderSubscription.TryGetObjectKey<ItemStack>(this.crateStrings[i], out stack))
			{
				count += stack.Count();
			}
		}
		// An unchanged count plays neither sound.
		if (count > this.lastCount)
		{
			AudioGroupSystem.fxSystem.PlayUIFXGroup(this.onItemAdded, base.transform);
		}
		else if (count < this.lastCount)
		{
			AudioGroupSystem.fxSystem.PlayUIFXGroup(this.onItemRemoved, base.transform);
		}
		this.lastCount = count;
	}

	public override void SetSubscription(ViewSubscription subscription)
	{
		this.unbuilderSubscription = subscription;
		// Registering before the first UpdateView lets later subscription changes refresh the
		// panel.
		subscription.RequestViewUpdate(this);
		int itemType;
		subscription.TryGetStructKey<int>("WoI", out itemType);
		Item item = ItemDatabase.singleton.ItemFromType(itemType);
		this.unbuilderTitle.text = item.displayName;
		this.unbuilderImage.sprite = item.uiTexture;
		this.UpdateView();
	}

	public override void ResetView()
	{
		if (this.unbuilderSubscription != null)
		{
			// Unregisters so that a closed panel stops receiving view updates.
			this.unbuilderSubscription.UnrequestViewUpdate(this);
		}
	}

	public void FillFilterPicker()
	{
		this.uiStateMachine.SwitchState("RecipePicker", true, 0.5f, false);
		Vector3 position = this.unbuilderSubscription.representing.transform.position;
		int ownType;
		this.unbuilderSubscription.TryGetStructKey<int>("WoI", out ownType);
		// A zero-length sphere cast of radius 70 collects colliders around the unbuilder's view.
		RaycastHit[] hits = Physics.SphereCastAll(position, 70f, Vector3.one, 0f);
		List<InventoryItem> list = new List<InventoryItem>();
		for (int i = 0; i < hits.Length; i++)
		{
			WorldObjectViewer viewer = hits[i].collider.GetComponentInParent<WorldObjectViewer>();
			if (viewer != null)
			{
				Item viewedItem = viewer.item;
				// Only destroyable items are offered, never the unbuilder's own type, and each
				// inventory item appears once.
				if (viewedItem.gridMember_canDestroy && viewedItem.type != ownType && !list.Contains(viewedItem.inventoryItem))
				{
					list.Add(viewedItem.inventoryItem);
				}
			}
		}
		this.recipePicker.SetItemList(list, null);
		this.recipePicker.Rebuild(delegate(InventoryItem item)
		{
			// The chosen type reaches the server as an item interaction; Unbuilder.Interact reads
			// it as the new filter.
			this.requests.RequestItemInteract(this.playerSub.objectID, this.unbuilderSubscription.objectID, item.item.type);
			this.uiStateMachine.SwitchState("Unbuilder", true, 0.5f, false);
		}, false, true, null);
	}

	private List<string> crateStrings = new List<string>();

	private PlayerRequestDispatcher requests;

	[Header("Inspected object")]
	public TextMeshProUGUI unbuilderTitle;

	public Image unbuilderImage;

	[Header("Main Slot")]
	public Image filterImage;

	public TextMeshProUGUI filterCount;

	public GameObject countParent;

	[Header("UIHelp")]
	public RecipePicker recipePicker;

	public UIStateMachine uiStateMachine;

	[Header("OnChange")]
	public AudioGroup onItemAdded;

	public AudioGroup onItemRemoved;

	private int lastCount;

	private ViewSubscription unbuilderSubscription;
}
