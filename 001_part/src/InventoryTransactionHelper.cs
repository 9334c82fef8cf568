using UnityEngine;
using Zenject;

public class InventoryTransactionHelper : MonoBehaviour
{
    // Object that sits on top of the main interaction object.
    // We cannot expect control of the main interaction object, but we should have control over this helper object.

    PlayerRequestDispatcher requests;
    Item item;
    ulong target;
    ulong source ;
    ulong player;

    [Inject]
    public void Inject(PlayerRequestDispatcher requests)
    {
        this.requests = requests;
    }

    public void Setup(ulong player, ulong source, ulong target, Item item)
    {
        this.player = player;
        this.source = source;
        this.target = target;
        this.item = item;
    }

    /// <summary>
    /// Asks to move every unit of item (int.MaxValue) from source into target. The actual amount is
    /// decided by the request handler.
    /// </summary>
    public void MoveIntoTarget()
    {
        requests.RequestInventoryMove(player, 
            source, 
            target, "item_" + item.type, "", int.MaxValue);
    }

    public void MoveOutOfTarget()
    {
        requests.RequestInventoryMove(player,
            target,
            source, "item_" + item.type, "", int.MaxValue);
    }
}
