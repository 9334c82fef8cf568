/*
 * Turns a drag on a linear slider into a menu state change: value runs from 0 to 1, and each of
 * the NumMenuStates states sits at index/(count - 1). Releasing the drag snaps to the nearest
 * slot. While not dragging, value eases toward that slot, and if the slot changed, MenuChange
 * fires clickSetTime plus 0.1 seconds later and calls SwitchState with the enum value of that
 * index.
 */
using Valve.VR.InteractionSystem;
using UnityEngine;

public class MenuCategoryMapping : LinearMapping
{
    public MenuBoxUIMachine uiMachine;

    private int stateIndex;
    bool currentlyDragging = false;
    bool initiatingClick = false;
    public float clickSetTime;
    float clickStartTime = 0f;
    int numMenuStates = 0;

    public void EnableDragging() {
        initiatingClick = false;
        currentlyDragging = true;
        clickStartTime = 0f;
    }

    public void DisableDragging() {
        currentlyDragging = false;
        int closest = -1;
        float distance = Mathf.Infinity;
        for(int i=0; i<numMenuStates; i++) {
            // With 10 states the slots are 1/9 apart. A value of 0.3 is 0.033 from slot 3 (0.333)
            // and 0.078 from slot 2 (0.222), so index 3, ItemInfo, is chosen.
            float dis = Mathf.Abs(((float)i)/(numMenuStates-1) - value);
            if(dis < distance) {
                closest = i;
                distance = dis;
            }
        }
        if(stateIndex != closest) {
            clickStartTime = Time.time;
            initiatingClick = true;
            stateIndex = closest;
        }
    }

    void Start() {
        numMenuStates = (int)MenuBoxUIMachine.State.NumMenuStates;
        stateIndex = (int)uiMachine.currentState;
    }

    public void ResetStateIndex() {
        stateIndex = (int)uiMachine.currentState;
    }

    
    void Update () {
        if(numMenuStates < 2) {
            return;
        }
        
        if(!currentlyDragging) {
            float trueValue = ((float)stateIndex) / (numMenuStates - 1);
            value = Mathf.Lerp(value, trueValue, 5.3f * Time.deltaTime);
            if(initiatingClick && Time.time - clickStartTime > clickSetTime) {
                initiatingClick = false;
                Invoke("MenuChange", 0.1f);
            }
        }
    }

    void MenuChange() {
        MenuBoxUIMachine.State state = (MenuBoxUIMachine.State)stateIndex;
        uiMachine.SwitchState(state);
    }
}
