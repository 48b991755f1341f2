/*
 * Keeps a TextMeshPro label showing the current connection string. Start writes the initial value,
 * and while the object is enabled the ConnectStringChanged event updates the label with each new
 * string.
 */
using UnityEngine;
using TMPro;

public class PodSetIPToPlayerPrefs : MonoBehaviour {
    TMP_Text _text;
    public TMP_Text TextEntry {
        get {
            if (!this._text) {
                this._text = GetComponent<TMP_Text>();
            }
            return this._text;
        }
    }

    void StringChanged(string text) {
        this.TextEntry.text = text;
    }

    void OnEnable() {
        DebugConnectToIP.ConnectStringChanged += StringChanged;
    }

    void OnDisable() {
        DebugConnectToIP.ConnectStringChanged -= StringChanged;
    }

    void Start() {
        this.TextEntry.text = DebugConnectToIP.ConnectString;
    }
}
