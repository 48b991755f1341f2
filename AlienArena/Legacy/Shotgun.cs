/*
 * Fires eight hit-scan pellets per shot inside a random cone, draws each as a tapering line that
 * clears a tenth of a second after the last one, kicks the holder's body backward and pushes hit
 * rigidbodies. Start must run first, since it builds the eight line renderers that the other
 * methods index 0 to 7. With RemoteModelID set, lines and sound are broadcast through
 * _shotgunSetupLR, and impulses on objects owned elsewhere go through _shotgunAddHitVel.
 */
using System.Collections;
using System.Collections.Generic;
using Networking;
using VRTK;
using UnityEngine;

///<summary> Shotgun weapon that fires a spread of pellets</summary>
public class Shotgun : Weapon
{
    private Material _mat;

    public Color LaserColor = new Color(1f, .3f, .3f);

    /// <summary>
    /// Instantiates a copy of the resource once per shotgun, so the tint changes only this weapon's
    /// lines; all eight renderers share that copy.
    /// </summary>
    private Material LineMaterial
    {
        get
        {
            if (!_mat)
            {
                _mat = Instantiate(Resources.Load<Material>("Effects/LaserLineMaterial"));
                _mat.SetColor("_TintColor", LaserColor);
            }
            return _mat;
        }
    }


    private List<LineRenderer> _lineRenderers = new List<LineRenderer>();

    Coroutine activeDisable;

    void SetupLineRenderer(int i, Vector3 p1, Vector3 p2, bool sync = true)
    {
        // Restarting the timer on every pellet makes all eight lines drawn in one Shoot loop
        // vanish together, 0.1 s after the last one.
        if (activeDisable != null)
        {
            StopCoroutine(activeDisable);
            activeDisable = null;
        }

        _lineRenderers[i].positionCount = 2;
        _lineRenderers[i].SetPosition(0, p1);
        _lineRenderers[i].SetPosition(1, p2);

        _lineRenderers[i].startWidth = 0.05f;
        _lineRenderers[i].endWidth = 0.00001f;

        activeDisable = StartCoroutine(WaitToDisable());

        // sync is false when lrRPC calls this, which keeps a received line from being broadcast
        // again.
        if (RemoteModelID && sync)
        {
            if (i == 0)
            {
                var sgun = RemoteModelID.GetComponent<Shotgun>();
                if (sgun)
                {
                    var source = sgun.Source;
                    if (source)
                        source.Play();
                }
                else Debug.LogError("No audio source to play", this);
            }
            if (NetworkManager.Instance.Peer != null)
            {
                NetworkManager.Instance.BroadcastStaticRPC("_shotgunSetupLR", RemoteModelID.ID, i, p1, p2);
            }
        }
    }

    [StaticRPC("_shotgunAddHitVel")]
    static void setupHitRPC(int id, Vector3 vel, Vector3 point)
    {
        // When the named object exists and has a Rigidbody, the received impulse is applied at the
        // hit point.
        NetworkId no = NetworkId.GetObjectByID((NetIdType)id);

        if (no)
        {
            if (no.GetComponent<Rigidbody>())
            {
                no.GetComponent<Rigidbody>().AddForceAtPosition(vel, point, ForceMode.Impulse);
            }
        }
        else Debug.LogError("No shotgun?");
    }

    [StaticRPC("_shotgunSetupLR")]
    static void lrRPC(int id, int lrIndex, Vector3 p1, Vector3 p2)
    {
        NetworkId no = NetworkId.GetObjectByID((NetIdType)id);

        if (no)
        {
            var sgun = no.GetComponent<Shotgun>();
            if (sgun && lrIndex == 0)
            {
                var source = sgun.Source;
                if (source)
                    source.Play();
            }
            if (sgun)
            {
                // The bounds check makes a receiver ignore an out-of-range index, including when
                // its Start has not yet built renderers.
                if (lrIndex >= 0 && lrIndex < sgun._lineRenderers.Count)
                    sgun.SetupLineRenderer(lrIndex, p1, p2, false);
            }
            else Debug.LogError("No shotgun?");
        }
    }

    protected override void Start()
    {
        // base.Start zeroes Spread and Damage, so the shotgun values must be set after it.
        base.Start();
        Spread = 5f;
        Damage = 5;
        FireDelay = 3f;

        for (ushort i = 0; i < 8; i++)
        {
            var go = new GameObject("Shotgun Blast Renderer");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 0;
            lr.sharedMaterial = LineMaterial;
            lr.useWorldSpace = true;
            lr.transform.parent = this.transform;
            _lineRenderers.Add(lr);
        }
    }

