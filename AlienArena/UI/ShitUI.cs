/*
 * Singleton menu controller that keeps at most one of eight child menus active as the current
 * mode, each found lazily and cached. SetCurrentMode swaps modes, and PushMode first saves the
 * current mode on a stack. RestoreMode pops back to the saved mode or, if none, falls back to
 * GoToBeginning. GoToBeginning recreates the NetworkController over a frame, then clears the stack
 * and shows the base menu. The error panel and connecting overlay sit outside the mode system.
 */
using Networking;
using Lidgren.Network;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ShitUI : SingletonBehaviour<ShitUI>
{
    private Stack<BaseShitUI> _modeStack = new Stack<BaseShitUI>();

    private BaseMenuUI _BaseMenu;
    public BaseMenuUI BaseMenu
    {
        get
        {
            if (!_BaseMenu)
            {
                // The true argument includes inactive children, since every menu other than the
                // current one is kept inactive.
                _BaseMenu = GetComponentInChildren<BaseMenuUI>(true);
            }

            return _BaseMenu;
        }
    }

    private HostServerMenuUI _HostServer;
    public HostServerMenuUI HostServer
    {
        get
        {
            if (!_HostServer)
            {
                _HostServer = GetComponentInChildren<HostServerMenuUI>(true);
            }

            return _HostServer;
        }
    }

    private JoinServerMenuUI _JoinServer;
    public JoinServerMenuUI JoinServer
    {
        get
        {
            if (!_JoinServer)
            {
                _JoinServer = GetComponentInChildren<JoinServerMenuUI>(true);
            }

            return _JoinServer;
        }
    }

    private SettingsMenuUI _SettingsMenu;
    public SettingsMenuUI SettingsMenu
    {
        get
        {
            if (!_SettingsMenu)
            {
                _SettingsMenu = GetComponentInChildren<SettingsMenuUI>(true);
            }

            return _SettingsMenu;
        }
    }

    private DirectConnectMenuUI _DirectConnect;
    public DirectConnectMenuUI DirectConnect
    {
        get
        {
            if (!_DirectConnect)
            {
                _DirectConnect = GetComponentInChildren<DirectConnectMenuUI>(true);
            }

            return _DirectConnect;
        }
    }

    private ConnectedMenuUI _ConnectedMenu;
    public ConnectedMenuUI ConnectedMenu
    {
        get
        {
            if (!_ConnectedMenu)
            {
                _ConnectedMenu = GetComponentInChildren<ConnectedMenuUI>(true);
            }

            return _ConnectedMenu;
        }
    }

    private ConnectingMenuUI _ConnectingMenu;
    public ConnectingMenuUI ConnectingMenu
    {
        get
        {
            if (!_ConnectingMenu)
            {
                _ConnectingMenu = GetComponentInChildren<ConnectingMenuUI>(true);
            }

            return _ConnectingMenu;
        }
    }

    private WinUI _WinMenu;
    public WinUI WinMenu
    {
        get
        {
            if (!_WinMenu)
            {
                _WinMenu = GetComponentInChildren<WinUI>(true);
            }

            return _WinMenu;
        }
    }

    private ErrorPanel _ErrorPanel;
    public ErrorPanel ErrorPanel
    {
        get
        {
            if (!_ErrorPanel)
            {
                _ErrorPanel = GetComponentInChildren<ErrorPanel>(true);
            }

            return _ErrorPanel;
        }
    }

    private ConnectingOverlayUI _ConnectingOverlay;
    public ConnectingOverlayUI ConnectingOverlay
    {
        get
        {
            if (!_ConnectingOverlay)
            {
                _ConnectingOverlay = GetComponentInChildren<ConnectingOverlayUI>(true);
            }

            return _ConnectingOverlay;
        }
    }

    public void HideAll()
    {
        // The error panel and connecting overlay are not hidden here, so they survive mode
        // changes.
        BaseMenu.gameObject.SetActive(false);
        HostServer.gameObject.SetActive(false);
        JoinServer.gameObject.SetActive(false);
        SettingsMenu.gameObject.SetActive(false);
        DirectConnect.gameObject.SetActive(false);
        ConnectedMenu.gameObject.SetActive(false);
        ConnectingMenu.gameObject.SetActive(false);
        WinMenu.gameObject.SetActive(false);
    }

    private BaseShitUI CurrentMode;
    public bool IsValidMode(BaseShitUI target)
    {
        return target == BaseMenu ||
            target == HostServer ||
            target == JoinServer ||
            target == SettingsMenu ||
            target == DirectConnect ||
            target == ConnectedMenu ||
            target == ConnectingMenu ||
            target == WinMenu;
    }
    public bool IsCurrentMode(BaseShitUI target) => CurrentMode == target;

    public void SetCurrentMode(BaseShitUI target)
    {
        // Null is accepted to close the current mode without opening another, as OnDisable does.
        if (IsValidMode(target) || target == null)
        {
            if (CurrentMode)
            {
                // The old mode's OnClosed runs before anything is hidden, and the new mode is
                // activated before OnOpened so it opens as an active object. Passing the current
                // mode closes and reopens it.
                CurrentMode.OnClosed();
            }

            HideAll();

            if (target)
            {
                target.gameObject.SetActive(true);
            }

            CurrentMode = target;

            if (CurrentMode)
            {
                CurrentMode.OnOpened();
            }
        } else
        {
            Debug.LogError("Hitler is displeased");
        }
    }

    Coroutine co;
    private IEnumerator reseteverything(Action onReset)
    {
        NetworkController.Destroy();
        yield return null;
        NetworkController.Create();
        onReset.Invoke();
    }

    public void GoToBeginning()
    {
        // Calls made while a reset is already running are ignored; co is cleared in the callback
        // once the reset finishes.
        if (co == null)
        {
            co = StartCoroutine(reseteverything(() => {
                _modeStack.Clear();
                SetCurrentMode(BaseMenu);
                co = null;
            }));
        }

    }

    public void PushMode(BaseShitUI target)
    {
        if (IsValidMode(target))
        {
            if (CurrentMode)
            {
                // The saved mode receives OnSuspended here and then OnClosed inside
                // SetCurrentMode. Invalid targets, including null, are dropped without a log,
                // unlike in SetCurrentMode.
                _modeStack.Push(CurrentMode);
                CurrentMode.OnSuspended();
            }
            SetCurrentMode(target);
        }
    }

    public void RestoreMode()
    {
        // For example, pushing HostServer from the base menu stacks BaseMenu; restoring pops it,
        // calls OnRestored and reopens it. With an empty stack, the whole UI resets instead.
        if (_modeStack.Count > 0)
        {
            var mode = _modeStack.Pop();
            mode.OnRestored();
            SetCurrentMode(mode);
        } else
        {
            GoToBeginning();
        }
    }

    public void ShowError(string text)
    {
        ErrorPanel.ShowError(text);
    }

    public void ShowConnectingOverlay()
    {
        ConnectingOverlay.gameObject.SetActive(true);
    }

    public void HideConnectingOverlay()
    {
        ConnectingOverlay.gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        // The active scene path is recorded on each enable, before any mode is chosen.
        ReturnToMainMenuOnDisconnect.MainMenuScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().path;

        NetworkController.Create();
        // After a match the win screen is shown directly with an empty stack. WinUI.OnOpened
        // clears ExitingGame, so the next enable takes the reset path.
        if(PodVictoryText.ExitingGame)
        {
            _modeStack.Clear();
            SetCurrentMode(WinMenu);
        }
        else
        {
            GoToBeginning();
        }
    }

    private void OnDisable()
    {
        // Closing through SetCurrentMode(null) gives the current menu its OnClosed call.
        SetCurrentMode(null);
    }
}
