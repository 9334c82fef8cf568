using UnityEngine;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class VersionReader : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Shows the version string held by the item database.
        GetComponent<TextMeshProUGUI>().text = ItemDatabase.singleton.version;
    }
}
