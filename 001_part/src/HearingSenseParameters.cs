/*
 * A data asset that holds how long a hearing sense remembers what it heard.
 */
using UnityEngine;

public class HearingSenseParameters : ScriptableObject
{
    public float hearingMemoryTime;
}
