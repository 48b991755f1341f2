/*
 * Drives the humanoid Animator's IK on each IK pass. Both hands are pinned fully to their targets
 * and the head looks just ahead of a camera. All three transforms come from an AlienRenderer,
 * which is used if assigned and is otherwise found once in the parent chain and cached.
 */
using PlayerController;
using UnityEngine;

public class AlienIK : MonoBehaviour
{
    public Animator Anim;
    public AlienRenderer rend;

    public AlienRenderer Renderer {
        get {
            if(!rend) {
                rend = GetComponentInParent<AlienRenderer>();
            }

            return rend;
        }
    }

    public Transform LeftHandTarget => Renderer.LeftHandTarget;
    public Transform RightHandTarget => Renderer.RightHandTarget;
    public Transform Camera => Renderer.CameraTrans;

    public void OnAnimatorIK(int layerIndex)
    {
        Anim.SetIKPositionWeight(AvatarIKGoal.LeftHand, 1f);
        Anim.SetIKPositionWeight(AvatarIKGoal.RightHand, 1f);

        Anim.SetIKRotationWeight(AvatarIKGoal.LeftHand, 1f);
        Anim.SetIKRotationWeight(AvatarIKGoal.RightHand, 1f);

        Anim.SetLookAtWeight(1f);

        Anim.SetIKPosition(AvatarIKGoal.LeftHand, LeftHandTarget.position);
        Anim.SetIKPosition(AvatarIKGoal.RightHand, RightHandTarget.position);

        Anim.SetIKRotation(AvatarIKGoal.LeftHand, LeftHandTarget.rotation);
        Anim.SetIKRotation(AvatarIKGoal.RightHand, RightHandTarget.rotation);

        // Aims one unit along the camera's forward axis, so the head follows the view direction
        // rather than looking at the camera itself.
        Anim.SetLookAtPosition(Camera.position + Camera.forward);
    }
}
