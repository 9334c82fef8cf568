/*
 * Data asset listing a song's clips and the part combinations MusicManager can choose from.
 */
using UnityEngine;

public class MusicArrangement : ScriptableObject
{
    public int id;
    public string title;
    public AudioClip[] clips;
    public MusicArrangementPart[] arrangements;
    public int arrangementCounter;
}
