/*
 * Error screen that activates itself with a given message and deactivates on Hide.
 */
using TMPro;
using UnityEngine;

public class ErrorPanel : BaseShitUI {
    public TextMeshProUGUI ErrorText;

    public void ShowError(string text) {
        this.gameObject.SetActive(true);
        this.ErrorText.text = text;
    }

    public void Hide() {
        this.gameObject.SetActive(false);
    }
}
