/*
 * Drives the VRTK tooltips and button highlights on one controller. Pressing ButtonTwo turns the
 * main tips on and releasing it turns them off, since both events call ToggleTips, and a hidden or
 * disabled controller clears all tips and highlights. When tips come on while the controller is
 * hidden, the controller is made semi-visible around the active weapon model. A weapon holster or
 * unholster hides the tips, and the next such event shows them again. Other components adjust
 * single tips through ChangeTipText, Highlight and the touchpad methods, and react to
 * OnTipsVisible and OnTipsInvisible.
 */
using UnityEngine;
using System.Collections;
using VRTK;


public class ControlPromptManager : MonoBehaviour
{
    public VRTK_ControllerTooltips ControllerTooltips;

    VRTK_ControllerEvents _ControllerEvents;
    VRTK_ControllerHighlighter _ControllerHighlighter;
    public VRTK_ControllerHighlighter ControllerHighlighter { get { return _ControllerHighlighter; } }

    VRTK_InteractGrab _InteractGrab;

    WeaponControllerInput _WeaponInput;
    /// <summary>
    /// Set when a weapon switch hid the tips, so the following switch event knows to show them
    /// again.
    /// </summary>
    bool _UnhandledWeaponSwitch;


    bool _TipsOn;
    /// <summary>
    /// Controller visibility recorded when tips were turned on; it decides whether semi-visibility
    /// must be undone when they turn off.
    /// </summary>
    bool _WasVisible;

    /// <summary>
    /// Handle of the timed touchpad display, kept so any later touchpad call can cancel it.
    /// </summary>
    Coroutine _DisplayTouchpadTipRoutine;

    public enum Tip
    {
        Trigger,
        Grip,
        Touchpad,
        Menu,
		/// <summary>
		/// Count marker, not a real tip; the switch methods ignore it.
		/// </summary>
		NumTips
    }

    public event System.Action OnTipsVisible;
    public event System.Action OnTipsInvisible;

    // Use this for initialization
    void Start()
    {
        _ControllerEvents = GetComponent<VRTK_ControllerEvents>();
        _ControllerHighlighter = GetComponent<VRTK_ControllerHighlighter>();
        _InteractGrab = GetComponent<VRTK_InteractGrab>();

        // Starts with every tooltip hidden, so the first ButtonTwo press is what shows them.
        ControllerTooltips.ResetTooltip();
        ControllerTooltips.ToggleTips(false, VRTK_ControllerTooltips.TooltipButtons.None);

        _ControllerEvents.ControllerHidden += DoControllerInvisible;
        _ControllerEvents.ControllerDisabled += DoControllerInvisible;

        _ControllerEvents.ButtonTwoPressed += DoButtonTwoPressed;
        _ControllerEvents.ButtonTwoReleased += DoButtonTwoReleased;
    }


    /// <summary>
    /// Polls once per frame until the weapon controller exists, then subscribes to both switch
    /// events; without a WeaponControllerInput it subscribes to nothing.
    /// </summary>
    System.Collections.IEnumerator WaitForWeaponControllerThenSubscribe()
    {
        _WeaponInput = GetComponent<WeaponControllerInput>();
		if (_WeaponInput) 
		{
			while (_WeaponInput.WeaponController == null)
				yield return null;
			
			_WeaponInput.WeaponController.OnBeforeHolsteredWeapon += OnWeaponSwitched;
			_WeaponInput.WeaponController.OnAfterUnholsteredWeapon += OnWeaponSwitched;
		}
    }

    void OnEnable()
    {
        // Started on each enable, matching the unsubscribe in OnDisable.
        StartCoroutine(WaitForWeaponControllerThenSubscribe());
    }

    void OnDisable()
    {
        if (_WeaponInput && _WeaponInput.WeaponController)
        {
            _WeaponInput.WeaponController.OnBeforeHolsteredWeapon -= OnWeaponSwitched;
            _WeaponInput.WeaponController.OnAfterUnholsteredWeapon -= OnWeaponSwitched;
        }
    }

    /// <summary>
    /// Holster then unholster: the first event finds tips on, hides them and sets the flag; the
    /// second finds them off with the flag set, clears the flag and shows them. With tips already
    /// off and no flag set, a switch does nothing.
    /// </summary>
    void OnWeaponSwitched()
    {
        if (_TipsOn)
        {
            _UnhandledWeaponSwitch = true;
            ToggleTips();   // Toggle 1
        }
        else if (_UnhandledWeaponSwitch)
        {
            _UnhandledWeaponSwitch = false;
            ToggleTips();   // Toggle 2
        }
    }


