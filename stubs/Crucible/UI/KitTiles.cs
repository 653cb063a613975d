// Stand-in for Crucible's UI kit tile list: lays a list's rows out as lines or square tiles and moves through them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Same numbers as Kindle's RecipeView; Fixed is a plain list that no setting changes.
    public enum KitTileView { List, Compact, Small, Medium, Large, Fixed }

    public sealed class KitTileList
    {
        private const float Gap = 4f;
        private static readonly Color greyed = new Color(0.5f, 0.5f, 0.5f, 1f);
        private RectTransform root;
        private readonly RectTransform viewport;
        private readonly float space;
        private readonly float baseSize;
        private int count;

        public KitTileView View { get; set; }
        public int Columns { get; private set; } = 1;

        private KitTileList(RectTransform root, float space, float baseSize, RectTransform viewport)
        {
            this.root = root;
            this.space = space;
            this.baseSize = baseSize;
            this.viewport = viewport;
        }

        // viewport: the rect whose width the tiles fill (none: the root).
        public static KitTileList For(RectTransform root, float space, float baseSize, RectTransform viewport)
        {
            return root ? new KitTileList(root, space, baseSize, viewport) : null;
        }

        private float TileSize => View == KitTileView.Small ? 48f : View == KitTileView.Medium ? 64f : View == KitTileView.Large ? 80f : 0f;

        public void Arrange(List<RectTransform> rows)
        {
            if (!root || rows == null) return;
            count = rows.Count;
            float tile = TileSize;
            float height;
            if (tile > 0f)
            {
                float width = (viewport ? viewport : root).rect.width;
                Columns = Math.Max(1, (int)((width + Gap) / (tile + Gap)));
                for (int i = 0; i < rows.Count; i++)
                {
                    RectTransform row = rows[i];
                    row.anchorMin = row.anchorMax = row.pivot = new Vector2(0f, 1f);
                    row.anchoredPosition = new Vector2(i % Columns * (tile + Gap), -(i / Columns) * (tile + Gap));
                    row.sizeDelta = new Vector2(tile, tile);
                    Label(row, false);
                }
                height = (count + Columns - 1) / Columns * (tile + Gap);
            }
            else
            {
                Columns = 1;
                float line = View == KitTileView.Compact ? Mathf.Round(space * 0.6f) : space;
                for (int i = 0; i < rows.Count; i++)
                {
                    RectTransform row = rows[i];
                    row.anchoredPosition = new Vector2(0f, -i * line);
                    if (View == KitTileView.Compact) row.sizeDelta = new Vector2(row.sizeDelta.x, line);
                    Label(row, true);
                }
                height = count * line;
            }
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, height));
        }

        // Tiles show only the picture: the row's "name" text goes.
        private static void Label(RectTransform row, bool shown)
        {
            Transform name = row.Find("name");
            if (name) name.gameObject.SetActive(shown);
        }

        public void Mark(RectTransform row, bool favourite, Sprite star, Color colour)
        {
            if (!row) return;
            Transform old = KitUnity.Child(row, "Kindle_star");
            if (!favourite)
            {
                if (old) KitUnity.Retire(old.gameObject);
                return;
            }
            RectTransform mark = old ? (RectTransform)old : KitUnity.Node(row, "Kindle_star");
            mark.anchorMin = mark.anchorMax = mark.pivot = new Vector2(1f, 1f);
            mark.anchoredPosition = Vector2.zero;
            mark.sizeDelta = new Vector2(16f, 16f);
            Image image = mark.GetComponent<Image>() ?? mark.gameObject.AddComponent<Image>();
            image.sprite = star ? star : KitUnity.Glyph(KitGlyph.Favourite);
            image.color = colour;
            image.raycastTarget = false;
        }

        // A row that cannot be made: its icon greys.
        public void Greyed(RectTransform row, bool greyedOut)
        {
            Image icon = row ? row.Find("icon")?.GetComponent<Image>() : null;
            if (icon) icon.color = greyedOut ? greyed : Color.white;
        }

        public void Tooltip(RectTransform row, string topic, string text)
        {
            if (row) KitTooltip.Set(row.gameObject, topic, text);
        }

        public KitTileNavigator Navigator() => new KitTileNavigator(Columns, count);

        public void Forget()
        {
            root = null;
            count = 0;
        }
    }

    // Moves on the grid of the last Arrange, clamped to its edges and its last tile.
    public sealed class KitTileNavigator
    {
        private readonly int columns;
        private readonly int count;

        internal KitTileNavigator(int columns, int count)
        {
            this.columns = Math.Max(1, columns);
            this.count = count;
        }

        public GridCell Move(GridCell from, GridCell delta)
        {
            if (count <= 0) return new GridCell(0, 0);
            int lastRow = (count - 1) / columns;
            int x = Math.Clamp(from.X + delta.X, 0, columns - 1);
            int y = Math.Clamp(from.Y + delta.Y, 0, lastRow);
            int index = Math.Min(y * columns + x, count - 1);
            return new GridCell(index % columns, index / columns);
        }
    }
}
