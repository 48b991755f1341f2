// Stand-in for the Unity engine's rendering and art types: plain objects holding what is set on them.
// Art (meshes, materials, textures, sprites, sounds) is a blank placeholder named after its path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;

        // Setting the vertices recalculates the bounds, as in Unity.
        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount { get { return verts.Length; } }
        public int subMeshCount { get { return subMeshes.Count; } set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value < subMeshes.Count) subMeshes.RemoveRange(value, subMeshes.Count - value); } }
        public int[] triangles { get { return subMeshes.SelectMany(t => t).ToArray(); } set { subMeshes = new List<int[]> { (int[])value.Clone() }; } }
        public int[] GetTriangles(int submesh) { return (int[])subMeshes[submesh].Clone(); }
        public void SetTriangles(int[] triangles, int submesh) { subMeshes[submesh] = (int[])triangles.Clone(); }
        public void Clear() { verts = new Vector3[0]; subMeshes = new List<int[]> { new int[0] }; normals = new Vector3[0]; uv = new Vector2[0]; bounds = default(Bounds); }
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            bounds = verts.Length == 0 ? default(Bounds) : new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) bounds.Encapsulate(v);
        }
        internal Mesh Copy()
        {
            return new Mesh { name = name + " Instance", verts = verts, subMeshes = new List<int[]>(subMeshes), normals = normals, uv = uv, bounds = bounds };
        }
    }
    public class Shader : Object { public static Shader Find(string name) { return new Shader { name = name }; } }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Sprite : Object { }
}
