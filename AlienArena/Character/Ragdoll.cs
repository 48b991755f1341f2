using UnityEngine;

/// <summary>
/// The root of a ragdoll prefab that RagdollTrigger spawns: its rigidbodies and the model they move.
/// </summary>
public class Ragdoll : MonoBehaviour
{
    public SkinnedMeshRenderer Renderer;
}
