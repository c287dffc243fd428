// Stand-in for the Unity engine's player loop: scenes, assets, frames and lifecycle messages (host API).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		public static float TimeStep = 1f / 60f;
		public static Dictionary<Type, int> ExecutionOrder = new Dictionary<Type, int>();
		public static bool QuitRequested;

		internal static readonly List<GameObject> objects = new List<GameObject>();         // live, in creation order
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>(); // live, by ExecutionOrder then creation
		internal static readonly List<Object> doomed = new List<Object>();                  // Destroy() waiting for the end of the frame
		internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
		static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		internal static int hold, asset, frame; // hold: lifecycle held back (scene build); asset: inside MakeAsset
		internal static string nextScene;

		public static void RegisterScene(string name, Action build) => scenes[name] = build;
		public static void RegisterAsset(string path, Object asset) => assets[path] = asset;

		public static T MakeAsset<T>(Func<T> make) where T : Object
		{
			asset++;
			try { return make(); }
			finally { asset--; }
		}

		public static void LoadScene(string name)
		{
			if (!scenes.TryGetValue(name, out var build)) { Debug.LogError("Scene '" + name + "' is not registered"); return; }
			foreach (var g in objects.ToArray())
				if (g.tr._parent is null && !g.keep) Object.DestroyImmediate(g);
			hold++;
			try { build(); }
			finally { hold--; }
			behaviours.Sort((a, b) => Order(a) != Order(b) ? Order(a).CompareTo(Order(b)) : a.id.CompareTo(b.id));
			foreach (var b in behaviours.ToArray())
				if (!b.destroyed && b.go.activeInHierarchy) Activate(b);
			Flush(); // what Awake destroyed never starts
		}

		public static void Frame()
		{
			frame++;
			// Each frame advances game time by the fixed TimeStep, unlike Unity, where a frame's
			// time follows the real clock and varies from frame to frame.
			Time.Step(TimeStep);
			var now = behaviours.ToArray(); // what is added meanwhile waits for the next frame
			foreach (var b in now)
				if (b.on && !b.started) { b.started = true; Send(b, Msg.Start); }
			foreach (var b in now)
				if (b.on && b.started) Send(b, Msg.Update);
			foreach (var b in now)
				if (b.on && b.started) Send(b, Msg.LateUpdate);
			Flush();
			if (nextScene != null)
			{
				var s = nextScene;
				nextScene = null;
				LoadScene(s);
			}
			Input.EndFrame();
		}

		public static void RunFor(float seconds)
		{
			for (int n = (int)Math.Ceiling(seconds / TimeStep - 1e-3); n > 0; n--) Frame();
		}

		public static List<GameObject> SceneRoots() => objects.FindAll(g => g.tr._parent is null);

		public static void Reset()
		{
			foreach (var g in objects.ToArray())
				if (g.tr._parent is null) Object.DestroyImmediate(g);
			objects.Clear();
			behaviours.Clear();
			doomed.Clear();
			assets.Clear();
			scenes.Clear();
			ExecutionOrder = new Dictionary<Type, int>();
			hold = asset = frame = 0;
			nextScene = null;
			QuitRequested = false;
			Time.now = 0;
			Input.Reset();
		}

		static void Flush()
		{
			while (doomed.Count > 0)
			{
				var list = doomed.ToArray();
				doomed.Clear();
				foreach (var o in list) Object.DestroyImmediate(o);
			}
		}

		static int Order(MonoBehaviour b) => ExecutionOrder != null && ExecutionOrder.TryGetValue(b.GetType(), out var o) ? o : 0;

		internal static void Track(MonoBehaviour b)
		{
			int i = behaviours.Count, o = Order(b);
			while (i > 0 && Order(behaviours[i - 1]) > o) i--;
			behaviours.Insert(i, b);
		}

		internal static void Activate(MonoBehaviour b)
		{
			if (b.destroyed) return;
			if (!b.awoken)
			{
				b.awoken = true;
				Send(b, Msg.Awake);
				if (b.destroyed || !b.go.activeInHierarchy) return;
			}
			if (b.enabled && !b.on) { b.on = true; Send(b, Msg.OnEnable); }
		}

		internal static void Disable(MonoBehaviour b)
		{
			if (b.on) { b.on = false; Send(b, Msg.OnDisable); }
		}

		internal enum Msg { Awake, Start, Update, LateUpdate, OnEnable, OnDisable, OnDestroy }
		static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();

		// Message methods of any access, found by name on the script's class or its bases.
		internal static void Send(MonoBehaviour b, Msg msg)
		{
			var type = b.GetType();
			if (!messages.TryGetValue(type, out var found))
			{
				found = new MethodInfo[7];
				for (int i = 0; i < found.Length; i++)
					for (var t = type; t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
						found[i] = t.GetMethod(((Msg)i).ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				messages[type] = found;
			}
			var m = found[(int)msg];
			if (m == null) return;
			try { m.Invoke(b, null); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
		}
	}
}
