/*
 * Shows a factory's recipe slots, a status overlay and a production progress bar in a 2D panel,
 * reading every value from the factory's ViewSubscription. SetSubscription stores the
 * subscription, registers this panel for view updates, caches the factory item and speed
 * multiplier, and then calls UpdateView. UpdateView re-reads the recipe and slot keys and fills or
 * clears the slots and their buttons. Update runs each frame to redraw progress from the recipe
 * start time and the save clock. The button handlers send requests through PlayerRequestDispatcher
 * or open SelectCountUI or the RecipePicker, moving UIStateMachine between its "Factory" and
 * "RecipePicker" states.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class FactoryUI : GridUI
{
	private PlayerRequestDispatcher requests;

	private SelectCountUI selectCountUI;

	private WorldController controller;

	[Header("Input 1")]
	public Image input1Image;

	public TextMeshProUGUI input1Title;

	public TextMeshProUGUI input1Count;

	public GameObject[] input1Buttons;

	[Header("Input 2")]
	public Image input2Image;

	public TextMeshProUGUI input2Title;

	public TextMeshProUGUI input2Count;

	public GameObject[] input2Buttons;

	[Header("Output")]
	public Image outputImage;

	public TextMeshProUGUI outputTitle;

	public TextMeshProUGUI outputCount;

	public GameObject[] outputButtons;

	[Header("Factory Info")]
	public TextMeshProUGUI factoryTitle;

	public Image factorySprite;

	[Header("AdditionalInfo")]
	public GameObject tooManyPetsNearbyUI;

	[Header("Other Info")]
	public RectTransform progressBar;

	public RecipePicker recipePicker;

	public UIStateMachine uiStateMachine;

	/// <summary>
	/// The methods below read these keys through literal strings with the same text, so a renamed
	/// constant has to be changed at those call sites as well.
	/// </summary>
	public const string SKEY_StartTime = "Factory_StartTime";

	public const string SKEY_SmeltPairKey = "Factory_SmeltPair";

	public const string SKEY_ProductionSpeedKey = "Factory_ProductionSpeed";

	public const string SKEY_AdditionalFlags = "Factory_AdditionalFlags";

	/// <summary>
	/// Recipe found by UpdateView; AddInput and AddOutput index its inputs and outputs arrays with
	/// the same index as the slot key lists.
	/// </summary>
	private SmeltPair producing;

	private ViewSubscription factorySubscription;

	private Item factoryItem;

	/// <summary>
	/// Read once in SetSubscription; UpdateView does not refresh it, so it stays fixed until the
	/// subscription is set again.
	/// </summary>
	private float speedMultiplier;

	private byte additionalFlags;

	/// <summary>
	/// Inventory keys of the factory's input slots, rebuilt on each UpdateView; index 0 feeds the
	/// first slot and index 1 the second.
	/// </summary>
	private List<string> inputStrings = new List<string>();

	private List<string> outputStrings = new List<string>();

	[Inject]
	public void Construct(PlayerRequestDispatcher requests, WorldController controller, SelectCountUI selectCountUI)
	{
		this.controller = controller;
		this.requests = requests;
		this.selectCountUI = selectCountUI;
	}

	public override void UpdateView()
	{
		int value;
		factorySubscription.TryGetStructKey("Factory_SmeltPair", out value);
		producing = ItemDatabase.singleton.SmeltPairSearch(value);
		inputStrings = InputOutputInventory.InputStringsFromSubscription(factorySubscription);
		outputStrings = InputOutputInventory.OutputStringsFromSubscription(factorySubscription);
		// The flags byte is tested bit by bit through FlagValid.
		factorySubscription.TryGetStructKey("Factory_AdditionalFlags", out additionalFlags);
		tooManyPetsNearbyUI.SetActive(FlagValid(additionalFlags, AdditionalFactoryFlags.TooManyPetsNearby));
		// Filling the slots needs a recipe, at least one input key and one output key, and at
		// least one input count; otherwise every slot is cleared and all of its buttons are
		// hidden.
		if ((bool)producing && inputStrings.Count > 0 && outputStrings.Count > 0 && producing.inputCounts.Length > 0)
		{
			// The required count is appended to the current count; for example, inputCounts[0] = 3
			// gives the postfix " / 3".
			string itemCountPostfix = " / " + producing.inputCounts[0];
			UIHelper.SetItemSlot(factorySubscription, inputStrings[0], input1Image, input1Title, input1Count, itemCountPostfix);
			for (int i = 0; i < input1Buttons.Length; i++)
			{
				input1Buttons[i].SetActive(true);
			}
			// The second slot is shown only when there is both a second input key and a second
			// required count.
			if (inputStrings.Count > 1 && producing.inputCounts.Length > 1)
			{
				string itemCountPostfix2 = " / " + producing.inputCounts[1];
				for (int j = 0; j < input2Buttons.Length; j++)
				{
					input2Buttons[j].SetActive(true);
				}
				UIHelper.SetItemSlot(factorySubscription, inputStrings[1], input2Image, input2Title, input2Count, itemCountPostfix2);
			}
			else
			{
				for (int k = 0; k < input2Buttons.Length; k++)
				{
					input2Buttons[k].SetActive(false);
				}
				UIHelper.ClearItemSlot(input2Image, input2Title, input2Count);
			}
			// Output buttons are hidden for factories whose model type is "PetBuilder" and shown
			// for all others.
			bool active = factoryItem.modelObjectType != "PetBuilder";
			for (int l = 0; l < outputButtons.Length; l++)
			{
				outputButtons[l].SetActive(active);
			}
			UIHelper.SetItemSlot(factorySubscription, outputStrings[0], outputImage, outputTitle, outputCount, "");
		}
		else
		{
			for (int m = 0; m < input1Buttons.Length; m++)
			{
				input1Buttons[m].SetActive(false);
			}
			for (int n = 0; n < input2Buttons.Length; n++)
			{
				input2Buttons[n].SetActive(false);
			}
			for (int num = 0; num < outputButtons.Length; num++)
			{
				outputButtons[num].SetActive(false);
			}
			UIHelper.ClearItemSlot(input1Image, input1Title, input1Count);
			UIHelper.ClearItemSlot(input2Image, input2Title, input2Count);
			UIHelper.ClearItemSlot(outputImage, outputTitle, outputCount);
		}
	}

	public void FillRecipePicker()
	{
		Item[] database = ItemDatabase.singleton.database;
		uiStateMachine.SwitchState("RecipePicker");
		// "WoI" holds the factory's item type, which is used to look up the factory item.
		int key = (int)factorySubscription.GetKey("WoI");
		Item factory = ItemDatabase.singleton.ItemFromType(key);
		List<InventoryItem> list = new List<InventoryItem>();
		for (int i = 0; i < database.Length; i++)
		{
			// Lists only the items this factory can build, checked against the save subscription.
			if (ItemFactory.CanBuild(factory, database[i], Overlord.main.controller.saveSubscription))
			{
				list.Add(database[i].inventoryItem);
			}
		}
		recipePicker.SetItemList(list);
		// Picking an entry sends that item's type as the new recipe and returns the panel to the
		// "Factory" state.
		recipePicker.Rebuild(delegate(InventoryItem item)
		{
			requests.RequestItemInteract(playerSub.objectID, factorySubscription.objectID, item.item.type);
			uiStateMachine.SwitchState("Factory");
		});
	}

	public void ClearFactory()
	{
		// Passes -1 where FillRecipePicker passes the chosen item's type.
		requests.RequestItemInteract(playerSub.objectID, factorySubscription.objectID, -1);
	}

	public override void SetSubscription(ViewSubscription subscription)
	{
		factorySubscription = subscription;
		// Registration comes before the keys are read, so any change after this point triggers
		// UpdateView.
		subscription.RequestViewUpdate(this);
		int value;
		subscription.TryGetStructKey("WoI", out value);
		factoryItem = ItemDatabase.singleton.ItemFromType(value);
		factoryTitle.text = factoryItem.displayName;
		factorySprite.sprite = factoryItem.uiTexture;
		subscription.TryGetStructKey("Factory_ProductionSpeed", out speedMultiplier);
		UpdateView();
	}

	/// <summary>
	/// Tests a single bit; for example, input 3 with TooManyPetsNearby (1) gives 3 &amp; 1 = 1,
	/// which is true.
	/// </summary>
	private bool FlagValid(byte input, AdditionalFactoryFlags flags)
	{
		return (input & (byte)flags) > 0;
	}

	public override void ResetView()
	{
		if (factorySubscription != null)
		{
			factorySubscription.UnrequestViewUpdate(this);
		}
	}

	/// <summary>
	/// Runs every frame and needs SetSubscription to have run first, because it reads
	/// factorySubscription directly.
	/// </summary>
	private void Update()
	{
		int value;
		factorySubscription.TryGetStructKey("Factory_SmeltPair", out value);
		SmeltPair item = ItemDatabase.singleton.SmeltPairSearch(value);
		float value2;
		factorySubscription.TryGetStructKey("Factory_StartTime", out value2);
		float value3;
		controller.saveSubscription.TryGetStructKey("SaveTime", out value3);
		float percentage = 0f;
		if ((bool)item)
		{
			// Elapsed time is SaveTime minus StartTime, scaled by the cached speed multiplier.
			percentage = ItemFactory.ProductionPercentage(item, value3 - value2, speedMultiplier);
		}
		// A value past 1, such as 1.2, draws an empty bar instead of an overfull one.
		if (percentage <= 1f)
		{
			UIHelper.SetProgressBar(percentage, progressBar);
		}
		else
		{
			UIHelper.SetProgressBar(0f, progressBar);
		}
	}

	public void TakeInput(int index)
	{
		// Asks for the item in this input slot to move from the factory to the player, with
		// int.MaxValue as the count.
		requests.RequestInventoryMove(playerSub.objectID, factorySubscription.objectID, playerSub.objectID, inputStrings[index], "", int.MaxValue);
	}

	public void TakeOutput(int index)
	{
		requests.RequestInventoryMove(playerSub.objectID, factorySubscription.objectID, playerSub.objectID, outputStrings[index], "", int.MaxValue);
	}

	public void AddInput(int index)
	{
		InventoryItem inventoryItem = producing.inputs[index].inventoryItem;
		int max = 0;
		int start = 0;
		// With no stack under this key, the count dialog opens with start and max both at 0.
		if (factorySubscription.TryGetObjectKey(inputStrings[index], out ItemStack value))
		{
			start = value.currentCount;
			max = value.maxSize;
		}
		selectCountUI.SetupPlayerInventoryAddition(playerSub, playerSub, factorySubscription, inventoryItem, start, max, delegate
		{
			uiStateMachine.SwitchState("Factory");
		});
	}

	public void AddOutput(int index)
	{
		InventoryItem inventoryItem = producing.outputs[index].inventoryItem;
		int max = 0;
		int start = 0;
		if (factorySubscription.TryGetObjectKey(outputStrings[index], out ItemStack value))
		{
			start = value.currentCount;
			max = value.maxSize;
		}
		selectCountUI.SetupPlayerInventoryAddition(playerSub, playerSub, factorySubscription, inventoryItem, start, max, delegate
		{
			uiStateMachine.SwitchState("Factory");
		});
	}

	/// <summary>
	/// Bit values stored together in the "Factory_AdditionalFlags" byte.
	/// </summary>
	public enum AdditionalFactoryFlags
	{
		None = 0,
		TooManyPetsNearby = 1
	}
}
