/*
 * Lets the player edit the shared connection string with the SteamVR overlay keyboard. A VRTK
 * "use" opens the keyboard, and each enabled instance listens for the overlay's global keyboard
 * events. The static keyboardShowing and activeKeyboard fields let only one keyboard be open at a
 * time, and only the instance that opened it handles the events. In minimal mode the text is built
 * from each character event. Otherwise the overlay's whole text buffer is copied into
 * DebugConnectToIP.ConnectString after every input.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using VRTK;
using Valve.VR;

public class PodEditIPButton : MonoBehaviour {
    VRTK_InteractableObject _interact;
    public VRTK_InteractableObject Interact {
        get {
            if (!this._interact) {
                this._interact = GetComponent<VRTK_InteractableObject>();
            }
            return this._interact;
        }
    }
    public bool minimalMode = false;
    /// <summary>
    /// Static, so it is shared by every instance: while one instance has the keyboard open, uses on
    /// any other instance are ignored.
    /// </summary>
    static private bool keyboardShowing = false;
    /// <summary>
    /// Reads and writes straight through to DebugConnectToIP.ConnectString, so edits are visible to
    /// anything reading that value.
    /// </summary>
    private string text {
        get {
            return DebugConnectToIP.ConnectString;
        }
        set {
            DebugConnectToIP.ConnectString = value;
        }
    }
    /// <summary>
    /// The instance that opened the keyboard; the event handlers compare against it because every
    /// enabled instance receives the same system events.
    /// </summary>
    static PodEditIPButton activeKeyboard = null;

    void Used(object sender, InteractableObjectEventArgs args) {
        if (keyboardShowing) return;
        Debug.Log("Launching keyboard...");
        keyboardShowing = true;
        activeKeyboard = this;
        var overlay = SteamVR.instance.overlay;
        // The keyboard opens pre-filled with the current connection string, with a 256-character
        // limit and the minimal-mode flag passed through.
        overlay.ShowKeyboard((int)EGamepadTextInputMode.k_EGamepadInputModeNormal, (int)EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine,
                             "Connection String", 256, DebugConnectToIP.ConnectString, this.minimalMode, 0);
    }

    void OnEnable() {
        this.Interact.InteractableObjectUsed += this.Used;
        // The same handlers are disabled in OnDisable, so a disabled button stops receiving
        // keyboard events.
        SteamVR_Events.SystemAction(EVREventType.VREvent_KeyboardCharInput, this.OnKeyboard).Enable(true);
        SteamVR_Events.SystemAction(EVREventType.VREvent_KeyboardClosed, this.OnKeyboardClosed).Enable(true);
    }

    void OnDisable() {
        this.Interact.InteractableObjectUsed -= this.Used;
        SteamVR_Events.SystemAction(EVREventType.VREvent_KeyboardCharInput, this.OnKeyboard).Enable(false);
        SteamVR_Events.SystemAction(EVREventType.VREvent_KeyboardClosed, this.OnKeyboardClosed).Enable(false);
    }

    void OnKeyboard(VREvent_t ev) {
        if (activeKeyboard != this) return;
        VREvent_Keyboard_t keyboard = ev.data.keyboard;

        // The overlay delivers up to 8 bytes of new input per event, padded with zeros.
        Byte[] inputBytes = new Byte[] {keyboard.cNewInput0,
                                        keyboard.cNewInput1,
                                        keyboard.cNewInput2,
                                        keyboard.cNewInput3,
                                        keyboard.cNewInput4,
                                        keyboard.cNewInput5,
                                        keyboard.cNewInput6,
                                        keyboard.cNewInput7};
        int len;
        // Counts bytes up to the first zero or all 8; for example bytes 'a','b',0,... give len 2
        // and decode to "ab".
        for (len = 0; len < 8 && inputBytes[len] != 0; len++) {
            // Do nothing...
        }
        string input = System.Text.Encoding.UTF8.GetString(inputBytes, 0, len);

        // Minimal mode edits the text from each event itself: backspace drops the last character,
        // ESC closes the keyboard, and anything else is appended.
        if (minimalMode) {
            if (input == "\b") {
                // backspace
                if (text.Length > 0) {
                    text = text.Substring(0, text.Length - 1);
                }
            }
            else if (input == "\x1b") { // ESC
                var overlay = SteamVR.instance.overlay;
                overlay.HideKeyboard();
                keyboardShowing = false;
            }
            else {
                this.text += input;
            }

            DebugConnectToIP.ConnectString = text;
        }
        else {
            // Outside minimal mode the overlay holds the full text, so it is read back whole, up
            // to 1024 characters, replacing the string.
            StringBuilder sb = new StringBuilder( 1024 );
            var overlay = SteamVR.instance.overlay;
            overlay.GetKeyboardText(sb, 1024);
            this.text = sb.ToString();

            DebugConnectToIP.ConnectString = text;
        }
    }

    /// <summary>
    /// Releases the single-keyboard lock, but only for the instance that opened the keyboard.
    /// </summary>
    void OnKeyboardClosed(VREvent_t ev)
    {
        if (activeKeyboard != this) return;
        keyboardShowing = false;
        activeKeyboard = null;
    }

    /// <summary>
    /// Opens the keyboard the same way as Used, under the same single-keyboard lock, but with a
    /// different caption.
    /// </summary>
    void KeyboardDemo_Clicked() {
        if (keyboardShowing) return;
        keyboardShowing = true;
        activeKeyboard = this;
        var overlay = SteamVR.instance.overlay;
        overlay.ShowKeyboard((int)EGamepadTextInputMode.k_EGamepadInputModeNormal, (int)EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine,
                             "Description", 256, this.text, this.minimalMode, 0);
    }
}
