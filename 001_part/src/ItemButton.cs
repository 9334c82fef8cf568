/*
 * Shows one inventory stack, looked up by its key through a ViewSubscription, as a UI slot. It
 * also shows a tooltip after a hover delay and lets the player move the stack by shift-click or by
 * drag and drop. Setup stores the inventory and player keys, registers the button with the
 * subscription and redraws. Enable, disable and destroy register and unregister it again. A drag
 * hides this slot's contents, moves a shared icon through DragAnimator, and on release sends a
 * move request for the first other ItemButton under the pointer through PlayerRequestDispatcher.
 */
using CustomMessages;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;

public class ItemButton : Selectable, IBeginDragHandler, IDragHandler, IEndDragHandler, IViewObject
{
    // Keys
    private string stackID = null;
    /// <summary>
    /// Inventory key used as the destination of a shift-click move, with an empty target stack id.
    /// </summary>
    private ulong other;
    /// <summary>
    /// Inventory key holding this button's stack; it is the source of every move request and is
    /// read from the target button when a stack is dropped on it.
    /// </summary>
    private ulong mine;
    /// <summary>
    /// Player key sent with every move request.
    /// </summary>
    private ulong playerID;
    #region Inspector Variables
    public bool typed = false;
    public Sprite defaultSprite;
    public Sprite unknownSprite;
    /// <summary>
    /// Seconds the pointer must stay over the button before Update shows the tooltip, measured
    /// against pointerEnterTime.
    /// </summary>
    public float hoverActivationTime;

    public GameObject itemNumBG;
    /// <summary>
    /// Every image and text in these arrays gets the same sprite or count string, so one slot can
    /// draw through several widgets.
    /// </summary>
    public Image[] sprites;
    public TextMeshProUGUI[] texts;
    #endregion

    #region Private Variables
    private ItemTooltip tooltip;
    private float pointerEnterTime;
    private PlayerRequestDispatcher requests;
    private ViewSubscription subscription;
    private Image _image;
    /// <summary>
    /// Only set when the pointer enters while no drag is running and the stack has an item; UnHover
    /// clears it.
    /// </summary>
    private bool hovering;
    #endregion

    [Inject]
    public void Inject(PlayerRequestDispatcher requests)
    {
        this.requests = requests;
    }

    /// <summary>
    /// The keys are stored before SetSubscription and UpdateView run, because UpdateView looks the
    /// stack up by stackID.
    /// </summary>
    public void Setup(string stackID, ulong other, ulong mine, ulong playerID, ViewSubscription subscription, ItemTooltip tooltip)
    {
        this.stackID = stackID;
        this.other = other;
        this.mine = mine;
        this.playerID = playerID;
        this.tooltip = tooltip;

        SetSubscription(subscription);
        UpdateView();
    }

    public void SetSubscription(ViewSubscription subscription)
    {
        this.subscription = subscription;
        subscription.RequestViewUpdate(this);
    }

    /// <summary>
    /// Clearing the reference after unregistering stops OnEnable, OnDisable and OnDestroy from
    /// touching that subscription again.
    /// </summary>
    public void ResetView()
    {
        if (subscription != null)
        {
            subscription.UnrequestViewUpdate(this);
            subscription = null;
        }
    }

