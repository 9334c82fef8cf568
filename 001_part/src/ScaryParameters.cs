/*
 * Asset holding the scariness value that a Scary property copies.
 */
using UnityEngine;

public class ScaryParameters : ScriptableObject
{
    public float scariness;
}
