// The machine inspectors' parts that a scene file gives them (GameScene.MenuBox calls MachinePanels before
// linking the menu box): the item slot prefab (an ItemButton with its picture and count) the smelter and
// crate panels fill their grids with, the recipe/filter pickers with their entry prefab, the pages the
// factory, collector and count window switch between by name, and the count window's slider.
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
