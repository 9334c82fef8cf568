/*
 * Empty parameter asset that Pipe's DataDefinition attribute names.
 */
using UnityEngine;

public class PipeParameters : ScriptableObject
{
    
}
