// Stand-in for the SteamVR plugin that VRTK sits on (namespaces Valve.VR, Valve.VR.InteractionSystem and
// Valve_VR_Samples): the overlay keyboard holds the text it is shown with; system events (the keyboard's) reach
// the actions enabled for them when the headset's event loop Sends them (SteamVR_Events.System(type).Send).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Events;

namespace Valve.VR
{
    public enum EGamepadTextInputMode { k_EGamepadInputModeNormal }
    public enum EGamepadTextInputLineMode { k_EGamepadTextInputLineModeSingleLine }
    public enum EVREventType { VREvent_KeyboardCharInput, VREvent_KeyboardClosed }

    public struct VREvent_Keyboard_t
    {
        public byte cNewInput0, cNewInput1, cNewInput2, cNewInput3, cNewInput4, cNewInput5, cNewInput6, cNewInput7;
    }

    public struct VREvent_Data_t
    {
        public VREvent_Keyboard_t keyboard;
    }

    public struct VREvent_t
    {
        public VREvent_Data_t data;
    }

    public class CVROverlay
    {
        public bool keyboardShowing;
        public string keyboardText = "";

        public void ShowKeyboard(int eInputMode, int eLineInputMode, string pchDescription, uint unCharMax, string pchExistingText, bool bUseMinimalMode, ulong uUserValue)
        {
            keyboardShowing = true;
            keyboardText = pchExistingText ?? "";
        }
        public void HideKeyboard() { keyboardShowing = false; }
        public uint GetKeyboardText(StringBuilder pchText, uint cchText)
        {
            string text = keyboardText.Length < cchText ? keyboardText : keyboardText.Substring(0, (int)Math.Max(0, cchText - 1));
            pchText.Clear().Append(text);
            return (uint)text.Length;
        }
    }

    public class SteamVR
    {
        public static SteamVR instance { get; } = new SteamVR();
        public CVROverlay overlay { get; } = new CVROverlay();
    }

    public static class SteamVR_Events
    {
        // One event per system event type; the headset's event loop Sends on it.
        public class Event<T> : UnityEvent<T>
        {
            public void Listen(UnityAction<T> action) { AddListener(action); }
            public void Remove(UnityAction<T> action) { RemoveListener(action); }
            public void Send(T arg0) { Invoke(arg0); }
        }

        static readonly Dictionary<EVREventType, Event<VREvent_t>> systemEvents = new Dictionary<EVREventType, Event<VREvent_t>>();

        public static Event<VREvent_t> System(EVREventType eventType)
        {
            if (!systemEvents.TryGetValue(eventType, out Event<VREvent_t> e)) systemEvents[eventType] = e = new Event<VREvent_t>();
            return e;
        }

        public class Action
        {
            readonly Event<VREvent_t> evt;
            readonly UnityAction<VREvent_t> action;
            public bool enabled;
            internal Action(Event<VREvent_t> evt, UnityAction<VREvent_t> action) { this.evt = evt; this.action = action; }
            public void Enable(bool enabled)
            {
                this.enabled = enabled;
                if (enabled) evt.Listen(action); else evt.Remove(action);
            }
        }

        public static Action SystemAction(EVREventType eventType, UnityAction<VREvent_t> action) { return new Action(System(eventType), action); }
    }
}

// The project imports these namespaces without naming a type from them.
namespace Valve.VR.InteractionSystem
{
    static class Namespace { }
}

namespace Valve_VR_Samples
{
    static class Namespace { }
}
