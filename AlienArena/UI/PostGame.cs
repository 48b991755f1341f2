/*
 * Sets the result label once in Start from the static DidWin flag, which is read only at that
 * moment.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PostGame : MonoBehaviour
{
    public static bool DidWin;
    public TMP_Text WinLoseText;

    void Start()
    {
        if (DidWin) { WinLoseText.text = "Victory!"; } else { WinLoseText.text = "Defeat :("; }
    }
}
