/// <summary>
/// One-off hints. TutorialTipTracker stores each as a PlayerPrefs flag named after the value, so
/// renaming a value forgets whether it was shown.
/// </summary>
public enum TutorialTip
{
    PlacingMiner,
    RotateBuildings
}
