/*
 * Adds hover and click sounds to a UI button by putting three entries into an EventTrigger on the
 * same object when enabled, and removing exactly those entries when disabled. Sounds play only
 * while the Button found among the children is interactable. A repeated hover sound is held back
 * until the pointer has left and at least 0.1 seconds of real time have passed since the last
 * enter.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

public class ButtonSounds : MonoBehaviour
{
    public const string OnClick = "Sounds/UI/ButtonClick";
    public const string OnHover = "Sounds/UI/ButtonHover";


    EventTrigger _trig;
    public EventTrigger Trigger
    {
        get
        {
            if (!_trig)
            {
                _trig = GetComponent<EventTrigger>();
                if (!_trig)
                {
                    // Creates the EventTrigger when the object has none, so callers always get a
                    // trigger to add entries to.
                    _trig = gameObject.AddComponent<EventTrigger>();
                }
            }
            return _trig;
        }
    }


    Button _btn;
    public Button Button
    {
        get
        {
            if (!_btn)
            {
                _btn = GameObjectExtension.GetComponentInChildrenNoAlloc<Button>(this);
            }
            return _btn;
        }
    }

    float _nextHoverPlaytime;
    bool _buttonHovered = false;

    /// <summary>
    /// Records only the entries this component added, so OnDisable leaves any other triggers in
    /// place.
    /// </summary>
    List<EventTrigger.Entry> _created = new List<EventTrigger.Entry>();

    void OnEnable()
    {
        _buttonHovered = false;
        _nextHoverPlaytime = 0;

        // "on pointer enter..." thereby hover.
        EventTrigger.Entry hoverEntry = new EventTrigger.Entry();
        hoverEntry.eventID = EventTriggerType.PointerEnter;
        hoverEntry.callback.AddListener((BaseEventData ev) =>
        {
            // Example: enter at 5.00 s, exit, then re-enter at 5.05 s; 5.05 is not past 5.10, so
            // no sound plays. Every enter pushes the window out, whether or not it played.
            if (Button.interactable && !_buttonHovered && Time.realtimeSinceStartup > _nextHoverPlaytime)
            {
                SoundManager.PlayOnce(OnHover);
            }
            _buttonHovered = true;
            _nextHoverPlaytime = Time.realtimeSinceStartup + 0.1f;
        });

        // Wait until unhover during the next valid hover
        EventTrigger.Entry unhoverEntry = new EventTrigger.Entry();
        unhoverEntry.eventID = EventTriggerType.PointerExit;
        unhoverEntry.callback.AddListener((BaseEventData ev) =>
        {
            _buttonHovered = false;
        });


        // "on pointer down (click)..."
        EventTrigger.Entry clickEntry = new EventTrigger.Entry();
        clickEntry.eventID = EventTriggerType.PointerDown;
        clickEntry.callback.AddListener((BaseEventData ev) =>
        {
            if (Button.interactable)
            {
                SoundManager.PlayOnce(OnClick);
            }
        });

        _created.Add(hoverEntry);
        _created.Add(clickEntry);
        _created.Add(unhoverEntry);

        Trigger.triggers.Add(hoverEntry);
        Trigger.triggers.Add(unhoverEntry);
        Trigger.triggers.Add(clickEntry);
    }

    void OnDisable()
    {
        foreach (EventTrigger.Entry e in _created)
        {
            Trigger.triggers.Remove(e);
        }
        _created.Clear();
    }
}
