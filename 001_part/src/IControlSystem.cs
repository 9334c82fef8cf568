/*
 * Abstracts input behind ControlType, covering vector and button polling, prompt icons, switching
 * between FPS and Menu action sets, feedback triggers and timed button disabling.
 */
using UnityEngine;

public interface IControlSystem
{
    Vector2 GetVector(ControlType type);
    bool GetButton(ControlType type);
    bool GetButtonDown(ControlType type);
    bool GetButtonUp(ControlType type);
    Sprite GetImage(ControlType type);
    void SetActionSet(ActionSet set);
    ActionSet GetActionSet();
    bool AnyButtonDown();
    void TriggerFeedback(FeedbackType feedback);
    void DisableButton(ControlType type, float time);
}
