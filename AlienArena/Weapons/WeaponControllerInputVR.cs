/*
 * Handles VR input for one hand through VRTK controller events for the trigger, touchpad and
 * button two. While the touchpad is held, Update draws a radial weapon menu, and the touchpad
 * angle picks a slot that is applied on release. Control prompt texts and highlights are refreshed
 * from the active weapon every frame. When keyboard-and-mouse mode starts, the component hands
 * over to WeaponControllerInputKBM and tears down the prompt components.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using TMPro;

using VRTK;

//this sends the input to the controller

public class WeaponControllerInputVR : WeaponControllerInput
{
    public GameObject MorphingMenu;
    public TextMeshProUGUI UpSlot;
    public TextMeshProUGUI DownSlot;
    public TextMeshProUGUI LeftSlot;
    public TextMeshProUGUI RightSlot;
    public GameObject arrow;
    public Image selection;
    public Sprite[] selectionSprites;
    bool firing = false;
    private VRTK_ControllerEvents _ControllerEvents;
    private ControlPromptManager _ControlPromptManager;
    public VRTK_ControllerEvents ControllerEvents{
        get{
            if (!_ControllerEvents){
                _ControllerEvents = GetComponent<VRTK_ControllerEvents>();
            }
            return _ControllerEvents;
        }
    }
    public ControlPromptManager ControlPromptManager{
            get{
            if (!_ControlPromptManager){
                _ControlPromptManager = GetComponent<ControlPromptManager>();
            }
            return _ControlPromptManager;
        }
    }
    private void UpdateControlPrompts(bool highlight){
        if (WeaponController == null || WeaponController.ActiveWeapon == null){
            return;
        }
        // Tips run from Trigger up to, but not including, NumTips. A null text leaves that tip
        // unchanged.
        for (ControlPromptManager.Tip tip = ControlPromptManager.Tip.Trigger; tip < ControlPromptManager.Tip.NumTips; tip += 1){
            string text = WeaponController.ActiveWeapon.ControlPromptText(tip);
            if (text != null) {
                ControlPromptManager.ChangeTipText(tip, text);
                if (highlight) {
                    ControlPromptManager.Highlight(tip, WeaponController.ActiveWeapon.ControlPromptColor(tip));
                }
            }
        }
    }
    private void UpdateControlPrompts(){
        UpdateControlPrompts(true);
    }

    /// <summary>
    /// Converts the touchpad point to degrees. Atan gives -90 to 90, x of 0 becomes 90 when y is
    /// positive and 270 otherwise, and a negative x adds 180. For example, (1,1) gives 45, (-1,1)
    /// gives -45 + 180 = 135, and (0,0) gives 270. The arrow's z rotation is set to the result.
    /// </summary>
    float AngleArrow (Vector2 touchpadPosition) {
        // Convert angle to work with the arrow graphics
        float graphicalAngle = (180/Mathf.PI)*Mathf.Atan(touchpadPosition.y/touchpadPosition.x);
        // Check if the touchpads x value is below zero
        bool check = false;
        if (touchpadPosition.x == 0 && touchpadPosition.y > 0)
        {
            check = true;
            graphicalAngle = 90;
        } else if (touchpadPosition.x == 0)
        {
            check = true;
            graphicalAngle = 270;
        }
        if (check == false)
        {
            if (touchpadPosition.x < 0)
            {
                graphicalAngle += 180;
            }
        }
        arrow.transform.localEulerAngles = new Vector3(arrow.transform.localEulerAngles.x, arrow.transform.localEulerAngles.y, graphicalAngle);
        return graphicalAngle;
    }

    int _IndexToSelect;
    /// <summary>
    /// Right (-45 to 45) picks slot 3, up picks slot 2, left picks slot 0, and everything else
    /// picks slot 1. This matches the labels: left shows weapon 0, down weapon 1 and up weapon 2.
    /// Slot 3 is only accepted with four weapons.
    /// </summary>
    void SelectSprite (float angle) {
        if (((angle < 45 && angle > -45) || angle > 315))
        {
             selection.sprite = selectionSprites[0];
             _IndexToSelect = 3;
        } else if (angle < 135 && angle >= 45)
        {
             selection.sprite = selectionSprites[1];
             _IndexToSelect = 2;
        } else if (angle < 225 && angle >= 135)
        {
             selection.sprite = selectionSprites[2];
             _IndexToSelect = 0;
        } else {
             selection.sprite = selectionSprites[3];
             _IndexToSelect = 1;
        }
    }

    void Update()
    {
        if (ControllerEvents.touchpadPressed && WeaponController != null && WeaponController.ActiveWeapon != null && WeaponController.ActiveWeapon.AllowWeaponSwitch())
        {
            try
            {
                // With fewer than three weapons the index exception stops the labelling and is
                // swallowed.
                LeftSlot.text = WeaponController.Weapons[0].DisplayName;
                DownSlot.text = WeaponController.Weapons[1].DisplayName;
                UpSlot.text = WeaponController.Weapons[2].DisplayName;
            } catch(Exception)
            {
               
            }
            MorphingMenu.SetActive(true);


            Vector2 touchpadPosition = ControllerEvents.GetTouchpadAxis();
            float graphicalAngle = AngleArrow(touchpadPosition);
            SelectSprite(graphicalAngle);
        }
        // When the active weapon has no model and VRTK reports the controller hidden, the
        // controller model's renderer is switched back on.
        if(WeaponController != null && WeaponController.ActiveWeapon != null && WeaponController.ActiveWeapon.Model == null && !ControllerEvents.controllerVisible)
        {
            GameObject controlModel = VRTK_DeviceFinder.GetModelAliasController(this.gameObject);
            VRTK_ObjectAppearance.ToggleRenderer(true, controlModel);
        }
        UpdateControlPrompts();
    }

    void OnTouchpadRelease(object sender, ControllerInteractionEventArgs e)
    {
        if (MorphingMenu)
        {
            MorphingMenu.SetActive(false);
        }

        // Applies the last slot the angle produced, which persists between presses and starts at
        // 0. AttemptSelectWeapon still checks whether a switch is allowed.
        AttemptSelectWeapon(_IndexToSelect);
        UpdateControlPrompts(ControlPromptManager.TipsOn);
    }

    void OnTriggerPress(object sender, ControllerInteractionEventArgs e)
    {
        // Presses are ignored while GameRules' AIVR object is active, and a release gets through
        // in that state only if its press was seen.
        if (GameRules.Instance.AIVR.activeSelf)
        {
            return;
        }

        firing = true;

        Fire();
    }

    void OnTriggerRelease(object sender, ControllerInteractionEventArgs e)
    {
        if (GameRules.Instance.AIVR.activeSelf && !firing)
        {
            return;
        }
        firing = false;

        ReleaseFire();
    }

    void OnButtonTwoPress(object sender, ControllerInteractionEventArgs e)
    {
        GameRules.Instance.OnMenuButtonPressed();
    }

    void OnButtonTwoRelease(object sender, ControllerInteractionEventArgs e)
    {
            GameRules.Instance.OnMenuButtonReleased();
    }

    public void DoHapticPulse(float strength)
    {
        // Uses the cached field, which the ControllerEvents property fills when SetupListeners
        // runs on enable.
        VRTK_ControllerHaptics.TriggerHapticPulse(VRTK_ControllerReference.GetControllerReference(_ControllerEvents.gameObject), strength);
    }

    public override void SetupListeners()
    {
        ControllerEvents.TriggerPressed += OnTriggerPress;
        ControllerEvents.TriggerReleased += OnTriggerRelease;
        ControllerEvents.TouchpadReleased += OnTouchpadRelease;
        ControllerEvents.ButtonTwoPressed += OnButtonTwoPress;
        ControllerEvents.ButtonTwoReleased += OnButtonTwoRelease;
    }

    public override void CleanupListeners()
    {
        if (ControllerEvents)
        {
            ControllerEvents.TriggerPressed -= OnTriggerPress;
            ControllerEvents.TriggerReleased -= OnTriggerRelease;
            ControllerEvents.TouchpadReleased -= OnTouchpadRelease;
            ControllerEvents.ButtonTwoPressed -= OnButtonTwoPress;
            ControllerEvents.ButtonTwoReleased -= OnButtonTwoRelease;
        }
    }
    void OnDestroy(){
        if (ControlPromptManager){
            ControlPromptManager.OnTipsVisible -= UpdateControlPrompts;
        }
    }
    /// <summary>
    /// Registers prompt refreshes for when tips are shown. The CallOnEnable callback moves this
    /// hand over to the KBM component, turns tips off, then disables and destroys the highlighter,
    /// the tooltips, the prompt manager and finally this component.
    /// </summary>
    void Awake(){
        ControlPromptManager.OnTipsVisible += UpdateControlPrompts;
        ArenaInputKBM.CallOnEnable(() => {
            enabled = false;
            GetComponent<WeaponControllerInputKBM>().enabled = true;
            if (ControlPromptManager.TipsOn){
                ControlPromptManager.ToggleTips();
            }
            ControlPromptManager.ControllerHighlighter.UnhighlightController();
            ControlPromptManager.ControllerHighlighter.enabled = false;
            Destroy(ControlPromptManager.ControllerHighlighter);
            ControlPromptManager.ControllerTooltips.ToggleTips(false, VRTK_ControllerTooltips.TooltipButtons.None);
            ControlPromptManager.ControllerTooltips.enabled = false;
            Destroy(ControlPromptManager.ControllerTooltips);
            ControlPromptManager.enabled = false;
            Destroy(ControlPromptManager);
            Destroy(this);

        });
    }
}
