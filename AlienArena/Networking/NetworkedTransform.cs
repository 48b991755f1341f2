/*
 * Buffers received transform states for a networked object and replays them. Non-owned objects
 * interpolate between buffered states on each pre-physics tick, at SimTime minus a per-connection
 * lerp delay. Snapshots sit in a 128-slot ring indexed by tick, and ticks convert to seconds
 * through TransformSyncManager's SendRate. Dirty and DirtySince let a sender decide whether the
 * object moved since it last sent. Rollback and ResetToCurrent temporarily pose the object at a
 * past time and then restore it. While enabled, the component registers itself in Transforms under
 * its NetworkId and subscribes to PrePhysicsTick.
 */
using Networking;
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(NetworkId))]
public class NetworkedTransform : NetworkedComponent {
    private const bool UseSnapshots = true;
    /// <summary>
    /// The ring size. Ticks that differ by a multiple of 128 share a slot, and a snapshot's index
    /// field tells which tick currently occupies it.
    /// </summary>
    private const int PositionBufferSize = 128;
    /// <summary>
    /// Keyed by NetworkId. OnEnable uses Add, so a second enabled instance on the same NetworkId
    /// throws.
    /// </summary>
    public static Dictionary<NetworkId, NetworkedTransform> Transforms
        = new Dictionary<NetworkId, NetworkedTransform>();
    public bool UseWorldSpace;
    [Flags]
    public enum SendMode {
        Position = 1 << 0,
        Rotation = 1 << 1,
        Scale = 1 << 2,
    }

    public bool AlwaysSend = false;
    private int _LastInsert = 0;
    /// <summary>
    /// Scale is applied only when its flag is set. Position and rotation are applied whatever the
    /// flags.
    /// </summary>
    public SendMode DataToSync = SendMode.Position | SendMode.Rotation;
    private int _LastSentTick = 0;
    private Vector3 _LastSentPos = Vector3.zero;
    private Quaternion _LastSentRot = Quaternion.identity;
    /// <summary>
    /// Holds the states saved before each nested Rollback, with the oldest at the bottom.
    /// </summary>
    private Stack<Snapshot> RollbackStack = new Stack<Snapshot>();
    private List<Snapshot> _PositionBuffer = new List<Snapshot>(PositionBufferSize);

    [Serializable]
    public struct Snapshot {
        /// <summary>
        /// Both index and referenceTick start at Tick. InsertSnapshot later lowers referenceTick on
        /// gap-filling copies.
        /// </summary>
        public Snapshot(Vector3 Pos, Quaternion Rot, Vector3 scale, bool world, int Tick) {
            pos = Pos;
            rot = Rot;
            scl = scale;
            isWorldSpace = world;
            index = Tick;
            referenceTick = index;
        }

        /// <summary>
        /// Tickless snapshots have index -1 and so are not Valid. ApplySnapshot does not check
        /// Valid, so they still restore a pose.
        /// </summary>
        public Snapshot(Vector3 Pos, Quaternion Rot, Vector3 scale, bool world) {
            pos = Pos;
            rot = Rot;
            scl = scale;
            isWorldSpace = world;
            index = -1;
            referenceTick = index;
        }

        /// <summary>
        /// Takes the world-space flag from b and the tick from a. The result has index equal to
        /// a.referenceTick.
        /// </summary>
        public static Snapshot Lerp(Snapshot a, Snapshot b, float t) {
            return new Snapshot(Vector3.Lerp(a.pos, b.pos, t), Quaternion.Lerp(a.rot, b.rot, t), Vector3.Lerp(a.scl, b.scl, t), 
                b.isWorldSpace, a.referenceTick);
        }

        public bool Valid {
            get {
                return index >= 0;
            }
        }

        public static Snapshot Invalid {
            get {
                return new Snapshot {
                    index = -1
                };
            }
        }

        public Vector3 pos;
        public Quaternion rot;
        public Vector3 scl;
        public bool isWorldSpace;
        public int index;
        public int referenceTick;
    }

    /// <summary>
    /// Captures local position, rotation and scale, tagged with UseWorldSpace.
    /// </summary>
    public Snapshot CreateSnapshot() {
        return new Snapshot(trans.localPosition, trans.localRotation, trans.localScale, UseWorldSpace);
    }

    /// <summary>
    /// Each call pushes the pose from before it, so Rollbacks can nest.
    /// </summary>
    public void Rollback(float time) {
        RollbackStack.Push(CreateSnapshot());
        SetToSnapshotTime(time);
    }

