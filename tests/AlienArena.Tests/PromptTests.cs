using System.Linq;
using UnityEngine;
using VRTK;
using Xunit;
using Buttons = VRTK.VRTK_ControllerTooltips.TooltipButtons;
using Element = VRTK.SDK_BaseController.ControllerElements;
using Tip = ControlPromptManager.Tip;

public class PromptTests
{
    static ControlPromptManager Prompts(PodRig rig, bool pod, out VRTK_ControllerTooltips tips, out VRTK_ControllerHighlighter lights)
    {
        GameObject hand = rig.LeftGrab.gameObject;
        lights = hand.AddComponent<VRTK_ControllerHighlighter>();
        var prompts = hand.AddComponent<ControlPromptManager>();
        prompts.ControllerTooltips = tips = PodRig.Child(hand, "Tooltips", Vector3.zero).AddComponent<VRTK_ControllerTooltips>();
        if (pod) hand.AddComponent<PodControlPromptManager>();
        Play.Frames(1);
        return prompts;
    }

    static void Button(PodRig rig, string evt) { PodRig.Raise(rig.LeftGrab.controllerEvents, evt, null, new ControllerInteractionEventArgs()); }

    [Fact]
    public void MenuButton_HeldShowsThePodTips_ReleasedHidesThem()
    {
        using var rig = new PodRig();
        ControlPromptManager prompts = Prompts(rig, true, out var tips, out var lights);
        int hidden = 0;
        prompts.OnTipsInvisible += () => hidden++;
        Button(rig, "ButtonTwoPressed");
        Assert.True(prompts.TipsOn);
        Assert.Equal(new[] { Buttons.GripTooltip, Buttons.TouchpadTooltip, Buttons.ButtonTwoTooltip }, tips.shown.OrderBy(b => b));
        Assert.Equal(new[] { "Toggle Tooltips", "Grab", "Teleport", "" },
            new[] { Buttons.ButtonTwoTooltip, Buttons.GripTooltip, Buttons.TouchpadTooltip, Buttons.TriggerTooltip }.Select(b => tips.texts[b]));
        Assert.Equal(new[] { Element.GripLeft, Element.GripRight, Element.Touchpad, Element.ButtonTwo }, lights.highlighted.Keys.OrderBy(e => e));
        Assert.All(lights.highlighted.Values, c => Assert.Equal(Color.yellow, c));
        Button(rig, "ButtonTwoReleased");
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
        Button(rig, "ButtonTwoPressed");
        Assert.Equal(trigger, tips.texts[Buttons.TriggerTooltip]);
        Assert.Equal(grip, tips.texts[Buttons.GripTooltip]);
        Assert.Equal(!v3, tips.shown.Contains(Buttons.GripTooltip));
        Assert.Equal(!v3, lights.highlighted.ContainsKey(Element.GripLeft));
        Assert.Equal(Color.yellow, lights.highlighted[Element.Trigger]);
    }

    [Fact]
    public void Prompts_TimedTouchpadTip_TipTextsAndHighlights_HiddenControllerHidesAll()
    {
        using var rig = new PodRig();
        ControlPromptManager prompts = Prompts(rig, false, out var tips, out var lights);
        prompts.DisplayTouchpadTip("Retract", 1f);
        Assert.Equal("Retract", tips.texts[Buttons.TouchpadTooltip]);
        Assert.Equal(new[] { Buttons.TouchpadTooltip }, tips.shown);
        Assert.Equal(new[] { Element.Touchpad }, lights.highlighted.Keys);
        Engine.Frame(1.1f);
        Assert.Empty(tips.shown);
        prompts.Highlight(Tip.Grip, Color.red);
        Assert.Equal(new[] { Color.red, Color.red }, new[] { lights.highlighted[Element.GripLeft], lights.highlighted[Element.GripRight] });
        Button(rig, "ButtonTwoPressed");
        prompts.ChangeTipText(Tip.Menu, "");
        prompts.ChangeTipText(Tip.Trigger, "Fire");
        Assert.DoesNotContain(Buttons.ButtonTwoTooltip, tips.shown);
        Assert.Equal("Fire", tips.texts[Buttons.TriggerTooltip]);
        Button(rig, "ControllerHidden");
        Assert.Empty(tips.shown);
        Assert.Empty(lights.highlighted);
    }
}
