using UnityEngine;
using UnityEngine.Serialization;

public class CityBlockDefinition : ScriptableObject
	{
		// Unique ID for this collection of blocks
		public int id;

		// udsed to be name, but that gets overridden
		[FormerlySerializedAs("name")]
		public string title;

		public GameObject prefab;

		// bools for the two options. if both on and off then will always be placed. If just on then only need to match on
		public bool useOnOnes;
		public bool useOnZeros;

		public float probabilityNum; // number to potentially weight it up so it appears more or less
		public bool connector; // hall
		public bool connectorRotations;

		// Required fills
		public FillDiff[] reqs;

		/// <summary>
		/// Serializable so reqs entries are saved and editable in the inspector.
		/// </summary>
		[System.Serializable]
		public class FillDiff
		{
			public Vector4i diff;
			public bool filled;
		}
	}
