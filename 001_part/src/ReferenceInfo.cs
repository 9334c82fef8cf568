using System;
using I2.Loc;
using UnityEngine;

/// <summary>
/// A help page of the in-game library: a title and a list of chunks, each a translated text or
/// an image. Pages marked isNotification are only shown as notifications, not in the library.
/// </summary>
public class ReferenceInfo : ScriptableObject
{
    public int id;
    /// <summary>
    /// Library order, lowest first; equal indices fall back to id.
    /// </summary>
    public int manualSortingIndex;
    [TermsPopup("")]
    public string displayName;
    public Sprite icon;
    /// <summary>
    /// The page stays hidden until this is researched; null shows it always.
    /// </summary>
    public ResearchNode requiredResearch;
    public bool isNotification;
    public Chunk[] chunks;

    [Serializable]
    public class Chunk
    {
        /// <summary>
        /// A text chunk (description, with optional padding) when set, else an image chunk
        /// (sprite shown at sizeX by sizeY).
        /// </summary>
        public bool isDesc;
        [TermsPopup("")]
        public string description;
        public bool usePadding;
        public float paddingLeft;
        public float paddingUp;
        public float paddingRight;
        public float paddingDown;
        public Sprite sprite;
        public float sizeX;
        public float sizeY;
    }
}
