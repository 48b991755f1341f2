/*
 * Builds a tube mesh along a polyline. Each point gets a ring of _Sides vertices perpendicular to
 * the local path direction, and neighbouring rings are joined by two triangles per side. The
 * radius is either constant or interpolated from the first point to the last. The component owns
 * its Mesh, created in Awake and destroyed in OnDestroy. The mesh is rebuilt only by SetPositions
 * and SetPosition, so changing PositionCount or the radii takes effect on the next of those calls.
 * With _UseWorldSpace, the points are converted into the object's local space.
 */
using UnityEngine;

[ExecuteInEditMode]
public class TubeRenderer : MonoBehaviour
{
	public Material Material
	{
		get { return _MeshRenderer.material; }

		set { _MeshRenderer.material = value; }
	}

	/// <summary>
	/// The setter reallocates a zeroed array only when the length changes, and does not rebuild the
	/// mesh.
	/// </summary>
	public int PositionCount
	{
		get
		{
			if (_Positions == null)
			{
				return 0;
			}

			return _Positions.Length;
		}

		set
		{
			if (_Positions == null || PositionCount != value)
			{
				_Positions = new Vector3[value];
			}
		}
	}

	[SerializeField]
	private Vector3[] _Positions;
	[SerializeField]
	private int _Sides;
	[SerializeField]
	private float _RadiusOne;
	[SerializeField]
	private float _RadiusTwo;
	[SerializeField]
	private bool _UseTwoRadii;
	[SerializeField]
	private bool _UseWorldSpace = true;
	private Vector3[] _Vertices;

	private Mesh _Mesh;
	private MeshFilter _MeshFilter;
	private MeshRenderer _MeshRenderer;


	private void Awake()
	{
		_MeshFilter = GetComponent<MeshFilter>();
		if (_MeshFilter == null)
		{
			_MeshFilter = gameObject.AddComponent<MeshFilter>();
		}

		_MeshRenderer = GetComponent<MeshRenderer>();
		if (_MeshRenderer == null)
		{
			_MeshRenderer = gameObject.AddComponent<MeshRenderer>();
		}
		_Mesh = new Mesh();
		_MeshFilter.mesh = _Mesh;
	}

	private void OnEnable()
	{
		_MeshRenderer.enabled = true;
	}

	private void OnDisable()
	{
		_MeshRenderer.enabled = false;
	}

	private void OnDestroy()
	{
		DestroyImmediate(_Mesh);
	}

	private void OnValidate()
	{
		// Runs in the editor and keeps at least three sides so every ring encloses an area.
		_Sides = Mathf.Max(3, _Sides);
	}

	public void SetRadius(float radius)
	{
		// Does not clear _UseTwoRadii, but both radii get the same value, so the interpolation
		// still yields this radius.
		_RadiusOne = radius;
		_RadiusTwo = radius;
	}

	public void SetRadii(float radiusOne, float radiusTwo)
	{
		_UseTwoRadii = true;
		_RadiusOne = radiusOne;
		_RadiusTwo = radiusTwo;
	}

	public void SetPositions(Vector3[] positions)
	{
		_Positions = positions;
		GenerateMesh();
	}

	/// <summary>
	/// There is no bounds check, and each call regenerates the whole mesh, so bulk updates are
	/// cheaper through SetPositions.
	/// </summary>
	public void SetPosition(int index, Vector3 position)
	{
		_Positions[index] = position;
		GenerateMesh();
	}

	public Vector3 GetPosition(int index)
	{
		return _Positions[index];
	}

