/*
 * Builds the in-game library screen: a sidebar that lists either reference articles or the
 * player's known items in collapsible categories, plus a detail panel for the selected entry.
 * SwitchToGameInfo and SwitchToItemInfo rebuild the sidebar from the same pooled rows in
 * referenceList, and clicks on those rows call SelectReference or SetItem to fill the panel.
 * SetItem keeps a history stack of viewed items, which Back walks and BuildCurrent builds from.
 * SetItem also wires controller navigation between the sidebar, ingredient rows, builder rows and
 * the build and back buttons. Research, seen and built state comes from the world controller's
 * save subscription, and build requests go out for the first local player.
 */
using MothershipMaker.UItilities;
using System;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class LibraryFiller : MonoBehaviour
{
    /// <summary>
    /// These three are set by Setup through injection, and the refill, SetItem and BuildCurrent
    /// paths use them without null checks.
    /// </summary>
    private PlayerRequestDispatcher requests;
    private PlayerConstruction player;
    private WorldController controller;
    /// <summary>
    /// Pooled rows for smelting inputs and builder buildings. BuildCurrent pairs ingredient row i
    /// with smelt input i, so the row order must follow the input order.
    /// </summary>
    List<GameObject> smeltIngredients = new List<GameObject>();
    List<GameObject> builders = new List<GameObject>();
    /// <summary>
    /// Pooled sidebar rows shared by both sidebar modes, so every fill resets the listeners,
    /// padding and visibility of reused rows.
    /// </summary>
    List<GameObject> referenceList = new List<GameObject>();

    /// <summary>
    /// Categories the player has opened; the list is kept across refills so the sidebar reopens
    /// with the same categories expanded.
    /// </summary>
    List<ItemCategory> expandedCategories = new List<ItemCategory>();

    [Header("Sidebar")]
    public Transform referenceInfoList;
    public GameObject listPrefab;

    [Header("Common")]
    public GameObject infoParent;
    public TextMeshProUGUI title;
    public Button buildButton;
    public GlowAnim cantBuildAnim;
    public AudioGroup cantBuildClip;
    public InventoryTotalMonitor inventoryCount;
    public Sprite categoryOpenImage;
    public Sprite categoryClosedImage;

    [Header("Reference")]
    public GameObject descriptionAndImageParent;
    public GameObject amountAndPriceParent;
    public TextMeshProUGUI description;
    public Image libraryImage; 
    public Transform chunkParent;
    public GameObject textChunkPrefab;
    public GameObject imageChunkPrefab;

    [Header("Item Info Database")]
    public GameObject[] itemInfoParents;
    public GameObject valueParent;
    public TextMeshProUGUI valueText;
    public GameObject smelterRow;
    public Transform smeltIngredientList;
    public GameObject smeltIngredientPrefab;
    public GameObject builderPrefab;
    public Transform builderList;
    public Button backButton;

    public MenuBoxUIMachine menuBox;
    public Button libraryButton;
    public Button helpButton;
    public Selectable scrollBar;

    /// <summary>
    /// Injection entry point that stores the dispatcher, the player and the world controller for
    /// later calls.
    /// </summary>
    [Inject]
    public void Setup(PlayerConstruction player, WorldController controller, PlayerRequestDispatcher requests)
    {
        this.requests = requests;
        this.player = player;
        this.controller = controller;
    }

    /// <summary>
    /// Has an empty body, so calling it leaves the screen unchanged.
    /// </summary>
    public void Refill()
    {

    }


    /// <summary>
    /// Rebuilds the item sidebar with Pet as the category row to focus, falling back to the first
    /// row when Pet is not listed.
    /// </summary>
    public void SwitchToItemInfo()
    {
        RefillItemInfo();
    }

    public void SwitchToGameInfo()
    {
        RefillReferenceInfo();
    }

    /// <summary>
    /// Shows one reference article: the translated title, with every item-info section hidden and
    /// the chunk area rebuilt from scratch. Each chunk becomes a text block or an image block in
    /// array order, and a null chunk array leaves only the title.
    /// </summary>
    public void SelectReference(ReferenceInfo info)
    {
        title.text = LocalizationManager.GetTranslation(info.displayName);
        infoParent.SetActive(true);
        UIHelper.ClearTransform(chunkParent);
        for (int i = 0; i < itemInfoParents.Length; i++)
        {
            itemInfoParents[i].SetActive(false);
        }
        if (info.chunks != null)
        {
            for (int i = 0; i < info.chunks.Length; i++)
            {
                var chunk = info.chunks[i];
                if (chunk.isDesc)
                {
                    var spawned = Instantiate(textChunkPrefab, chunkParent, false);
                    var text = spawned.GetComponent<TMProReferenceHolder>().texts[0];
                    text.SetText(LocalizationManager.GetTranslation(chunk.description, true, 0, true, true), true);
                    if (chunk.usePadding)
                    {
                        // The margin vector is ordered left, top, right, bottom, matching the
                        // order of the padding fields passed here.
                        text.margin = new Vector4(chunk.paddingLeft, chunk.paddingUp, chunk.paddingRight, chunk.paddingDown);
                    }
                }
                else
                {
                    var spawned = Instantiate(imageChunkPrefab, chunkParent, false);
                    spawned.GetComponent<Image>().sprite = chunk.sprite;
                    // The preferred width and height give the image its chunk-defined size inside
                    // the layout group.
                    spawned.GetComponent<LayoutElement>().preferredWidth = chunk.sizeX;
                    spawned.GetComponent<LayoutElement>().preferredHeight = chunk.sizeY;
                }
            }
        }
    }


    private void RefillReferenceInfo()
    {
        infoParent.SetActive(false);
        backButton.gameObject.SetActive(false);
        // The database array is copied into a new list, so the filtering and sorting below leave
        // the shared array unchanged.
        var boutList = new List<ReferenceInfo>(ItemDatabase.singleton.referenceInfos);
        var saveSub = controller.saveSubscription;

        // Drops notification entries and entries whose required research is not yet done. Entries
        // with no required research stay.
        boutList.RemoveAll(r => {
            bool hasResearch = r.requiredResearch != null;
            bool discovered = hasResearch && PlayerSave.ResearchedFromSub(r.requiredResearch.id, saveSub);
            return r.isNotification || (hasResearch && !discovered);
        });


        // Sorts by manualSortingIndex and breaks ties by id, so entries with indices 2, 0 and 2
        // come out as the 0 entry first, then the two 2 entries in id order.
        boutList.Sort((ReferenceInfo a, ReferenceInfo b) =>
        {
            var index = a.manualSortingIndex.CompareTo(b.manualSortingIndex);
            if (index != 0) return index;
            return a.id.CompareTo(b.id);
        });


        currentNavList.Clear();
        var scroll = referenceInfoList.GetComponentInParent<ScrollRect>();
        GameObject firstItem = null;
        UIHelper.FillPooledList((GameObject newInfo, object referenceO, int poolIndex) =>
        {
            var reference = referenceO as ReferenceInfo;
            // A reused row may already carry this component, so it is fetched or added rather than
            // always added.
            newInfo.GetOrNewComponent<KeepInScrollView>().target = scroll;
            newInfo.GetComponent<TMProReferenceHolder>().texts[0].text = LocalizationManager.GetTranslation(reference.displayName);
            newInfo.GetComponent<ImageReference>().image.sprite = reference.icon;
            // Clearing first stops a reused row from also firing a handler left by an earlier
            // fill, such as a category toggle from item mode.
            newInfo.GetComponent<Button>().onClick.RemoveAllListeners();
            newInfo.GetComponent<Button>().onClick.AddListener(delegate {
                SelectReference(reference);
                // After an article opens, left and right from the scroll bar lead back to the row
                // that was clicked.
                var nav = scrollBar.navigation;
                nav.selectOnLeft = newInfo.GetComponent<Selectable>();
                nav.selectOnRight = newInfo.GetComponent<Selectable>();
                scrollBar.navigation = nav;
            });
            currentNavList.Add(newInfo.GetComponent<Selectable>());
            if (firstItem == null)
            {
                firstItem = newInfo;
            }

            // Item mode indents its rows by 20 pixels, so reused rows are reset to no indent here.
            newInfo.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(0, 0, 0, 0);

        }, boutList.GetEnumerator(), referenceList, listPrefab, referenceInfoList);

        // The first row navigates up to the help button, and every row goes sideways to the scroll
        // bar, replacing any earlier left and right targets.
        SetListNavigation(helpButton, scrollBar);
        EventSystemManualSelectionOverride.SetFirstSelection(firstItem, true);
    }

    /// <summary>
    /// Lazily yields the buildings that can make this smelt pair's output. The player item comes
    /// first when the first output is player-buildable, then each valid smelt building the save
    /// marks as researched. Every call starts a new pass, so SetItem can use one call as an
    /// existence test and another to fill the list.
    /// </summary>
    IEnumerator BuilderEnumerator(SmeltPair pair)
    {
        if (pair.outputs[0].playerCanBuild)
        {
            yield return ItemDatabase.singleton.playerItem;
        }
        var saveSub = controller.saveSubscription;
        var nextEnum = pair.validSmeltBuilding.GetEnumerator();
        while (nextEnum.MoveNext())
        {
            // Elements are cast to Item only for the research check; the raw elements are what get
            // yielded.
            if (PlayerSave.ResearchedFromSub(nextEnum.Current as Item, saveSub))
            {
                yield return nextEnum.Current;
            }
        }
    }

    /// <summary>
    /// Selectables of the visible sidebar rows in display order. Each refill rebuilds the list, and
    /// Back indexes into it to restore focus.
    /// </summary>
    List<Selectable> currentNavList = new List<Selectable>();

    /// <summary>
    /// Uses one target for both left and right and always overwrites them.
    /// </summary>
    void SetListNavigation(Selectable verticalEdge, Selectable horizontalEdge)
    {
        SetListNavigation(verticalEdge, horizontalEdge, horizontalEdge, false);
    }

    /// <summary>
    /// Gives every sidebar row explicit navigation. Up goes to the previous row, or to verticalEdge
    /// from the first row; down goes to the next row and wraps from the last row to the first. With
    /// three rows, row 2 goes down to row 0 and row 0 goes up to verticalEdge. When ignoreSet is
    /// true, existing left and right targets are kept and only empty ones receive the edges.
    /// </summary>
    void SetListNavigation(Selectable verticalEdge, Selectable leftEdge, Selectable rightEdge, bool ignoreSet = false)
    {
        // With no rows there is nothing to link, and the first and last indexing below would fail.
        if (currentNavList.Count == 0) return;
        menuBox.SetFirstFromButtons(currentNavList[0],
                                    currentNavList[currentNavList.Count - 1], false);

        int num2 = currentNavList.Count;
        for (int i = 0; i < num2; i++)
        {
            var item2 = currentNavList[i];
            var navigation = item2.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            if (!ignoreSet || navigation.selectOnLeft == null)
            {
                navigation.selectOnLeft = leftEdge;
            }
            if (!ignoreSet || navigation.selectOnRight == null)
            {
                navigation.selectOnRight = rightEdge;
            }
            navigation.selectOnUp = i == 0 ? verticalEdge : currentNavList[i - 1];
            navigation.selectOnDown = i < num2 - 1 ? currentNavList[i + 1] : currentNavList[0];
            item2.navigation = navigation;
        }
    }

    /// <summary>
    /// Fills the sidebar with known items grouped by category. categorySelected names the category
    /// row to focus afterwards; clicking a category passes that category, so focus stays on it
    /// after the rebuild.
    /// </summary>
    void RefillItemInfo(ItemCategory categorySelected = ItemCategory.Pet)
    {
        // The history is cleared here; lastItem is shown again below as the only entry.
        stack.Clear();
        infoParent.SetActive(false);

        GameObject itemCategory = null;
        Item[] items = ItemDatabase.singleton.database;
        List<Item> allInfoItems = new List<Item>();
        for (int i = 0; i < items.Length; i++)
        {
            Item item = items[i];
            bool ownsItem = false;
            var saveSub = controller.saveSubscription;
            // A researched item counts as known, and so do all its smelt ingredients, which are
            // added without a seen or built check of their own. Contains keeps each item listed
            // once.
            if (item.requiredResearch != null
                           && PlayerSave.ResearchedFromSub(item.requiredResearch.id, saveSub))
            {
                ownsItem = true;
                Item[] smeltItems = item.smeltIngredients;
                if (smeltItems != null)
                {
                    for (int j = 0; j < smeltItems.Length; j++)
                    {
                        if (!allInfoItems.Contains(smeltItems[j]))
                        {
                            allInfoItems.Add(smeltItems[j]);
                        }
                    }
                }
            }
            // Otherwise an item is known once it has been seen or built, and cosmetics are left
            // out of this path.
            ownsItem = ownsItem || PlayerSave.ItemSeen(item, saveSub);
            ownsItem = ownsItem || PlayerSave.ItemBuilt(item, saveSub);
            ownsItem = ownsItem && item.category != ItemCategory.Cosmetic;
            if (ownsItem && !allInfoItems.Contains(item))
            {
                allInfoItems.Add(item);
            }
        }

        // The distinct categories of the known items, sorted by enum value, give the order of the
        // category rows.
        var categoriesEncountered = new List<ItemCategory>();
        for (int i = 0; i < allInfoItems.Count; i++)
        {
            if (!categoriesEncountered.Contains(allInfoItems[i].category))
            {
                categoriesEncountered.Add(allInfoItems[i].category);
            }
        }

        categoriesEncountered.Sort();

        var scroll = referenceInfoList.GetComponentInParent<ScrollRect>();

        currentNavList.Clear();

        int pooledIndex = 0;
        for (int i = 0; i < categoriesEncountered.Count; i++)
        {
            // Rows are reused by position. A new row is instantiated only when the pool runs out,
            // and it gets its scroll-follow component once, at creation.
            if (pooledIndex >= referenceList.Count)
            {
                GameObject copyItem = Instantiate(listPrefab, referenceInfoList, false);
                referenceList.Add(copyItem);
                copyItem.AddComponent<KeepInScrollView>().target = scroll;
            }
            var itemUI = referenceList[pooledIndex];
            var category = categoriesEncountered[i];
            // Remembers the row of the requested category so it can take focus at the end.
            if (categorySelected == categoriesEncountered[i])
            {
                itemCategory = itemUI;
            }

            itemUI.SetActive(true);
            itemUI.GetComponent<TMProReferenceHolder>().texts[0].text = Item.CategoryLocalization(category);
            // The icon shows whether the category is currently expanded.
            itemUI.GetComponent<ImageReference>().image.sprite = expandedCategories.Contains(category)
                ? categoryOpenImage : categoryClosedImage;
            itemUI.GetComponent<Button>().onClick.RemoveAllListeners();
            // Toggling rebuilds the whole sidebar and passes this category so its row keeps focus.
            itemUI.GetComponent<Button>().onClick.AddListener(delegate
            {
                if (expandedCategories.Contains(category))
                {
                    expandedCategories.Remove(category);
                }
                else
                {
                    expandedCategories.Add(category);
                }
                RefillItemInfo(category);
            });
            itemUI.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(0, 0, 0, 0);

            currentNavList.Add(itemUI.GetComponent<Selectable>());

            pooledIndex++;

            // An expanded category lists its items right below its header, in allInfoItems order.
            if (expandedCategories.Contains(category))
            {
                for (int j = 0; j < allInfoItems.Count; j++)
                {
                    if (allInfoItems[j].category == category)
                    {
                        if (pooledIndex >= referenceList.Count)
                        {
                            GameObject copyItem = Instantiate(listPrefab, referenceInfoList, false);
                            referenceList.Add(copyItem);
                            copyItem.AddComponent<KeepInScrollView>().target = scroll;
                        }
                        var itemUI2 = referenceList[pooledIndex];
                        var item = allInfoItems[j];
                        itemUI2.SetActive(true);
                        // The 20-pixel left padding indents item rows under their category header.
                        itemUI2.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(20, 0, 0, 0);
                        itemUI2.GetComponent<TMProReferenceHolder>().texts[0].text = item.displayName;
                        itemUI2.GetComponent<ImageReference>().image.sprite = item.uiTexture;
                        itemUI2.GetComponent<Button>().onClick.RemoveAllListeners();
                        // Clicking an item row starts a new history with that item and remembers
                        // the row, so detail-panel buttons can navigate back to it.
                        itemUI2.GetComponent<Button>().onClick.AddListener(delegate
                        {
                            lastItemButtonPressed = itemUI2.GetComponent<Button>();
                            SetItem(item.inventoryItem, true);
                        });
                        currentNavList.Add(itemUI2.GetComponent<Selectable>());
                        UIHelperStatic.SetExplicitNav(itemUI2.GetComponent<Button>(), null, null, itemUI.GetComponent<Button>(), null);
                        pooledIndex++;

                    }
                }
            }
        }

        // Rows past the last one used are hidden; with ten pooled rows and six used, rows 6 to 9
        // are deactivated.
        for (; pooledIndex < referenceList.Count; pooledIndex++)
        {
            referenceList[pooledIndex].SetActive(false);
        }

        // Back reads this list to turn an item into a sidebar index.
        showingItems = allInfoItems;

        // Falls back to the first pooled row when one exists.
        itemCategory = itemCategory == null && referenceList.Count > 0 ? referenceList[0] : itemCategory;

        // Links the rows up and down, with the library button above the first row; the null edges
        // leave any left and right targets already set.
        SetListNavigation(libraryButton, null, null, true);

        // Because the history was cleared above, showing the last item again makes it the only
        // entry, so the back button stays hidden.
        if (lastItem != null)
        {
            SetItem(lastItem.inventoryItem, false);
        }

        // Focus goes to the requested category row, or to the fallback row.
        EventSystemManualSelectionOverride.SetFirstSelection(itemCategory, true);
        if (itemCategory != null)
        {
            itemCategory.GetComponent<Selectable>().Select();
        }
    }

    /// <summary>
    /// The last non-custom item shown by SetItem. It survives sidebar rebuilds so the detail panel
    /// can be restored.
    /// </summary>
    Item lastItem;

    /// <summary>
    /// History of viewed items. The last entry is the one on screen and the one BuildCurrent
    /// builds.
    /// </summary>
    List<Item> stack = new List<Item>();

    /// <summary>
    /// Steps back one item in the history. Both the current and the previous entry are removed
    /// because SetItem pushes the previous one again: [A, B, C] loses C and B, then SetItem(B)
    /// leaves [A, B]. With one entry or none, nothing happens.
    /// </summary>
    public void Back()
    {
        if (stack.Count > 1)
        {
            stack.RemoveAt(stack.Count - 1);
            var lastItem = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            SetItem(lastItem.inventoryItem);
            // While history remains, focus stays on the back button. Otherwise it returns to a
            // sidebar row found from the item's position in showingItems, clamped so an item
            // missing from the list (index -1) maps to row 0.
            if (stack.Count > 1)
            {
                backButton.Select();
            }
            else
            {
                int nextActiveIndex = Mathf.Clamp(showingItems.IndexOf(lastItem), 0, currentNavList.Count - 1);
                currentNavList[nextActiveIndex].Select();
            }
        }
    }

    List<Item> showingItems;

    /// <summary>
    /// The sidebar item row clicked last; detail-panel buttons use it as a vertical navigation
    /// target.
    /// </summary>
    Selectable lastItemButtonPressed;

    /// <summary>
    /// Shows an item in the detail panel and pushes it onto the history. resetStack starts a new
    /// history, as sidebar clicks do; ingredient and builder links pass false so Back can return.
    /// </summary>
    public void SetItem(InventoryItem invItem, bool resetStack = false)
    {
        // Custom inventory items are not shown, and nothing changes, including lastItem and the
        // history.
        if (invItem.isCustom)
        {
            return;
        }

        lastItem = invItem.item;

        // Clears any not-buildable highlight left by a previous BuildCurrent on the build button
        // and on the active ingredient rows.
        cantBuildAnim.CoolGlow();

        for (int i = 0; i < smeltIngredients.Count; i++)
        {
            if (smeltIngredients[i].activeInHierarchy)
            {
                smeltIngredients[i].GetComponent<GlowAnim>().CoolGlow();
            }
        }

        Item item = invItem.item;


        var saveSub = controller.saveSubscription;
        infoParent.SetActive(true);
        descriptionAndImageParent.SetActive(true);
        amountAndPriceParent.SetActive(true);

        if (resetStack)
        {
            stack.Clear();
        }
        // Pushing only when the top entry differs keeps repeated views of the same item from
        // adding duplicate entries.
        if (stack.Count == 0 || stack[stack.Count - 1] != invItem.item)
        {
            stack.Add(invItem.item);
        }

        // The back button appears only when there is an earlier item to return to.
        backButton.gameObject.SetActive(stack.Count > 1);

        infoParent.SetActive(true);
        title.text = item.displayName;
        valueParent.SetActive(false);
        buildButton.gameObject.SetActive(item.playerCanBuild);

        // The inventory count shows the first local player's holdings, so at least one local
        // player must exist.
        var playerConnectionID = controller.GetLocalPlayers()[0];
        var sub = controller.GetClientSubscription(playerConnectionID);

        inventoryCount.SetSubscription(sub);
        inventoryCount.SetItem(item);

        UIHelper.ClearTransform(chunkParent);
        description.text = item.displayDescription;
        libraryImage.sprite = item.libraryTexture;

        // Ingredient and builder rows appear only when the item has a smelt pair and at least one
        // researched building, or the player, can make it. MoveNext on a fresh iterator runs this
        // test without consuming the iterator that fills the list.
        if (item.smeltPair != null && BuilderEnumerator(item.smeltPair).MoveNext())
        {
            smelterRow.SetActive(true);

            var inputs = item.smeltPair.inputs;
            var counts = item.smeltPair.inputCounts;
            List<Selectable> inputList = new List<Selectable>();
            List<Selectable> smelterList = new List<Selectable>();
            // The callback ignores its element argument and reads inputs and inputCounts by index,
            // so the two arrays must run in parallel.
            UIHelper.FillPooledList((GameObject inputUI, object smeltpairInputs, int index) =>
            {
                var input = inputs[index];

                var button = inputUI.GetComponent<Button>();
                button.onClick.RemoveAllListeners();
                // Jumping to an ingredient keeps the history and moves focus to the back button,
                // which is now visible.
                button.onClick.AddListener(delegate {
                    SetItem(input.inventoryItem, false);
                    backButton.Select();
                });
                inputList.Add(button);
                var tmps = inputUI.GetComponent<TMProReferenceHolder>().texts;
                tmps[0].text = input.displayName;
                // N0 formats with group separators and no decimals, so 1500 shows as 1,500 in an
                // English culture.
                tmps[1].text = string.Format("{0:N0}", counts[index]);
                inputUI.GetComponent<ImageReference>().image.sprite = input.uiTexture;
            }, item.smeltPair.inputs.GetEnumerator(), smeltIngredients, smeltIngredientPrefab, smeltIngredientList);

            UIHelper.FillPooledList((GameObject buildingUI, object buildingI, int index) => {
                var building = buildingI as Item;

                buildingUI.GetComponent<ImageReference>().image.sprite = building.uiTexture;
                buildingUI.GetComponent<TMProReferenceHolder>().texts[0].text = building.displayName;
                var buttonObj = buildingUI.GetComponent<Button>();
                smelterList.Add(buttonObj);
                buttonObj.onClick.RemoveAllListeners();
                buttonObj.onClick.AddListener(delegate {
                    SetItem(building.inventoryItem, false);
                    backButton.Select();
                });
            }, BuilderEnumerator(item.smeltPair), builders, builderPrefab, builderList);

            // Inputs form one row and builders a row beneath it. The first button in each row goes
            // left to the back button if it is visible, otherwise to the library button, and the
            // last goes right to the build button. Vertical links use the matching index clamped
            // to the other row, so with three inputs and one builder every input links to builder
            // 0.
            for (int i = 0; i < inputList.Count; i++)
            {
                Selectable leftEdge, rightEdge; //left and right buttons are either 0 and end, or the next and previous item in list
                if (i == 0)
                    leftEdge = backButton.gameObject.activeSelf ? backButton : libraryButton;
                else
                    leftEdge = inputList[i - 1];
                if (i == inputList.Count - 1)
                    rightEdge = buildButton;
                else
                    rightEdge = inputList[i + 1];
                int mrClamp = MathHelper.ClampI(i, 0, smelterList.Count - 1);
                UIHelperStatic.SetExplicitNav(inputList[i],
                    leftEdge,  //left
                    rightEdge, //right
                    lastItemButtonPressed, 
                    smelterList[mrClamp]);
            }
            for (int i = 0; i < smelterList.Count; i++)
            {
                Selectable leftEdge, rightEdge; //left and right buttons are either 0 and end, or the next and previous item in list
                if (i == 0)
                    leftEdge = backButton.gameObject.activeSelf ? backButton : libraryButton;
                else
                    leftEdge = smelterList[i - 1];
                if (i == smelterList.Count - 1)
                    rightEdge = buildButton;
                else
                    rightEdge = smelterList[i + 1];
                int mrClamp = MathHelper.ClampI(i, 0, inputList.Count - 1);
                UIHelperStatic.SetExplicitNav(smelterList[i],
                    leftEdge,  //left
                    rightEdge, //right
                    inputList[mrClamp],
                    lastItemButtonPressed);
                // Runs once per builder with the same values, so the build button links left to
                // the last input and right to the library button.
                UIHelperStatic.SetExplicitNav(buildButton, inputList[inputList.Count - 1], libraryButton, lastItemButtonPressed, lastItemButtonPressed);
            }
            // The back button needs links only when it is visible.
            if (stack.Count > 1)
            {
                UIHelperStatic.SetExplicitNav(backButton, libraryButton, inputList[0], lastItemButtonPressed, lastItemButtonPressed);
            }
            // Sidebar rows that have no left or right target get the first builder on the left and
            // the first input on the right.
            SetListNavigation(libraryButton, smelterList[0], inputList[0], true);
        }
        else
        {
            // Without smelting rows, sidebar rows keep their existing side links, and the back
            // button leads to the library button both left and right.
            smelterRow.SetActive(false);
            SetListNavigation(libraryButton, null, null, true);
            if (stack.Count > 1)
            {
                UIHelperStatic.SetExplicitNav(backButton, libraryButton, libraryButton, lastItemButtonPressed, lastItemButtonPressed);
            }
        }
    }

    /// <summary>
    /// Reused buffer that receives the missing ingredients reported by the build check.
    /// </summary>
    List<Item> missingList = new List<Item>();

    /// <summary>
    /// Requests one of the item on top of the history for the first local player. When it cannot be
    /// built, plays the failure sound, glows the build button and glows each ingredient row whose
    /// input is missing. With an empty history nothing happens.
    /// </summary>
    public void BuildCurrent()
    {
        if (stack.Count > 0)
        {
            var item = stack[stack.Count - 1];
            SmeltPair pair = item.smeltPair;
            missingList.Clear();
            bool canBuild = player.CanBuildItemWithMissing(item, 1, missingList);
            if (canBuild)
            {
                var playerConnectionID = controller.GetLocalPlayers()[0];
                requests.RequestInventoryBuild(playerConnectionID, item, 1);
            }
            else
            {
                AudioGroupSystem.fxSystem.PlayUIFXGroup(cantBuildClip, transform);
                cantBuildAnim.SetGlow();
                // Ingredient row i is matched to smelt input i, so the rows must be filled in
                // input order; inactive pooled rows are skipped.
                for (int i = 0; i < smeltIngredients.Count; i++)
                {
                    if (smeltIngredients[i].activeInHierarchy)
                    {
                        var input = pair.inputs[i];
                        if (missingList.Contains(input))
                        {
                            smeltIngredients[i].GetComponent<GlowAnim>().SetGlow();
                        }
                    }
                }
            }
        }
    }
}
