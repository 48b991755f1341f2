/*
 * Adjusts controller prompts for the pod each time ControlPromptManager reports its main tooltips
 * visible, overwriting the generic texts and highlights it has just set. The touchpad always
 * becomes "Teleport", then the trigger and grip prompts depend on IsV3 and, otherwise, on whether
 * the hand is holding something. Subscription follows OnEnable and OnDisable, while the
 * highlighter is fetched in Start.
 */
using UnityEngine;
using VRTK;


[RequireComponent(typeof(ControlPromptManager))]
public class PodControlPromptManager : MonoBehaviour
{
    public bool IsV3;

    VRTK_ControllerEvents _ControllerEvents;
    VRTK_ControllerHighlighter _ControllerHighlighter;

    ControlPromptManager _ControllerPrompts;

    VRTK_InteractGrab _InteractGrabInstance;
    VRTK_InteractGrab _InteractGrab
    {
        get {
            if (_InteractGrabInstance == null)
            {
                _InteractGrabInstance = GetComponent<VRTK_InteractGrab>();
            }
            return _InteractGrabInstance;
        }
    }

    /// <summary>
    /// Treated as empty-handed when no VRTK_InteractGrab is present.
    /// </summary>
    bool _EmptyHanded
    {
        get {
            return (!_InteractGrab) || _InteractGrab.emptyHanded;
        }
    }

    void Start ()
    {
        _ControllerHighlighter = GetComponent<VRTK_ControllerHighlighter>();
    }

    void OnEnable()
    {
        _ControllerPrompts = GetComponent<ControlPromptManager>();
        // ControlPromptManager raises OnTipsVisible after it has written its own tooltip texts and
        // highlights, so the changes made in the handler win.
        _ControllerPrompts.OnTipsVisible += OnMainTooltipsVisible;
        _ControllerPrompts.OnTipsInvisible += OnMainTooltipsInVisible;
    }

    void OnDisable()
    {
        // Removes the same handlers added in OnEnable, so re-enabling does not subscribe them
        // twice.
        if (_ControllerPrompts != null)
        {
            _ControllerPrompts.OnTipsVisible -= OnMainTooltipsVisible;
            _ControllerPrompts.OnTipsInvisible -= OnMainTooltipsInVisible;
        }
    }


    void OnMainTooltipsInVisible()
    {
    }

    void OnMainTooltipsVisible()
    {
        _ControllerPrompts.ToggleTouchpadTip(true, "Teleport");    // Button is active
        _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.Touchpad, Color.yellow);

        if (IsV3)
        {
            // Only the trigger jam is used on V3
			_ControllerHighlighter.UnhighlightElement(SDK_BaseController.ControllerElements.GripLeft);
			_ControllerHighlighter.UnhighlightElement(SDK_BaseController.ControllerElements.GripRight);
            _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.Trigger, Color.yellow);
            _ControllerPrompts.ChangeTipText(ControlPromptManager.Tip.Trigger, "Click on UI");
            // An empty string makes ChangeTipText hide the grip tooltip as well as clear its text.
            _ControllerPrompts.ChangeTipText(ControlPromptManager.Tip.Grip, "");    // Turn off text
        }
		else if (_EmptyHanded)
		{
            _ControllerHighlighter.UnhighlightElement(SDK_BaseController.ControllerElements.Trigger);
            _ControllerPrompts.ChangeTipText(ControlPromptManager.Tip.Trigger, "");    // Turn off text
            _ControllerPrompts.ChangeTipText(ControlPromptManager.Tip.Grip, "Grab"); // Button is active
		}
		else
		{
            // Light up the Trigger jam & update trigger action to shoot
            _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.Trigger, Color.yellow);
            _ControllerPrompts.ChangeTipText(ControlPromptManager.Tip.Trigger, "Shoot");    // Button is active

            // Update grip action to drop
            _ControllerPrompts.ChangeTipText(ControlPromptManager.Tip.Grip, "Drop");        // Button is active
        }
    }
}