    /// <summary>
    /// Pops down to the bottom of the stack and applies only that entry, which is the pose from
    /// before the first Rollback.
    /// </summary>
    public void ResetToCurrent() {
        if(RollbackStack.Count == 0) {
            return;
        }

        Snapshot s = new Snapshot();
        
        while (RollbackStack.Count > 0) {
            s = RollbackStack.Pop();
        }
        ApplySnapshot(s);
    }

    /// <summary>
    /// Maps any tick onto a buffer slot. With 128 slots, tick 130 maps to 2 and tick -3 maps to
    /// 125. It relies on Awake having filled the buffer, since a count of 0 would break the modulo.
    /// </summary>
    private int TickToQueue(int tick) {
        var count = _PositionBuffer.Count;
        while(tick < 0) {
            tick += count;
        }
        return (tick % count);
    }

    
    private bool ShouldLog {
        get {
            return false;
        }
    }

    /// <summary>
    /// Stores snap in its slot and fills the skipped ticks since the newest insert with copies of
    /// that insert.
    /// </summary>
    private void InsertSnapshot(int tick, Snapshot snap) {
        snap.referenceTick = tick;
        snap.index = tick;
        
        Snapshot last = _PositionBuffer[TickToQueue(_LastInsert)];
        // For example, with _LastInsert at 10 and tick 13, slots 11 and 12 receive copies of tick
        // 10 with referenceTick 10. A lookup at those ticks then holds the old pose, and the
        // interpolation search can tell these copies from real data.
        for (int i = _LastInsert+1; i < tick; i++) {
            int tempIdx = TickToQueue(i);
            var temp = _PositionBuffer[tempIdx];
            // Filling stops at a slot that already holds something newer, or when there is no
            // valid previous snapshot to copy.
            if(temp.index > _LastInsert || !last.Valid) {
                break;
            }

            temp = last;
            temp.index = i;
            temp.referenceTick = _LastInsert;
            _PositionBuffer[tempIdx] = temp;
        }
        
        _PositionBuffer[TickToQueue(tick)] = snap;
        
        // An older tick arriving out of order fills no gap and leaves _LastInsert unchanged.
        if (_LastInsert < tick) {
            _LastInsert = tick;
        }
    }

    /// <summary>
    /// Returns Snapshot.Invalid when the slot holds a different tick. For example, tick 5 is no
    /// longer available once tick 133 has taken slot 5.
    /// </summary>
    private Snapshot GetSnapshot(int tick) {
        if (_PositionBuffer.Count == 0) {
            Debug.LogError("No snapshots stored for object " + this);
            return Snapshot.Invalid;
        }

        var idx = TickToQueue(tick);
        
        try {
            if(_PositionBuffer[idx].index == tick) {
                return _PositionBuffer[idx];
            }
        }
        catch(ArgumentOutOfRangeException e) {
            Debug.LogError("Snapshot retrieval failed for index " + idx);
            throw e;
        }

        return Snapshot.Invalid;
    }

    /// <summary>
    /// Caches the transform and fetches it again if the cached reference reads as null.
    /// </summary>
    public Transform trans {
        get {
            if (!_tra) {
                _tra = transform;
            }

            return _tra;
        }
    }

    /// <summary>
    /// Compares against the snapshot stored for that tick. A missing snapshot counts as dirty.
    /// float.Epsilon is the smallest positive float, so these thresholds flag nearly any change.
    /// The absolute dot product treats q and -q as the same rotation.
    /// </summary>
    public bool DirtySince(int tick) {
        var snap = GetSnapshot(tick);
        return AlwaysSend || !snap.Valid || Vector3.SqrMagnitude(snap.pos - trans.localPosition) > float.Epsilon || Mathf.Abs(Quaternion.Dot(snap.rot, trans.localRotation)) < 1-float.Epsilon;
    }

    /// <summary>
    /// Uses coarser thresholds than DirtySince. A squared distance of 0.00001 is about 0.0032 units
    /// of movement, and a dot product below 0.9999 counts as a rotation change.
    /// </summary>
    public bool Dirty {
        get {
            return AlwaysSend
                || Vector3.SqrMagnitude(_LastSentPos - trans.localPosition) > 0.00001f
                || Mathf.Abs(Quaternion.Dot(_LastSentRot, trans.localRotation)) < 0.9999f;
        }
        // Assigning false records the current pose and tick as last sent. Assigning true does
        // nothing.
        set {
            if (!value) {
                _LastSentTick = PhysicsController.Instance.Tick;
                _LastSentPos = trans.localPosition;
                _LastSentRot = trans.localRotation;
            }
        }
    }

