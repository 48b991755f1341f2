/*
 * Turns a mesh inside out at startup: every normal is negated, and the first two indices of each
 * triangle are swapped, which reverses the winding so faces render from the other side.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
public class ReverseNormals : MonoBehaviour
{
	private void Start ()
	{
		MeshFilter filter = GetComponent (typeof(MeshFilter)) as MeshFilter;
		
		if(filter != null)
		{
			Mesh mesh = filter.mesh;
			
			Vector3[] normals = mesh.normals;
			for(int i = 0; i < normals.Length; i++)
			{
				normals[i] = -normals[i];
			}
			mesh.normals = normals;
			
			for(int i = 0; i < mesh.subMeshCount; i++)
			{
				int[] tris = mesh.GetTriangles(i);
				for(int t = 0; t < tris.Length; t += 3)
				{
					int temp = tris[t + 0];
					tris[t + 0] = tris[t + 1];
					tris[t + 1] = temp;
				}
				mesh.SetTriangles(tris, i);
			}			
		}
	}
}
