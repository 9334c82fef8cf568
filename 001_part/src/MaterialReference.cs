/*
 * Asset pairing a Material with a numeric id and a title.
 */
using UnityEngine;

public class MaterialReference : ScriptableObject
{
    public int id;
    public string title;
    public Material material;
}
