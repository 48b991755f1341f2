using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class TutorialTests
{
    static string Subtitle() { TextMeshPro t = Object.FindObjectOfType<TextMeshPro>(); return t ? t.text : null; }
    static string Picture() { return Object.FindObjectOfType<SpriteRenderer>().sprite?.name; }

    [Fact]
    public void MainTutorial_FromTheMenu_BlocksWeapons_TeachesInTheArena_StopsWhenTheMenuLoads()
    {
        Play.Start();
        Engine.Reset();
        new GameObject("BaseMenu").AddComponent<BaseMenuUI>().RunTutorialWeShouldMoveThis();
        Assert.True(TutorialSystem.BlockWeaponSpawns);
        Assert.True(Play.Until(() => SceneManager.GetActiveScene().buildIndex == 2, 5));
        using var rig = new PodRig(reset: false);
        Assert.True(Play.Until(() => Subtitle() == "Hold down either trigger to prepare your tether..."));
        Assert.True(rig.Said("[Tutorial] Welcome to the Arena!"));
        Assert.Equal("Controller wtrigger highlighted", Picture());
        AudioSource vo = GameObject.Find("Tutorial VO Source").GetComponent<AudioSource>();
        Assert.Equal("VO_Tut_PostPullFromBar", vo.clip.name);
        Assert.True(vo.isPlaying);
        Assert.True(TutorialSystem.IsTutorialRunning);
        SceneManager.LoadScene(1);
        Play.Frames(1);
        Assert.False(TutorialSystem.IsTutorialRunning);
        Assert.False(TutorialSystem.BlockWeaponSpawns);
    }

    [Fact]
    public void PodExitTutorial_StartsWithThePod_PromptsTheLaunchKey_ThenTheGrapple()
    {
        using var rig = new PodRig();
        rig.Rules(new Vector3(0, 0, -10)).AIKBM.SetActive(true);
        FreezeUntilGrab pod = PodTests.Pod(rig, new GameObject("Bar"));
        Assert.True(Play.Until(() => Subtitle() == "Press [Space] to exit your pod."));
        Input.Press(KeyCode.Space);
        Play.Frames(2);
        Input.Release(KeyCode.Space);
        Assert.Equal(FreezeUntilGrab.FreezeState.Escaped, pod.State);
        Assert.Equal(new Vector3(0, 0, 2.3f), rig.Body.velocity);
        Assert.True(Play.Until(() => Subtitle() == "Press [1] or [4] to equip Grapple in your left or right hand"));
    }

    class HelperTutorial : BaseTutorial
    {
        public static int Ticks;
        IEnumerator Tick() { for (;;) { Ticks++; yield return null; } }
        protected override IEnumerator TutorialImplementation() { StartCoroutine(Tick()); yield return WaitFor(() => Ticks > 2); }
    }

    [Fact]
    public void Tutorial_StopsTheCoroutinesItStartedWhenItCompletes()
    {
        using var rig = new PodRig();
        TutorialSystem.RunTutorial<HelperTutorial>();
        Assert.True(Play.Until(() => !TutorialSystem.IsTutorialRunning, 2));
        int ticks = HelperTutorial.Ticks;
        Play.Frames(3);
        Assert.Equal(ticks, HelperTutorial.Ticks);
    }

    [Fact]
    public void TutorialChecks_RockGrabs_Buttons_Speed_PlayerInArena()
    {
        using var rig = new PodRig();
        var steps = new BaseTutorial();
        PodRig.Grab(rig.LeftGrab, PodRig.Rock(Vector3.zero, 0.2f));
        Assert.True(steps.IsAnyHandGrabbing);
        Assert.False(steps.AreBothHandsGrabbing);
        PodRig.Grab(rig.RightGrab, PodRig.Rock(Vector3.one, 0.2f));
        Assert.True(steps.AreBothHandsGrabbing);
        Assert.False(steps.IsEitherTouchpadPressed || steps.IsAnyHairTriggerHeld);
        rig.RightGrab.controllerEvents.touchpadPressed = rig.RightGrab.controllerEvents.triggerHairlinePressed = true;
        Assert.True(steps.IsEitherTouchpadPressed && steps.IsAnyHairTriggerHeld);
        rig.Body.velocity = new Vector3(0, 2, 0);
        Assert.True(steps.PlayerMovingFasterThan(1.9f));
        Assert.False(steps.PlayerMovingFasterThan(2.1f));
        Assert.False(steps.IsAGrappleEquipped);
        Assert.False(steps.PlayerInArena);
        PodRig.Add<VelocityInverter>(rig.ScriptPlayArea, s => { });
        Assert.True(steps.PlayerInArena);
    }

    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 1)]
    public void BootTutorial_TwoPages_ThenTheMenuOnKeyboardOrThePodInVR(bool keyboard, int scene)
    {
        using var rig = new PodRig();
        if (keyboard) rig.KeyboardInput(rig.PlayArea).SetActive(true);
        new GameObject("LoadSceneController").AddComponent<LoadSceneController>();
        void Hold(bool on)
        {
            if (!keyboard) rig.LeftGrab.controllerEvents.triggerHairlinePressed = on;
            else if (on) Input.Press(KeyCode.Space);
            else Input.Release(KeyCode.Space);
            Play.Frames(2);
        }
        int start = SceneManager.GetActiveScene().buildIndex;
        Assert.True(Play.Until(() => !string.IsNullOrEmpty(Subtitle())));
        Assert.StartsWith(keyboard ? "Keyboard and mouse gameplay" : "If you ever experience motion sickness", Subtitle());
        Assert.Equal(keyboard ? null : "Controller wtrigger highlighted", Picture());
        Hold(true);
        Assert.StartsWith("Gravitas: The Arena is an online-only", Subtitle());
        Hold(false);
        Assert.Equal(start, SceneManager.GetActiveScene().buildIndex);
        Hold(true);
        Assert.Equal(scene, SceneManager.GetActiveScene().buildIndex);
        Hold(false);
    }

    [Fact]
    public void Subtitle_DetachesAndKeepsItsPlaceBeforeTheHead_FacingAwayFromIt()
    {
        using var rig = new PodRig();
        GameObject subtitle = PodRig.Child(rig.Head, "Subtitle", new Vector3(0, -0.2f, 1));
        PodRig.Add<SubtitleTextPlacement>(subtitle, s => { });
        Assert.Null(subtitle.transform.parent);
        rig.Head.transform.localRotation = Quaternion.Euler(0, 90, 0);
        Play.Frames(1);
        PodRig.Near(rig.Head.transform.TransformPoint(0, -0.2f, 1), subtitle.transform.position);
        Assert.True(Vector3.Angle(Vector3.right, subtitle.transform.forward) < 0.1f);
        Assert.True(Vector3.Angle(Vector3.up, subtitle.transform.up) < 0.1f);
    }

    [Fact]
    public void Pictures_FlipBookCyclesAtItsInterval_OneStays_ClearHides_EducatorPagesWrap()
    {
        using var rig = new PodRig();
        Sprite a = new Sprite { name = "a" }, b = new Sprite { name = "b" };
        var go = new GameObject("Image");
        var shown = PodRig.Child(go, "Sprite", Vector3.zero).AddComponent<SpriteRenderer>();
        var book = go.AddComponent<ChangeSprite>();
        string After(float seconds, System.Func<string> shows) { Engine.Frame(seconds); return shows(); }
        book.SetSprites(new List<Sprite> { a, b }, 1f);
        Assert.Equal("a", shown.sprite.name);
        Assert.Equal(new[] { "b", "a" }, new[] { After(1.1f, () => shown.sprite.name), After(1.1f, () => shown.sprite.name) });
        book.SetSprite(b);
        Assert.Equal("b", After(1.1f, () => shown.sprite.name));
        book.Clear();
        Assert.False(shown.enabled);
        var image = PodRig.Add<Image>(new GameObject("Educator"), i =>
        {
            var p = i.gameObject.AddComponent<ChangePictures>();
            p.sprites = new List<Sprite> { a, b };
            p.textBox = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            p.textinBoxes = new List<string> { "1", "2", "3" };
        });
        TMP_Text text = image.GetComponent<ChangePictures>().textBox;
        Assert.Equal(new[] { "b2", "a3", "b1", "a2" }, Enumerable.Range(0, 4).Select(i => After(2.1f, () => image.sprite.name + text.text)));
    }
}
