/*
 * Unlocks and shows the cursor once, when the component starts.
 */
using UnityEngine;

public class UnlockMouse : MonoBehaviour
{
	void Start ()
    {
		Cursor.lockState = CursorLockMode.None;
		Cursor.visible = true;
	}
}
