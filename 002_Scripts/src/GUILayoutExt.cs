using System.Globalization;
using UnityEngine;

/// <summary>
/// IMGUI controls that GUILayout lacks.
/// </summary>
public static class GUILayoutExt
{
    // A label and a text field holding a float; text that is not a number leaves the value as it was
    public static float FloatField(GUIContent label, float value)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label);
        float parsed;
        if (float.TryParse(GUILayout.TextField(value.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
        {
            value = parsed;
        }
        GUILayout.EndHorizontal();
        return value;
    }
}
