using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VRTK;

/// <summary>
/// Disables the button when playing with keyboard and mouse, optionally replacing its text.
/// </summary>
public class KBMDisableButton : MonoBehaviour
{

    public bool ReplaceText = false;
    public string TextToUse;

	// Use this for initialization
	void Start ()
    {
        if (ArenaInputKBM.IsKBM)
        {
            Button button = GetComponent<Button>();

            if (button)
            {
                button.interactable = false;
                if (ReplaceText)
                {
                    var label = GetComponentInChildren<TextMeshProUGUI>();
                    if (label)
                    {
                        label.text = TextToUse;
                    }
                }
            }
        }
    }
}
