// Stand-in for Crucible's UI kit game tabs: an extra tab beside the game's own (a copy of one of them) that the kit keeps selected.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitGameTab : IDisposable
    {
        private readonly Button like;

        public Button Button { get; }
        public bool Selected { get; private set; }

        internal KitGameTab(Button button, Button like)
        {
            Button = button;
            this.like = like;
        }

        // A selected tab is not pressable, as the game's own tabs.
        public void Select(bool selected)
        {
            if (selected && !Selected) KitTabs.KeepCaption();
            Selected = selected;
            Refresh();
        }

        // Back beside the tab it copies, pressable unless selected.
        public void Refresh()
        {
            if (!Button) return;
            Button.interactable = !Selected;
            if (!like) return;
            RectTransform rect = (RectTransform)Button.transform, from = (RectTransform)like.transform;
            rect.anchoredPosition = from.anchoredPosition + new Vector2(from.rect.width + 4f, 0f);
        }

        public void Dispose()
        {
            Selected = false;
            KitTabs.Forget(this);
            if (Button) KitUnity.Retire(Button.gameObject);
        }
    }

    public static class KitTabs
    {
        private static readonly List<KitGameTab> tabs = new List<KitGameTab>();
        private static string caption;

        public static KitGameTab Append(RectTransform parent, Button like, string name, string label, Action select)
        {
            if (!parent || !like) return null;
            GameObject copy = UnityEngine.Object.Instantiate(like.gameObject, parent);
            copy.name = name;
            copy.SetActive(true);
            Button button = copy.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => select());
            TMP_Text text = copy.GetComponentInChildren<TMP_Text>(true);
            if (text != null) text.text = label;
            KitGameTab tab = new KitGameTab(button, like);
            tab.Refresh();
            tabs.Add(tab);
            return tab;
        }

        public static bool HasSelected(RectTransform parent)
        {
            if (!parent) return false;
            foreach (KitGameTab tab in tabs)
                if (tab.Selected && tab.Button && tab.Button.transform.parent == parent) return true;
            return false;
        }

        // Puts the Craft caption a kit tab's page wrote over back when the game shows no recipe.
        public static void RestoreEmptyRecipeCaption(InventoryGui gui, bool hasRecipe)
        {
            if (caption == null || !gui || !gui.m_tabCraft || HasSelected(gui.m_tabCraft.transform.parent as RectTransform)) return;
            TMP_Text text = gui.m_craftButton ? gui.m_craftButton.GetComponentInChildren<TMP_Text>(true) : null;
            if (!hasRecipe && text != null) text.text = caption;
            caption = null;
        }

        internal static void KeepCaption()
        {
            InventoryGui gui = InventoryGui.instance;
            TMP_Text text = gui && gui.m_craftButton ? gui.m_craftButton.GetComponentInChildren<TMP_Text>(true) : null;
            if (text != null && caption == null) caption = text.text;
        }

        internal static void Forget(KitGameTab tab) => tabs.Remove(tab);
    }
}
