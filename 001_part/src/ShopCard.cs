/*
 * Holds references to a shop card's text and image widgets and has no behaviour of its own.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ShopCard : MonoBehaviour
{
   public TextMeshProUGUI itemTitle;
   public TextMeshProUGUI description;
   public Image itemSprite;
   public TextMeshProUGUI currencyTitle;
   public HexagonSprite currencySprite;
   public TextMeshProUGUI currencyCurrent, currencyCount;
}
