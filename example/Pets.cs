// The in-game menu's Pets page list entry (what Unity keeps as a prefab): a button with a
// PetWindowSelection whose coloured parts (Graphic fields, which Wiring leaves alone as Graphic is
// abstract) are Images. MenuBoxUIMachine.PetSetup clones one per exported pet kind.
//   GameScene.PetTrackPrefab() -- set as MenuBoxUIMachine.petTrackPrefab by GameScene.MenuBox.
using UnityEngine;
using UnityEngine.UI;

public static partial class GameScene
{
    static GameObject PetTrackPrefab()
    {
        GameObject p = Engine.NewPrefab("PetTrackPrefab", typeof(RectTransform));
        p.AddComponent<Image>();
        p.AddComponent<Button>();
        var ui = p.AddComponent<PetWindowSelection>();
        ui.fillerRenderer = Wiring.Child<Image>(p, "Filler");
        ui.elevatorFiller = (RectTransform)ui.fillerRenderer.transform;
        ui.targetBackgroundRenderer = Wiring.Child<Image>(p, "TargetBackground");
        Prefabs.Link(ui, 1);
        return p;
    }
}
