/*
 * Collects pairs of control type and prompt text, then on Resolve shows them as pooled UI objects
 * built from prefab under parentTransform.
 */
using System.Collections.Generic;
using UnityEngine;

public class KeyPromptBar : MonoBehaviour
{
    public GameObject prefab;
    public Transform parentTransform;

    private List<GameObject> keyPromptPool = new List<GameObject>();
    private List<ControlPrompt> promptInfoPool = new List<ControlPrompt>();

    public void AddPrompt(ControlType control, string prompt)
    {
        promptInfoPool.Add(new ControlPrompt
        {
            type = control,
            prompt = prompt
        });
    }

    public void Clear()
    {
        promptInfoPool.Clear();
    }

    /// <summary>
    /// Each prompt's text goes into the first text reference and its control type into the child
    /// icon mapper. keyPromptPool is kept across calls and handed to the helper; Clear only empties
    /// the pending data, so the shown prompts change on the next Resolve.
    /// </summary>
    public void Resolve()
    {
        UIHelper.FillPooledListGeneric<ControlPrompt>(
            (GameObject ui, ControlPrompt prompt, int i) =>
            {
                ui.GetComponent<TMProReferenceHolder>().texts[0].text = prompt.prompt;
                ui.GetComponentInChildren<ControlTypeImageMapper>().controlType = prompt.type;
            }, promptInfoPool.GetEnumerator(), keyPromptPool, prefab, parentTransform);
    }
    public int Count { get { return promptInfoPool.Count; } }
}
