using System.Linq;
using UnityEngine;
using VRTK;
using Xunit;
using Buttons = VRTK.VRTK_ControllerTooltips.TooltipButtons;
using Element = VRTK.SDK_BaseController.ControllerElements;

public class PromptTests
{
    static ControlPromptManager Prompts(PodRig rig, bool pod, out VRTK_ControllerTooltips tips, out VRTK_ControllerHighlighter lights)
    {
        GameObject hand = rig.LeftGrab.gameObject;
        lights = hand.AddComponent<VRTK_ControllerHighlighter>();
        tips = PodRig.Child(hand, "Tooltips", Vector3.zero).AddComponent<VRTK_ControllerTooltips>();
        var prompts = hand.AddComponent<ControlPromptManager>();
        prompts.ControllerTooltips = tips;
        if (pod) hand.AddComponent<PodControlPromptManager>().IsV3 = false;
        Play.Frames(1);
        return prompts;
    }

    static void Press(VRTK_ControllerEvents events, string evt) { PodRig.Raise(events, evt, events, new ControllerInteractionEventArgs()); }

    [Fact]
    public void MenuButton_HeldShowsThePodTips_ReleasedHidesThem()
    {
        using var rig = new PodRig();
        ControlPromptManager prompts = Prompts(rig, true, out var tips, out var lights);
        int hidden = 0;
        prompts.OnTipsInvisible += () => hidden++;
        Press(rig.LeftGrab.controllerEvents, "ButtonTwoPressed");
        Assert.True(prompts.TipsOn);
        Assert.Equal(new[] { Buttons.GripTooltip, Buttons.TouchpadTooltip, Buttons.ButtonTwoTooltip }, tips.shown.OrderBy(b => b));
        Assert.Equal(new[] { "Toggle Tooltips", "Grab", "Teleport", "" },
            new[] { Buttons.ButtonTwoTooltip, Buttons.GripTooltip, Buttons.TouchpadTooltip, Buttons.TriggerTooltip }.Select(b => tips.texts[b]));
        Assert.Equal(new[] { Element.GripLeft, Element.GripRight, Element.Touchpad, Element.ButtonTwo }, lights.highlighted.Keys.OrderBy(e => e));
        Assert.All(lights.highlighted.Values, c => Assert.Equal(Color.yellow, c));

        Press(rig.LeftGrab.controllerEvents, "ButtonTwoReleased");
        Assert.False(prompts.TipsOn);
        Assert.Empty(tips.shown);
        Assert.Empty(lights.highlighted);
        Assert.Equal(1, hidden);
    }

    [Theory]
    [InlineData(true, false, "Click on UI", "")]
    [InlineData(false, true, "Shoot", "Drop")]
    public void PodTips_V3UsesTheTriggerOnly_HoldingShowsShootAndDrop(bool v3, bool holding, string trigger, string grip)
    {
        using var rig = new PodRig();
        Prompts(rig, true, out var tips, out var lights);
        rig.LeftGrab.GetComponent<PodControlPromptManager>().IsV3 = v3;
        if (holding) PodRig.Grab(rig.LeftGrab, PodRig.Rock(Vector3.zero, 0.1f));
        Press(rig.LeftGrab.controllerEvents, "ButtonTwoPressed");
        Assert.Equal(trigger, tips.texts[Buttons.TriggerTooltip]);
        Assert.Equal(grip, tips.texts[Buttons.GripTooltip]);
        Assert.Equal(!v3, tips.shown.Contains(Buttons.GripTooltip));
        Assert.Equal(!v3, lights.highlighted.ContainsKey(Element.GripLeft));
        Assert.Equal(Color.yellow, lights.highlighted[Element.Trigger]);
    }

    [Fact]
    public void Prompts_TimedTouchpadTip_TextsHighlights_HiddenController()
    {
        using var rig = new PodRig();
        ControlPromptManager prompts = Prompts(rig, false, out var tips, out var lights);
        prompts.DisplayTouchpadTip("Retract", 1f);
        Assert.Equal("Retract", tips.texts[Buttons.TouchpadTooltip]);
        Assert.Contains(Buttons.TouchpadTooltip, tips.shown);
        Assert.True(lights.highlighted.ContainsKey(Element.Touchpad));
        Engine.Frame(1.1f);
        Assert.DoesNotContain(Buttons.TouchpadTooltip, tips.shown);
        Assert.False(lights.highlighted.ContainsKey(Element.Touchpad));

        prompts.Highlight(ControlPromptManager.Tip.Grip, Color.red);
        Assert.Equal(Color.red, lights.highlighted[Element.GripRight]);
        prompts.Unhighlight(ControlPromptManager.Tip.Grip);
        Assert.Empty(lights.highlighted);

        Press(rig.LeftGrab.controllerEvents, "ButtonTwoPressed");
        prompts.ChangeTipText(ControlPromptManager.Tip.Menu, "");
        Assert.DoesNotContain(Buttons.ButtonTwoTooltip, tips.shown);
        prompts.ChangeTipText(ControlPromptManager.Tip.Trigger, "Fire");
        Assert.Equal("Fire", tips.texts[Buttons.TriggerTooltip]);
        Press(rig.LeftGrab.controllerEvents, "ControllerHidden");
        Assert.Empty(tips.shown);
        Assert.Empty(lights.highlighted);
    }
}
