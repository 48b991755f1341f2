/*
 * Shows intro subtitles when the loading scene opens, then moves on to the next scene.
 * LoadSceneController starts LoadSceneTutorial through TutorialSystem. The tutorial waits for VRTK
 * and a main camera, attaches a subtitle prefab to the camera, and shows keyboard-and-mouse or VR
 * pages depending on the input mode. Once the player has stepped through them, it loads the next
 * scene for that mode.
 */
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

using TMPro;
using VRTK;

public class LoadSceneController : MonoBehaviour
{
    void Start()
    {
        TutorialSystem.RunTutorial<LoadSceneTutorial>();
    }
}

public class LoadSceneTutorial : BaseTutorial
{
    ChangeSprite SubtitleImage;
    TextMeshPro SubtitleText;
    Sprite[] KBSprites;

    protected override IEnumerator TutorialImplementation()
    {
        // Both must exist: the subtitle is parented to Camera.main, and the VRTK check comes
        // before controller input is read.
        while(!VRTK_SDKManager.instance || !Camera.main)
        {
            yield return null;
        }

        // Loads every sprite sliced from the keyboard sheet; KBM then picks one by name.
        KBSprites = Resources.LoadAll<Sprite>("Sprites/UISprites/KBM/keyboard");

        var subtitleObj = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Tutorial/SubtitleText"), Camera.main.transform);
        SubtitleText = subtitleObj.GetComponent<TextMeshPro>();
        SubtitleText.text = string.Empty;

        // Passing true finds the ChangeSprite component even if its child object is inactive.
        SubtitleImage = subtitleObj.GetComponentInChildren<ChangeSprite>(true);

        if (ArenaInputKBM.IsKBM)
        {
            yield return KBM();
            SceneManager.LoadScene("Content/Scenes/Test/ShitUI");
        }
        else
        {
            yield return VR();
            SceneManager.LoadScene(SceneList.PodID);
        }
    }

    IEnumerator KBM()
    {
        // If no sprite is named KEY_SPACE, the image is left as it was.
        var space = KBSprites.FirstOrDefault(a => a.name == "KEY_SPACE");
        if(space)
            SubtitleImage.SetSprite(space);

        SubtitleText.text = "Keyboard and mouse gameplay is currently experimental.  This game is best played in VR with two HTC Vives.\n\nPress Spacebar to continue.";

        yield return WaitFor(() => Input.GetKey(KeyCode.Space));

        SubtitleText.text = "Gravitas: The Arena is an online-only, 1v1 multiplayer first-person shooter designed for cross-play beteen VR and keyboard/mouse.  To play with others, either Host Game and wait for someone to connect, or challenge someone else from the server list.\n\nPress Spacebar to continue.";

        // Waits for Space to be released first, so the press that closed the first page cannot
        // also close the second.
        yield return WaitFor(() => !Input.GetKey(KeyCode.Space));
        yield return WaitFor(() => Input.GetKey(KeyCode.Space));
    }

    IEnumerator VR()
    {
        SubtitleImage.SetSprite(Resources.Load<Sprite>("Sprites/ControllerImages/Controller wtrigger highlighted"));
        SubtitleText.text = "If you ever experience motion sickness, you can enable \"Lock Rotation\" in the settings menu.\nHowever, please try playing without that mode enabled.\n\nPlease squeeze the trigger to continue.";

        yield return WaitFor(() => IsAnyHairTriggerHeld);

        SubtitleText.text = "Gravitas: The Arena is an online-only, 1v1 multiplayer first-person shooter designed for cross-play beteen VR and keyboard/mouse.  To play with others, either Host Game and wait for someone to connect, or challenge someone else from the server list.\n\nPlease squeeze the trigger to continue.";

        // Same release-then-press gate for the trigger, so one held squeeze cannot skip the second
        // page.
        yield return WaitFor(() => !IsAnyHairTriggerHeld);
        yield return WaitFor(() => IsAnyHairTriggerHeld);
    }
}
