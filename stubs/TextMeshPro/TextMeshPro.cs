// Stand-in for TextMeshPro (namespace TMPro): text components holding their text, font and colour as they are
// set; nothing is drawn. The input field's end-of-edit event comes from typing on a device, so no one raises it.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : Graphic
    {
        [SerializeField] string m_text = "";
        public TMP_FontAsset font;
        public string text { get { return m_text; } set { m_text = value; } }
        public float alpha { get { return color.a; } set { Color c = color; c.a = value; color = c; } }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public readonly SubmitEvent onEndEdit = new SubmitEvent();
        [SerializeField] string m_Text = "";
        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
    }
}