	private void GenerateMesh()
	{
		// With fewer than two points there is no segment to build, so the mesh is replaced by an
		// empty one and the vertex cache is cleared.
		if (_Mesh == null || _Positions == null || _Positions.Length <= 1)
		{
			DestroyImmediate(_Mesh);
			_Mesh = new Mesh();
			_MeshFilter.mesh = _Mesh;
			_Vertices = null;
			return;
		}

		int count = _Sides * _Positions.Length;
		// Triangles and UVs are regenerated only when the vertex count changes. Otherwise just the
		// vertex positions are rewritten below.
		if (_Vertices == null || _Vertices.Length != count)
		{
			_Vertices = new Vector3[count];
			int[] triIndices = GenerateIndices();
			Vector2[] uvs = GenerateUVs();
			// The assignment order keeps indices valid while Unity checks triangles against the
			// current vertex count. When growing, vertices go first; when shrinking, the new
			// smaller triangle list goes first.
			if (count > _Mesh.vertexCount)
			{
				_Mesh.vertices = _Vertices;
				_Mesh.triangles = triIndices;
				_Mesh.uv = uvs;
			}
			else
			{
				_Mesh.triangles = triIndices;
				_Mesh.vertices = _Vertices;
				_Mesh.uv = uvs;
			}
		}

		int index = 0;
		for (int i = 0; i < _Positions.Length; i++)
		{
			Vector3[] circle = CalculateCircle(i);
			foreach (Vector3 v in circle)
			{
				_Vertices[index++] = _UseWorldSpace	? transform.InverseTransformPoint(v) : v;
			}
		}
		_Mesh.vertices = _Vertices;
		_Mesh.RecalculateNormals();
		_Mesh.RecalculateBounds();
		_MeshFilter.mesh = _Mesh;
	}

	private Vector2[] GenerateUVs()
	{
		Vector2[] uvs = new Vector2[_Positions.Length * _Sides];
		for (int i = 0; i < _Positions.Length; i++)
		{
			for (int j = 0; j < _Sides; j++)
			{
				int uvIndex = (i * _Sides) + j;
				// For example, with 4 sides, u runs 0, 0.33, 0.67, 1 around the ring, and v runs 0
				// at the first ring to 1 at the last.
				float u = j / (_Sides - 1f);
				float v = i / (_Positions.Length - 1f);
				uvs[uvIndex] = new Vector2(u, v);
			}
		}
		return uvs;
	}

	private int[] GenerateIndices()
	{
		// Sized for one band per point, but only Length-1 bands are filled. The remaining entries
		// stay zero and form zero-area triangles on vertex 0.
		int[] indices = new int[_Positions.Length * _Sides * 2 * 3];
		int triIndex = 0;
		for (int i = 1; i < _Positions.Length; i++)
		{
			for (int j = 0; j < _Sides; j++)
			{
				// For example, with 4 sides at ring i=1, j=3: first=7 and second=3, and the wrap
				// gives 4 and 0. The triangles are (3,4,7) and (0,4,3), closing the ring back to
				// j=0.
				int first = (i * _Sides) + j;
				int second = first - _Sides;
				indices[triIndex++] = second;
				indices[triIndex++] = j == (_Sides - 1) ? first - (_Sides - 1) : first + 1;
				indices[triIndex++] = first;

				indices[triIndex++] = j == (_Sides - 1) ? second - (_Sides - 1) : second + 1;
				indices[triIndex++] = j == (_Sides - 1) ? first - (_Sides - 1) : first + 1;
				indices[triIndex++] = second;
			}
		}
		return indices;
	}

	private Vector3[] CalculateCircle(int index)
	{
		int dirCount = 0;
		Vector3 forward = Vector3.zero;
		if (index > 0)
		{
			forward += (_Positions[index] - _Positions[index - 1]).normalized;
			dirCount++;
		}

		if (index < _Positions.Length - 1)
		{
			forward += (_Positions[index + 1] - _Positions[index]).normalized;
			dirCount++;
		}

		// Interior points average the incoming and outgoing directions so rings bisect corners.
		// Endpoints use their single segment.
		forward = (forward / dirCount).normalized;

		// Crossing forward with a fixed offset of itself gives a vector perpendicular to forward.
		// up then completes a perpendicular frame for the ring.
		Vector3 side = Vector3.Cross(forward, (forward + new Vector3(0.123564f, 0.34675f, 0.756892f))).normalized;
		Vector3 up = Vector3.Cross(forward, side).normalized;

		Vector3[] circle = new Vector3[_Sides];
		float angle = 0;
		float angleStep = 2 * Mathf.PI / _Sides;
		// scale is 0 at the first point and 1 at the last, driving the two-radius interpolation.
		float scale = index / (_Positions.Length - 1f);
		float radius = _UseTwoRadii ? Mathf.Lerp(_RadiusOne, _RadiusTwo, scale) : _RadiusOne;
		for (int i = 0; i < _Sides; i++)
		{
			var x = Mathf.Cos(angle);
			var y = Mathf.Sin(angle);

			circle[i] = _Positions[index] + side * x * radius + up * y * radius;
			angle += angleStep;
		}
		return circle;
	}
}
