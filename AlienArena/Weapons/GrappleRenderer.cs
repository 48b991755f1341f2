/*
 * Draws a networked grapple line as a tube and plays a looping flight sound along it.
 * RenderGrapple and Endpoint are the synced state. Each LateUpdate sizes the tube radius by
 * length, builds the path with DeclipRenderer, and shows the tube while RenderGrapple is true. The
 * owner draws from LocalController to the exact endpoint. Other peers draw from this transform
 * toward a smoothed endpoint. DeclipRenderer walks from origin to endpoint, stepping around
 * surfaces it hits, and hands the points to the TubeRenderer. The sound sits on the line, with
 * volume taken from how fast it moves and pitch jittered randomly.
 */
using System.Collections.Generic;
using Networking;
using UnityEngine;

public class GrappleRenderer : NetworkedComponent
{
    #region Syncvars
    public SyncVar<bool> RenderGrapple;
    public SyncVar<Vector3> Endpoint;
    #endregion
    #region Public Editor Vars
    [Space(18)]
    public TubeRenderer Renderer;
    public Gooball Goo;
    public LineRenderer Pointer;
    public Transform LocalController;

    public float ForwardSpeed;
    public float InflectionMultiplier = 0.6f;

    [Space(12)]
    public float LerpSpeed = 8;

    [Space(12)]
    public bool Declip = true;
    public LayerMask DeclipLayerMask;
    public float NormalBuffer = 0.01f;
    public float TangentStepSize = 0.015f;
    [Range(0, 0.5f)]
    public float TangentSmoothing = 0.2f;
    public float ThresholdDistance = 0.001f;

    [Space(12)]
    public bool DynamicRadius = true;
    [HideInInspector]
    public float MaxLength;
    public float MinRadius = 0.0125f;
    public float MaxRadius = 0.0225f;
    public AnimationCurve RadiusCurve;

    #endregion

    /// <summary>
    /// This is the endpoint the tube is actually drawn to. On non-owners it trails Endpoint.Value.
    /// </summary>
    private Vector3 _RenderEndpoint;

    /// <summary>
    /// Random pitch jitter, smoothed over frames, that stays within -1 to 1.
    /// </summary>
    private float SmoothPitch { get; set; }

    protected override void InitializeSyncVars()
    {
        RenderGrapple = CreateReliableSyncVar(false);
        Endpoint = CreateUnreliableSyncVar(Vector3.zero);
    }

    #region Audio Vars
    private Transform _audioTrans;
    private AudioSource _audioSrc;

    private const float SoundMaxVelocity = 12;
    private const float SoundMinVelocityCutoff = 0.05f;

    private Vector3 lastAudioTransPos;

    private AudioSource AudioSource
    {
        get
        {
            if (!_audioSrc)
            {
                // Reading AudioTrans creates the audio object and _audioSrc as a side effect; the
                // child count itself is unused.
                AudioTrans.GetChildCount(); // Setup the source
            }
            return _audioSrc;
        }
    }

    private Transform AudioTrans
    {
        get
        {
            if (!_audioTrans)
            {
                // This object is created unparented and is destroyed in OnDestroy.
                GameObject AudioParent = new GameObject("Grapple Audio Controller");
                _audioTrans = AudioParent.transform;

                _audioSrc = AudioParent.AddComponent<AudioSource>();
                _audioSrc.playOnAwake = false;
                _audioSrc.loop = true;
                _audioSrc.clip = SoundManager.LoadSound("Sounds/Weapons/Grapple/GrappleFly");
                _audioSrc.spatialBlend = 0.9f;
                _audioSrc.spatialize = true;
                // The source starts disabled; the AudioEnabled setter calls Play when it turns on.
                _audioSrc.enabled = false;
            }
            return _audioTrans;
        }
    }

    private bool AudioEnabled
    {
        get { return AudioSource.enabled; }
        set
        {
            // Reading AudioSource first makes sure _audioSrc exists before it is used directly.
            bool oldValue = AudioSource.enabled;
            _audioSrc.enabled = value;
            if (value && !oldValue)
            {
                _audioSrc.Play();
            }
        }
    }
    #endregion

    private void OnDestroy()
    {
        if (_audioTrans)
        {
            Destroy(_audioTrans.gameObject);
        }
    }

