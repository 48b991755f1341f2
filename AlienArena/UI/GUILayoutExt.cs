using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// IMGUI controls that GUILayout lacks.
/// </summary>
public static class GUILayoutExt
{
    // The text typed into each float field, by its label
    static readonly Dictionary<string, string> typed = new Dictionary<string, string>();

    // A label and a text field holding a float; text that is not a number leaves the value as it was. The text as typed
    // stays while it is not a number or reads as the value, so "0." or "-" can be typed on the way to a number
    public static float FloatField(GUIContent label, float value)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label);
        float parsed;
        string text;
        if (!typed.TryGetValue(label.text, out text) || (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed != value))
        {
            text = value.ToString(CultureInfo.InvariantCulture);
        }
        typed[label.text] = text = GUILayout.TextField(text);
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
        {
            value = parsed;
        }
        GUILayout.EndHorizontal();
        return value;
    }
}
