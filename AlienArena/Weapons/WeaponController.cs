/*
 * Keeps one hand's weapon list in step across the network. The owning client picks the loadout in
 * Start, builds it locally and sends the weapon IDs by RPC so other copies build the same list.
 * Later weapon switches, fire messages, weapon events and destruction travel the same way, as RPCs
 * that name a weapon by its list index. Switching goes through SelectedIndex, which hands the old
 * and new weapon to WeaponMorpher. The morpher's half-way callback holsters the old weapon and
 * unholsters the new one, and its finish callback turns input back on. Firing arrives from
 * WeaponControllerInput, and the press and release methods share the hasFiredActiveWeapon flag so
 * a release only follows a press that went through.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.UI;
using VRTK;
using Networking;

using Weapons;

//Makes it so every controller has a weapon attached;
//Sends messages to weapons from owner

public class WeaponController : NetworkedComponent
{
    /// <summary>
    /// Kept so OnDestroy can unsubscribe OnControllerEnabled; it is only set in Start, on the
    /// owner, when GameRules exists.
    /// </summary>
    VRTK_ControllerEvents _ControllerEvents;
    WeaponMorpher _Morpher;
    WeaponMorpher Morpher
    {
        get
        {
            if (!_Morpher)
            {
                _Morpher = GetComponent<WeaponMorpher>();
            }
            return _Morpher;
        }
    }

    /// <summary>
    /// False when there is no WeaponMorpher on this object.
    /// </summary>
    public bool IsMorphing
    {
        get
        { 
            return Morpher && Morpher.Morphing; 
        }
    }

    /// <summary>
    /// Raised in DoOnHalfMorphed just before the old weapon's OnHolster; the unholster event is
    /// raised just after the new weapon's OnUnholster.
    /// </summary>
    public event System.Action OnBeforeHolsteredWeapon;
    public event System.Action OnAfterUnholsteredWeapon;
    public const string FireWeaponFunctionRPC = "weaponControllerFireWeapFunction";
    public const string FireWeaponEventRPC = "weaponControllerFireWeapEvent";
    public const string ChangeWeaponRPC = "changeWeaponRPC";
    /// <summary>
    /// Holds the controllers this client owns; entries are added in Start and removed in OnDestroy.
    /// </summary>
    public static List<WeaponController> LocalWeapons = new List<WeaponController>();

    //Not all guns are created equal
    public List<BaseWeapon> Weapons;
    int _SelectedIndex = 0;
    public int SelectedIndex
    {
        get { return _SelectedIndex; }
        // Wraps any integer into range. C# % keeps the sign, so with 3 weapons -1 % 3 is -1 and
        // the loop lifts it to 2, while 4 becomes 1; with zero weapons the modulo throws. The
        // previous weapon is read before the index changes so the morph runs from it to the new
        // one. On the owner the choice is sent to the other copies, and input stays off until
        // DoOnMorphed turns it back on.
        set
        {
            BaseWeapon lastWeapon = this.ActiveWeapon;
            _SelectedIndex = value % Weapons.Count;

            while (_SelectedIndex < 0)
                _SelectedIndex += Weapons.Count;
                
            if (NetID.Owned)
            {
                SendRPC(ChangeWeaponRPC, _SelectedIndex);
                this.Input.enabled = false;
            }

            Morpher.MorphWeaponFromTo(lastWeapon, ActiveWeapon);
        }
    }

    /// <summary>
    /// Runs on the other copies and is ignored by the owner. A remote copy sets the index but does
    /// not send it on, because the setter only sends when owned.
    /// </summary>
    [ObjectRPC(ChangeWeaponRPC)]
    void NetworkedChangeWeapon(int index)
    {
        if (!NetID.Owned)
        {
            this.SelectedIndex = index;
        }
    }

    /// <summary>
    /// Subscribed to WeaponMorpher.OnMorphed in Start; both weapon arguments go unused.
    /// </summary>
    void DoOnMorphed(BaseWeapon weapon1, BaseWeapon weapon2)
    {
        //Re-enable input when morphing is finished
        if (NetID.Owned)
        {
            this.Input.enabled = true;
        }
    }

    /// <summary>
    /// Subscribed to OnHalfMorphed. It holsters the outgoing weapon, then unholsters the incoming
    /// one, and either is skipped when null. The outgoing weapon receives ActiveWeapon, which by
    /// this point is already the new selection.
    /// </summary>
    void DoOnHalfMorphed(BaseWeapon weapon1, BaseWeapon weapon2)
    {
        if (weapon1 != null)
        {
            if (OnBeforeHolsteredWeapon != null) OnBeforeHolsteredWeapon();

            Debug.Log("Holstering " + weapon1, this);
            weapon1.OnHolster(ActiveWeapon);
        }

        if (weapon2 != null)
        {
            Debug.Log("Unholstering " + weapon2, this);
            weapon2.OnUnholster(weapon1);
            if (OnAfterUnholsteredWeapon != null) OnAfterUnholsteredWeapon();
        }
    }

    Transform _trans;
    public Transform trans
    {
        get
        {
            if (!_trans)
            {
                _trans = GetComponent<Transform>();
            }
            return _trans;
        }
    }

    public SDK_BaseController.ControllerHand Hand;
    /// <summary>
    /// On the owner this is the VRTK controller object for Hand, where the input and
    /// controller-event components are looked up. Other copies, and any Hand value other than Left
    /// or Right, use this object's own transform.
    /// </summary>
    public Transform HandTransform
    {
        get
        {
            if (NetID.Owned)
            {
                if (Hand == SDK_BaseController.ControllerHand.Left)
                {
                    return VRTK_DeviceFinder.GetControllerLeftHand().transform;
                }
                else if (Hand == SDK_BaseController.ControllerHand.Right)
                {
                    return VRTK_DeviceFinder.GetControllerRightHand().transform;
                }
            }
            return trans;
        }
    }
    /// <summary>
    /// The getter returns null instead of throwing when the list is missing or the index is out of
    /// range. The setter routes through SelectedIndex so the change syncs and morphs, and a weapon
    /// that is not in the list is ignored.
    /// </summary>
    public BaseWeapon ActiveWeapon
    {
        get
        {
            if (Weapons != null && SelectedIndex >= 0 && SelectedIndex < Weapons.Count)
                return Weapons[SelectedIndex];
            return null;
        }
        set
        {
            int newIndex = Weapons.IndexOf(value);
            if (newIndex >= 0)
                SelectedIndex = newIndex;
        }
    }


    AudioSource _src;
    /// <summary>
    /// Created on first use if none exists. Only a newly added source is configured: the owner
    /// hears it unspatialized, and other players hear it spatialized with a 0.8 spatial blend. An
    /// existing AudioSource is returned unchanged.
    /// </summary>
    public AudioSource Source
    {
        get
        {
            if (!_src)
            {
                _src = GetComponent<AudioSource>();
                if (!_src)
                {
                    _src = gameObject.AddComponent<AudioSource>();
                    if (this.NetID.Owned)
                    {
                        _src.spatialize = false;
                    }
                    else
                    {
                        _src.spatialBlend = 0.8f; //boost the sound for opponents (not nec. accurate)
                        _src.spatialize = true;                    
                    }
                }
            }
            return _src;
        }
    }
    [HideInInspector]
    WeaponControllerInput _Input;
    /// <summary>
    /// Looked up lazily on the hand object. WeaponControllerInput's WeaponController getter also
    /// assigns itself here.
    /// </summary>
    public WeaponControllerInput Input
    {
        get
        {
            if (!_Input)
            {
                _Input = HandTransform.GetComponent<WeaponControllerInput>();
            }
            return _Input;
        }
        set
        {
            _Input = value;
        }
    }

    public int GetWeaponIndex(BaseWeapon weapon)
    {
        return Weapons.IndexOf(weapon);
    }

    //Sends function along with args
    public void SendWeaponMessage(BaseWeapon.RemoteWeaponFunctions func, BaseWeapon weap, object arg)
    {
        // Weapons that are not in this list are dropped without sending. The function goes out as
        // a byte plus the weapon's list position, which relies on each copy having built its list
        // from the same IDs in the same order.
        int weapInd = GetWeaponIndex(weap);
        if (weapInd >= 0)
        {
            SendRPC(FireWeaponFunctionRPC, (byte)func, weapInd, arg);
        }
    }

    [ObjectRPC(FireWeaponFunctionRPC)]
    void FireWeaponFunction(byte type, int index, object arg)
    {
        // A received index outside the list is ignored before the byte is cast back to the enum.
        if (Weapons == null || index < 0 || index >= Weapons.Count)
        {
            return;
        }
        BaseWeapon.RemoteWeaponFunctions message = (BaseWeapon.RemoteWeaponFunctions)type;
        BaseWeapon.HandleWeaponReceive(Weapons[index], message, arg);
    }

    //Sends event ID along with args
    public void SendWeaponEvent(int eventID, BaseWeapon weap, object arg)
    {
        // Uses the same index scheme as SendWeaponMessage, but carries a weapon-defined integer
        // event ID for BaseWeapon.HandleWeaponUserEvent.
        int weapInd = GetWeaponIndex(weap);
        if (weapInd >= 0)
        {
            SendRPC(FireWeaponEventRPC, eventID, weapInd, arg);
        }
    }

    [ObjectRPC(FireWeaponEventRPC)]
    void FireWeaponEvent(int eventID, int index, object arg)
    {
        if (Weapons == null || index < 0 || index >= Weapons.Count)
        {
            return;
        }
        BaseWeapon.HandleWeaponUserEvent(Weapons[index], eventID, arg);
    }

    AudioClip _failClip;
    AudioClip FailClip
    {
        get
        {
            if (!_failClip)
            {
                // Loaded on first use and cached; ReadyClip works the same way.
                _failClip = SoundManager.LoadSound("Sounds/Weapons/WeaponFail");
            }
            return _failClip;
        }
    }

    AudioClip _readyClip;
    AudioClip ReadyClip
    {
        get
        {
            if (!_readyClip)
            {
                _readyClip = SoundManager.LoadSound("Sounds/Weapons/WeaponReady");
            }
            return _readyClip;
        }
    }

    public void PlayReadySound()
    {       
        // Both sounds play at the shoot position, attached to the weapon model, through the
        // WeaponSounds mixer group.
        if(ActiveWeapon != null)
            SoundManager.PlaySpatialSound(ActiveWeapon.GetShootPos(), ReadyClip, ActiveWeapon.Model.transform, SoundManager.GetMixerGroup("Master/WeaponSounds"), 0.2f, 1, 1, false);
    }

    public void PlayFailSound()
    {
        if (ActiveWeapon != null && ActiveWeapon.ShouldPlayFailSound)
            SoundManager.PlaySpatialSound(ActiveWeapon.GetShootPos(), FailClip, ActiveWeapon.Model.transform, SoundManager.GetMixerGroup("Master/WeaponSounds"), 0.2f, 1, 1, false);
    }

    /// <summary>
    /// The tiny radius makes the overlap close to a point test at the muzzle. The 32-slot buffer is
    /// reused on every shot, and overlaps beyond 32 are not returned.
    /// </summary>
    const float ShootTestColliderRadius = 0.001f;
    Collider[] shootResults = new Collider[32];

    /// <summary>
    /// Set only when a Fire call goes through, so ReleaseFireActiveWeapon skips any release that
    /// follows a refused or blocked shot.
    /// </summary>
    bool hasFiredActiveWeapon = false;

    public void FireActiveWeapon()
    {
        BaseWeapon weapon = ActiveWeapon;

        if (weapon != null)
        {
            if (weapon.CanFire())
            {
                WeaponShootArgs args = new WeaponShootArgs();
                args.ShootPos = weapon.GetShootPos();
                args.ShootDir = weapon.GetShootDir();
                // In keyboard-and-mouse mode the shot comes from the player's neck and faces where
                // it faces, not from the weapon muzzle.
                if (VRTK.ArenaInputKBM.IsKBM)
                {
                    args.ShootPos = VRTK.ArenaInputKBM.Instance.neck.position;
                    args.ShootDir = VRTK.ArenaInputKBM.Instance.neck.forward;
                }

                // When the muzzle point lies inside a collider that has NetworkedRockGrab on
                // itself or its parent, the shot is cancelled silently. No fail sound plays and
                // the fired flag stays false.
                if (ActiveWeapon.RocksPreventShooting)
                {
                    int overlapCount = Physics.OverlapSphereNonAlloc(args.ShootPos, ShootTestColliderRadius, shootResults);
                    if (overlapCount > 0)
                    {
                        for (int i = 0; i < overlapCount; i++)
                        {
                            Collider collider = shootResults[i];
                            Transform transform = collider.transform;
                            if (transform && transform.GetComponentNoAlloc<NetworkedRockGrab>() || (transform.parent && transform.parent.GetComponentNoAlloc<NetworkedRockGrab>()))
                            {
                                return;
                            }
                        }
                    }
                }

                hasFiredActiveWeapon = true;
                // The shot is stamped with NetworkTime.timeSinceLevelLoad before the weapon's Fire
                // function is called.
                args.Time = NetworkTime.timeSinceLevelLoad;
                ActiveWeapon.CallFunction(BaseWeapon.RemoteWeaponFunctions.Fire, args);
            }
            else
            {
                Vector3 shootPos = weapon.GetShootPos();
                if (VRTK.ArenaInputKBM.IsKBM)
                {
                    shootPos = VRTK.ArenaInputKBM.Instance.neck.position;
                }

                // A refused shot only plays the fail sound, and only when the weapon's
                // ShouldPlayFailSound allows it.
                PlayFailSound();
            }
        }
    }

    public void ReleaseFireActiveWeapon()
    {
        // The flag is cleared before anything else, so a second release in a row is ignored. The
        // args are rebuilt at release time, not kept from the press.
        if (!hasFiredActiveWeapon)
        {
            return;
        }
        hasFiredActiveWeapon = false;

        BaseWeapon weapon = ActiveWeapon;

        if (weapon != null)
        {
            {
                WeaponShootArgs args = new WeaponShootArgs();
                args.ShootPos = weapon.GetShootPos();
                args.ShootDir = weapon.GetShootDir();
                if (VRTK.ArenaInputKBM.IsKBM)
                {
                    args.ShootPos = VRTK.ArenaInputKBM.Instance.neck.position;
                    args.ShootDir = VRTK.ArenaInputKBM.Instance.neck.forward;
                }
                args.Time = NetworkTime.timeSinceLevelLoad;
                ActiveWeapon.CallFunction(BaseWeapon.RemoteWeaponFunctions.ReleaseFire, args);
            }
        }
    }

    void Update()
    {
        // Only the selected weapon is ticked each frame.
        if (ActiveWeapon != null)
            ActiveWeapon.Update();
    }

    //Destroys every weapon model, and then itself
    public void DestroyController()
    {
        // The RPC makes the other copies destroy their component as well; each side's OnDestroy
        // then removes the weapon models.
        SendRPC("DestroyWeaponController");
        Destroy(this);
    }
    [ObjectRPC("DestroyWeaponController")]
    void DestroyRPC()
    {
        Destroy(this);
    }

    public void AddWeapon(string id)
    {
        WeaponRegistration reg = WeaponRegistration.GetRegistration(id);
        // Appends a weapon for the registered type, and its model, if it has one, starts hidden.
        BaseWeapon newWeapon = BaseWeapon.CreateWeapon(reg.WeaponType, this);
        Weapons.Add(newWeapon);
        if (newWeapon.Model)
            newWeapon.Model.SetVisible(false);
    }

    [ObjectRPC("CreateWeaponsFromLoadout")]
    void CreateWeaponsFromLoadout(List<string> ids)
    {
        // Replaces the list with one weapon per ID, in order. The order matters because weapons
        // are addressed by index over the network.
        Weapons = new List<BaseWeapon>();

        foreach (string id in ids)
        {
            AddWeapon(id);
        }

        foreach (BaseWeapon weapon in Weapons)
        {
            Debug.Log(weapon.WeaponInfo.DisplayName);
        }
    }

    IEnumerator WaitForControllerThenSelectWeapon(int weaponIndex)
    {
        // Waits until the hand object is active and VRTK reports the controller visible, then
        // another half second, before selecting. The selection then syncs and morphs like any
        // other switch.
        while (!HandTransform.gameObject.activeInHierarchy)
        {
            yield return null;
        }
        while (!HandTransform.GetComponent<VRTK_ControllerEvents>().controllerVisible)
        {
            yield return null;
        }
        yield return new WaitForSeconds(0.5f);
        SelectedIndex = weaponIndex;
    }

    protected override void Start()
    {
        base.Start();
        // The morph callbacks are attached on every copy, because remote copies also morph when a
        // switch arrives. Only the owner, with GameRules present, builds weapons here.
        Morpher.OnMorphed += DoOnMorphed;
        Morpher.OnHalfMorphed += DoOnHalfMorphed;
        if (this.NetID.Owned)
        {
            if (GameRules.Instance != null)
            {
                if (!TutorialSystem.BlockWeaponSpawns)
                {
                    if (Hand == SDK_BaseController.ControllerHand.Left)
                    {
                        // An empty left loadout is seeded from the menu's two left slots, bottom
                        // first, so the bottom slot becomes index 0.
                        if (Loadout.LeftWeaponIDs.Count == 0){
                            Loadout.SetLeftWeapons(new string[]{ConnectedMenuUI.BottomLeftSlot, ConnectedMenuUI.TopLeftSlot});
                        }
                        CreateWeaponsFromLoadout(Loadout.LeftWeaponIDs);
                        SendRPC("CreateWeaponsFromLoadout", Loadout.LeftWeaponIDs);
                    }
                    else
                    {
                        if (Loadout.RightWeaponIDs.Count == 0){
                            Loadout.SetRightWeapons(new string[]{ConnectedMenuUI.BottomRightSlot, ConnectedMenuUI.TopRightSlot});
                        }
                        CreateWeaponsFromLoadout(Loadout.RightWeaponIDs);
                        SendRPC("CreateWeaponsFromLoadout", Loadout.RightWeaponIDs);
                    }
                }
                else
                {
                    // When the tutorial blocks spawns, only a grapple is built, and no loadout RPC
                    // is sent.
                    List<string> loadout = new List<string>();
                    loadout.Add("WEAP_GRAPPLE");
                    CreateWeaponsFromLoadout(loadout);
                }
                (_ControllerEvents = HandTransform.GetComponent<VRTK_ControllerEvents>()).ControllerEnabled += OnControllerEnabled;
                // The first selection is index 0 on both hands.
                StartCoroutine(WaitForControllerThenSelectWeapon(0));
            }
            LocalWeapons.Add(this);

        }
    }

    void OnControllerEnabled(object sender, VRTK.ControllerInteractionEventArgs e){
        // Whenever VRTK re-enables the controller, the left hand reselects index 0 and the right
        // hand index 1.
        if (Hand == SDK_BaseController.ControllerHand.Left){
            StartCoroutine(WaitForControllerThenSelectWeapon(0));
        }else{
            StartCoroutine(WaitForControllerThenSelectWeapon(1));
        }
    }

    void OnDestroy()
    {
        // Every weapon in the list is told it is being destroyed, and its model object is removed.
        foreach (BaseWeapon weapon in Weapons)
        {
            weapon.OnDestroy();
            if (weapon.Model)
                Destroy(weapon.Model.gameObject);
        }

        if (LocalWeapons.Contains(this))
            LocalWeapons.Remove(this);
        if (_ControllerEvents)
            _ControllerEvents.ControllerEnabled -= OnControllerEnabled;
    }
}
