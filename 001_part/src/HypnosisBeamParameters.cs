/*
 * Asset data holding an offset and a beamUpSound audio group.
 */
using UnityEngine;

public class HypnosisBeamParameters : ScriptableObject
{
	public v3 offset;

	public AudioGroup beamUpSound;
}
