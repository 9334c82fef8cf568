/*
 * A FreeObject that adds no behavior, with an empty parameter type to go with its DataDefinition.
 */
using UnityEngine;

[DataDefinition(typeof(FloatingObjectParameters))]
public class FloatingObject : FreeObject
{
	public FloatingObject(ulong id, WorldManager manager, int itemType)
		: base(id, manager, itemType)
	{
	}
}
public class FloatingObjectParameters : ScriptableObject
{
}
