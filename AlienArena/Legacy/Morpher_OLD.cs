/*
 * Swaps a mesh through a two-phase shader transition while feeding particle data to the shader.
 * MorphToMesh restarts the Morph coroutine. For the first half of the duration the coroutine
 * applies MorphMaterial, then it replaces the MeshFilter's mesh and sets "_Unmorphing" for the
 * second half. Finally it restores the original material. While morphing, LateUpdate passes the
 * positions, sizes and alpha of up to eight particles to the material. OnEnable morphs into temp
 * and stores the previous mesh in temp, so successive enables alternate between two meshes.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class Morpher_OLD : MonoBehaviour
{
	public Material MorphMaterial;
	public MeshRenderer MeshRenderer;
	
	[Space(15f)]
	private Vector4[] _ParticlePositions = new Vector4[8];
	private float[] _ParticleSizes = new float[8];
	private float[] _ParticleAlpha = new float[8];
	
	private ParticleSystem _System;
	private ParticleSystem.Particle[] _Particles;
	
	private bool _Morphing;
	private Material _OriginalMaterial;
	
	private Coroutine _MorphRoutine;
	
	
	public void MorphToMesh(Mesh mesh, float duration)
	{
		// A morph interrupted here leaves _Morphing true, so the next Morph keeps the original
		// material saved earlier instead of capturing MorphMaterial as the original.
		if (_MorphRoutine != null)
		{
			StopCoroutine(_MorphRoutine);
		}

		_MorphRoutine = StartCoroutine(Morph(mesh, duration));
	}
	
	IEnumerator Morph(Mesh mesh, float duration)
	{
		if (!_Morphing)
		{
			_OriginalMaterial = MeshRenderer.material;
		}
		MeshRenderer.material = MorphMaterial;

		// For example, a duration of 1 gives two 0.5-second phases, each restarted at the current
		// "_StartTime".
		float halftime = duration / 2;
		
		MeshRenderer.material.SetFloat("_StartTime", Time.time);
		MeshRenderer.material.SetFloat("_Duration", halftime);
		MeshRenderer.material.SetFloat("_Unmorphing", 0);

		_Morphing = true;

		yield return new WaitForSeconds(halftime);

		MeshRenderer.GetComponent<MeshFilter>().mesh = mesh;
		MeshRenderer.material.SetFloat("_StartTime", Time.time);
		MeshRenderer.material.SetFloat("_Unmorphing", 1);

		yield return new WaitForSeconds(halftime);

		_Morphing = false;

		MeshRenderer.material = _OriginalMaterial;

	}

	void LateUpdate()
	{
		if (_Morphing)
		{
			int count = _System.GetParticles(_Particles);
			// Sizes and alpha are zeroed so that, with fewer than eight particles, unused slots
			// contribute nothing. Positions are not cleared and keep stale values.
			System.Array.Clear(_ParticleSizes, 0, 8);
			System.Array.Clear(_ParticleAlpha, 0, 8);
		
			for (int i = 0; i < 8 && i < count; ++i)
			{
				_ParticlePositions[i].x = _Particles[i].position.x;
				_ParticlePositions[i].y = _Particles[i].position.y;
				_ParticlePositions[i].z = _Particles[i].position.z;
			
				_ParticleSizes[i] = _Particles[i].GetCurrentSize(_System);
				// The particle colour is a Color32 whose alpha is a byte, so dividing by 255 maps
				// it to 0–1.
				_ParticleAlpha[i] = _Particles[i].GetCurrentColor(_System).a / 255.0f;	
			}
			
			if (MeshRenderer != null)
			{
				MeshRenderer.material.SetVector("_MorphPosition", MeshRenderer.transform.position);
				MeshRenderer.material.SetVectorArray("_ParticlePositions", _ParticlePositions);
				MeshRenderer.material.SetFloatArray("_ParticleSizes", _ParticleSizes);
				MeshRenderer.material.SetFloatArray("_ParticleAlpha", _ParticleAlpha);
			}

			_System.SetParticles(_Particles, count);
		}
	}

	void Awake()
	{
		if (_System == null)
		{
			_System = GetComponent<ParticleSystem>();
		}
		// The buffer is sized to maxParticles so GetParticles can return every live particle.
		if (_Particles == null || _Particles.Length < _System.main.maxParticles)
		{
			_Particles = new ParticleSystem.Particle[_System.main.maxParticles];
		}
	}
	
	void OnEnable()
	{
		Mesh t = MeshRenderer.GetComponent<MeshFilter>().mesh;
		MorphToMesh(temp, 1f);
		temp = t;
	}

	public Mesh temp;
}
