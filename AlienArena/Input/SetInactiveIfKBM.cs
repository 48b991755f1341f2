/*
 * Deactivates its own GameObject on the first Update where ArenaInputKBM.IsKBM is true.
 */
using UnityEngine;

using VRTK;


public class SetInactiveIfKBM : MonoBehaviour
{
	void Update()
    {
		if (ArenaInputKBM.IsKBM)
			gameObject.SetActive(false);
	}
}
