// Stand-in for Unity's UI module (UnityEngine.UI) and RectTransform: plain components holding what is set on
// them. Button.onClick, Toggle.onValueChanged and Slider.onValueChanged invoke their listeners; a Toggle or
// Slider fires only when its value changes, and a Slider clamps to its range. Pointer clicks come from the
// input device, so nothing here clicks.
using UnityEngine.Events;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 offsetMin, offsetMax;

        // A RectTransform takes the place of the object's Transform, keeping its place in the hierarchy.
        internal static RectTransform Replace(GameObject go)
        {
            Transform old = go.transform;
            if (old is RectTransform done) return done;
            var rt = new RectTransform { gameObjectValue = go, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rt.parentValue = old.parentValue;
            if (old.parentValue != null) old.parentValue.children[old.parentValue.children.IndexOf(old)] = rt;
            foreach (Transform c in old.children) { c.parentValue = rt; rt.children.Add(c); }
            go.components[0] = rt;
            return rt;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public readonly ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public readonly ToggleEvent onValueChanged = new ToggleEvent();
        bool m_IsOn;
        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public readonly SliderEvent onValueChanged = new SliderEvent();
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        float m_Value;
        public float value
        {
            get { return m_Value; }
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.Round(v);
                if (m_Value == v) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}
