// Stand-in for the Unity engine's rendering and art types: plain objects holding what is set on them.
// Art (meshes, materials, textures, sprites, sounds) is a blank placeholder named after its path.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object { public Vector3[] vertices = new Vector3[0]; public int[] triangles = new int[0]; public Vector3[] normals = new Vector3[0]; public Vector2[] uv = new Vector2[0]; public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; } public void RecalculateNormals() { } public void RecalculateBounds() { } }
    public class Shader : Object { public static Shader Find(string name) { return new Shader { name = name }; } }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Sprite : Object { }
}