    /// <summary>
    /// SendRate serves as seconds per tick. With 0.05, tick 20 is 1.0 s and 1.07 s floors to tick
    /// 21.
    /// </summary>
    public float TickToTime(int tick) {
        var deltaTime = SingletonBehaviour<TransformSyncManager>.Instance.SendRate;
        return tick * deltaTime;
    }
    public int TimeToTick(float time) {
        var deltaTime = SingletonBehaviour<TransformSyncManager>.Instance.SendRate;
        return Mathf.FloorToInt(time / deltaTime);
    }

    Transform _tra;

    int _lastReceived = -1;

    /// <summary>
    /// Every received state is buffered, but only a newer tick advances the latest-received tick
    /// and time. Passing onlyGenerate as false also makes the rigidbody kinematic, once.
    /// </summary>
    public void TransformReceived(int tick, Vector3 pos, Quaternion rot, Vector3 scale, bool worldSpace, bool onlyGenerate=true) {
        if (tick > _lastReceived) {
            _lastReceived = tick;
            _lastReceivedTime = PhysicsController.timeSinceLevelLoad;
        }

        InsertSnapshot(tick, new Snapshot(pos, rot, scale, worldSpace, tick));

        if (!onlyGenerate && !rigidbodyCheckPostReceiveHasRun) {
            Debug.Log("Disabling rigidbody because transform received", this);
            rigidbodyCheckPostReceiveHasRun = true;
            if (GetComponent<Rigidbody>()) {
                GetComponent<Rigidbody>().isKinematic = true;
            }
        }
    }

    bool rigidbodyCheckPostReceiveHasRun = false;
    /// <summary>
    /// Waits one frame, so that calls made right after instantiation, such as ServerInit or
    /// ClientInit, have set Owned before it is read.
    /// </summary>
    System.Collections.IEnumerator RigidbodyCheckCoroutine() {
        yield return null;
        if (!NetID.Owned) {
            if (GetComponent<Rigidbody>()) {
                // Records that this coroutine disabled physics, so OnDisable restores only what
                // this path changed.
                rigDisabled = true;
                GetComponent<Rigidbody>().isKinematic = true;
            }
        }
    }

    private float _lastReceivedTime;

    /// <summary>
    /// The interpolation delay, chosen per remote owner by TransformSyncManager.
    /// </summary>
    private float LerpRate {
        get {
            return SingletonBehaviour<TransformSyncManager>.Instance.GetLerpRate(NetID.RemoteOwner);
        }
    }

    bool rigDisabled = false;

    private void ApplySnapshot(Snapshot snap) {
        // A NaN rotation is skipped entirely, leaving the pose untouched.
        if (float.IsNaN(snap.rot.x)) {
            return;
        }
        
        if (snap.isWorldSpace) {
            trans.position = snap.pos;
            trans.rotation = snap.rot;
            if ((DataToSync & SendMode.Scale) != 0) {
                trans.localScale = snap.scl;
            }
        } else {
            trans.localPosition = snap.pos;
            trans.localRotation = snap.rot;
            if ((DataToSync & SendMode.Scale) != 0) {
                trans.localScale = snap.scl;
            }
        }
        
    }
    /// <summary>
    /// The bracketing ticks found by the last search. -1 means none has been found yet.
    /// </summary>
    int firstTick = -1;
    int secondTick = -1;

