// The flat player's build menu (BuildAnim) as its prefab holds it, completed at the end of
// GameScene.FlatPlayerPrefab after the generic wiring: a button prefab with the components BuildAnim.Show and the pointer read from it (an Image the pointer hits, Button,
// ItemSelectionButton, InventoryTotalMonitor with its count), the inspector's requirement line
// prefab (TMProHolder), and the HUD's GraphicRaycaster so the mouse hovers and clicks the buttons.
// The HUD is a screen-space canvas: world units are screen pixels (see RectTransformUtility), so the
// menu sits at the bottom middle of the 1920x1080 screen and its first button's centre is at
// screen point (1010, 250); buttons fill columns of three, 210 pixels apart (the buildAnimSettings).
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class GameScene
{
    static void BuildMenu(BuildAnim build)
    {
        // No VR hand selects on a flat screen (the generic wiring gave the field a blank one).
        Object.DestroyImmediate(build.selectingHand.gameObject, true);
        build.selectingHand = null;
        build.canvas.gameObject.AddComponent<GraphicRaycaster>();
        build.transform.localPosition = new Vector3(960, 200, 0);

        GameObject button = build.buttonPrefab = Engine.NewPrefab("BuildButtonPrefab", typeof(RectTransform));
        ((RectTransform)button.transform).sizeDelta = new Vector2(100, 100);
        Wiring.Fill(button.AddComponent<Image>());
        button.AddComponent<Button>();
        button.AddComponent<ItemSelectionButton>();
        Wiring.Fill(button.AddComponent<InventoryTotalMonitor>());

        GameObject line = build.requirementUI = Engine.NewPrefab("RequirementLinePrefab", typeof(RectTransform));
        line.AddComponent<TMProHolder>().texts = new[] { Wiring.Child<TextMeshProUGUI>(line, "Text") };
    }
}
