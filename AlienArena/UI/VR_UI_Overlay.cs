using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A colour over the whole view, for fades and flashes. The colour and its fade are kept here across scene
/// loads, driven by an object of its own; each overlay placed in front of a camera shows it on its Image.
/// </summary>
public class VR_UI_Overlay : MonoBehaviour
{
    public Image Overlay;

    static VR_UI_Overlay _driver;
    static Color _color;
    static float _targetAlpha;
    static float _fadeSpeed;
    static bool _unscaledTime;

    static void EnsureDriver()
    {
        if (!_driver)
        {
            var go = new GameObject("[VR_UI_Overlay]");
            DontDestroyOnLoad(go);
            _driver = go.AddComponent<VR_UI_Overlay>();
        }
    }

    public static void SetOverlayColor(Color color)
    {
        EnsureDriver();
        _color = color;
        _targetAlpha = color.a;
    }

    // Fades the alpha to the given one over duration seconds (unscaled time if ignoreTimeScale)
    public static void CrossfadeOverlayAlpha(float alpha, float duration, bool ignoreTimeScale = false)
    {
        EnsureDriver();
        _targetAlpha = alpha;
        _fadeSpeed = duration > 0 ? Mathf.Abs(alpha - _color.a) / duration : 0;
        if (duration <= 0)
        {
            _color.a = alpha;
        }
        _unscaledTime = ignoreTimeScale;
    }

    public static void Flash(Color color, float duration)
    {
        SetOverlayColor(color);
        CrossfadeOverlayAlpha(0, duration);
    }

    void Update()
    {
        if (this == _driver)
        {
            _color.a = Mathf.MoveTowards(_color.a, _targetAlpha, _fadeSpeed * (_unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime));
        }
        if (Overlay)
        {
            Overlay.color = _color;
        }
    }
}
