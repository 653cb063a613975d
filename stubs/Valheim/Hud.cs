// Stand-in for the game's HUD pieces and UI helpers (no rendering): message log, popups, map state, list scrolling, pointer handlers.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public BuildUi m_buildUi;

    /// <summary>Host: a full-screen HUD with its root and the build menu's piece button prefab.</summary>
    public static Hud Create() => Screen<Hud>("Hud");

    /// <summary>A new full-screen (1920 x 1080) root object with the component.</summary>
    internal static T Screen<T>(string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
        rect.sizeDelta = new Vector2(1920f, 1080f);
        return go.AddComponent<T>();
    }

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        var root = (RectTransform)m_rootObject.transform;
        root.SetParent(transform, false);
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.sizeDelta = Vector2.zero;
        m_buildUi = new GameObject("BuildHud", typeof(RectTransform)).AddComponent<BuildUi>();
        m_buildUi.transform.SetParent(root, false);
        var piece = new GameObject("PieceButton", typeof(RectTransform));
        piece.SetActive(false);
        piece.transform.SetParent(m_buildUi.transform, false);
        var star = new GameObject("favorite", typeof(RectTransform)).AddComponent<Image>();
        star.transform.SetParent(piece.transform, false);
        piece.AddComponent<BuildUiPieceButton>().m_favoriteStar = star;
        m_buildUi.m_pieceButtonPrefab = piece;
        // The game's own text fonts, loaded with its HUD.
        foreach (string font in new[] { "Valheim-AveriaSansLibre", "Valheim-AveriaSerifLibre", "Valheim-Norsebold" })
            ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>().name = font;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public class BuildUi : MonoBehaviour
{
    public GameObject m_pieceButtonPrefab;
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Image m_favoriteStar;
}

/// <summary>Shows (here: records) centre and top-left messages, localized.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Every message shown, oldest first, for the host to print.</summary>
    public List<(MessageType type, string text)> m_messages = new List<(MessageType type, string text)>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text) { m_messages.Add((type, Localization.instance.Localize(text))); }
}

public class Minimap : MonoBehaviour
{
    /// <summary>Host-settable: the large map is open.</summary>
    public static bool s_open;

    public static bool IsOpen() => s_open;
}

/// <summary>A bar (durability, progress) holding its value.</summary>
public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;

    public void SetValue(float value) { m_value = value; }
}

public delegate void PopupButtonCallback();

public class PopupBase
{
    public string header;
    public string text;
}

/// <summary>A question with yes and no; the host answers by calling yesCallback or noCallback.</summary>
public class YesNoPopup : PopupBase
{
    public PopupButtonCallback yesCallback;
    public PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback)
    {
        this.header = header;
        this.text = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

/// <summary>The game's popup stack.</summary>
public static class UnifiedPopup
{
    private static readonly List<PopupBase> s_stack = new List<PopupBase>();

    /// <summary>The popup on top, for the host to show and answer; null when none.</summary>
    public static PopupBase Current => s_stack.Count > 0 ? s_stack[s_stack.Count - 1] : null;

    public static bool IsAvailable() => true;
    public static bool IsVisible() => s_stack.Count > 0;
    public static void Push(PopupBase popup) { s_stack.Add(popup); }
    public static void Pop() { if (s_stack.Count > 0) s_stack.RemoveAt(s_stack.Count - 1); }
}

/// <summary>Turns pointer events into the game's callbacks.</summary>
public class UIInputHandler : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onMiddleClick;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;

    public void OnPointerClick(PointerEventData eventData)
    {
        switch (eventData.button)
        {
            case PointerEventData.InputButton.Right: m_onRightClick?.Invoke(this); break;
            case PointerEventData.InputButton.Middle: m_onMiddleClick?.Invoke(this); break;
        }
    }

    public void OnPointerEnter(PointerEventData eventData) { m_onPointerEnter?.Invoke(this); }
    public void OnPointerExit(PointerEventData eventData) { m_onPointerExit?.Invoke(this); }
}

/// <summary>A focus group of the inventory screen (player grid, container, recipe list, craft panel).</summary>
public class UIGroupHandler : MonoBehaviour
{
}

/// <summary>Scrolls the ScrollRect on its object so an item of the content shows in the middle.</summary>
public class ScrollRectEnsureVisible : MonoBehaviour
{
    public void CenterOnItem(RectTransform item)
    {
        var scroll = GetComponent<ScrollRect>();
        if (!scroll || !scroll.content || !item) return;
        RectTransform content = scroll.content;
        float view = ((RectTransform)transform).rect.height;
        float height = content.rect.height;
        if (height <= view) { scroll.verticalNormalizedPosition = 1f; return; }
        Vector3 center = content.InverseTransformPoint(item.TransformPoint(item.rect.center));
        float fromTop = content.rect.yMax - center.y;
        scroll.verticalNormalizedPosition = 1f - Mathf.Clamp(fromTop - view / 2f, 0f, height - view) / (height - view);
    }
}
