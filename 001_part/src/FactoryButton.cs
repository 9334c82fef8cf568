/*
 * Fills the construction panel's "Layout" child with one button for each database item that the
 * assigned factory can build, then shows the panel. Each button gets the item, the shared tooltip
 * and the item's display name, and its click is routed to SetItem with that item.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class FactoryButton : MonoBehaviour
{
    public PlayerConstruction player;
    public GameObject constructionUI;
    public FactoryUI factoryUI;
    Text text;
    public UIStateMachine stateMachine;

    public GameObject constructionButtonPrefab;
    public GameObject inventoryButtonPrefab;
    public GameObject constructionTooltip;

    public ItemFactory factory;

    private void Start()
    {
        GetComponent<Button>().onClick.AddListener(() => Clicked());
    }

    public void Clicked()
    {
        var database = ItemDatabase.singleton.database;
        Transform parent = constructionUI.transform.Find("Layout").transform;
        for (int i = 0; i < parent.childCount; i++)
        {
            // Destroy is deferred to the end of the frame, so childCount stays fixed while this
            // loop runs.
            Destroy(parent.GetChild(i).gameObject);
        }
        for (int i = 0; i < database.Length; i++)
        {
            if (factory.CanBuild(database[i]))
            {
                GameObject ii = Instantiate(constructionButtonPrefab.gameObject, Vector3.zero, Quaternion.identity);
                ii.GetComponent<ConstructionButton>().SetItem(database[i]);
                ii.GetComponent<ConstructionButton>().tooltip = constructionTooltip.GetComponent<ConstructionTooltip>();
                ii.GetComponentInChildren<Text>().text = database[i].displayName;
                // A per-iteration copy, so each click handler captures its own index rather than
                // the loop's final value.
                int ij = i;
                ii.GetComponent<Button>().onClick.AddListener(() => SetItem(ItemDatabase.singleton.database[ij]));
                ii.transform.SetParent(parent,false);
            }
        }
        constructionUI.SetActive(true);
    }

    public void SetItem(Item item)
    {
    }
}
