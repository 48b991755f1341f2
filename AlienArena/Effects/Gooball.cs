/*
 * Animates a blob's material and spin every frame. The emission colour is blended from EmptyColor
 * to FullColor by Fullness, the shader's "_Amount" is eased toward fresh random values, and the
 * main texture scrolls horizontally. The object also rotates about a slowly wandering axis. Start
 * gives the renderer its own copy of the material so these changes stay off other renderers; with
 * no MeshRenderer it disables itself so Update never runs.
 */
using UnityEngine;

public class Gooball : MonoBehaviour
{
	public Material Material { get; private set; }
	public MeshRenderer Renderer { get; private set; }
	
	public Color FullColor = Color.green;
	public Color EmptyColor = Color.red;
	[Range(0.0f, 1.0f)]
	public float Fullness = 1f;

	[Space(18f)]
	public float MinCurviness = 1f;
	public float MaxCurviness = 16f;
	public float CurvinessLerpSpeed = 3f;

	[Space(12f)]
	public float TextureOffsetSpeed = 8f;

	public float RotationSpeed = 8f;
	public float RotationNoise = 0.1f;

	float _LastCurviness = 0f;
	Vector3 _RotationAxis;

	void Start()
	{
		Renderer = GetComponent<MeshRenderer>();
		if (Renderer)
		{
			Material = new Material(Renderer.sharedMaterial);
			Renderer.sharedMaterial = Material;
			_LastCurviness = Material.GetFloat("_Amount");

			_RotationAxis = (Vector3.up + Vector3.right).normalized;
			Material.SetColor("_EmissionColor", Color.Lerp(EmptyColor, FullColor, Fullness));
		}
		else
		{
			enabled = false;
		}
	}

	void Update()
	{
		Material.SetColor("_EmissionColor", Color.Lerp(EmptyColor, FullColor, Fullness));

		float newCurviness = Random.Range(MinCurviness, MaxCurviness);

		// The target is re-rolled every frame, so the value jitters around the middle of the
		// range. At 60 fps with speed 3, each frame moves it 5% of the way.
		_LastCurviness = Mathf.Lerp(_LastCurviness, newCurviness, Time.deltaTime * CurvinessLerpSpeed);

		Material.SetFloat("_Amount", _LastCurviness);

		Vector2 tex = Material.mainTextureOffset;
		tex.x += Time.deltaTime * TextureOffsetSpeed;
		// Subtracting the floor keeps the offset in [0, 1), for example 1.3 becomes 0.3.
		tex.x -= Mathf.Floor(tex.x);
		Material.mainTextureOffset = tex;

		_RotationAxis = Vector3.Lerp(_RotationAxis, Random.onUnitSphere, Time.deltaTime * RotationNoise);
		Quaternion look = Quaternion.AngleAxis(Time.deltaTime * RotationSpeed, _RotationAxis);
		transform.localRotation = (look * transform.localRotation);
	}
}
