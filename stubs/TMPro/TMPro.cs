// Stand-in for TextMeshPro (TMPro): text components that hold their text and style; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = string.Empty;
        public virtual string text { get { return m_text; } set { m_text = value ?? string.Empty; } }
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public float fontSizeMin { get; set; }
        [field: SerializeField] public float fontSizeMax { get; set; } = 72f;
        [field: SerializeField] public TMP_FontAsset font { get; set; }
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: SerializeField] public bool enableAutoSizing { get; set; }
        [field: SerializeField] public bool enableWordWrapping { get; set; } = true;
        [field: SerializeField] public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        [field: SerializeField] public TextOverflowModes overflowMode { get; set; }
        [field: SerializeField] public FontStyles fontStyle { get; set; }
        [field: SerializeField] public Vector4 margin { get; set; }
        [field: SerializeField] public bool richText { get; set; } = true;
        [field: SerializeField] public Material fontSharedMaterial { get; set; }
        /// <summary>
        /// A guess of half the font size per character, so 10 characters at size 20 give 100;
        /// TextMeshPro measures the laid-out glyphs.
        /// </summary>
        public float preferredWidth => text.Length * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f;
        /// <summary>
        /// Empty here; TextMeshPro regenerates the text mesh at once.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void SetText(string value) => text = value;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
