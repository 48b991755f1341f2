/*
 * Main menu screen. Opening it shuts down the network manager, and its buttons push the host, join
 * or settings screens onto ShitUI, start a tutorial, or quit the application.
 */
using Networking;
using UnityEngine;

public class BaseMenuUI : BaseShitUI {
    public override void OnOpened() {
        NetworkManager.Instance.Shutdown();
    }
    
    public void HostClick() {
        SingletonBehaviour<ShitUI>.Instance.PushMode(SingletonBehaviour<ShitUI>.Instance.HostServer);
    }

    public void JoinClick() {
        SingletonBehaviour<ShitUI>.Instance.PushMode(SingletonBehaviour<ShitUI>.Instance.JoinServer);
    }

    public void SettingsClick() {
        SingletonBehaviour<ShitUI>.Instance.PushMode(SingletonBehaviour<ShitUI>.Instance.SettingsMenu);
    }

    public void RunTutorialWeShouldMoveThis() {
        TutorialSystem.RunTutorial<MainGameTutorial>();
    }

    public void ExitClick() {
        Application.Quit();
    }
}
