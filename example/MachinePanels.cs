// The machine inspectors' parts that a scene file gives them (GameScene.MenuBox calls MachinePanels before
// linking the menu box): the item slot prefab (an ItemButton with its picture and count) the smelter and
// crate panels fill their grids with, those grids (GridLayoutGroup: the crate's or the smelter's inputs
// from screen point 700,800 and the player's or the outputs from 700,550, so the first slot's centre is
// at 750,750 or 750,500 and the next 110 pixels right, five to a row), the recipe/filter pickers with
// their entry prefab, the pages the factory, collector and count window switch between by name, and the
// count window's slider.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameScene
{
    static GameObject itemSlotPrefab, pickerEntryPrefab;

    static void MachinePanels(MenuBoxUIMachine menuBox)
    {
        if (itemSlotPrefab == null)
        {
            itemSlotPrefab = Engine.NewPrefab("ItemSlotPrefab", typeof(RectTransform));
            itemSlotPrefab.AddComponent<PrefabInjector>();
            var slot = itemSlotPrefab.AddComponent<ItemButton>();
            slot.sprites = new[] { Wiring.Child<Image>(itemSlotPrefab, "Picture") };
            slot.texts = new[] { Wiring.Child<TMPro.TextMeshProUGUI>(itemSlotPrefab, "Count") };
            slot.itemNumBG = Wiring.Child(itemSlotPrefab, "CountBackground");
            Wiring.Fill(slot);
            pickerEntryPrefab = UIPrefab<ItemDisplay>("PickerEntryPrefab", typeof(Button));
            var display = pickerEntryPrefab.GetComponent<ItemDisplay>();
            display.useHover = false;
        }

        menuBox.smelterUI.inventoryButton = itemSlotPrefab;
        menuBox.crateUI.inventoryButton = itemSlotPrefab;
        menuBox.smelterUI.inputInventoryParent = SlotGrid(menuBox.smelterUI, "inputInventoryParent", new Vector2(700, 800));
        menuBox.smelterUI.outputInventoryParent = SlotGrid(menuBox.smelterUI, "outputInventoryParent", new Vector2(700, 550));
        menuBox.crateUI.crateInventoryParent = SlotGrid(menuBox.crateUI, "crateInventoryParent", new Vector2(700, 800));
        menuBox.crateUI.playerInventoryParent = SlotGrid(menuBox.crateUI, "playerInventoryParent", new Vector2(700, 550));

        // Factory: its own page and the recipe picker page.
        menuBox.factoryUI.uiStateMachine = Pages(menuBox.factoryUI, "Factory", "RecipePicker");
        menuBox.factoryUI.recipePicker = Picker(menuBox.factoryUI.uiStateMachine.uis[1]);
        menuBox.unbuilderUI.uiStateMachine = Pages(menuBox.unbuilderUI, "Unbuilder", "RecipePicker");
        menuBox.unbuilderUI.recipePicker = Picker(menuBox.unbuilderUI.uiStateMachine.uis[1]);

        // The count window: one page with the slider, its texts and the confirm button.
        var counts = Prefabs.Link(menuBox.GetComponentInParent<Canvas>().GetComponentInChildren<SelectCountUI>(true), 0);
        counts.uiStateMachine = Pages(counts, "ItemCount");
        GameObject page = counts.uiStateMachine.uis[0];
        counts.countSlider = Wiring.Child<Slider>(page, "Slider");
        counts.countSlider.wholeNumbers = true;
        counts.countSlider.onValueChanged.AddPersistentListener(counts, "set_currentCount");
        counts.itemDisplay = Wiring.Child<ItemDisplay>(page, "Item");
        Button ok = Wiring.Child<Image>(page, "Confirm").gameObject.AddComponent<Button>();
        ok.onClick.AddPersistentListener(counts, nameof(SelectCountUI.OnClick));
        counts.buttonLabel = Wiring.Child<TMPro.TextMeshProUGUI>(ok, "Label");
    }

    /// <summary>A grid the panel fills with item slots: 100-pixel cells 10 apart, five to a row, its upper left
    /// corner at that screen point (the menu box, shown, has its origin at the screen's).</summary>
    static Transform SlotGrid(Component panel, string name, Vector2 corner)
    {
        var grid = Wiring.Child<GridLayoutGroup>(panel, name);
        grid.spacing = new Vector2(10, 10);
        var rect = (RectTransform)grid.transform;
        rect.pivot = new Vector2(0, 1);
        rect.sizeDelta = new Vector2(540, 320);
        rect.anchoredPosition = corner;
        return rect;
    }

    static UIStateMachine Pages(Component owner, params string[] names)
    {
        var machine = Wiring.Child<UIStateMachine>(owner, "Pages");
        machine.uis = names.Select(n => Wiring.Child(machine, n)).ToArray();
        return machine;
    }

    static RecipePicker Picker(GameObject page)
    {
        var picker = Wiring.Child<RecipePicker>(page, "RecipePicker");
        picker.listParent = Wiring.Child(picker, "List").transform;
        picker.itemButtonPrefab = pickerEntryPrefab;
        return picker;
    }
}

/// <summary>What Zenject's auto-injecter component does on a prefab that game code clones with a plain
/// Instantiate (UIHelper.BuildGenericInventory's item slots): when the clone wakes, the components of its
/// object get their [Inject] members from the loaded scene's container.</summary>
public class PrefabInjector : MonoBehaviour
{
    void Awake()
    {
        var context = FindObjectOfType<Zenject.SceneContext>();
        if (context == null || context.Container == null) return;
        foreach (var c in GetComponents<MonoBehaviour>())
            if (c != this) context.Container.Inject(c);
    }
}
