using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class TutorialTests
{
    static TextMeshPro Subtitle() { return Object.FindObjectOfType<TextMeshPro>(); }

    [Fact]
    public void MainTutorial_FromTheMenu_BlocksWeapons_TeachesInTheArena_StopsWhenTheMenuLoads()
    {
        Play.Start();
        Engine.Reset();
        new GameObject("BaseMenu").AddComponent<BaseMenuUI>().RunTutorialWeShouldMoveThis();
        Assert.True(TutorialSystem.BlockWeaponSpawns);
        Assert.True(Play.Until(() => SceneManager.GetActiveScene().buildIndex == 2, 5));
        using var rig = new PodRig(reset: false);
        Assert.True(Play.Until(() => Subtitle() && Subtitle().text == "Hold down either trigger to prepare your tether..."));
        Assert.True(rig.Said("[Tutorial] Welcome to the Arena!"));
        Assert.Equal("Controller wtrigger highlighted", Object.FindObjectOfType<SpriteRenderer>().sprite.name);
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
        Assert.True(Play.Until(() => Subtitle() && Subtitle().text != ""));
        Assert.Equal("Press [Space] to exit your pod.", Subtitle().text);
        Input.Press(KeyCode.Space);
        Play.Frames(2);
        Input.Release(KeyCode.Space);
        Assert.Equal(FreezeUntilGrab.FreezeState.Escaped, pod.State);
        Assert.Equal(new Vector3(0, 0, 2.3f), rig.Body.velocity);
        Assert.True(Play.Until(() => Subtitle().text == "Press [1] or [4] to equip Grapple in your left or right hand"));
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
        Assert.True(Play.Until(() => Subtitle() && Subtitle().text != ""));
        Assert.StartsWith(keyboard ? "Keyboard and mouse gameplay" : "If you ever experience motion sickness", Subtitle().text);
        Assert.Equal(keyboard ? null : "Controller wtrigger highlighted", Object.FindObjectOfType<SpriteRenderer>().sprite?.name);
        Hold(true);
        Assert.StartsWith("Gravitas: The Arena is an online-only", Subtitle().text);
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
        subtitle.SetActive(false);
        subtitle.AddComponent<SubtitleTextPlacement>();
        subtitle.SetActive(true);
        Assert.Null(subtitle.transform.parent);
        rig.Head.transform.localRotation = Quaternion.Euler(0, 90, 0);
        Play.Frames(1);
        Assert.True(Vector3.Distance(rig.Head.transform.TransformPoint(0, -0.2f, 1), subtitle.transform.position) < 1e-4f);
        Assert.True(Vector3.Angle(Vector3.right, subtitle.transform.forward) < 0.1f);
        Assert.True(Vector3.Angle(Vector3.up, subtitle.transform.up) < 0.1f);
    }

    [Fact]
    public void Pictures_FlipBookCyclesAtItsInterval_OneSpriteStays_ClearHides_EducatorPagesWrap()
    {
        using var rig = new PodRig();
        Sprite a = new Sprite { name = "a" }, b = new Sprite { name = "b" };
        var go = new GameObject("Image");
        var shown = PodRig.Child(go, "Sprite", Vector3.zero).AddComponent<SpriteRenderer>();
        var book = go.AddComponent<ChangeSprite>();
        book.SetSprites(new List<Sprite> { a, b }, 1f);
        Assert.Same(a, shown.sprite);
        Engine.Frame(1.1f);
        Assert.Same(b, shown.sprite);
        Engine.Frame(1.1f);
        Assert.Same(a, shown.sprite);
        book.SetSprite(b);
        Engine.Frame(1.1f);
        Assert.Same(b, shown.sprite);
        Assert.True(shown.enabled);
        book.Clear();
        Assert.False(shown.enabled);

        var page = new GameObject("Educator");
        page.SetActive(false);
        var image = page.AddComponent<Image>();
        var pictures = page.AddComponent<ChangePictures>();
        pictures.sprites = new List<Sprite> { a, b };
        pictures.textBox = new GameObject("Text").AddComponent<TextMeshProUGUI>();
        pictures.textinBoxes = new List<string> { "one", "two", "three" };
        page.SetActive(true);
        var seen = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            Engine.Frame(2.1f);
            seen.Add(image.sprite.name + pictures.textBox.text);
        }
        Assert.Equal(new[] { "btwo", "athree", "bone", "atwo" }, seen);
    }
}
