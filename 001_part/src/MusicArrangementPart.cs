using UnityEngine;

/// <summary>
/// Data asset naming, by index into the arrangement's clips, which clips play together.
/// </summary>
public class MusicArrangementPart : ScriptableObject
{
    public int index;
    public int[] partIndices;
}
