using UnityEngine;
using UnityEngine.UI;

//Attach this script to the "Exit" button in the main menu
public class ExitButtonScript : MonoBehaviour
{
    /// <summary>
    /// Add ourself... to the button...
    /// </summary>
    void Start()
    {
        Button btn = GetComponent<Button>();
        // Without a Button on this object nothing is wired, but QuitEverything can still be called
        // directly.
        if (btn != null)
        {
            btn.onClick.AddListener(() => { QuitEverything(); });
        }
    }

    //Call this function to Quit the application
    public void QuitEverything()
    {
        Application.Quit();
    }
}
