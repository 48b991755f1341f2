using UnityEngine;

public class FlipTMPBasedOnCameraView : MonoBehaviour
{
    Quaternion _FlippedOrientation = Quaternion.Euler(0f, 180f, 0f);

    void LateUpdate()
    {
        // My local rotation should remain at identity, or else billboarding won't work right.
        // This is a modified and specialized version of VRTK_BasicBillboard, modified to also
        // flip if-need-be

        transform.localRotation = Quaternion.identity;

        // Reset first, then turn 180° when the text faces away from the main camera, so it never
        // reads mirrored.
        if(Vector3.Dot(transform.forward, Camera.main.transform.forward) < 0)
            transform.localRotation = _FlippedOrientation;
    }
}
