/*
 * Copies the public Squeezing, ForcePush and Twitchiness fields into the Animator's parameters
 * every frame. After animation it forces two nested hand-rig transforms, found once in Start, to
 * fixed scales.
 */
using UnityEngine;

// Drives the hand animation parameters and keeps the hand rig's scale fixed.
public class HandAnimator : MonoBehaviour
{
    public bool Squeezing;
    public bool ForcePush;
    public float Twitchiness;

    // Local variables
    private Transform _ScaleDown;
    private Transform _ScaleUp;
    private Animator _Anim;
    public Animator Anim
    {
        get
        {
            if (!_Anim)
            {
                _Anim = GetComponent<Animator>();
            }
            return _Anim;
        }
    }

    private void Start()
    {
        _ScaleDown = transform.Find("HandRig").GetChild(0);
        _ScaleUp = _ScaleDown.GetChild(0);
    }

    // Visuals
    private void Update()
    {
        // Visual sync
        Anim.SetFloat("Twitchiness", Twitchiness);
        Anim.SetBool("Squeezing", Squeezing);
        Anim.SetBool("ForcePushing", ForcePush);
    }

    private void LateUpdate()
    {
        // This runs in LateUpdate, so it overrides any scale the Animator wrote this frame. The
        // two factors multiply to 1 (0.025 × 40), so everything under _ScaleUp keeps the rig's own
        // scale.
        _ScaleDown.localScale = 0.025f * Vector3.one;
        _ScaleUp.localScale = 40 * Vector3.one;
    }
}
