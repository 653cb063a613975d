// Stand-in for Crucible's UI kit search row (a text field and icon buttons above a scroll list) and the list shrink it uses.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using NVector2 = System.Numerics.Vector2;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Write: the list's position and size are to be written.
    public readonly record struct KitShrinkResult(NVector2 RowPosition, NVector2 RowSize, NVector2 ListPosition, NVector2 ListSize, bool Write);

    // A list (top-left pivot) that gives `take` units at its top to a row and takes them back exactly.
    public sealed class KitListShrink
    {
        private NVector2 writtenPosition;
        private NVector2 writtenSize;
        private float taken;

        public bool Shrunk { get; private set; }

        public KitShrinkResult Apply(NVector2 listPosition, NVector2 listSize, bool on, float take, float rowHeight)
        {
            // Someone else rewrote the list since it was shrunk: it is whole again.
            bool ours = Shrunk && listPosition == writtenPosition && listSize == writtenSize;
            NVector2 back = new NVector2(0f, ours ? taken : 0f);
            NVector2 top = listPosition + back;
            NVector2 rowSize = new NVector2(listSize.X, rowHeight);
            if (on && ours || !on && !Shrunk) return new KitShrinkResult(top, rowSize, listPosition, listSize, false);
            if (!on)
            {
                Shrunk = false;
                return new KitShrinkResult(top, rowSize, top, listSize + back, ours);
            }
            taken = take;
            Shrunk = true;
            writtenPosition = listPosition - new NVector2(0f, take);
            writtenSize = listSize - new NVector2(0f, take);
            return new KitShrinkResult(listPosition, rowSize, writtenPosition, writtenSize, true);
        }

        public void Reset() => Shrunk = false;
    }

    // One button of a search row: Id names it (<row>_<Id>), Click gets the kind of click.
    public sealed class KitSearchButton
    {
        public string Id { get; set; }
        public KitGlyph Glyph { get; set; }
        public Action<KitClickKind> Click { get; set; }
    }

    public sealed class KitSearchRow
    {
        private const float Height = 30f;
        private const float Gap = 4f;
        private readonly KitListShrink shrink = new KitListShrink();

        public RectTransform Row { get; private set; }
        public RectTransform List { get; private set; }
        public KitTextField Field { get; private set; }
        public List<KitIconButton> Buttons { get; } = new List<KitIconButton>();
        public bool ClearOnClose { get; set; }
        public bool Shown => Row && Row.gameObject.activeSelf;
        // The list's new size each time the row writes it.
        public event Action<Vector2> ListWritten;

        // column: the parent of the scroll view that holds the list; the row goes above it, hidden until Tick(true).
        public static KitSearchRow Attach(RectTransform column, string name, List<KitSearchButton> buttons, KitLatch latch, string placeholder)
        {
            if (latch.Failed) return null;
            ScrollRect scroll = column ? column.GetComponentInChildren<ScrollRect>(true) : null;
            if (!scroll)
            {
                latch.Failed = true;
                return null;
            }
            KitSearchRow search = new KitSearchRow { List = (RectTransform)scroll.transform };
            search.Row = KitUnity.Node(search.List.parent, name);
            search.Row.SetSiblingIndex(search.List.GetSiblingIndex());
            search.Field = new KitTextField(search.Row, name + "_field", placeholder);
            foreach (KitSearchButton button in buttons)
                search.Buttons.Add(KitIconButton.Create(search.Row, name + "_" + button.Id, button.Glyph, Vector2.zero, Height, button.Click));
            search.Row.gameObject.SetActive(false);
            return search;
        }

        public void Tick(bool show)
        {
            if (!Row) return;
            Row.gameObject.SetActive(show);
            if (!show) Field.Blur();
            if (!List) return;
            KitShrinkResult result = shrink.Apply(KitUnity.Vector(List.anchoredPosition), KitUnity.Vector(List.sizeDelta), show, Height + Gap, Height);
            Row.anchoredPosition = KitUnity.Vector(result.RowPosition);
            Row.sizeDelta = KitUnity.Vector(result.RowSize);
            Layout();
            if (!result.Write) return;
            List.anchoredPosition = KitUnity.Vector(result.ListPosition);
            List.sizeDelta = KitUnity.Vector(result.ListSize);
            ListWritten?.Invoke(List.sizeDelta);
        }

        // Field on the left, buttons right-aligned after it.
        private void Layout()
        {
            float width = Row.sizeDelta.x;
            float x = width - Buttons.Count * (Height + 2f);
            Field.Rect.anchoredPosition = Vector2.zero;
            Field.Rect.sizeDelta = new Vector2(Mathf.Max(0f, x - 2f), Height);
            foreach (KitIconButton button in Buttons)
            {
                ((RectTransform)button.Button.transform).anchoredPosition = new Vector2(x + 2f, 0f);
                x += Height + 2f;
            }
        }

        public void Focus()
        {
            if (Shown) Field.Focus();
        }

        public void Closed()
        {
            Field.Blur();
            if (ClearOnClose && Field.Text.Length > 0) Field.Text = "";
        }

        public void Detach()
        {
            Tick(false);
            if (Row) KitUnity.Retire(Row.gameObject);
            Row = null;
        }
    }
}
