// Stand-in for TextMesh Pro (no glyph layout): text components, font assets, alignment and the input field.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    // TextMesh Pro's numbers.
    public enum TextAlignmentOptions { Center = 514, MidlineLeft = 4097, MidlineRight = 4100 }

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

    public abstract class TMP_Text : Graphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;

        public string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        /// <summary>Stored only.</summary>
        public TextAlignmentOptions alignment { get; set; }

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

        public OnChangeEvent onValueChanged => m_OnValueChanged;
        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        /// <summary>Stored only.</summary>
        public Graphic placeholder { get; set; }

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
        /// <summary>
        /// Here the field takes focus at once and needs no text component. TextMesh Pro's
        /// ActivateInputField returns when the text component or its font is missing, and it only
        /// focuses the field on the field's next update.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && interactable) focused = this; }
        public void DeactivateInputField() { if (focused == this) focused = null; }
    }
}