    void LateUpdate()
    {
        for (int i = 0; i < 8; i++)
	    {
            // Only visible lines move; pinning the start to the muzzle each frame keeps it
            // attached to a moving hand.
            if (_lineRenderers[i].positionCount > 0)
                _lineRenderers[i].SetPosition(0, Muzzle.position);
	    }
    }

    /// <summary> Waits for a bit and disable line render</summary>
    IEnumerator WaitToDisable()
    {
        yield return new WaitForSeconds(.1f);
        activeDisable = null;

        for (int i = 0; i < 8; i++)
	    {
            _lineRenderers[i].positionCount = 0;
	    }
    }

    /// <summary> Shoot a bunch of pellets in a somewhat random trajectory</summary>
    public override void Shoot()
    {
        for (ushort i = 0; i < 8; i++)
        {
            // Independent pitch and yaw offsets in degrees; with Spread 5, a pellet deviates up to
            // 5° on each axis.
            float RandX = Random.Range(-Spread, Spread);
            float RandY = Random.Range(-Spread, Spread);

            Quaternion randomOffset = Quaternion.Euler(RandX, RandY, 0f);

            RaycastHit hitInfo;

            float range = 8f;

            // Recoil is applied once per shot, on the first pellet, and only when the VRTK body
            // rigidbody exists.
            if (i == 0 && VRTK_BodyPhysics.bodyRigidbody)
            {
                Vector3 bodyVelocity = VRTK_BodyPhysics.bodyRigidbody.velocity;

                float bodyForwardSpeed = bodyVelocity.magnitude;

                float appliedForce;

                if (bodyForwardSpeed < float.Epsilon)
                {
                    appliedForce = PlayerForce;
                }
                else
                {
                    bodyVelocity /= bodyForwardSpeed;

                    // Dotting them will give us the the velocity along the normal - making sure it's between 0 and 1
                    appliedForce = PlayerForce - Mathf.Clamp01(Vector3.Dot(-AimRoot.forward, bodyVelocity)) * bodyForwardSpeed;
                }

                // With PlayerForce 4: moving straight backward at 3 gives 4 − 1·3 = 1; at 4 or
                // faster the result is ≤ 0 and no kick is added; moving forward clamps the dot to
                // 0 and gives the full 4.
                if (appliedForce > 0)
                    VRTK_BodyPhysics.bodyRigidbody.AddForce(-AimRoot.forward * appliedForce, ForceMode.Impulse);
            }

            if (Physics.Raycast(AimRoot.position, randomOffset * AimRoot.forward, out hitInfo, range))
            {
                Debug.DrawLine(AimRoot.position, hitInfo.point, Color.green, 5f);
                SetupLineRenderer(i, AimRoot.position, hitInfo.point);
                OnHit(hitInfo);
            }
            else
            {
                Debug.DrawRay(AimRoot.position, randomOffset * AimRoot.forward, Color.red, 5f);
                SetupLineRenderer(i, AimRoot.position, AimRoot.position + (randomOffset * AimRoot.forward) * range);
            }
        }
    }

    /// <summary>
    /// NonSerialized keeps Unity from saving these, so inspector edits don't persist and the
    /// initializer values are used.
    /// </summary>
    [System.NonSerialized]
    public float PlayerForce = 4f;
    [System.NonSerialized]
    public float ImpactForce = 15f;

    /// <summary>Overriden OnHit for a shotgun - throw an object back</summary>
    protected override void OnHit(RaycastHit hitInfo)
    {
        base.OnHit(hitInfo);

        if (hitInfo.rigidbody)
        {
            NetworkId netId = hitInfo.rigidbody.GetComponent<NetworkId>();
            // Only objects this peer doesn't own get the impulse broadcast; the local
            // AddForceAtPosition below runs regardless.
            if (netId
                && NetworkManager.Instance != null
                && NetworkManager.Instance.Peer != null
				&& !netId.Owned)
            {
                NetworkManager.Instance.BroadcastStaticRPC("_shotgunAddHitVel", netId.ID, AimRoot.forward * ImpactForce, hitInfo.point);
            }
        }

        // The force follows the aim direction, not the pellet's randomised ray, at 15 impulse
        // units by default.
        if (hitInfo.rigidbody)
            hitInfo.rigidbody.AddForceAtPosition(AimRoot.forward * ImpactForce, hitInfo.point, ForceMode.Impulse);
    }
}
