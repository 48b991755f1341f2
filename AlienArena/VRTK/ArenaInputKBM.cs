using System;
using UnityEngine;

namespace VRTK
{
    /// <summary>
    /// Arena input for keyboard and mouse, the twin of ArenaInputVR. It sits on the keyboard-and-mouse rig and is
    /// enabled with it: mouse look turns the rig and tilts the neck (weapons aim along it), Escape toggles the pause
    /// menu, whose buttons call Resume and Forfeit.
    /// </summary>
    public class ArenaInputKBM : MonoBehaviour
    {
        static event Action onKBMEnabled;

        public static bool IsKBM { get; private set; }
        public static ArenaInputKBM Instance { get; private set; }

        public Transform neck;
        public GameObject pauseMenu;
        public event Action OnForfeit;

        // Runs the callback once keyboard-and-mouse input is on, at once if it already is
        public static void CallOnEnable(Action callback)
        {
            if (IsKBM)
            {
                callback();
            }
            else
            {
                onKBMEnabled += callback;
            }
        }

        void OnEnable()
        {
            Instance = this;
            IsKBM = true;
            Action callbacks = onKBMEnabled;
            onKBMEnabled = null;
            if (callbacks != null)
            {
                callbacks();
            }
        }

        void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
                IsKBM = false;
            }
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                pauseMenu.SetActive(!pauseMenu.activeSelf);
            }

            bool paused = pauseMenu.activeSelf;
            Cursor.lockState = paused ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = paused;
            if (!paused)
            {
                float sensitivity = CharacterSettings.mouseSensitivity;
                transform.Rotate(Vector3.up, Input.GetAxis("Mouse X") * sensitivity);
                neck.Rotate(Vector3.right, Input.GetAxis("Mouse Y") * (CharacterSettings.invertY ? sensitivity : -sensitivity));
            }
        }

        public void Resume()
        {
            pauseMenu.SetActive(false);
        }

        // Exits the match
        public void Forfeit()
        {
            Resume();
            if (OnForfeit != null)
            {
                OnForfeit.Invoke();
            }
        }
    }
}
