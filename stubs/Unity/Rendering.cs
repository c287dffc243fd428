// Stand-in for the Unity engine: meshes, renderers, materials, textures, assets, colliders and cameras (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
	public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
	public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
	public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvides }
}

namespace UnityEngine {
	public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

	public class Mesh : Object {
		Vector3[] _vertices = new Vector3[0];
		Vector2[] _uv = new Vector2[0], _uv2 = new Vector2[0], _uv3 = new Vector2[0];
		int[] _triangles = new int[0];
		public Bounds bounds;

		// Array getters and setters copy, as Unity's do.
		public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
		public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
		public Vector2[] uv2 { get => (Vector2[])_uv2.Clone(); set => _uv2 = (Vector2[])value.Clone(); }
		public Vector2[] uv3 { get => (Vector2[])_uv3.Clone(); set => _uv3 = (Vector2[])value.Clone(); }
		public int[] triangles { get => (int[])_triangles.Clone(); set { _triangles = (int[])value.Clone(); RecalculateBounds(); } }

		public void RecalculateBounds() {
			if (_vertices.Length == 0) { bounds = default; return; }
			var b = new Bounds(_vertices[0], Vector3.zero);
			foreach (Vector3 v in _vertices) b.Encapsulate(v);
			bounds = b;
		}

		// Arrays are never changed in place, so the copy may share them.
		internal Mesh Clone() => new Mesh { name = name + " Instance", _vertices = _vertices, _uv = _uv, _uv2 = _uv2,
			_uv3 = _uv3, _triangles = _triangles, bounds = bounds };
	}

	public class MeshFilter : Component {
		Mesh _mesh;
		[NonSerialized] bool _own;
		public Mesh sharedMesh { get => _mesh; set { _mesh = value; _own = false; } }
		// The first read gives this filter its own copy of the shared mesh (or a new empty one).
		public Mesh mesh {
			get { if (!_own) { _mesh = _mesh != null ? _mesh.Clone() : new Mesh(); _own = true; } return _mesh; }
			set { _mesh = value; _own = true; }
		}
	}

	public class Renderer : Component {
		Material _material;
		[NonSerialized] bool _own;
		public bool enabled = true, receiveShadows = true;
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
		public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
		public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
		public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
		public Material sharedMaterial { get => _material; set { _material = value; _own = false; } }
		// The first read gives this renderer its own copy of the shared material.
		public Material material {
			get { if (!_own && _material != null) { _material = new Material(_material); _own = true; } return _material; }
			set { _material = value; _own = true; }
		}
	}

	public class MeshRenderer : Renderer { }

	public class Material : Object {
		readonly Dictionary<string, object> _values = new Dictionary<string, object>();
		public Shader shader;
		/// <summary>
		/// Stays 2000 here whatever the shader; in Unity it defaults to the shader's own queue.
		/// </summary>
		public int renderQueue = 2000;
		public Material(Shader shader) { this.shader = shader; }
		public Material(Material source) {
			name = source.name;
			shader = source.shader;
			renderQueue = source.renderQueue;
			_values = new Dictionary<string, object>(source._values);
		}
		public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		/// <summary>
		/// True only for a name that has been set on this material; Unity answers from the shader,
		/// so a property the shader declares counts even before it is set.
		/// </summary>
		public bool HasProperty(string name) => _values.ContainsKey(name);
		T Get<T>(string name) => _values.TryGetValue(name, out object v) && v is T t ? t : default;
		public void SetFloat(string name, float value) => _values[name] = value;
		public float GetFloat(string name) => Get<float>(name);
		public void SetTexture(string name, Texture value) => _values[name] = value;
		public Texture GetTexture(string name) => Get<Texture>(name);
		public void SetVector(string name, Vector4 value) => _values[name] = value;
		public Vector4 GetVector(string name) => Get<Vector4>(name);
		public void SetColor(string name, Color value) => _values[name] = value;
		public Color GetColor(string name) => Get<Color>(name);
	}

	public class Shader : Object {
		static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
		public static Shader Find(string name) {
			// Any name gives a shader here, the same instance for the same name; Unity returns
			// null for a shader it cannot find.
			if (!found.TryGetValue(name, out Shader s)) found[name] = s = new Shader { name = name };
			return s;
		}
	}

	public class Texture : Object {
		public int width { get; set; }
		public int height { get; set; }
	}

	public class Texture2D : Texture {
		public Texture2D(int width, int height) { this.width = width; this.height = height; }
	}

	public class Sprite : Object {
		public Texture2D texture { get; set; }
	}

	public class TextAsset : Object {
		public TextAsset() : this("") { }
		public TextAsset(string text) { this.text = text; }
		public string text { get; }
	}

	public class ScriptableObject : Object {
		public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
	}

	public class GUISkin : ScriptableObject { }

	public class Collider : Component { }

	public class SphereCollider : Collider {
		bool _fitted;
		float _radius = 0.5f;
		Vector3 _center;
		// As in Unity, a new sphere fits the bounds of the object's mesh (done on first use here).
		void Fit() {
			if (_fitted) return;
			_fitted = true;
			var filter = GetComponent<MeshFilter>();
			Mesh m = filter != null ? filter.sharedMesh : null;
			if (m == null) return;
			Vector3 e = m.bounds.extents;
			_radius = Math.Max(e.x, Math.Max(e.y, e.z));
			_center = m.bounds.center;
		}
		public float radius { get { Fit(); return _radius; } set { Fit(); _radius = value; } }
		public Vector3 center { get { Fit(); return _center; } set { Fit(); _center = value; } }
	}

	// Only the orthographic projection is modelled.
	public class Camera : Behaviour {
		public bool orthographic = true;
		public float orthographicSize = 5, nearClipPlane = 0.3f, farClipPlane = 1000, depth;
		public Rect rect = new Rect(0, 0, 1, 1);
		public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
		public float aspect { get { Rect p = pixelRect; return p.width / p.height; } }

		public Vector3 ViewportToWorldPoint(Vector3 v) {
			var local = new Vector3((v.x * 2 - 1) * orthographicSize * aspect, (v.y * 2 - 1) * orthographicSize, v.z);
			return transform.position + transform.rotation * local;
		}

		public Vector3 WorldToViewportPoint(Vector3 w) {
			Vector3 l = Quaternion.Inverse(transform.rotation) * (w - transform.position);
			return new Vector3((l.x / (orthographicSize * aspect) + 1) / 2, (l.y / orthographicSize + 1) / 2, l.z);
		}

		public Vector3 ScreenToViewportPoint(Vector3 s) {
			Rect p = pixelRect;
			return new Vector3((s.x - p.x) / p.width, (s.y - p.y) / p.height, s.z);
		}

		public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(ScreenToViewportPoint(s));

		public Vector3 WorldToScreenPoint(Vector3 w) {
			Vector3 v = WorldToViewportPoint(w);
			Rect p = pixelRect;
			return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
		}
	}

	public class Canvas : Behaviour { }
}
