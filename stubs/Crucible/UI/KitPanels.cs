// Stand-in for Crucible's UI kit HUD panel, confirm dialog and notices.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // A panel on the HUD: Root (with its background) holds Content, which spans it.
    public sealed class KitHudPanel : IDisposable
    {
        private readonly Dictionary<Graphic, bool> graphics = new Dictionary<Graphic, bool>();
        private Image background;
        private bool interactive;

        public RectTransform Root { get; private set; }
        public RectTransform Content { get; private set; }

        // position: from the root's top-left corner, down positive.
        public static KitHudPanel Create(Transform root, string name, Vector2 size, Vector2 position, string productId, string key)
        {
            if (!root) return null;
            KitHudPanel panel = new KitHudPanel { Root = KitUnity.Node(root, name) };
            panel.Root.anchoredPosition = new Vector2(position.x, -position.y);
            panel.Root.sizeDelta = size;
            panel.background = panel.Root.gameObject.AddComponent<Image>();
            panel.background.raycastTarget = false;
            panel.Content = KitUnity.Fill(KitUnity.Node(panel.Root, "content"));
            return panel;
        }

        public void Update(bool show, bool interactive, float scale, float opacity)
        {
            if (!Root) return;
            Root.gameObject.SetActive(show);
            Root.localScale = new Vector3(scale, scale, 1f);
            background.color = new Color(0f, 0f, 0f, Mathf.Clamp01(opacity));
            this.interactive = interactive;
            background.raycastTarget = interactive;
            foreach (KeyValuePair<Graphic, bool> pair in graphics)
                if (pair.Key) pair.Key.raycastTarget = interactive && pair.Value;
        }

        // The graphic takes pointer events only while the panel is interactive and `on` is set.
        public void SetInteractive(Graphic graphic, bool on)
        {
            if (!graphic) return;
            graphics[graphic] = on;
            graphic.raycastTarget = interactive && on;
        }

        public void Dispose()
        {
            if (Root) KitUnity.Retire(Root.gameObject);
            Root = null;
            graphics.Clear();
        }
    }

    public static class KitDialogs
    {
        private static GameObject shown;

        // A confirm is up (input waits while it is).
        public static bool Visible => shown && shown.activeInHierarchy;

        // A root object "Kit_confirm" with "topic" and "message" texts and "yes" and "no" buttons; yes runs after it closes.
        public static GameObject Confirm(ProductRegistration source, string topic, string message, Action yes)
        {
            if (source == null || !source.IsActive || !CrucibleUiPlugin.Active) return null;
            KitUnity.Retire(shown);
            RectTransform root = (RectTransform)new GameObject("Kit_confirm", typeof(RectTransform)).transform;
            root.sizeDelta = new Vector2(400f, 160f);
            root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);
            KitCanvas.Text(root, "topic", topic, 20f, Color.white, TextAlignmentOptions.Center, false).rectTransform.sizeDelta = new Vector2(400f, 30f);
            TMP_Text text = KitCanvas.Text(root, "message", message, 16f, Color.white, TextAlignmentOptions.Center, false);
            text.rectTransform.anchoredPosition = new Vector2(0f, -30f);
            text.rectTransform.sizeDelta = new Vector2(400f, 80f);
            GameObject dialog = root.gameObject;
            KitButton.Create(root, "yes", "Yes", () => { KitUnity.Retire(dialog); yes?.Invoke(); }, new Vector2(60f, -115f), new Vector2(120f, 36f));
            KitButton.Create(root, "no", "No", () => KitUnity.Retire(dialog), new Vector2(220f, -115f), new Vector2(120f, 36f));
            return shown = dialog;
        }
    }

    public enum KitNoticeKind { Success, Failure }

    public sealed record KitNotice(string Text, KitNoticeKind Kind);

    public static class KitNotices
    {
        // Shown through the game's message HUD: successes in the centre, failures top left.
        public static void Show(ProductRegistration source, KitNotice notice)
        {
            if (notice == null || MessageHud.instance == null) return;
            MessageHud.instance.ShowMessage(notice.Kind == KitNoticeKind.Failure ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center, notice.Text);
        }
    }
}
