using System;
using System.Collections.Generic;
using Networking;

/// <summary>
/// A player's pod: the weapon and equipment put in its loadout bins, and whether the player is ready
/// (has a weapon). Kept by its owner and synced to the other peer, where ClientReady is raised too.
/// </summary>
public class PodClientState : NetworkedComponent
{
    static readonly List<PodClientState> _activeClients = new List<PodClientState>();

    public static IEnumerable<PodClientState> ActiveClients
    {
        get
        {
            return _activeClients;
        }
    }

    public static event Action<PodClientState> ClientReady;

    public SyncVar<string> WeaponName;
    public SyncVar<string> EquipmentName;
    public SyncVar<bool> IsReady;

    // The prefabs to spawn and to render the choices with; null for "None"
    public string WeaponPath { get; private set; }
    public string WeaponRendererPath { get; private set; }
    public string EquipmentPath { get; private set; }
    public string EquipmentRendererPath { get; private set; }

    protected override void InitializeSyncVars()
    {
        WeaponName = CreateReliableSyncVar("None");
        EquipmentName = CreateReliableSyncVar("None");
        IsReady = CreateReliableSyncVar(false);
        IsReady.OnValueChanged += ready =>
        {
            if (ClientReady != null)
            {
                ClientReady(this);
            }
        };
    }

    public void SetWeapon(string name, string resourcePath, string rendererPath)
    {
        WeaponName.Value = name;
        WeaponPath = resourcePath;
        WeaponRendererPath = rendererPath;
        IsReady.Value = name != "None";
    }

    public void SetEquipment(string name, string resourcePath, string rendererPath)
    {
        EquipmentName.Value = name;
        EquipmentPath = resourcePath;
        EquipmentRendererPath = rendererPath;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        _activeClients.Add(this);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        _activeClients.Remove(this);
    }
}
