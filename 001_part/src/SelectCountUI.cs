/*
 * Count picker window for moving items from one inventory to another. The
 * SetupPlayerInventoryAddition overloads work out how many items can move: the smaller of the
 * source's total and the room left in the target. When that number is zero or one, no window
 * opens. Otherwise the UI switches to the ItemCount state and the slider range is set.
 * currentCount holds the chosen whole count, and OnClick passes it to the callback stored by
 * SetupWindow, which sends the move request and then runs the after action.
 */
using System;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class SelectCountUI : MonoBehaviour
{
    private PlayerRequestDispatcher requests;
    public UIStateMachine uiStateMachine;
    public ItemDisplay itemDisplay;
    public TextMeshProUGUI minText, maxText, currentText;
    public TextMeshProUGUI buttonLabel;
    public Slider countSlider;

    /// <summary>
    /// Only the latest callback is kept, and each call to SetupWindow replaces it.
    /// </summary>
    private Action<int> lastAfterSelected;
    
    [Inject]
    public void Inject(PlayerRequestDispatcher requests)
    {
        this.requests = requests;
    }
    
    public void SetupWindow(Action<int> afterSelected, string translatedButtonLabel, int min, int max, Item item)
    {
        lastAfterSelected = afterSelected;
        buttonLabel.text = translatedButtonLabel;
        minText.text = min.ToString();
        maxText.text = max.ToString();
        buttonLabel.text = translatedButtonLabel;

        itemDisplay.SetItem(item);
        
        EventSystemManualSelectionOverride.SetFirstSelection(countSlider.gameObject);

        countSlider.Select();
        
        countSlider.minValue = min;
        countSlider.maxValue = max;
    }

    private int _currentcount;

    public float currentCount
    {
        get
        {
            return _currentcount;
        }
        set
        {
            // A value of zero is not accepted: the slider is pushed to 1, and the stored count and
            // its text stay as they were.
            if (value == 0)
            {
                countSlider.value = 1;
                return;
            }
            
            // The cast truncates toward zero. Example: 3.7 becomes 3.
            _currentcount = (int) value;

            currentText.text = _currentcount.ToString();
        }
    }

    public void OnClick()
    {
        lastAfterSelected(_currentcount);
    }
    
    public void SetupPlayerInventoryAddition(ViewSubscription playerSub, ViewSubscription source, ViewSubscription target, InventoryItem item, int currentCount, int targetMaxCount, Action after)
    {
        string sourceStack = UnboundedInventory.StackStringFromSubscriptionForItem(source, item);
        int count = UnboundedInventory.TotalCountFromSubscription(source, item);

        // Example: a target with a maximum of 20 already holds 15, and the source has 8. That
        // gives min(5, 8) = 5, so the window opens with a range of 0 to 5.
        int maxPossible = math.min(targetMaxCount - currentCount, count);

        switch (maxPossible)
        {
            // Nothing can move, so only the follow-up action runs.
            case 0:
                after();
                break;
            // A single item moves straight away without showing the window.
            case 1:
                requests.RequestInventoryMove(playerSub.objectID, source.objectID, target.objectID, sourceStack, "", 1);
                after();
                break;
            default:
                uiStateMachine.SwitchState("ItemCount");
                // The delegate captures sourceStack and the ids, so the request is sent with the
                // values from setup time, whenever the button is clicked.
                SetupWindow(delegate(int i)
                {
                    requests.RequestInventoryMove(playerSub.objectID, source.objectID, target.objectID, sourceStack, "", i);
                    after();
                }, "Add", 0, maxPossible, item.item);
                break;
        }
    }
    
    /// <summary>
    /// Follows the same flow as the overload above, with two differences: the move uses the given
    /// sourceID instead of the source subscription's id, and the caller supplies the button text
    /// instead of the fixed Add.
    /// </summary>
    public void SetupPlayerInventoryAddition(ViewSubscription playerSub, ViewSubscription source, ulong sourceID, ViewSubscription target, InventoryItem item, int currentCount, int targetMaxCount, string localizedButton, Action after)
    {
        string sourceStack = UnboundedInventory.StackStringFromSubscriptionForItem(source, item);
        int count = UnboundedInventory.TotalCountFromSubscription(source, item);

        int maxPossible = math.min(targetMaxCount - currentCount, count);

        switch (maxPossible)
        {
            case 0:
                after();
                break;
            case 1:
                requests.RequestInventoryMove(playerSub.objectID, sourceID, target.objectID, sourceStack, "", 1);
                after();
                break;
            default:
                uiStateMachine.SwitchState("ItemCount");
                SetupWindow(delegate(int i)
                {
                    requests.RequestInventoryMove(playerSub.objectID, sourceID, target.objectID, sourceStack, "", i);
                    after();
                }, localizedButton, 0, maxPossible, item.item);
                break;
        }
    }
}
