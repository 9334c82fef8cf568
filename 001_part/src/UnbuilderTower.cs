/*
 * Holds a tower's offset parameters and its link to an unbuilder. The link is saved and restored,
 * and destroying the tower also destroys the linked unbuilder.
 */
using System.Collections.Generic;
using UnityEngine;

public class UnbuilderTowerParameters : ScriptableObject
{
	public UnbuilderTowerParameters()
	{
	}

	public v3 towerOffset;
}

[DataDefinition(typeof(UnbuilderTowerParameters))]
public class UnbuilderTower : FreeObject
{
	public UnbuilderTower(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
	{
	}

	public override void OnBuild(Dictionary<string, object> data)
	{
		base.OnBuild(data);
		UnbuilderTowerParameters unbuilderTowerParameters = this.item.buildParameters as UnbuilderTowerParameters;
		// The world-space connection point comes from the build position and rotation and is not
		// updated after the tower moves.
		this.connectionOffset = this.GetPos() + this.GetRotation() * unbuilderTowerParameters.towerOffset;
		if (data.ContainsKey("unbuilderTower_unbuilder"))
		{
			this.linkedUnbuilder = (ulong)data["unbuilderTower_unbuilder"];
		}
	}

	public override void OnSave(Dictionary<string, object> data)
	{
		base.OnSave(data);
		data["unbuilderTower_unbuilder"] = this.linkedUnbuilder;
	}

	public override void OnDestroy(bool cull, ulong byObject)
	{
		base.OnDestroy(cull, byObject);
		WorldObject worldObject = this.manager.GetWorldObject(this.linkedUnbuilder);
		// The linked unbuilder is destroyed only if it still exists and is not already flagged for
		// deletion. The tower's destroyer is credited for it.
		if (worldObject != null && !worldObject.deleteFlag)
		{
			this.manager.DestroyObject(this.linkedUnbuilder, this.deletedBy);
		}
	}

	public v3 connectionOffset;

	public ulong linkedUnbuilder;

	public const string linkedUnbuilderStr = "unbuilderTower_unbuilder";
}
