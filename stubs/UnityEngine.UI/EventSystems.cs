// Stand-in for UnityEngine.EventSystems (Unity uGUI package): UIBehaviour, EventSystem with the selected object and its select/deselect messages, event data and the handler interfaces.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored in this stub. Unity's BaseEventData keeps it and
        /// exposes the current input module and the selected object.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public Camera enterEventCamera { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new();
        GameObject m_Selected;
        bool m_Selecting;

        public static EventSystem current { get { s_Systems.RemoveAll(s => !s); return s_Systems.Count > 0 ? s_Systems[0] : null; } }
        public GameObject currentSelectedGameObject => m_Selected ? m_Selected : null;

        protected override void OnEnable() => s_Systems.Add(this);
        protected override void OnDisable() => s_Systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer = null)
        {
            // Unity logs an error when a selection is requested while one is still in progress;
            // this stub returns without any message.
            if (m_Selecting || selected == m_Selected) return;
            m_Selecting = true;
            try
            {
                var data = pointer ?? new BaseEventData(this);
                foreach (var h in Handlers<IDeselectHandler>(m_Selected)) h.OnDeselect(data);
                m_Selected = selected;
                foreach (var h in Handlers<ISelectHandler>(m_Selected)) h.OnSelect(data);
            }
            finally { m_Selecting = false; }
        }

        static List<T> Handlers<T>(GameObject target)
        {
            var list = new List<T>();
            if (target && target.activeInHierarchy)
                foreach (var c in target.GetComponents<Component>())
                    if (c is T h && (c is not Behaviour b || b.enabled)) list.Add(h);
            return list;
        }
    }
}
