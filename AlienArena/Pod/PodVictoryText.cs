/*
 * Shows the outcome of the last match when this object starts. The static flags ExitingGame and
 * DidWin are read in Start. Start also clears ExitingGame, so each exit shows the win or lose text
 * only once; any other start shows an empty label.
 */
using UnityEngine;
using TMPro;

public class PodVictoryText : SingletonBehaviour<PodVictoryText> {
    public string WinText = "YOU DEFEATED";
    public string LoseText = "YOU DIED";
    public static bool ExitingGame;
    public static bool DidWin;

    TextMeshPro _text;
    TextMeshPro Text {
        get {
            if (!this._text) {
                this._text = GetComponent<TextMeshPro>();
            }
            return this._text;
        }
    }

    void Start() {
        if (PodVictoryText.ExitingGame) {
            PodVictoryText.ExitingGame = false;
            if (PodVictoryText.DidWin) {
                this.Text.text = this.WinText;
            }
            else {
                this.Text.text = this.LoseText;
            }
        }
        else {
            this.Text.text = string.Empty;
        }
    }
}
