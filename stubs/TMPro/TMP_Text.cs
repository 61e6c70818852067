// Stand-in for TMPro.TMP_Text, TextMeshProUGUI and TextAlignmentOptions (TextMesh Pro package): a UI graphic that keeps its text and font settings as set and draws nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, MidlineLeft = 4097 }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";
        [SerializeField] float m_fontSize = 36f, m_fontSizeMin = 18f, m_fontSizeMax = 72f;
        [SerializeField] bool m_enableAutoSizing;
        [SerializeField] Vector4 m_margin;
        [SerializeField] TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        public virtual string text
        {
            get => m_text;
            set { if (m_text == value) return; m_text = value ?? ""; SetVerticesDirty(); }
        }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; SetVerticesDirty(); } }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        /// <summary>
        /// Read-only in this stub; TextMesh Pro's TMP_Text also has a setter that turns auto-sizing
        /// on or off.
        /// </summary>
        public bool enableAutoSizing => m_enableAutoSizing;
        public virtual Vector4 margin { get => m_margin; set { m_margin = value; SetVerticesDirty(); } }
        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; SetVerticesDirty(); } }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
