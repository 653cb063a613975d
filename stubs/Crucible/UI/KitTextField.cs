// Stand-in for Crucible's UI kit text field (on a TMP_InputField) and number stepper (less / field / more).
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitTextField
    {
        private static readonly List<KitTextField> fields = new List<KitTextField>();
        private readonly TMP_InputField input;

        public event Action<string> Changed;
        public RectTransform Rect { get; }
        // A field that reports itself as chat: while it has focus the player is Typing.
        public bool ReportChat { get; set; }

        public string Text
        {
            get => input ? input.text : "";
            set { if (input) input.text = value ?? ""; }
        }

        public static bool AnyFocused => Any(false);
        public static bool Typing => Any(true);

        internal KitTextField(RectTransform parent, string name, string placeholder)
        {
            Rect = KitUnity.Node(parent, name);
            Rect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            input = Rect.gameObject.AddComponent<TMP_InputField>();
            input.textComponent = KitCanvas.Text(Rect, "text", "", 16f, Color.white, TextAlignmentOptions.MidlineLeft, false);
            input.placeholder = KitCanvas.Text(Rect, "placeholder", placeholder, 16f, new Color(1f, 1f, 1f, 0.5f), TextAlignmentOptions.MidlineLeft, false);
            KitUnity.Fill(input.textComponent.rectTransform);
            KitUnity.Fill(input.placeholder.rectTransform);
            input.onValueChanged.AddListener(text => Changed?.Invoke(text));
            fields.Add(this);
        }

        public void SetUsable(bool usable)
        {
            if (input) input.interactable = usable;
        }

        internal bool Focused => input && input.isFocused && input.gameObject.activeInHierarchy;

        internal void Focus()
        {
            if (input && input.interactable && input.gameObject.activeInHierarchy) input.ActivateInputField();
        }

        internal void Blur()
        {
            if (input) input.DeactivateInputField();
        }

        private static bool Any(bool chat)
        {
            fields.RemoveAll(field => !field.input);
            foreach (KitTextField field in fields)
                if (field.Focused && (!chat || field.ReportChat)) return true;
            return false;
        }
    }

    public sealed class KitStepper
    {
        private const float Gap = 2f;
        private readonly int min;
        private readonly int max;
        private int limit;
        private int value;
        private bool quiet;

        public event Action<int> Changed;
        public RectTransform Root { get; private set; }
        public Button Less { get; private set; }
        public Button More { get; private set; }
        public KitTextField Field { get; private set; }
        // While set, the pad's d-pad left/right step the amount.
        public bool PadSteps { get; set; }
        public bool Shown => Root && Root.gameObject.activeSelf;

        private KitStepper(int min, int max)
        {
            this.min = min;
            this.max = Math.Max(min, max);
            limit = this.max;
            value = min;
        }

        public static KitStepper Create(RectTransform parent, string name, Vector2 position, float height, int min, int max)
        {
            if (!parent) return null;
            KitStepper stepper = new KitStepper(min, max);
            float fieldWidth = height * 1.6f;
            stepper.Root = KitUnity.Node(parent, name);
            stepper.Root.anchoredPosition = position;
            stepper.Root.sizeDelta = new Vector2(height * 2f + fieldWidth + Gap * 2f, height);
            stepper.Less = KitIconButton.Create(stepper.Root, "less", KitGlyph.Less, Vector2.zero, height, _ => stepper.Step(-1)).Button;
            stepper.Field = new KitTextField(stepper.Root, "field", "");
            stepper.Field.Rect.anchoredPosition = new Vector2(height + Gap, 0f);
            stepper.Field.Rect.sizeDelta = new Vector2(fieldWidth, height);
            stepper.More = KitIconButton.Create(stepper.Root, "more", KitGlyph.More, new Vector2(height + fieldWidth + Gap * 2f, 0f), height, _ => stepper.Step(1)).Button;
            stepper.Field.Changed += stepper.Typed;
            stepper.Root.gameObject.AddComponent<KitStepperPad>().Stepper = stepper;
            stepper.Write();
            return stepper;
        }

        // The highest amount the steps reach now (within min..max).
        public void Follow(int limit) => this.limit = Math.Clamp(limit, min, max);

        public void Set(int amount)
        {
            value = Math.Clamp(amount, min, max);
            Write();
        }

        public void Show(bool show)
        {
            if (Root) Root.gameObject.SetActive(show);
        }

        public void Destroy()
        {
            if (Root) KitUnity.Retire(Root.gameObject);
            Root = null;
        }

        internal void Step(int direction)
        {
            int next = Math.Clamp(value + direction, min, Math.Max(min, limit));
            if (next == value) return;
            value = next;
            Write();
            Changed?.Invoke(value);
        }

        private void Typed(string text)
        {
            if (quiet || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int typed)) return;
            value = Math.Clamp(typed, min, Math.Max(min, limit));
            if (value != typed) Write();
            Changed?.Invoke(value);
        }

        private void Write()
        {
            quiet = true;
            try { Field.Text = value.ToString(CultureInfo.InvariantCulture); }
            finally { quiet = false; }
        }
    }

    // Steps a shown stepper with the pad's d-pad while PadSteps is set.
    public sealed class KitStepperPad : MonoBehaviour
    {
        internal KitStepper Stepper;

        private void Update()
        {
            if (Stepper == null || !Stepper.PadSteps) return;
            if (ZInput.GetButtonDown("JoyDPadLeft")) Stepper.Step(-1);
            else if (ZInput.GetButtonDown("JoyDPadRight")) Stepper.Step(1);
        }
    }
}