    public void UpdateView()
    {
        // In edit mode nothing is drawn, so inspector values stay untouched.
        if (!Application.isPlaying)
            return;
        // check destroyed
        if (this == null)
            return;
        // A missing key leads to the else branch, which shows the default sprite and clears the
        // texts but leaves itemNumBG as it was.
        if (subscription.TryGetObjectKey(this.stackID, out ItemStack key))
        {
            typed = false;
            InventoryItem inventoryItem = key.item;
            // While hideStack is set, for example on the source slot during a drag, this branch is
            // skipped and the !typed branch makes the slot look empty.
            if (inventoryItem != null && inventoryItem.set && !typed && !hideStack)
            {
                for (int i = 0; i < sprites.Length; i++)
                {
                    sprites[i].color = new Color(1, 1, 1, 1);
                    sprites[i].sprite = inventoryItem.uiTexture == null ? unknownSprite : inventoryItem.uiTexture;
                }

                if (itemNumBG != null)
                {
                    itemNumBG.SetActive(true);
                }
                for (int i = 0; i < texts.Length; i++)
                {
                    texts[i].text = DisplayText(key.Count());
                }
                return;
            }
            if (typed)
            {
                // A zero count dims the sprite to half alpha; any positive count draws it opaque.
                Color color = key.Count() > 0 ? new Color(1, 1, 1, 1) : new Color(1, 1, 1, 0.5f);
                for (int i = 0; i < sprites.Length; i++)
                {
                    sprites[i].color = color;
                    sprites[i].sprite = inventoryItem.uiTexture == null ? unknownSprite : inventoryItem.uiTexture;
                }
                if (itemNumBG != null)
                {
                    itemNumBG.SetActive(true);
                }
                for (int i = 0; i < texts.Length; i++)
                {
                    if (!hideStack)
                    {
                        texts[i].text = DisplayText(key.Count());
                    } else
                    {
                        texts[i].text = "";
                    }
                }
                return;
            }
            // Reached when the item is null or not set, or the stack is hidden; it shows the
            // empty-slot look and hides the count background.
            if (!typed)
            {
                for (int i = 0; i < sprites.Length; i++)
                {
                    sprites[i].sprite = defaultSprite;
                }
                if (itemNumBG != null)
                {
                    itemNumBG.SetActive(false);
                }
                for (int i = 0; i < texts.Length; i++)
                {
                    texts[i].text = "";
                }
                return;
            }
        } else
        {
            for (int i = 0; i < sprites.Length; i++)
            {
                sprites[i].sprite = defaultSprite;
            }
            for (int i = 0; i < texts.Length; i++)
            {
                texts[i].text = "";
            }
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Before Setup the subscription is null, so the first enable registers nothing.
        if (subscription != null)
        {
            subscription.RequestViewUpdate(this);
        }
    }
    /// <summary>
    /// Unregisters but keeps the subscription reference so a later OnEnable can register again.
    /// Because the drag flag is static, any running drag hides this button's icons when it is
    /// disabled.
    /// </summary>
    protected override void OnDisable()
    {
        base.OnDisable();
        if (subscription != null)
        {
            subscription.UnrequestViewUpdate(this);
        }
        if (tooltip != null)
        {
            tooltip.gameObject.SetActive(false);
        }
        if (dragging)
        {
            if (usedDragging)
            {
                usedDragging.SetActive(false);
            }
            if (usedDragging2)
            {
                usedDragging2.SetActive(false);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (subscription != null)
        {
            subscription.UnrequestViewUpdate(this);
        }
    }

    public override void OnPointerExit(PointerEventData data)
    {
        base.OnPointerExit(data);
        UnHover();
    }

    /// <summary>
    /// Example: 1234 is at least 1000, so exponent is 3 and suffix "k"; 1.234 formatted with G3
    /// gives "1.23k". 999 stays "999", and 2500000 gives "2.5m".
    /// </summary>
    public static string DisplayText(int count)
    {
        float val = (float)count;
        int exponent;
        string suffix;
        if (val >= 1000000)
        {
            exponent = 6;
            suffix = "m";
        } else if (val >= 1000)
        {
            exponent = 3;
            suffix = "k";
        } else
        {
            exponent = 0;
            suffix = "";
        }
        // G3 keeps at most three significant digits of the scaled value.
        return string.Format("{0:G3}" + suffix, val / System.Math.Pow(10, exponent));
    }

    private void UnHover()
    {
        hovering = false;
        if (tooltip != null)
        {
            tooltip.gameObject.SetActive(false);
        }
    }

    public override void OnPointerEnter(PointerEventData data)
    {
        base.OnPointerEnter(data);
        // Time.time at entry is the start of the hover delay that Update checks.
        pointerEnterTime = Time.time;
        ItemStack stack = (ItemStack)subscription.GetKey(stackID);
        bool hasValidStack = stack != null && stack.item != null;
        if (!dragging && hasValidStack)
        {
            hovering = true;
        }
    }
    /// <summary>
    /// Runs every frame. The activeSelf check means the tooltip is filled and placed only once per
    /// hover. Example: with hoverActivationTime 0.5 and entry at 10.0, it appears on the first
    /// frame after 10.5, at the mouse position with z 100.
    /// </summary>
    void Update()
    {
        if (!subscription.TryGetObjectKey(stackID, out ItemStack stack)) return;
        if (hovering)
        {
            if (stack.item.set && tooltip != null && !tooltip.gameObject.activeSelf)
            {
                if (Time.time - pointerEnterTime > hoverActivationTime)
                {
                    tooltip.gameObject.SetActive(true);
                    tooltip.SetTooltipItem(stack.item, transform);
                    Vector3 mouse = Input.mousePosition;
                    tooltip.transform.position = new Vector3(mouse.x, mouse.y, 100);
                }
            }
        }
    }

    /// <summary>
    /// Backup for a drag whose OnEndDrag never arrives: at the end of each frame it checks the left
    /// button. When the button is up it calls EndDrag, which clears the static flag and ends the
    /// loop.
    /// </summary>
    IEnumerator MouseUpCheck()
    {
        while (dragging) {
            if (!Input.GetMouseButton(0))
            {
                EndDrag();
            }
            yield return new WaitForEndOfFrame();
        }
        yield return null;
    }

    public override void OnPointerDown(PointerEventData data)
    {
        ItemStack from = (ItemStack)subscription.GetKey(stackID);
        if (from == null)
            return;
        if (from.Peek() == null) {
            return;
        }

        // Shift-click asks to move the whole stack (int.MaxValue) from mine to other; the
        // inventory logic decides how much actually moves.
        if (Input.GetKey(KeyCode.LeftShift))
        {
            requests.RequestInventoryMove(playerID, mine, other, stackID, "", int.MaxValue);
        }
    }

    /// <summary>
    /// The guards run in order: no stack or an empty stack, no parent Canvas, then a button other
    /// than left. Any of them leaves the drag state untouched.
    /// </summary>
    public void OnBeginDrag(PointerEventData data)
    {
        ItemStack from = (ItemStack)subscription.GetKey(stackID);
        if (from == null || from.Count() == 0)
        {
            return; 
        }

        Canvas canvas = FindInParents<Canvas>(gameObject);
        if (canvas == null)
        {
            return;
        }

        if (data.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        UnHover();

        // A DraggingIconReference on the canvas supplies the icons; otherwise the static
        // m_DraggingIcon fields are used.
        DraggingIconReference dragging = canvas.GetComponent<DraggingIconReference>();
        if (dragging != null)
        {
            usedDragging = dragging.draggingIcon;
            usedDragging2 = dragging.draggingIcon2;
        }
        else
        {
            usedDragging = m_DraggingIcon;
            usedDragging2 = m_DraggingIcon2;
        }
        usedDragging.SetActive(true);
        Sprite itemSprite = from.Peek().uiTexture == null ? unknownSprite : from.Peek().uiTexture;
        usedDragging.GetComponent<HexagonSprite>().sprite = itemSprite;
        DragAnimator dragAnime = usedDragging.GetComponent<DragAnimator>();
        Vector3 ownerPos = GetComponent<RectTransform>().position;
        Vector2 ownerSize = GetComponent<RectTransform>().rect.size;
        // The zoomed icon is 25 units larger in each dimension, e.g. a 100x100 slot zooms to
        // 125x125.
        Vector2 dragSize = ownerSize + Vector2.one * 25;
        dragAnime.transform.position = ownerPos;
        dragAnime.GetComponent<RectTransform>().sizeDelta = ownerSize;
        dragAnime.SwitchStates(DragAnimator.States.Zoom, transform.position, ownerPos, dragSize, ownerSize, this);
        if (dragOnSurfaces)
            m_DraggingPlane = transform as RectTransform;
        else
            m_DraggingPlane = canvas.transform as RectTransform;
        //set the text of the dragging icon;
        usedDragging.GetComponentInChildren<TextMeshProUGUI>().text = "" + from.Count();
        SetDraggedPosition(data);

        // hideStack is set before UpdateView so the source slot draws as empty while its stack is
        // carried. The coroutine starts last, once the static flag is true, so its loop runs.
        hideStack = true;
        ItemButton.dragging = true;
        UpdateView();
        StartCoroutine(MouseUpCheck());
    }
    public bool dragOnSurfaces = true;
    public static GameObject m_DraggingIcon;
    public static GameObject m_DraggingIcon2;
    /// <summary>
    /// Shared by all ItemButtons: one drag blocks hovering on every button, and whichever end
    /// handler runs first clears it for all.
    /// </summary>
    private static bool dragging;

    /// <summary>
    /// Rect used to turn screen positions into world positions for the icon; only OnBeginDrag and
    /// SetDraggedPosition assign it.
    /// </summary>
    private RectTransform m_DraggingPlane;

    private bool hideStack;

    private GameObject usedDragging;
    private GameObject usedDragging2;

    public void OnDrag(PointerEventData data)
    {
        if (m_DraggingPlane == null)
            return;
        if (usedDragging != null)
        {
            
            SetDraggedPosition(data);
        }
    }

    /// <summary>
    /// With dragOnSurfaces the plane follows whatever rect is under the pointer. The icon is not
    /// moved directly; DragAnimator gets a new target, and a failed projection leaves the old
    /// target.
    /// </summary>
    private void SetDraggedPosition(PointerEventData data)
    {
        if (dragOnSurfaces && data.pointerEnter != null && data.pointerEnter.transform as RectTransform != null)
            m_DraggingPlane = data.pointerEnter.transform as RectTransform;

        Vector3 globalMousePos;
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(m_DraggingPlane, data.position, data.pressEventCamera, out globalMousePos))
        {
            usedDragging.GetComponent<DragAnimator>().SetTarget(globalMousePos);
        }
    }

    private void EndDrag()
    {
        Debug.Log("Used backup end drag, OnEndDrag not called");
        // The made-up event carries only the mouse position, which is all the raycast in OnEndDrag
        // needs.
        PointerEventData p = new PointerEventData(EventSystem.current);
        p.position = Input.mousePosition;
        OnEndDrag(p);
    }

    public void OnEndDrag(PointerEventData eventData)
    {

        // The static flag lets only the first of OnEndDrag and the EndDrag backup do any work.
        if (!dragging)
        {
            return;
        }
        dragging = false;
        ItemStack from = (ItemStack)subscription.GetKey(stackID);
        if (from == null)
        {
            if (usedDragging != null)
            {
                usedDragging.SetActive(false);
            }
            return;
        }
        List<RaycastResult> list = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, list);
        Vector3 animeTargetPos = transform.position;
        Vector2 animeTargetSize = GetComponent<RectTransform>().rect.size;

        ItemButton target = this;
        // Only the first other ItemButton in the raycast hits is handled; the break stops after
        // it.
        for (int i = 0; i < list.Count; i++)
        {
            RaycastResult current = list[i];

            ItemButton targetButton = current.gameObject.GetComponentInParent<ItemButton>();
            if (targetButton != null && targetButton != this)
            {
                // The target is hidden first. A full merge then reshows this source slot and
                // leaves the target hidden; a partial merge or swap also shows the second icon at
                // the target.
                targetButton.hideStack = true;
                ItemStack to = (ItemStack)targetButton.subscription.GetKey(targetButton.stackID);
                if (to != null && from.CanMergeCompletely(to, false))
                {
                    ShowStack();

                    target = targetButton;
                    animeTargetPos = targetButton.transform.position;
                    animeTargetSize = targetButton.GetComponent<RectTransform>().rect.size;
                }
                else if (to != null && from.CanMergeStacks(to, false))
                {
                    target = targetButton;
                    animeTargetPos = targetButton.transform.position;
                    animeTargetSize = targetButton.GetComponent<RectTransform>().rect.size;

                    Sprite itemSprite = from.Peek() == null || from.Peek().isCustom ? defaultSprite : from.Peek().item.uiTexture;
                    usedDragging2.SetActive(true);
                    usedDragging2.GetComponent<HexagonSprite>().sprite = itemSprite;
                    
                    usedDragging2.transform.position = targetButton.transform.position;
                    usedDragging2.GetComponent<DragAnimator>().SwitchStates(DragAnimator.States.Stable, transform.position, animeTargetSize, this);
                } 
                else if (to != null && from.CanSwapStacks(to))
                {
                    target = targetButton;
                    animeTargetPos = targetButton.transform.position;
                    animeTargetSize = targetButton.GetComponent<RectTransform>().rect.size;

                    Sprite itemSprite = from.Peek() == null || from.Peek().isCustom ? defaultSprite : from.Peek().item.uiTexture;
                    usedDragging2.SetActive(true);
                    usedDragging2.GetComponent<HexagonSprite>().sprite = itemSprite;

                    usedDragging2.transform.position = targetButton.transform.position;
                    usedDragging2.GetComponent<DragAnimator>().SwitchStates(DragAnimator.States.Stable, transform.position, animeTargetSize, this);
                    // swap
                }
                else
                {
                    // No merge or swap is possible, so the target is shown again and the carried
                    // icon goes back to this slot.
                    targetButton.ShowStack();
                    target = this;
                    animeTargetPos = transform.position;
                    animeTargetSize = GetComponent<RectTransform>().rect.size;
                }
                // The move request is sent in every branch once another button is hit; the
                // inventory logic decides what actually happens.
                requests.RequestInventoryMove(playerID, mine, targetButton.mine, stackID, targetButton.stackID, int.MaxValue);
                break;
            }
        }

        // With no button hit, target is still this slot, so the icon shrinks back to its own
        // position and size.
        usedDragging.GetComponent<DragAnimator>().SwitchStates(DragAnimator.States.Unzoom, animeTargetPos, animeTargetSize, target);
    }

    public void ShowStack()
    {
        hideStack = false;
        UpdateView();
    }

    /// <summary>
    /// Checks the object itself and then walks up its parents, returning the nearest match, or null
    /// when there is none or go is null.
    /// </summary>
    public static T FindInParents<T>(GameObject go) where T : Component
    {
        if (go == null) return null;
        var comp = go.GetComponent<T>();

        if (comp != null)
            return comp;

        Transform t = go.transform.parent;
        while (t != null && comp == null)
        {
            comp = t.gameObject.GetComponent<T>();
            t = t.parent;
        }
        return comp;
    }
}
