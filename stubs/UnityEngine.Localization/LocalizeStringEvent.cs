// Stand-in for UnityEngine.Localization.Components.LocalizeStringEvent (Unity Localization package): while enabled it follows its LocalizedString and sends each new text to OnUpdateString.
using UnityEngine.Events;

namespace UnityEngine.Localization.Components
{
    /// <summary>
    /// Keeps only the string reference and the update event, subscribing while enabled; the other
    /// members of Unity's component are absent here.
    /// </summary>
    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] LocalizedString m_StringReference = new();
        [SerializeField] UnityEvent<string> m_UpdateString = new();
        LocalizedString m_Subscribed;

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                Unsubscribe();
                m_StringReference = value;
                if (isActiveAndEnabled) Subscribe();
            }
        }

        public UnityEvent<string> OnUpdateString { get => m_UpdateString; set => m_UpdateString = value; }

        public void RefreshString() => m_StringReference?.RefreshString();

        void OnEnable() => Subscribe();
        void OnDisable() => Unsubscribe();

        void Subscribe()
        {
            Unsubscribe();
            if (m_StringReference == null) return;
            m_Subscribed = m_StringReference;
            m_Subscribed.StringChanged += UpdateString;
        }

        void Unsubscribe()
        {
            if (m_Subscribed == null) return;
            m_Subscribed.StringChanged -= UpdateString;
            m_Subscribed = null;
        }

        void UpdateString(string value) => m_UpdateString?.Invoke(value);
    }
}
