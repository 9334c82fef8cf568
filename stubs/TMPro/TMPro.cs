// Stand-in for TextMesh Pro (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_Dropdown, TMP_Settings, TMP_Asset,
// TMP_SpriteAsset, TMP_Sprite, TMP_TextUtilities): texts keep their string and settings, the dropdown keeps its
// options and value and raises onValueChanged, sprite assets keep their sprites with real lookup tables.
// Nothing is laid out or drawn.
//
// Driving API: dropdown.value = i (clamped to the options, notifies when it changes). TMP_Settings.defaultSpriteAsset
// is made on first use (no TMP Settings asset ships): an empty sprite asset with a blank material on the
// "TextMeshPro/Sprite" shader, which the game copies for its own sprite assets; the start may replace it (setter).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected Vector4 m_margin = new Vector4(0f, 0f, 0f, 0f);

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public void SetText(string sourceText) => SetText(sourceText, true);
        // syncTextInputBox only matters for an input field that owns this text; there is none here.
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set { if (m_maxVisibleCharacters == value) return; m_maxVisibleCharacters = value; SetVerticesDirty(); } }
        public virtual Vector4 margin { get => m_margin; set { if (m_margin == value) return; m_margin = value; SetVerticesDirty(); } }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;
            [SerializeField] private Sprite m_Image;
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(Sprite image) { m_Image = image; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private Image m_CaptionImage;
        [SerializeField] private int m_Value;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public int value { get => m_Value; set => SetValue(value, true); }
        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        // Unchanged values and empty option lists are ignored; others are clamped to the options.
        private void SetValue(int v, bool sendCallback)
        {
            if (v == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(v, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        // The caption shows the selected option.
        public void RefreshShownValue()
        {
            OptionData data = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] : null;
            if (m_CaptionText != null) m_CaptionText.text = data != null && data.text != null ? data.text : "";
            if (m_CaptionImage != null)
            {
                m_CaptionImage.sprite = data?.image;
                m_CaptionImage.enabled = m_CaptionImage.sprite != null;
            }
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var s in options) m_Options.Add(new OptionData(s)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (var s in options) m_Options.Add(new OptionData(s)); RefreshShownValue(); }

        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_SpriteAsset s_DefaultSpriteAsset;

        public static TMP_SpriteAsset defaultSpriteAsset
        {
            get
            {
                if (s_DefaultSpriteAsset == null)
                {
                    s_DefaultSpriteAsset = CreateInstance<TMP_SpriteAsset>();
                    s_DefaultSpriteAsset.name = "Default Sprite Asset";
                    s_DefaultSpriteAsset.hashCode = TMP_TextUtilities.GetSimpleHashCode(s_DefaultSpriteAsset.name);
                    s_DefaultSpriteAsset.material = new Material(Shader.Find("TextMeshPro/Sprite")) { name = "Default Sprite Asset Material" };
                }
                return s_DefaultSpriteAsset;
            }
            // Stand-in only: the start may install its own default sprite asset.
            set => s_DefaultSpriteAsset = value;
        }
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
        public int materialHashCode;
    }

    public class TMP_Sprite
    {
        public int id;
        public string name;
        public int hashCode;
        public int unicode;
        public Vector2 pivot;
        public Sprite sprite;
        public float x, y, width, height;
        public float xOffset, yOffset, xAdvance;
        public float scale = 1f;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_Sprite> spriteInfoList = new List<TMP_Sprite>();
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();

        private Dictionary<int, int> m_NameLookup;
        private Dictionary<uint, int> m_UnicodeLookup;

        // Rebuilds the name-hash and unicode tables from spriteInfoList (the first sprite wins on a clash).
        public void UpdateLookupTables()
        {
            m_NameLookup = new Dictionary<int, int>();
            m_UnicodeLookup = new Dictionary<uint, int>();
            if (spriteInfoList == null) return;
            for (int i = 0; i < spriteInfoList.Count; i++)
            {
                var s = spriteInfoList[i];
                if (s == null) continue;
                int h = TMP_TextUtilities.GetSimpleHashCode(s.name ?? "");
                if (!m_NameLookup.ContainsKey(h)) m_NameLookup[h] = i;
                if (!m_UnicodeLookup.ContainsKey((uint)s.unicode)) m_UnicodeLookup[(uint)s.unicode] = i;
            }
        }
    }

    public static class TMP_TextUtilities
    {
        // A simple string hash: for each character, h = (h * 33) ^ c.
        public static int GetSimpleHashCode(string s)
        {
            int hashCode = 0;
            for (int i = 0; i < s.Length; i++)
                hashCode = ((hashCode << 5) + hashCode) ^ s[i];
            return hashCode;
        }
    }
}
