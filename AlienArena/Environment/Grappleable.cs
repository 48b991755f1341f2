/*
 * Empty marker component; Depenetrator checks grabbed objects for it.
 */
using UnityEngine;

public class Grappleable : MonoBehaviour
{
}
