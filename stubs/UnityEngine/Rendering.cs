// Stand-in for Unity's rendering components (Renderer and its kinds, MeshFilter, Material, Camera): plain
// objects holding what is set on them; nothing is drawn. As in Unity, Renderer.material and MeshFilter.mesh
// give the renderer its own copy of the shared material or mesh on first use. A renderer starts with a blank
// material, the placeholder for the art it would carry.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;

        internal Material() { shader = new Shader(); }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            properties = new Dictionary<string, object>(source.properties);
        }

        T Get<T>(string name) { return properties.TryGetValue(name, out object v) ? (T)v : default(T); }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return Get<Vector2>("_MainTex_ST_Offset"); } set { properties["_MainTex_ST_Offset"] = value; } }
        public bool HasProperty(string name) { return properties.ContainsKey(name); }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public float GetFloat(string name) { return Get<float>(name); }
        public void SetColor(string name, Color value) { properties[name] = value; }
        public Color GetColor(string name) { return Get<Color>(name); }
        public void SetVector(string name, Vector4 value) { properties[name] = value; }
        public void SetTexture(string name, Texture value) { properties[name] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
        public void SetVectorArray(string name, Vector4[] values) { properties[name] = (Vector4[])values.Clone(); }
        public void SetFloatArray(string name, float[] values) { properties[name] = (float[])values.Clone(); }
    }

    public class Renderer : Component
    {
        Material shared = new Material();
        [NonSerialized] bool ownMaterial;
        public bool enabled = true;
        public Material sharedMaterial { get { return shared; } set { shared = value; ownMaterial = false; } }
        public Material material
        {
            get
            {
                if (!ownMaterial && shared) { shared = new Material(shared) { name = shared.name + " (Instance)" }; ownMaterial = true; }
                return shared;
            }
            set { sharedMaterial = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform rootBone;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1f, endWidth = 1f;
        public bool useWorldSpace = true;
        public int positionCount { get { return positions.Length; } set { Array.Resize(ref positions, value); } }
        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
        public Vector3 GetPosition(int index) { return positions[index]; }
        public void SetPositions(Vector3[] newPositions) { Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positions.Length)); }
    }

    public class MeshFilter : Component
    {
        Mesh shared;
        [NonSerialized] bool ownMesh;
        public Mesh sharedMesh { get { return shared; } set { shared = value; ownMesh = false; } }
        public Mesh mesh
        {
            get
            {
                if (!ownMesh) { shared = shared ? shared.Copy() : new Mesh(); ownMesh = true; }
                return shared;
            }
            set { shared = value; ownMesh = true; }
        }
    }

    public class Camera : Behaviour
    {
        // The first enabled camera, on an active object, tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c)
        {
            return new Color32((byte)Mathf.Round(Mathf.Clamp01(c.r) * 255), (byte)Mathf.Round(Mathf.Clamp01(c.g) * 255), (byte)Mathf.Round(Mathf.Clamp01(c.b) * 255), (byte)Mathf.Round(Mathf.Clamp01(c.a) * 255));
        }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }
}
