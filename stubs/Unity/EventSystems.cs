// Stand-in for UnityEngine.EventSystems: pointer event data and the handler interfaces the host calls on clicks, hover and the wheel.
namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components; adding one gives the object a RectTransform.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
    }

    /// <summary>No event system runs here: current stays null.</summary>
    public class EventSystem
    {
        public static EventSystem current { get; }
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerEnter { get; set; }
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IScrollHandler { void OnScroll(PointerEventData eventData); }
}
