// Stand-in for Crucible's UI kit basics: glyphs, click kinds, latch, grid cell, object helpers, texts, tooltips, wheel, dividers.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // The five view glyphs come first: a view's number (0..4) is its glyph.
    public enum KitGlyph { ViewList, ViewCompact, ViewSmall, ViewMedium, ViewLarge, View, Favourite, SortSource, SortAlphabetical, SortAlphabeticalReverse, SortType, SortWeight, Remove, Less, More }

    // First = left click (Button.onClick), Second = right click.
    public enum KitClickKind { First, Second }

    // Set when a part could not be attached, so the caller stops retrying.
    public sealed class KitLatch
    {
        public bool Failed { get; set; }
    }

    public readonly record struct GridCell(int X, int Y);

    public static class KitUnity
    {
        public static System.Numerics.Vector2 Vector(Vector2 value) => new System.Numerics.Vector2(value.x, value.y);
        public static Vector2 Vector(System.Numerics.Vector2 value) => new Vector2(value.X, value.Y);

        // Off at once (no longer seen or hit), gone at the end of the frame.
        public static void Retire(GameObject gameObject)
        {
            if (!gameObject) return;
            gameObject.SetActive(false);
            UnityEngine.Object.Destroy(gameObject);
        }

        // A child rect anchored and pivoted at the parent's top-left corner.
        internal static RectTransform Node(Transform parent, string name)
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            return rect;
        }

        // Spans the parent's rect.
        internal static RectTransform Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return rect;
        }

        // The active child of that name (an inactive one is retired, on its way out).
        internal static Transform Child(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name && child.gameObject.activeSelf) return child;
            }
            return null;
        }

        private static readonly Dictionary<KitGlyph, Sprite> glyphs = new Dictionary<KitGlyph, Sprite>();

        // One sprite per glyph, named after it.
        internal static Sprite Glyph(KitGlyph glyph)
        {
            if (glyphs.TryGetValue(glyph, out Sprite sprite) && sprite) return sprite;
            sprite = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            sprite.name = glyph.ToString();
            return glyphs[glyph] = sprite;
        }
    }

    public static class KitLocalize
    {
        public static string Text(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public static class KitCanvas
    {
        private static TMP_FontAsset font;

        // The first font asset loaded (the game's); null when there is none.
        public static TMP_FontAsset Font
        {
            get
            {
                if (!font)
                    foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                        if (asset) { font = asset; break; }
                return font;
            }
        }

        public static TMP_Text Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions alignment, bool raycast)
        {
            RectTransform rect = KitUnity.Node(parent, name);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (Font) label.font = Font;
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.raycastTarget = raycast;
            return label;
        }
    }

    // What the host shows when the pointer rests on the object.
    public sealed class KitTooltipData : MonoBehaviour
    {
        public string Topic { get; set; }
        public string Text { get; set; }
    }

    public static class KitTooltip
    {
        public static void Set(GameObject gameObject, string topic, string text)
        {
            if (!gameObject) return;
            KitTooltipData data = gameObject.GetComponent<KitTooltipData>() ?? gameObject.AddComponent<KitTooltipData>();
            data.Topic = topic ?? "";
            data.Text = text ?? "";
        }
    }

    // Mouse wheel over the object: +1 up, -1 down.
    public sealed class KitWheelHandler : MonoBehaviour, IScrollHandler
    {
        internal Action<int> Turned;

        public void OnScroll(PointerEventData eventData)
        {
            float delta = eventData.scrollDelta.y;
            if (delta != 0f) Turned?.Invoke(delta > 0f ? 1 : -1);
        }
    }

    public static class KitWheel
    {
        public static void Add(GameObject gameObject, Action<int> turned)
        {
            if (!gameObject) return;
            KitWheelHandler handler = gameObject.GetComponent<KitWheelHandler>() ?? gameObject.AddComponent<KitWheelHandler>();
            handler.Turned += turned;
        }
    }

    public static class Divider
    {
        private static readonly Color colour = new Color(1f, 1f, 1f, 0.25f);

        // A one-unit line; a child of that name is reused.
        public static void Place(RectTransform parent, Vector2 position, float width, bool horizontal, string name)
        {
            if (!parent) return;
            RectTransform line = (RectTransform)KitUnity.Child(parent, name);
            if (!line)
            {
                line = KitUnity.Node(parent, name);
                Image image = line.gameObject.AddComponent<Image>();
                image.color = colour;
                image.raycastTarget = false;
            }
            line.anchoredPosition = position;
            line.sizeDelta = horizontal ? new Vector2(width, 1f) : new Vector2(1f, width);
        }
    }
}
