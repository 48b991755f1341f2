/*
 * Base for hit-scan weapons: a VRTK Use event calls Shoot, which casts one spread ray from the
 * object's own transform and passes any hit to OnHit to damage a Health component. Grab, drop and
 * drop-zone events track the holder; subclasses override Start, Shoot and OnHit.
 */
using Networking;
using VRTK;
using UnityEngine;

/// <summary> Base Weapon Class </summary>
public class Weapon : MonoBehaviour
{
    public float Spread;
	public int Damage;
	public float FireDelay;

    public Transform AimRoot;
    public Transform Muzzle;
    public Transform Handle;

    public float NextShootTime { get; protected set; }

    [SerializeField]
    private AudioSource _audio;

    public AudioSource Source
    {
        get
        {
            // Falls back to the AudioSource on this object when none was assigned, and caches it.
            if (!_audio)
                _audio = GetComponent<AudioSource>();

            return _audio;
        }
    }

    public NetworkId RemoteModelID;

    private GameObject _GrabbingObject;

    public GameObject GrabbingObject { get { return _GrabbingObject; } }

    protected virtual void Start()
    {
        Spread = 0f;
        Damage = 0;
        // Missing transforms default to this object's; Handle falls back to Muzzle only after
        // Muzzle itself is resolved, so the order matters.
        if (!AimRoot)
        {
            AimRoot = transform;
        }
        if (!Muzzle)
        {
            Muzzle = transform;
        }
        if (!Handle)
        {
            Handle = Muzzle;
        }
    }

    protected virtual void Update()
    {

    }

    public virtual void Shoot()
    {
        // The check is strict: with FireDelay 5, a shot at 10 s blocks until after 15 s, and a
        // call at exactly 15 is ignored.
        if (NextShootTime < Time.timeSinceLevelLoad)
        {
            float RandX = Random.Range(-Spread, Spread);
            float RandY = Random.Range(-Spread, Spread);

            Quaternion randomOffset = Quaternion.Euler(RandX, RandY, 0f);
            //Debug ray, 20m long, shown for 20 seconds.
            Debug.DrawRay(transform.position, randomOffset * transform.forward * 20f, Color.white, 20f);

            RaycastHit hitInfo;
            // No range is passed, so the ray runs until the first collider it meets.
            if (Physics.Raycast(transform.position, randomOffset * transform.forward, out hitInfo))
            {
                OnHit(hitInfo);
            }
            // The cooldown starts whether or not the ray hit.
            NextShootTime = Time.timeSinceLevelLoad + FireDelay;
        }
    }

    protected virtual void OnHit(RaycastHit hitInfo)
	{
		// hitInfo.transform is the rigidbody's object when the collider belongs to one, so Health
		// is looked up there.
		Health health = hitInfo.transform.gameObject.GetComponent<Health>();
		if(health!=null)
		{
			health.TakeDamage(Damage);
		}
	}

    private void InternalShootHandler(object sender, InteractableObjectEventArgs e)
    {
        Shoot();
    }

    private void InternalGrabHandler(object sender, InteractableObjectEventArgs e)
    {
        Debug.Log("Grabbed!");
        _GrabbingObject = e.interactingObject;
    }

    private void DroppedHandler(object sender, InteractableObjectEventArgs e)
    {
        Debug.Log("Dropped!");
        _GrabbingObject = null;
    }

    private void OnEnable()
    {
        var interactable = GetComponent<VRTK_InteractableObject>();
        if (interactable)
        {
            interactable.InteractableObjectUsed += InternalShootHandler;
            interactable.InteractableObjectGrabbed += InternalGrabHandler;
            interactable.InteractableObjectUngrabbed += DroppedHandler;
            // Snapping into a drop zone counts as dropping and leaving one as grabbing, so
            // GrabbingObject follows both.
            interactable.InteractableObjectSnappedToDropZone += DroppedHandler;
            interactable.InteractableObjectUnsnappedFromDropZone += InternalGrabHandler;
        }
    }

    private void OnDisable()
    {
        var interactable = GetComponent<VRTK_InteractableObject>();
        if (interactable)
        {
            // Mirrors OnEnable so repeated enable cycles don't leave duplicate handlers.
            interactable.InteractableObjectUsed -= InternalShootHandler;
            interactable.InteractableObjectGrabbed -= InternalGrabHandler;
            interactable.InteractableObjectUngrabbed -= DroppedHandler;
            interactable.InteractableObjectSnappedToDropZone -= DroppedHandler;
            interactable.InteractableObjectUnsnappedFromDropZone -= InternalGrabHandler;
        }
    }
}
