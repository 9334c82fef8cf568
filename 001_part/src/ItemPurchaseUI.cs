/*
 * Builds a read-only list of the items the player can currently see and shows details for one
 * selected item. Refill filters ItemDatabase.singleton.database against the save subscription,
 * sorts by buildDepth and spawns rows through CommonFill coroutines staggered a frame apart.
 * SetViewed fills the detail panel with the description, the smelt ingredients and the first smelt
 * building. After a refill the last selected item is shown again, or the panel is hidden if
 * nothing was selected.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using I2.Loc;

public class ItemPurchaseUI : MonoBehaviour {
	public Transform   itemList;
	public GameObject  itemPrefab;

	public GameObject      infoParent;
	public TextMeshProUGUI itemTitle;
	public Image           itemImage;
	public TextMeshProUGUI itemDescription;
	public GameObject[]    smeltObjects;
	public Transform       smeltList;
	public GameObject      smeltPrefab;
	public ItemDisplay     smelterDisplay;

	Item lastSelected;
	public void SetViewed(Item item) {
		lastSelected = item;
		infoParent.SetActive(true);
		itemTitle.text = item.displayName;
		itemImage.sprite = item.uiTexture;
		itemDescription.text = item.displayDescription;
		UIHelper.ClearTransform(smeltList);
		if (item.smeltIngredients != null && item.smeltIngredients.Length != 0) {
			for (int i = 0; i < smeltObjects.Length; i++) {
				smeltObjects[i].SetActive(true);
			}
			foreach(Item smelt in item.smeltIngredients) {
				GameObject spawned = Instantiate(smeltPrefab, smeltList, false);
				spawned.GetComponent<IItemReferenceHolder>().SetItem(smelt);
			}
			// ItemDisplay.SetItem ignores null, so with no smelt building the display keeps
			// whatever it showed before.
			smelterDisplay.SetItem(item.smeltBuildings == null || item.smeltBuildings.Length == 0 ? null : item.smeltBuildings[0]);
		} else {
			for (int i = 0; i < smeltObjects.Length; i++) {
				smeltObjects[i].SetActive(false);
			}
		}
	}

	public void Refill() {
		UIHelper.ClearTransform(itemList);
		Item[] items = ItemDatabase.singleton.database;
		ViewSubscription saveSub = Overlord.main.controller.saveSubscription;
		List<Item> itemsToShow = new List<Item>();
		for (int i = 0; i < items.Length; i++) {
			Item item = items[i];
			bool viewingNext = true;
			Item[] materials = item.smeltIngredients;
			// An item is shown only if researched. With smelt ingredients, at least one smelt
			// building must also be researched and every ingredient seen or built. Without
			// ingredients, the item itself must have been seen.
			viewingNext = PlayerSave.ResearchedFromSub(item, saveSub);
			if (viewingNext && materials != null && materials.Length != 0) {
				viewingNext = System.Array.Exists(item.smeltBuildings, (r)=>{return PlayerSave.ResearchedFromSub(r, saveSub);});
				for (int j = 0; j < materials.Length; j++) {
					Item mat = materials[j];
					if (!PlayerSave.ItemSeen(mat, saveSub) && !PlayerSave.ItemBuilt(mat, saveSub)) {
						viewingNext = false;
						break;
					}
				}
			} else if (!PlayerSave.ItemSeen(item, saveSub)) {
				viewingNext = false;
			}
			if (viewingNext) {
				itemsToShow.Add(item);
			} 
		}
		// Ascending buildDepth puts shallower items first.
		itemsToShow.Sort((a, b)=>{
			return a.buildDepth - b.buildDepth;
		});
		for (int i = 0; i < itemsToShow.Count; i++) {
			// Using the list position as the delay spawns row i after i end-of-frame waits,
			// spreading instantiation over frames.
			StartCoroutine(CommonFill(itemsToShow[i], itemPrefab, i));
		}
		if (lastSelected != null) {
			SetViewed(lastSelected);
		} else {
			infoParent.SetActive(false);
		}
	}

	/// <summary>
	/// Rows are display-only: interaction, the purchase button, price and description are turned
	/// off and the trade price is blank. At most the first two smelt ingredients are shown, with
	/// counts from smeltCounts at the same index. smeltBuildings needs at least one entry whenever
	/// ingredients exist.
	/// </summary>
	IEnumerator CommonFill(Item item, GameObject prefab, int frameDelay) {
		for (int i = 0; i < frameDelay; i++) {
			yield return new WaitForEndOfFrame();
		}
		GameObject spawnedObj = Instantiate(prefab, itemList, false);
		spawnedObj.GetComponent<IItemReferenceHolder>().SetItem(item);
		ItemUIInfo ii = spawnedObj.GetComponent<ItemUIInfo>();
		ii.interactable = false;
		ii.title.text = item.displayName;
		ii.sprite.sprite = item.uiTexture;
		ii.tradeParent.SetActive(true);
		ii.tradePrice.text = "";

		// Assess item materials
		if (item.smeltIngredients != null && item.smeltIngredients.Length != 0) {
			ii.smeltParent.SetActive(true);
			ii.smeltItem1.gameObject.SetActive(true);
			Item ing1 = item.smeltIngredients[0];
			ii.smeltItem1.title.text = ing1.displayName;
			ii.smeltItem1.count.text = item.smeltCounts[0].ToString();
			ii.smeltItem1.sprite.sprite = ing1.uiTexture;
			if (item.smeltIngredients.Length > 1) {
				ii.smeltItem2.gameObject.SetActive(true);
				Item ing2 = item.smeltIngredients[1];
				ii.smeltItem2.title.text = ing2.displayName;
				ii.smeltItem2.count.text = item.smeltCounts[1].ToString();
				ii.smeltItem2.sprite.sprite = ing2.uiTexture;
			} else {
				ii.smeltItem2.gameObject.SetActive(false);
			}

			Item building = item.smeltBuildings[0];
			ii.smelterImage.sprite = building.uiTexture;
			ii.smelterImage.GetComponent<ItemInfoHolder>().item = building;
			ii.smelterTitle.text = building.displayName;
			ii.smelterChainCount.gameObject.SetActive(false);
		} else {
			ii.smeltParent.SetActive(false);
		}
		ii.purchaseButton.gameObject.SetActive(false);
		ii.priceObject.SetActive(false);
		ii.description.gameObject.SetActive(false);
	}
}
