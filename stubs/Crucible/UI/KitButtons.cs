// Stand-in for Crucible's UI kit buttons: an icon button (left click = First, right click = Second) and a labelled button.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Hands a right click on a kit button on as KitClickKind.Second.
    public sealed class KitSecondClick : MonoBehaviour, IPointerClickHandler
    {
        internal Action Clicked;

        public void OnPointerClick(PointerEventData eventData)
        {
            Button button = GetComponent<Button>();
            if (eventData.button == PointerEventData.InputButton.Right && (!button || button.interactable)) Clicked?.Invoke();
        }
    }

    public sealed class KitIconButton
    {
        private static readonly Color offColour = new Color(0.7f, 0.7f, 0.7f, 1f);
        private static readonly Color onColour = new Color(1f, 0.8f, 0.4f, 1f);
        private KitGlyph glyph;
        private Sprite sprite;
        private bool tint = true;

        public Button Button { get; private set; }
        // The picture on the button: the glyph's sprite, or the one set with SetSprite.
        public Image Glyph { get; private set; }
        public bool On { get; private set; }

        public static KitIconButton Create(RectTransform parent, string name, KitGlyph glyph, Vector2 position, float size, Action<KitClickKind> click)
        {
            if (!parent) return null;
            KitIconButton result = new KitIconButton { Button = KitButton.Back(parent, name, position, new Vector2(size, size)), glyph = glyph };
            result.Glyph = KitUnity.Fill(KitUnity.Node(result.Button.transform, "glyph")).gameObject.AddComponent<Image>();
            result.Glyph.raycastTarget = false;
            result.Glyph.preserveAspect = true;
            result.Show();
            result.Button.onClick.AddListener(() => click(KitClickKind.First));
            result.Button.gameObject.AddComponent<KitSecondClick>().Clicked = () => click(KitClickKind.Second);
            return result;
        }

        private void Show()
        {
            if (!Glyph) return;
            Glyph.sprite = sprite ? sprite : KitUnity.Glyph(glyph);
            if (tint) Glyph.color = On ? onColour : offColour;
        }

        public void SetOn(bool on)
        {
            On = on;
            Show();
        }

        public void SetGlyph(KitGlyph value)
        {
            glyph = value;
            sprite = null;
            Show();
        }

        // A picture of its own instead of the glyph (none keeps the glyph); tint: On colours it.
        public void SetSprite(Sprite value, bool tint = true)
        {
            sprite = value;
            this.tint = tint;
            Show();
        }

        public void SetUsable(bool usable)
        {
            if (Button) Button.interactable = usable;
        }

        public void Tooltip(string topic, string text)
        {
            if (Button) KitTooltip.Set(Button.gameObject, topic, text);
        }

        public void Wheel(Action<int> turned)
        {
            if (Button) KitWheel.Add(Button.gameObject, turned);
        }
    }

    public static class KitButton
    {
        // A button with its caption in a TMP text child named "label".
        public static Button Create(RectTransform parent, string name, string label, Action click, Vector2 position, Vector2 size)
        {
            if (!parent) return null;
            Button button = Back(parent, name, position, size);
            KitUnity.Fill(KitCanvas.Text(button.transform, "label", label, 16f, Color.white, TextAlignmentOptions.Center, false).rectTransform);
            button.onClick.AddListener(() => click());
            return button;
        }

        // A button on a dark background, without content.
        internal static Button Back(RectTransform parent, string name, Vector2 position, Vector2 size)
        {
            RectTransform rect = KitUnity.Node(parent, name);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image back = rect.gameObject.AddComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0.5f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = back;
            return button;
        }
    }
}
