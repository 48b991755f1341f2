using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

//Attach this script to the start button in the main menu
public class MainMenuStartButton : MonoBehaviour
{
    /// <summary>
    /// Add ourself... to the button...
    /// </summary>
    void Start()
    {
        //Ok, this is where we should destroy the NetworkController.
        //BUT NOT THE OBJECT, DESTROY THE SCRIPT ONLY.
        NetworkController.Destroy();
        // The click is wired only when a Button sits on this object.
        Button btn = GetComponent<Button>();
        if (btn != null)
        {
            btn.onClick.AddListener(() => { StartButton(); });
        }
    }

    //Attach this function to the OnClick() function of the Start Button in the main menu
    public void StartButton()
    {
        // The scene must be in the build settings under exactly this name.
        SceneManager.LoadScene("PreLobbyScene");
    }
}
