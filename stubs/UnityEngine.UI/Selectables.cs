// Stand-in for UnityEngine.UI.Selectable, Button, Toggle, ToggleGroup, Slider and ScrollRect (Unity uGUI package): interactable state and selection, click/value events, toggle groups, clamped slider values, scroll content tracking.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;

        public Image image => m_TargetGraphic as Image;

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Only the interactable flag is read here, unlike Unity, whose IsInteractable also returns
        /// false when an enclosing CanvasGroup disallows interaction.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable;

        public virtual void Select()
        {
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    /// <summary>
    /// No pointer or submit handling is present, so onClick fires only when invoked directly,
    /// unlike Unity's Button, which invokes it on click and submit.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new();
        public ButtonClickedEvent onClick => m_OnClick;
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        public ToggleGroup group => m_Group;

        protected override void OnEnable() { base.OnEnable(); if (m_Group) m_Group.Register(this); }
        protected override void OnDisable() { if (m_Group) m_Group.m_Toggles.Remove(this); base.OnDisable(); }

        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group && m_Group.isActiveAndEnabled && isActiveAndEnabled)
            {
                if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
                {
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this, sendCallback);
                }
            }
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        internal readonly List<Toggle> m_Toggles = new();

        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        internal void Register(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
        internal bool AnyTogglesOn() => m_Toggles.Exists(t => t.isOn);

        internal void NotifyToggleOn(Toggle toggle, bool sendCallback)
        {
            foreach (var other in m_Toggles.ToArray())
            {
                if (other == toggle) continue;
                if (sendCallback) other.isOn = false;
                else other.SetIsOnWithoutNotify(false);
            }
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new();

        public SliderEvent onValueChanged => m_OnValueChanged;
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
        public bool wholeNumbers => m_WholeNumbers;
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }

        void Set(float input)
        {
            float min = Mathf.Min(m_MinValue, m_MaxValue), max = Mathf.Max(m_MinValue, m_MaxValue);
            float v = Mathf.Clamp(input, min, max);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            m_OnValueChanged.Invoke(v);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new();
        Vector2 m_PrevPosition;
        bool m_HasPrev;

        public RectTransform content => m_Content;
        public RectTransform viewport => m_Viewport;
        public bool horizontal => m_Horizontal;
        public bool vertical => m_Vertical;
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged => m_OnValueChanged;

        public Vector2 normalizedPosition
        {
            get
            {
                var view = viewRect;
                if (!m_Content || !view) return Vector2.zero;
                var corners = new Vector3[4];
                m_Content.GetWorldCorners(corners);
                Vector2 cMin = view.InverseTransformPoint(corners[0]), cMax = view.InverseTransformPoint(corners[2]);
                var r = view.rect;
                return new Vector2(Normalized(r.xMin, r.width, cMin.x, cMax.x - cMin.x), Normalized(r.yMin, r.height, cMin.y, cMax.y - cMin.y));
            }
        }

        RectTransform viewRect => m_Viewport ? m_Viewport : transform as RectTransform;

        static float Normalized(float viewMin, float viewSize, float contentMin, float contentSize)
        {
            if (contentSize <= viewSize) return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        public virtual void StopMovement() => velocity = Vector2.zero;

        protected override void OnEnable() { base.OnEnable(); m_HasPrev = false; }

        /// <summary>
        /// Only a change in content.anchoredPosition raises onValueChanged, and velocity never
        /// moves the content, unlike Unity's ScrollRect, which also reacts to bound changes and
        /// applies drag, inertia and elasticity.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (!m_Content) return;
            var position = m_Content.anchoredPosition;
            if (m_HasPrev && position != m_PrevPosition) m_OnValueChanged.Invoke(normalizedPosition);
            m_PrevPosition = position;
            m_HasPrev = true;
        }
    }
}
