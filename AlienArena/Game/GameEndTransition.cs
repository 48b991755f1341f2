/*
 * Fades the VR overlay from clear to black over a window of shared network time, loads the main
 * menu, then fades the overlay back in. The object survives the scene load so the coroutine can
 * finish there, and it destroys itself once the fade-in has started.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using VRTK;
using Networking;
using System.Collections;
using System.Collections.Generic;

// Fades the overlay to black between the given network times, then loads the main menu.
public class GameEndTransition : MonoBehaviour
{
    public void BeginTransition(float startTime, float endTime)
    {
        DontDestroyOnLoad(gameObject);
        StartCoroutine(TransitionCoroutine(startTime, endTime));
    }

    IEnumerator TransitionCoroutine(float start, float end)
    {
        while (NetworkTime.timeSinceLevelLoad < start)
        {
            yield return null;
        }

        VR_UI_Overlay.SetOverlayColor(new Color(0, 0, 0, 0));

        // If end equals start this loop never runs, so the division below never sees a zero span.
        while (NetworkTime.timeSinceLevelLoad < end)
        {
            // Linear ramp from 0 at start to 1 at end; with start 10 and end 12, a time of 11
            // gives 1 - 1/2 = 0.5.
            float alpha = 1 - (end - NetworkTime.timeSinceLevelLoad) / (end - start);
            Debug.Log("Setting overlay to " + alpha);
            VR_UI_Overlay.SetOverlayColor(new Color(0, 0, 0, alpha));
            yield return null;
        }

        VR_UI_Overlay.SetOverlayColor(new Color(0, 0, 0, 1));
        SceneManager.LoadScene(SceneList.MainMenuScene);

        VR_UI_Overlay.SetOverlayColor(new Color(0, 0, 0, 1));

        yield return null;

        VR_UI_Overlay.SetOverlayColor(new Color(0, 0, 0, 1));
        // The fade back in lasts as long as the fade-out, less 0.1 s.
        VR_UI_Overlay.CrossfadeOverlayAlpha(0, (end - start) - 0.1f, true);

        Destroy(gameObject);
    }
}