    private void LateUpdate()
    {
        #region Dynamic Radius Section
        if (DynamicRadius)
        {
            // For example, an endpoint 3 m away with MaxLength 6 gives 0.5. If the curve returns
            // 0.5 there, the radius is 0.0125 + 0.5 × 0.01 = 0.0175.
            float cur = Mathf.Clamp01(Vector3.Distance(_RenderEndpoint, transform.position) / MaxLength);
            float curveValue = RadiusCurve.Evaluate(cur);
            Renderer.SetRadius(MinRadius + (curveValue * (MaxRadius - MinRadius)));
        }
        #endregion

        #region Constant Updates
        if (!NetID.Owned)
        {
            // Clientside hack to prevent lerp from a prev position to next position when visuals turn on.
            if (RenderGrapple.Value && !Renderer.enabled)
            {
                // Renderer.enabled still holds last frame's value here. On the frame the line
                // turns on, the drawn endpoint jumps to the synced value instead of sweeping from
                // a stale one.
                _RenderEndpoint = Endpoint.Value;
            }

            // Smooth the line renderer
            _RenderEndpoint = Vector3.Lerp(_RenderEndpoint, Endpoint.Value, Time.deltaTime * LerpSpeed);

            DeclipRenderer(transform.position, _RenderEndpoint);
            // The sound sits at the midpoint between the tube's first and last points.
            AudioTrans.position = (Renderer.GetPosition(0) + Renderer.GetPosition(Renderer.PositionCount - 1)) / 2;
        }
        // Host (client or server) should always be authoritative and use the immediate value
        else
        {
            // Host side rendering
            _RenderEndpoint = Endpoint.Value;
            DeclipRenderer(LocalController.position, Endpoint.Value);
            AudioTrans.position = LocalController.position;
        }
        #endregion

        Renderer.enabled = RenderGrapple.Value;

        #region Update Audio
        // Weird formula to account for 0.05m movement by not moving.
        float audioTransformVelocity = ((lastAudioTransPos - AudioTrans.position).magnitude - SoundMinVelocityCutoff) / Time.deltaTime;
        lastAudioTransPos = AudioTrans.position;

        AudioEnabled = RenderGrapple.Value;
        AudioSource.volume = audioTransformVelocity / SoundMaxVelocity;

        // Play with audio
        SmoothPitch = Mathf.Lerp(SmoothPitch, UnityEngine.Random.Range(-1.0f, 1.0f), Time.deltaTime * 8.0f);
        // With ForwardSpeed 0 and multiplier 0.6, the jitter keeps the pitch between 0.4 and 1.6.
        AudioSource.pitch = 1 + ((ForwardSpeed + SmoothPitch) * InflectionMultiplier);
        #endregion
    }

    private void DeclipRenderer(Vector3 origin, Vector3 endpoint)
    {
        List<Vector3> points = new List<Vector3>();

        if (Declip)
        {
            RaycastHit hit;
            Vector3 curPos = origin;
            float magnitude = Vector3.Distance(curPos, endpoint);
            Vector3 lastHitTangent = Vector3.zero;
            // Infinite loops are bad!
            // Use a foreach hit of declips and force break if count > 1000.
            while (true)
            {
                // Code for no infinite while loops
                if (points.Count > 1000)
                {
                    // Each hit adds two points, so this cap stops after roughly 500 surface steps;
                    // the endpoint is still appended afterwards.
                    break;
                }

                // Valid position to add point
                points.Add(curPos);

                // Declip
                Vector3 dir = (endpoint - curPos).normalized;
                // The ray reaches slightly past the endpoint. A hit more than ThresholdDistance
                // short of the endpoint means something lies in between. Missing, or hitting at
                // the endpoint, ends the walk.
                if (Physics.Raycast(curPos, dir, out hit, magnitude + ThresholdDistance, DeclipLayerMask))
                {
                    if (Vector3.Distance(hit.point, endpoint) > ThresholdDistance)
                    {
                        // Lift the point off the surface by NormalBuffer so the next ray starts
                        // just outside the hit collider.
                        curPos = hit.point + hit.normal * NormalBuffer;

                        // Valid position to add point
                        points.Add(curPos);

                        // Project the difference on the normal.
                        Vector3 tangent = Vector3.ProjectOnPlane(dir, hit.normal).normalized;
                        // Check if the tangent is inverting directions (n dot n < 0) 
                        if (Vector3.Dot(lastHitTangent, tangent) < -4e-45f)
                        {
                            tangent = lastHitTangent;
                        }

                        // With TangentSmoothing 0.2, the step is 80% of the new tangent plus 20%
                        // of the last one, scaled by TangentStepSize (1.5 cm by default).
                        curPos += ((1 - TangentSmoothing) * tangent + (TangentSmoothing) * lastHitTangent) * TangentStepSize;

                        lastHitTangent = tangent;
                        magnitude = Vector3.Distance(curPos, endpoint);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
        }
        else
        {
            // Without declipping, the path is a straight two-point line.
            points.Add(origin);
        }

        // Valid position to add point
        points.Add(endpoint);

        // Once we break, we have valid points, so use them.
        Renderer.SetPositions(points.ToArray());
    }
}