    public bool TipsOn { get { return _TipsOn; } }

    public void ToggleTips()
    {
        if (_TipsOn)
        {
            _TipsOn = false;

            // Only undoes semi-visibility if the controller was hidden when tips came on; then
            // _WasVisible is refreshed from the current state.
            if (!_WasVisible)
                _InteractGrab.ToggleControllerSemiVisibility(false, _WeaponInput.WeaponController.ActiveWeapon.Model.gameObject);
            _WasVisible = _ControllerEvents.controllerVisible;
			HideAll();
        }
        else
        {
			_TipsOn = true;
			_WasVisible = _ControllerEvents.controllerVisible;

			// Needs the weapon input, its controller and an active weapon with a model whenever
			// the controller is hidden at this point.
			if (!_WasVisible)
                _InteractGrab.ToggleControllerSemiVisibility(true, _WeaponInput.WeaponController.ActiveWeapon.Model.gameObject);

			ToggleMainTips(true);
        }
    }

    void DoButtonTwoPressed(object sender, ControllerInteractionEventArgs e)
    {
        ToggleTips();
    }

    /// <summary>
    /// Release toggles again, so tips normally show only while ButtonTwo is held.
    /// </summary>
    void DoButtonTwoReleased(object sender, ControllerInteractionEventArgs e)
    {
        ToggleTips();
    }

    void DoControllerInvisible(object sender, ControllerInteractionEventArgs e)
    {
        HideAll();
    }

    void InitialTips()
    {
        ToggleMainTips(true);
    }


    /// <summary>
    /// Hides every tooltip and clears every highlight but leaves _TipsOn as it was, then tells
    /// listeners.
    /// </summary>
    public void HideAll()
    {
        ControllerTooltips.ToggleTips(false, VRTK_ControllerTooltips.TooltipButtons.None);
        _ControllerHighlighter.UnhighlightController();

		if (OnTipsInvisible != null)
			OnTipsInvisible();
    }


