// Stand-in for the Unity engine: objects, game objects, components, transforms and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public class Object
	{
		static int lastId;
		internal int id = ++lastId;
		internal bool destroyed;
		string _name = "";

		public virtual string name { get => _name; set => _name = value; }
		public int GetInstanceID() => id;
		public override string ToString() => name + " (" + GetType().FullName + ")";
		public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
		public override int GetHashCode() => id;

		// Unity's null: a destroyed object equals null and is false.
		internal static bool Gone(Object o) => o is null || o.destroyed;
		public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !Gone(o);

		public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
		public static Object Instantiate(Object original)
		{
			if (Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			var root = (original as Component)?.go ?? original as GameObject;
			if (root is null)
			{
				// An object that is neither a GameObject nor a Component is copied shallowly here,
				// so a list, array or other reference field of the copy points at the same object
				// as the original's, unlike Unity, which copies such an object's serialized data
				// deeply.
				var o = (Object)original.MemberwiseClone();
				o.id = ++lastId;
				o.name = original.name + "(Clone)";
				return o;
			}
			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			var made = new List<Component>();
			var copy = CopyTree(root, null, map, made);
			copy.name = root.name + "(Clone)";
			copy.tr.localPosition = root.tr.position;
			copy.tr.localRotation = root.tr.rotation;
			foreach (var kv in map)
				if (kv.Key is Component c) CopyMembers(c, kv.Value, map, 0);
			if (copy.live && Engine.hold == 0)
				foreach (var c in made)
					if (c is MonoBehaviour b && b.go.activeInHierarchy) Engine.Activate(b);
			return map[original];
		}

		static GameObject CopyTree(GameObject g, Transform parent, Dictionary<Object, Object> map, List<Component> made)
		{
			var copy = new GameObject(g.name, (Transform)New(g.tr.GetType()));
			copy.layer = g.layer;
			copy.active = g.active;
			var t = copy.tr;
			t.localPosition = g.tr.localPosition;
			t.localRotation = g.tr.localRotation;
			t.localScale = g.tr.localScale;
			if (!(parent is null)) { t._parent = parent; parent.children.Add(t); }
			map[g] = copy;
			map[g.tr] = t;
			foreach (var c in g.components)
			{
				if (c is Transform) continue;
				var cc = (Component)New(c.GetType());
				if (c is Behaviour b) ((Behaviour)cc)._enabled = b._enabled;
				copy.Attach(cc);
				map[c] = cc;
				made.Add(cc);
			}
			foreach (var child in g.tr.children) CopyTree(child.go, t, map, made);
			return copy;
		}

		static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
			? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

		// The engine's own bookkeeping lives in these types; Instantiate copies it by hand.
		static bool Core(Type t) => t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
			|| t == typeof(MonoBehaviour) || t == typeof(Transform);

		// Unity's serialization rule: stand-in types copy every field, game types their public or
		// [SerializeField] fields; fields of types Unity cannot serialize keep the new object's values.
		static void CopyMembers(object src, object dst, Dictionary<Object, Object> map, int depth)
		{
			for (var t = src.GetType(); !Core(t); t = t.BaseType)
			{
				bool mine = t.Assembly == typeof(Object).Assembly;
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsInitOnly && !f.IsNotSerialized && (mine || f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serial(f.FieldType))
						f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
			}
		}

		static bool Serial(Type t)
		{
			if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (t.IsArray) return t.GetArrayRank() == 1 && Serial(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serial(t.GetGenericArguments()[0]);
			if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
			return t.Assembly == typeof(Object).Assembly || t.IsSerializable && !(t.Namespace ?? "").StartsWith("System");
		}

		static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
		{
			if (v is null || v is string || v is ValueType) return v;
			if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
			if (depth > 10) return null;
			if (v is Array a)
			{
				var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
				return r;
			}
			var copy = New(v.GetType());
			if (v is IList list)
				foreach (var x in list) ((IList)copy).Add(CopyValue(x, map, depth + 1));
			else
				CopyMembers(v, copy, map, depth + 1);
			return copy;
		}

		public static void Destroy(Object obj)
		{
			if (!Gone(obj)) Engine.doomed.Add(obj);
		}
		public static void DestroyObject(Object obj) => Destroy(obj);

		public static void DestroyImmediate(Object obj)
		{
			// Destroying a Transform silently does nothing here; Unity also refuses it but reports
			// an error.
			if (Gone(obj) || obj is Transform) return;
			if (obj is GameObject g) { g.Kill(); return; }
			if (obj is Component c)
			{
				if (c is MonoBehaviour b)
				{
					Engine.Disable(b);
					if (b.awoken) Engine.Send(b, Engine.Msg.OnDestroy);
					Engine.behaviours.Remove(b);
				}
				c.go?.components.Remove(c);
			}
			obj.destroyed = true;
		}

		public static void DontDestroyOnLoad(Object target)
		{
			var g = (target as Component)?.go ?? target as GameObject;
			if (!Gone(g)) g.tr.Root().go.keep = true;
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			var found = new List<T>();
			foreach (var g in Engine.objects)
				if (g.activeInHierarchy)
				{
					if (g is T t) found.Add(t);
					foreach (var c in g.components) if (c is T ct) found.Add(ct);
				}
			return found.ToArray();
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal Transform tr;
		internal bool active = true, live, keep;
		/// <summary>
		/// Any int is kept as the layer here; Unity accepts only 0 to 31 and reports an error for
		/// other values.
		/// </summary>
		public int layer { get; set; }

		public GameObject() : this("New Game Object") { }
		public GameObject(string name, params Type[] components) : this(name, new Transform())
		{
			foreach (var t in components) AddComponent(t);
		}
		internal GameObject(string name, Transform t)
		{
			this.name = name;
			tr = t;
			t.go = this;
			components.Add(t);
			live = Engine.asset == 0;
			if (live) Engine.objects.Add(this);
		}

		public GameObject gameObject => this;
		public Transform transform => tr;
		public bool activeSelf => active;
		public bool activeInHierarchy => active && (tr._parent is null || tr._parent.go.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (active == value) return;
			bool was = activeInHierarchy;
			active = value;
			if (!live || Engine.hold > 0 || was == activeInHierarchy) return;
			var list = new List<MonoBehaviour>();
			Collect(list, false, false);
			foreach (var b in list)
				if (!value) Engine.Disable(b);
				else if (b.go.activeInHierarchy) Engine.Activate(b);
		}

		internal void Attach(Component c)
		{
			c.go = this;
			components.Add(c);
			if (live && c is MonoBehaviour b) Engine.Track(b);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			if (typeof(Transform).IsAssignableFrom(type))
			{
				if (type.IsInstanceOfType(tr)) return tr;
				var t = (Transform)Activator.CreateInstance(type, true);
				t.go = this;
				t.localPosition = tr.localPosition;
				t.localRotation = tr.localRotation;
				t.localScale = tr.localScale;
				t._parent = tr._parent;
				t.children.AddRange(tr.children);
				foreach (var ch in t.children) ch._parent = t;
				if (!(t._parent is null)) t._parent.children[t._parent.children.IndexOf(tr)] = t;
				tr.destroyed = true;
				components[0] = tr = t;
				return t;
			}
			// Only each attribute's m_Type0 is added here, while Unity's RequireComponent can name
			// up to three types and adds each one that is missing.
			foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
				if (!(r.m_Type0 is null) && GetComponent(r.m_Type0) is null) AddComponent(r.m_Type0);
			var c = (Component)Activator.CreateInstance(type, true);
			Attach(c);
			if (c is MonoBehaviour b && live && Engine.hold == 0 && activeInHierarchy) Engine.Activate(b);
			return c;
		}

		Component GetComponent(Type type)
		{
			foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
			return null;
		}

		public T GetComponent<T>()
		{
			foreach (var c in components) if (c is T t) return t;
			return default(T);
		}
		public T[] GetComponents<T>()
		{
			var l = new List<T>();
			foreach (var c in components) if (c is T t) l.Add(t);
			return l.ToArray();
		}
		public T GetComponentInChildren<T>(bool includeInactive = false)
		{
			var l = new List<T>();
			if (includeInactive || activeInHierarchy) Collect(l, includeInactive, true);
			return l.Count > 0 ? l[0] : default(T);
		}
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var l = new List<T>();
			if (includeInactive || activeInHierarchy) Collect(l, includeInactive, false);
			return l.ToArray();
		}

		// Depth first: own components, then children (inactive ones only when asked).
		void Collect<T>(List<T> into, bool inactive, bool one)
		{
			foreach (var c in components)
				if (c is T t) { into.Add(t); if (one) return; }
			foreach (var ch in tr.children)
			{
				if (inactive || ch.go.active) ch.go.Collect(into, inactive, one);
				if (one && into.Count > 0) return;
			}
		}

		// Whole hierarchy: OnDisable everywhere, then OnDestroy, then gone and unhooked from the parent.
		internal void Kill()
		{
			var all = new List<Component>();
			Collect(all, true, false);
			foreach (var c in all) if (c is MonoBehaviour b) Engine.Disable(b);
			foreach (var c in all) if (c is MonoBehaviour b && b.awoken && !b.destroyed) Engine.Send(b, Engine.Msg.OnDestroy);
			foreach (var c in all) { c.destroyed = true; c.go.destroyed = true; }
			tr._parent?.children.Remove(tr);
			Engine.objects.RemoveAll(o => o.destroyed);
			Engine.behaviours.RemoveAll(o => o.destroyed);
		}
	}

	public class Component : Object
	{
		internal GameObject go;
		public GameObject gameObject => go;
		public Transform transform => go.tr;
		public override string name { get => go is null ? base.name : go.name; set { if (go is null) base.name = value; else go.name = value; } }
		public T GetComponent<T>() => go.GetComponent<T>();
		public T[] GetComponents<T>() => go.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
	}

	public class Behaviour : Component
	{
		internal bool _enabled = true;
		public bool enabled
		{
			get => _enabled;
			set
			{
				if (_enabled == value) return;
				_enabled = value;
				if (this is MonoBehaviour b && !(go is null) && go.live && Engine.hold == 0 && b.awoken && go.activeInHierarchy)
					if (value) Engine.Activate(b); else Engine.Disable(b);
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started, on; // on: OnEnable sent and no OnDisable since
		public static void print(object message) => Debug.Log(message);
	}

	public class Transform : Component
	{
		internal Transform _parent;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		public Vector3 position
		{
			get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
			set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
		}
		public Quaternion rotation
		{
			get => _parent is null ? localRotation : _parent.rotation * localRotation;
			set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
		}
		public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
		public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

		public Vector3 TransformPoint(Vector3 p)
		{
			var r = localPosition + localRotation * Vector3.Scale(localScale, p);
			return _parent is null ? r : _parent.TransformPoint(r);
		}
		public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			if (!(_parent is null)) p = _parent.InverseTransformPoint(p);
			return Div(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
		}
		static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

		public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);

		public Transform parent { get => _parent; set => SetParent(value, true); }
		public void SetParent(Transform p) => SetParent(p, true);
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (Gone(p)) p = null;
			if (ReferenceEquals(p, _parent)) return;
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			bool keep = Root().go.keep;
			_parent?.children.Remove(this);
			_parent = p;
			if (p is null) go.keep = keep; else p.children.Add(this);
			if (!worldPositionStays) return;
			position = pos;
			rotation = rot;
			localScale = p is null ? scale : Div(scale, p.lossyScale);
		}
		internal Transform Root() => _parent is null ? this : _parent.Root();

		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public Transform Find(string n)
		{
			var t = this;
			foreach (var part in n.Split('/'))
			{
				t = t.children.Find(c => c.name == part);
				if (t is null) return null;
			}
			return t;
		}
		public void SetSiblingIndex(int index)
		{
			if (_parent is null) return;
			var list = _parent.children;
			list.Remove(this);
			list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
		}
		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
	}

	public class RectTransform : Transform
	{
		public Vector2 sizeDelta = new Vector2(100f, 100f); // Unity's size for a new UI object; the pivot is its centre
	}
}
