// Stand-in for TextMesh Pro (no glyph layout): text components, font assets, alignment and the input field.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    // TextMesh Pro's numbers: horizontal bits 1..32, vertical 256..8192.
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Texture2D[] atlasTextures { get; set; }
        public Material material { get; set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (!font) return null;
            return new TMP_FontAsset
            {
                name = font.name,
                atlasTextures = new[] { new Texture2D(1024, 1024) { name = font.name + " Atlas" } },
                material = new Material { name = font.name + " Material" },
            };
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }

        /// <summary>No glyph metrics here: each visible character (rich-text tags left out) is half the font size wide.</summary>
        public float preferredWidth
        {
            get
            {
                float widest = 0;
                foreach (var line in Regex.Replace(m_text, "<[^>]*>", "").Split('\n'))
                    widest = Math.Max(widest, line.Length * m_fontSize * 0.5f);
                return widest;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A text field: setting text raises onValueChanged when it changed; one field at a time is focused.</summary>
    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        private static TMP_InputField focused;

        [SerializeField] private string m_Text = "";
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (value == m_Text) return;
                m_Text = value;
                if (m_TextComponent) m_TextComponent.text = value;
                m_OnValueChanged.Invoke(value);
            }
        }

        public bool isFocused => focused == this && isActiveAndEnabled;
        public void ActivateInputField() { if (IsActive() && interactable) focused = this; }
        public void DeactivateInputField() { if (focused == this) focused = null; }
    }
}