    /// <summary>
    /// Poses the object at targetTime by interpolating between buffered snapshots, reusing the
    /// previous bracket when it still covers the time.
    /// </summary>
    public void SetToSnapshotTime(float targetTime) {
        // Does nothing unless data newer than targetTime has arrived, because otherwise there is
        // nothing to interpolate toward.
        if(_lastReceivedTime > targetTime) {
            // A fast path: when targetTime lies strictly between the cached ticks' times, it
            // interpolates them without searching.
            if(TickToTime(firstTick) < targetTime && TickToTime(secondTick) > targetTime) {
                var a = firstTick;
                var b = secondTick;
                var asnap = GetSnapshot(firstTick);
                var bsnap = GetSnapshot(secondTick);
                var btime = TickToTime(b);
                var atime = TickToTime(a);
                var tt = (targetTime - atime) / (btime - atime);
                if (asnap.Valid && bsnap.Valid) {
                    var newsnap = Snapshot.Lerp(asnap, bsnap, tt);
                    ApplySnapshot(newsnap);
                }
            }
            else {
                // The search starts where the previous bracket ended, and falls back to the tick
                // of targetTime when that slot is empty or unset.
                firstTick = secondTick;
                var timeTick = firstTick;//first valid tick found
                if (timeTick < 0 || !GetSnapshot(timeTick).Valid) {
                    timeTick = TimeToTick(targetTime);
                }
                var nextTick = timeTick;
                var firstSnap = GetSnapshot(timeTick);//get snapshot exactly at timeTick
                var secondSnap = Snapshot.Invalid;
                // When the starting tick has no snapshot, the search looks back up to 127 ticks
                // for the nearest stored one.
                if (!firstSnap.Valid) {
                    //we did not have a snap for that tick, find the first valid one at a lower time
                    for (int i = 1; i < PositionBufferSize; i++) {
                        firstSnap = GetSnapshot(timeTick - i);
                        if (firstSnap.Valid) {
                            timeTick -= i;
                            break;
                        }
                    }
                }

                for (int i = 1; i < PositionBufferSize; i++) {
                    secondSnap = GetSnapshot(timeTick + i);
                    // A snapshot whose referenceTick is not after timeTick is a gap-filling copy
                    // of the start state, so it is skipped to reach the next real update.
                    if (secondSnap.Valid && secondSnap.referenceTick > timeTick) {
                        nextTick = timeTick + i;
                        break;
                    }
                }

                if (nextTick == timeTick) {
                    //We're using the last packet, just go to it(since it's newer)
                    secondSnap = firstSnap;
                }
                firstTick = timeTick;
                secondTick = nextTick;


                var nextTime = TickToTime(nextTick);
                var startTime = TickToTime(timeTick);
                // For example, with SendRate 0.05 and target 1.07, start tick 21 and next real
                // tick 24 give t = (1.07 - 1.05) / (1.20 - 1.05), which is about 0.133.
                var t = (targetTime - startTime) / (nextTime - startTime);
                if (firstSnap.Valid && secondSnap.Valid) {
                    var newsnap = Snapshot.Lerp(firstSnap, secondSnap, t);
                    ApplySnapshot(newsnap);
                }
            }
            
        }
        else if (ShouldLog) {
            Debug.LogError("Outside of interpolation bounds for " + this
                + " (last received == " + _lastReceivedTime
                + ", buffer time == " + (PhysicsController.timeSinceLevelLoad - LerpRate) + ")",
                this);
        }
    }

    private void PostPhysics() {
        if (!NetID.Owned) {
            var time = NetworkTime.timeSinceLevelLoad - LerpRate;
        }
    }

    /// <summary>
    /// Runs on PrePhysicsTick. Only non-owned objects are driven from the buffer, and owned ones
    /// keep their local simulation.
    /// </summary>
    private void Tick() {
        if (!NetID.Owned) {
            var time = PhysicsController.Instance.SimTime - LerpRate;
            SetToSnapshotTime(time);
        }
    }

    /// <summary>
    /// Fills the ring with 128 invalid slots, or clears an already filled one, so TickToQueue and
    /// GetSnapshot have slots to index.
    /// </summary>
    protected override void Awake() {
        if (_PositionBuffer.Count == 0) {
            for (int i = 0; i < PositionBufferSize; i++) {
                _PositionBuffer.Add(Snapshot.Invalid);
            }
        }
        else {
            for (int i = 0; i < _PositionBuffer.Count; i++) {
                _PositionBuffer[i] = Snapshot.Invalid;
            }
        }
    }

    protected override void Start() {
        base.Start();

        // Seeds the buffer with the current pose at the present interpolation time, so the first
        // searches have a starting snapshot.
        _lastReceivedTime = PhysicsController.Instance.SimTime - LerpRate;
        _lastReceived = TimeToTick(_lastReceivedTime);
        _PositionBuffer[TickToQueue(_lastReceived)] = new Snapshot(trans.localPosition, trans.localRotation, trans.localScale, UseWorldSpace, _lastReceived);
    }

    protected override void OnEnable() {
        base.OnEnable();
        PhysicsController.Instance.PrePhysicsTick += Tick;
        StartCoroutine(RigidbodyCheckCoroutine());
        // Throws if another enabled transform is already registered for this NetworkId.
        Transforms.Add(NetID, this);
    }
    protected override void OnDisable() {
        base.OnDisable();
        PhysicsController.Instance.PrePhysicsTick -= Tick;
        Transforms.Remove(NetID);
        // Re-enables physics only when RigidbodyCheckCoroutine made the body kinematic. The
        // TransformReceived path does not set rigDisabled.
        if (rigDisabled && GetComponent<Rigidbody>()) {
            GetComponent<Rigidbody>().isKinematic = false;
        }
    }
}
