/*
 * Marks a plant anchor on a rock and lists its allowed Resources prefab paths.
 */
using System.Collections.Generic;
using UnityEngine;

public class ValidPlantsToSpawn : MonoBehaviour
{
	
	#region public
	public List<string> ValidPlants;
	#endregion
	
}