    /// <summary>
    /// Sets the fixed texts and shows or hides the ButtonTwo, grip, trigger and touchpad tips
    /// together. With state true it lights those controls and raises OnTipsVisible last, so
    /// listeners can override any of it. With false it does not remove highlights.
    /// </summary>
    void ToggleMainTips(bool state)
    {
        ControllerTooltips.UpdateText(VRTK_ControllerTooltips.TooltipButtons.ButtonTwoTooltip, "Toggle Tooltips");
        ControllerTooltips.UpdateText(VRTK_ControllerTooltips.TooltipButtons.GripTooltip, "Grab/Climb");
        ControllerTooltips.UpdateText(VRTK_ControllerTooltips.TooltipButtons.TriggerTooltip, "Grapple/Shoot");
        ControllerTooltips.ToggleTips(state, VRTK_ControllerTooltips.TooltipButtons.ButtonTwoTooltip);
        ControllerTooltips.ToggleTips(state, VRTK_ControllerTooltips.TooltipButtons.GripTooltip);
        ControllerTooltips.ToggleTips(state, VRTK_ControllerTooltips.TooltipButtons.TriggerTooltip);
        ToggleTouchpadTip(state, "Switch Weapon", true);

        if (state)
        {
            // Highlight Menu & Trigger-jam & Grip-jam
            _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.ButtonTwo, Color.yellow);
            _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.Trigger, Color.yellow);
            _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.GripLeft, Color.yellow);
            _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.GripRight, Color.yellow);

			if (OnTipsVisible != null)
				OnTipsVisible();
        }
    }

    public void ToggleTouchpadTip(bool state, bool highlight=true)
    {
        // Cancels a pending timed display so it cannot later hide a tip shown here.
        if (_DisplayTouchpadTipRoutine != null)
        {
            StopCoroutine(_DisplayTouchpadTipRoutine);
            _DisplayTouchpadTipRoutine = null;
        }

        ControllerTooltips.ToggleTips(state, VRTK_ControllerTooltips.TooltipButtons.TouchpadTooltip);

        if (highlight)
        {
            if (state)
            {
                _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.Touchpad, Color.yellow);
            }
            else
            {
                _ControllerHighlighter.UnhighlightElement(SDK_BaseController.ControllerElements.Touchpad);
            }
        }
    }

    /// <summary>
    /// Sets the touchpad text first, then shows or hides the tip through the overload above.
    /// </summary>
    public void ToggleTouchpadTip(bool state, string text, bool highlight = true)
    {
        ControllerTooltips.UpdateText(VRTK_ControllerTooltips.TooltipButtons.TouchpadTooltip, text);
        ToggleTouchpadTip(state, highlight);
    }

    System.Collections.IEnumerator DisplayTouchpadTipRoutine(float seconds)
    {
        ToggleTouchpadTip(true);
        yield return new WaitForSeconds(seconds);
        ToggleTouchpadTip(false);
    }

    public void DisplayTouchpadTip(float seconds = 3f)
    {
        // The handle is cleared before starting, so the routine's first ToggleTouchpadTip(true),
        // which runs inside StartCoroutine, finds nothing to stop; the new handle is stored after
        // that.
        if (_DisplayTouchpadTipRoutine != null)
        {
            StopCoroutine(_DisplayTouchpadTipRoutine);
            _DisplayTouchpadTipRoutine = null;
        }
        _DisplayTouchpadTipRoutine = StartCoroutine(DisplayTouchpadTipRoutine(seconds));
    }

    public void DisplayTouchpadTip(string text, float seconds = 3f)
    {
        ControllerTooltips.UpdateText(VRTK_ControllerTooltips.TooltipButtons.TouchpadTooltip, text);
        DisplayTouchpadTip(seconds);
    }

    public void ChangeTipText(Tip tip, string text = "")
    {
        // Null and empty text both count as clearing, which sets the text and hides the tooltip;
        // any other text only changes the label and leaves visibility alone.
        bool clearing = (text == null || text == string.Empty);

        switch (tip)
        {
            case Tip.Trigger:
                ControllerTooltips.UpdateText(VRTK_ControllerTooltips.TooltipButtons.TriggerTooltip, text);
                if (clearing)
                    ControllerTooltips.ToggleTips(false, VRTK_ControllerTooltips.TooltipButtons.TriggerTooltip);
                break;
            case Tip.Grip:
                ControllerTooltips.UpdateText(VRTK_ControllerTooltips.TooltipButtons.GripTooltip, text);
                if (clearing)
                    ControllerTooltips.ToggleTips(false, VRTK_ControllerTooltips.TooltipButtons.GripTooltip);
                break;
            case Tip.Touchpad:
                ControllerTooltips.UpdateText(VRTK_ControllerTooltips.TooltipButtons.TouchpadTooltip, text);
                if (clearing)
                    ControllerTooltips.ToggleTips(false, VRTK_ControllerTooltips.TooltipButtons.TouchpadTooltip);
                break;
            case Tip.Menu:
                ControllerTooltips.UpdateText(VRTK_ControllerTooltips.TooltipButtons.ButtonTwoTooltip, text);
                if (clearing)
                    ControllerTooltips.ToggleTips(false, VRTK_ControllerTooltips.TooltipButtons.ButtonTwoTooltip);
                break;
            default:
                // NumTips and any other value do nothing.
                break;
        }
    }

    public void Highlight(Tip tip, Color color)
    {
        switch (tip)
        {
            case Tip.Trigger:
                _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.Trigger, color);
                break;
            case Tip.Grip:
                // Grip covers both grip sides.
                _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.GripLeft, color);
                _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.GripRight, color);
                break;
            case Tip.Touchpad:
                _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.Touchpad, color);
                break;
            case Tip.Menu:
                _ControllerHighlighter.HighlightElement(SDK_BaseController.ControllerElements.ButtonTwo, color);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Shortcut using the same yellow as the built-in prompts.
    /// </summary>
    public void Highlight(Tip tip)
    {
        Highlight(tip, Color.yellow);
    }

    public void Unhighlight(Tip tip)
    {
        switch (tip)
        {
            case Tip.Trigger:
                _ControllerHighlighter.UnhighlightElement(SDK_BaseController.ControllerElements.Trigger);
                break;
            case Tip.Grip:
                _ControllerHighlighter.UnhighlightElement(SDK_BaseController.ControllerElements.GripLeft);
                _ControllerHighlighter.UnhighlightElement(SDK_BaseController.ControllerElements.GripRight);
                break;
            case Tip.Touchpad:
                _ControllerHighlighter.UnhighlightElement(SDK_BaseController.ControllerElements.Touchpad);
                break;
            case Tip.Menu:
                _ControllerHighlighter.UnhighlightElement(SDK_BaseController.ControllerElements.ButtonTwo);
                break;
            default:
                break;
        }
    }
}
