// The AutomationGame scene's in-game menu pages and developer tools, as the scene file holds them:
// - the Library page: LibraryFiller's sidebar list (a ScrollRect of pooled rows), its info panel (title,
//   reference chunks, item description, inventory count, recipe row of smelt inputs and builders, back
//   and build buttons), and beside it the item list (ItemPurchaseUI: discovered items with their recipes,
//   each row an ItemUIInfo whose smelter icon carries a SimpleItemTooltip) with its "Items" button;
// - the menu box as a canvas of its own with a GraphicRaycaster (the mouse reaches its pages) and the item
//   slots' two drag icons (DraggingIconReference: a HexagonSprite with a DragAnimator and a count), the shared
//   hover tooltip (TooltipInfo + TooltipText) on the scene canvas, EventSystemManualSelectionOverride on
//   the EventSystem (mouse vs keys);
// - the UserReporting page: the UserReportingScript, the object hidden while a report is created, the
//   first selected button;
// - developer tools: the FPS display (four digit texts each for ms and fps), the post-processing Volume
//   with a DepthOfField override and its DoFChanger (PageUp/PageDown focus distance, Home/End focal
//   length, Insert/Delete aperture; active only when started with `cinematic`).
// The start also reports "[START] HUD hidden" / "[START] HUD shown" when the flat player's HUD canvas is
// switched off or on (cinematic mode, F5), as it reports the title menu's states.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public static partial class GameScene
{
    /// <summary>Completes the menu box pages (called by MenuBox once the navigation bar exists).</summary>
    static void MenuPages(MenuBoxUIMachine menuBox)
    {
        // The box is a canvas of its own (TetraConstruct carries it on the player's camera), with its
        // raycaster so the mouse reaches its pages.
        menuBox.gameObject.AddComponent<Canvas>();
        menuBox.gameObject.AddComponent<GraphicRaycaster>();
        // The item slots' drag icons: the stack dragged and the one it is merged or swapped with.
        var dragIcons = menuBox.gameObject.AddComponent<DraggingIconReference>();
        dragIcons.draggingIcon = DragIcon(menuBox, "DraggingIcon");
        dragIcons.draggingIcon2 = DragIcon(menuBox, "DraggingIcon2");
        LibraryPage(menuBox);
        BugReportPage(menuBox, menuBox.uiStateMachine.transform.Find("UserReporting").gameObject);
    }

    static GameObject DragIcon(Component menuBox, string name)
    {
        var icon = Wiring.Child<HexagonSprite>(menuBox, name);
        icon.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;   // the drop is found under it
        var animator = Wiring.Fill(icon.gameObject.AddComponent<DragAnimator>());
        animator.zoomTime = animator.unzoomTime = animator.snaptoTime = animator.snapbackTime = 0.15f;
        Label(icon.gameObject, "Count");
        icon.gameObject.SetActive(false);
        return icon.gameObject;
    }

    /// <summary>Scene objects beside the menu: the canvas' raycaster and tooltip, the event system's
    /// selection override, the FPS display, the DoF volume, the HUD report on the flat player.</summary>
    static void Tools(Canvas canvas, GameObject eventSystem)
    {
        eventSystem.AddComponent<EventSystemManualSelectionOverride>();
        canvas.gameObject.AddComponent<GraphicRaycaster>();

        var tooltip = Wiring.Child<TooltipInfo>(canvas, "Tooltip");
        tooltip.gameObject.AddComponent<Animator>();
        Text tip = Wiring.Child<Text>(tooltip, "Text");
        tip.raycastTarget = false;   // the tooltip under the mouse doesn't take the hover from what it describes
        tip.gameObject.AddComponent<TooltipText>();

        var fps = Wiring.Child<FPSDisplay>(canvas, "FPSDisplay");
        fps.ms = new TextMeshProUGUI[4];
        fps.fps = new TextMeshProUGUI[4];
        for (int i = 0; i < 4; i++)
        {
            fps.ms[i] = Label(fps.gameObject, "Ms" + i);
            fps.fps[i] = Label(fps.gameObject, "Fps" + i);
        }

        var volume = new GameObject("PostProcessing").AddComponent<Volume>();
        volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        volume.sharedProfile.Add<DepthOfField>();
        var dof = volume.gameObject.AddComponent<DoFChanger>();
        dof.targetVolume = volume;
        dof.increaseDistance = KeyCode.PageUp;
        dof.decreaseDistance = KeyCode.PageDown;
        dof.increaseLength = KeyCode.Home;
        dof.decreaseLength = KeyCode.End;
        dof.increaseAperture = KeyCode.Insert;
        dof.decreaseAperture = KeyCode.Delete;

        if (flatPlayer.GetComponent<HudReport>() == null) flatPlayer.AddComponent<HudReport>();
    }

    static void LibraryPage(MenuBoxUIMachine menuBox)
    {
        LibraryFiller lib = menuBox.libraryUI;
        GameObject page = lib.gameObject;
        lib.menuBox = menuBox;
        lib.libraryButton = menuBox.libraryButton.GetComponent<Button>();
        lib.helpButton = menuBox.helpButton.GetComponent<Button>();

        // Sidebar: a scroll list of rows (icon, name), category and item rows alike.
        var scroll = Wiring.Child<ScrollRect>(page, "Sidebar");
        scroll.viewport = Wiring.Child<RectTransform>(scroll, "Viewport");
        scroll.content = Wiring.Child<RectTransform>(scroll.viewport, "List");
        lib.referenceInfoList = scroll.content;
        lib.scrollBar = Wiring.Child<Selectable>(page, "Scrollbar");
        lib.listPrefab = RowPrefab("LibraryRowPrefab", "Name");
        lib.listPrefab.AddComponent<HorizontalLayoutGroup>();

        // Info panel.
        GameObject info = lib.infoParent = Wiring.Child(page, "Info");
        lib.title = Label(info, "Title");
        lib.backButton = Btn(info, "Back", lib, nameof(LibraryFiller.Back));
        lib.chunkParent = Wiring.Child(info, "Chunks").transform;
        lib.textChunkPrefab = Engine.NewPrefab("TextChunkPrefab", typeof(RectTransform));
        lib.textChunkPrefab.AddComponent<TMProReferenceHolder>().texts = new[] { Label(lib.textChunkPrefab, "Text") };
        lib.imageChunkPrefab = Engine.NewPrefab("ImageChunkPrefab", typeof(RectTransform));
        lib.imageChunkPrefab.AddComponent<Image>();
        lib.imageChunkPrefab.AddComponent<LayoutElement>();

        lib.descriptionAndImageParent = Wiring.Child(info, "DescriptionAndImage");
        lib.description = Label(lib.descriptionAndImageParent, "Description");
        lib.libraryImage = Wiring.Child<Image>(lib.descriptionAndImageParent, "Image");
        lib.amountAndPriceParent = Wiring.Child(info, "AmountAndPrice");
        lib.inventoryCount = Wiring.Child<InventoryTotalMonitor>(lib.amountAndPriceParent, "InventoryCount");
        lib.inventoryCount.count = Label(lib.inventoryCount.gameObject, "Count");
        lib.buildButton = Btn(lib.amountAndPriceParent, "Build", lib, nameof(LibraryFiller.BuildCurrent));
        lib.cantBuildAnim = lib.buildButton.gameObject.AddComponent<GlowAnim>();
        lib.cantBuildAnim.graphics = new Graphic[] { lib.buildButton.GetComponent<Image>() };
        lib.cantBuildAnim.targetColors = new[] { Color.red };
        lib.cantBuildAnim.animTime = 0.5f;
        lib.valueParent = Wiring.Child(info, "Value");
        lib.valueText = Label(lib.valueParent, "Value");

        // Recipe: the smelt inputs with their counts, then the buildings (or the player) that make it.
        lib.smelterRow = Wiring.Child(info, "Recipe");
        lib.smeltIngredientList = Wiring.Child(lib.smelterRow, "Inputs").transform;
        lib.smeltIngredientPrefab = RowPrefab("SmeltIngredientPrefab", "Name", "Count");
        var glow = lib.smeltIngredientPrefab.AddComponent<GlowAnim>();
        glow.graphics = new Graphic[] { lib.smeltIngredientPrefab.GetComponent<Image>() };
        glow.targetColors = new[] { Color.red };
        glow.animTime = 0.5f;
        lib.builderList = Wiring.Child(lib.smelterRow, "Builders").transform;
        lib.builderPrefab = RowPrefab("BuilderPrefab", "Name");
        lib.itemInfoParents = new[] { lib.descriptionAndImageParent, lib.amountAndPriceParent, lib.smelterRow };

        ItemList(page);
    }

    /// <summary>The discovered items list: a row per item with its recipe (first two inputs and the
    /// smelting building), hover tooltips on the row and on the building's icon.</summary>
    static void ItemList(GameObject page)
    {
        var ui = Wiring.Child<ItemPurchaseUI>(page, "Items");
        ((RectTransform)ui.transform).anchoredPosition = new Vector2(600, 0);
        Btn(page, "ItemsButton", ui, nameof(ItemPurchaseUI.Refill));
        ui.itemList = Wiring.Child(ui, "List").transform;
        ui.infoParent = Wiring.Child(ui, "Info");
        ui.itemTitle = Label(ui.infoParent, "Title");
        ui.itemImage = Wiring.Child<Image>(ui.infoParent, "Image");
        ui.itemDescription = Label(ui.infoParent, "Description");
        ui.smeltList = Wiring.Child(ui.infoParent, "Inputs").transform;
        ui.smeltObjects = new[] { ui.smeltList.gameObject };
        ui.smeltPrefab = Engine.NewPrefab("ItemSmeltPrefab", typeof(RectTransform));
        ui.smeltPrefab.AddComponent<Image>();
        ui.smeltPrefab.AddComponent<ItemInfoHolder>();
        ui.smeltPrefab.AddComponent<SimpleItemTooltip>();
        ui.smelterDisplay = Wiring.Child<ItemDisplay>(ui.infoParent, "Smelter");
        ui.smelterDisplay.image = Wiring.Child<Image>(ui.smelterDisplay, "Icon");
        ui.smelterDisplay.title = Label(ui.smelterDisplay.gameObject, "Title");
        ui.smelterDisplay.images = new Image[0];

        GameObject row = ui.itemPrefab = Engine.NewPrefab("ItemRowPrefab", typeof(RectTransform));
        var ii = row.AddComponent<ItemUIInfo>();
        row.AddComponent<ItemInfoHolder>();
        row.AddComponent<SimpleItemTooltip>();
        ii.title = Wiring.Child<Text>(row, "Title");
        ii.sprite = Wiring.Child<HexagonSprite>(row, "Icon");
        ii.description = Wiring.Child<Text>(row, "Description");
        ii.smeltParent = Wiring.Child(row, "Recipe");
        ii.smeltItem1 = Ingredient(ii.smeltParent, "Input1");
        ii.smeltItem2 = Ingredient(ii.smeltParent, "Input2");
        ii.smelterImage = Wiring.Child<HexagonSprite>(ii.smeltParent, "Smelter");
        ((RectTransform)ii.smelterImage.transform).anchoredPosition = new Vector2(150, 0);
        ((RectTransform)ii.smelterImage.transform).sizeDelta = new Vector2(40, 40);
        ii.smelterImage.gameObject.AddComponent<ItemInfoHolder>();
        ii.smelterImage.gameObject.AddComponent<SimpleItemTooltip>();
        ii.smelterTitle = Wiring.Child<Text>(ii.smeltParent, "SmelterTitle");
        ii.smelterChainCount = Wiring.Child<Text>(ii.smeltParent, "ChainCount");
        ii.tradeParent = Wiring.Child(row, "Trade");
        ii.tradePrice = Wiring.Child<Text>(ii.tradeParent, "TradePrice");
        ii.priceObject = Wiring.Child(row, "Price");
        ii.price = Wiring.Child<Text>(ii.priceObject, "Price");
        ii.purchaseButton = Wiring.Child<Button>(row, "Purchase");
    }

    static BuildListItemInfo Ingredient(GameObject parent, string name)
    {
        var b = Wiring.Child<BuildListItemInfo>(parent, name);
        b.title = Wiring.Child<Text>(b, "Title");
        b.count = Wiring.Child<Text>(b, "Count");
        b.sprite = Wiring.Child<HexagonSprite>(b, "Icon");
        return b;
    }

    static void BugReportPage(MenuBoxUIMachine menuBox, GameObject page)
    {
        menuBox.userReporting = page.AddComponent<UserReportingScript>();
        menuBox.userReportingHideObject = Wiring.Child(page, "ReportForm");
        menuBox.firstSelectedInBugReport = Btn(menuBox.userReportingHideObject, "Back", menuBox, nameof(MenuBoxUIMachine.SwitchToPets)).gameObject;
    }

    // ---- small UI builders -----------------------------------------------------------------------
    static TextMeshProUGUI Label(GameObject parent, string name) => Wiring.Child<TextMeshProUGUI>(parent, name);

    static Button Btn(GameObject parent, string name, Object target, string method)
    {
        Image image = Wiring.Child<Image>(parent, name);
        Button b = image.gameObject.AddComponent<Button>();
        b.targetGraphic = image;
        if (target != null) b.onClick.AddPersistentListener(target, method);
        return b;
    }

    /// <summary>A list row prefab: a button with an icon (ImageReference) and the given texts.</summary>
    static GameObject RowPrefab(string name, params string[] texts)
    {
        GameObject p = Engine.NewPrefab(name, typeof(RectTransform));
        p.AddComponent<Button>().targetGraphic = p.AddComponent<Image>();
        p.AddComponent<ImageReference>().image = Wiring.Child<Image>(p, "Icon");
        var list = new TextMeshProUGUI[texts.Length];
        for (int i = 0; i < texts.Length; i++) list[i] = Label(p, texts[i]);
        p.AddComponent<TMProReferenceHolder>().texts = list;
        return p;
    }
}

/// <summary>The start's report of the flat player's HUD canvas (TetraConstruct.canvasParent) turning
/// off or on, as cinematic mode does; not a game or Unity type.</summary>
public class HudReport : MonoBehaviour
{
    bool? shown;

    void LateUpdate()
    {
        Canvas hud = GetComponent<TetraConstruct>()?.canvasParent;
        if (hud == null) return;
        bool now = hud.gameObject.activeSelf;
        if (shown.HasValue && shown.Value != now) Debug.Log("[START] HUD " + (now ? "shown" : "hidden"));
        shown = now;
    }
}
