/*
 * Holds inspector references for a selectable item detail panel: title, description, sprite,
 * smelting inputs and output, trade and purchase price elements, and a research node. It declares
 * no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;

public class ItemUIInfo : Selectable
{
    public TetraConstruct construct;
    public Text title;
    public HexagonSprite sprite;
    public Text description;
    public GameObject smeltParent;
    public BuildListItemInfo smeltItem1;
    public BuildListItemInfo smeltItem2;
    public BuildListItemInfo outputItem;
    public HexagonSprite smelterImage;
    public Text smelterChainCount;
    public Text smelterTitle;
    public Text tradePrice;
    public GameObject tradeParent;
    public Text price;
    public GameObject priceObject;
    public bool purchasable;
    public Button purchaseButton;
    public ResearchNode representingNode;
    private float startMousePos;
}
