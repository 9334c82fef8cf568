/*
 * Exposes its HypnosisBeamParameters and copies the parameter offset into a per-instance field at
 * construction; it saves and restores nothing.
 */
using System.Collections.Generic;

[DataDefinition(typeof(HypnosisBeamParameters))]
public class HypnosisBeam : WorldObjectProperty
{
	public v3 offset;

	public HypnosisBeamParameters parameters { get; private set; }

	public HypnosisBeam(UnityEngine.ScriptableObject parameters)
	{
		this.parameters = parameters as HypnosisBeamParameters;
		offset = this.parameters.offset;
	}

	public override void OnSave(Dictionary<string, object> data)
	{
	}

	public override void OnBuild(Dictionary<string, object> data, WorldObject world)
	{
	}
}
