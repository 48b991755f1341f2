/*
 * A test component that owns a reliable float sync var and an unreliable string sync var. It draws
 * a draggable IMGUI window where the values can be edited, an object RPC can be sent with typed
 * text, and the object can be destroyed. Edits in the text fields are pushed into the sync vars,
 * and values changed remotely are copied back into the fields when the user has not typed that
 * frame.
 */
using Networking;
using System;
using UnityEngine;

public class SyncVarTest : NetworkedComponent {
    public SyncVar<float> TestFloat;
    public SyncVar<string> TestString;
    string tempFloatString;
    string tempRealString;
    /// <summary>
    /// The float is created reliable and the string unreliable.
    /// </summary>
    protected override void InitializeSyncVars() {
        TestFloat = this.CreateReliableSyncVar(0f);
        TestString = this.CreateUnreliableSyncVar("Test string");
    }

    /// <summary>
    /// The RPC name "oRcvRPC" must match the one passed to SendRPC below.
    /// </summary>
    [ObjectRPC("oRcvRPC")]
    private void onReceiveRPC(string data) {
        Debug.LogError("Received RPC with data: " + data);
    }

    Rect wndRect = new Rect(0, 0, 200, 200);
    string cmdString = string.Empty;
    /// <summary>
    /// wndRect is fed back in, so the window keeps any position the user drags it to.
    /// </summary>
    void OnGUI() {
        wndRect = GUILayout.Window(0, wndRect, (id) => {
            // The field texts are initialised on the first draw. The string field starts empty and
            // picks up the synced value on a later frame.
            if (tempFloatString == null) {
                tempFloatString = TestFloat.Value.ToString();
                tempRealString = string.Empty;
            }
            var temp = tempFloatString;
            tempFloatString = GUILayout.TextField(tempFloatString);
            float v;
            // Text starting or ending with a dot is not parsed, so a half-typed "1." is not turned
            // into 1 and rewritten under the user.
            if (!tempFloatString.EndsWith(".")
                && !tempFloatString.StartsWith(".")
                && float.TryParse(tempFloatString, out v)
                && v != TestFloat.Value) {
                // A changed field means the user typed this frame. An unchanged field whose value
                // still differs means the value arrived from the network.
                if(tempFloatString != temp) {       // is user input
                    TestFloat.Value = v;
                }
                else {
                    tempFloatString = TestFloat.Value.ToString();   // syncing change received
                }
            }
            temp = tempRealString;
            tempRealString = GUILayout.TextField(tempRealString);
            if (temp != tempRealString) {       // is user input
                TestString.Value = tempRealString;
            }
            else if(tempRealString != TestString.Value) {   // syncing change received
                // Remote string changes are pulled only on frames without user input.
                tempRealString = TestString.Value;
            }
            cmdString = GUILayout.TextField(cmdString);
            // Sends the typed text as the RPC's data argument.
            if (GUILayout.Button("Send RPC")) {
                SendRPC("oRcvRPC", cmdString);
            }
            if (GUILayout.Button("Destroy")) {
                Destroy(gameObject);
            }
        }, name);
    }
}
