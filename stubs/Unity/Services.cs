// Stand-in for the Unity engine's services: time, screen, input, logging, resources, settings and attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
	public static class Time
	{
		internal static double now;
		public static float time => (float)now;
		public static float deltaTime => Engine.TimeStep;
		/// <summary>
		/// Reads the same simulated clock as Time.time here; Unity's is real time since startup,
		/// apart from time scale.
		/// </summary>
		public static float realtimeSinceStartup => (float)now;
		internal static void Step(float dt) => now += dt;
	}

	public static class Screen
	{
		static int refresh = 60;
		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;
		public static bool fullScreen { get; set; } = true;
		public static Resolution[] resolutions { get; set; } = { Mode(1280, 720, 60), Mode(1366, 768, 60), Mode(1600, 900, 60), Mode(1920, 1080, 60), Mode(2560, 1440, 60) };
		public static Resolution currentResolution => Mode(width, height, refresh);
		/// <summary>
		/// Takes effect at once here; Unity switches only when the current frame has finished.
		/// </summary>
		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate = 0)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
			if (preferredRefreshRate > 0) refresh = preferredRefreshRate;
		}
		static Resolution Mode(int w, int h, int hz) => new Resolution { width = w, height = h, refreshRate = hz };
	}

	public static class SystemInfo
	{
		public static int graphicsShaderLevel { get; set; } = 50;
		public static int systemMemorySize { get; set; } = 8192;
	}

	public enum LogType { Error, Assert, Warning, Log, Exception }

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		public static event LogCallback logMessageReceived;
		public static int targetFrameRate { get; set; } = -1;
		public static void Quit() => Engine.QuitRequested = true;
		/// <summary>
		/// Only writes the address to the console; no browser is opened.
		/// </summary>
		public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

		internal static void Raise(string condition, string stackTrace, LogType type) =>
			logMessageReceived?.Invoke(condition, stackTrace ?? Environment.StackTrace, type);
	}

	public static class Debug
	{
		public static void Log(object message) => Write(message, LogType.Log, "");
		public static void LogWarning(object message) => Write(message, LogType.Warning, "WARNING: ");
		public static void LogError(object message) => Write(message, LogType.Error, "ERROR: ");
		public static void LogException(Exception exception)
		{
			var text = exception.GetType().Name + ": " + exception.Message;
			Console.WriteLine("EXCEPTION: " + text + Environment.NewLine + exception.StackTrace);
			Application.Raise(text, exception.StackTrace ?? "", LogType.Exception);
		}
		static void Write(object message, LogType type, string prefix)
		{
			var text = message == null ? "Null" : message.ToString();
			Console.WriteLine(prefix + text);
			Application.Raise(text, null, type);
		}
	}

	public enum CursorMode { Auto, ForceSoftware }

	public static class Cursor
	{
		public static bool visible { get; set; } = true;
		/// <summary>
		/// Does nothing here; no cursor image is set.
		/// </summary>
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
	}

	public static class QualitySettings
	{
		public static int antiAliasing { get; set; }
		public static int vSyncCount { get; set; }
	}

	public static class PlayerPrefs
	{
		static readonly Dictionary<string, string> values = new Dictionary<string, string>();
		/// <summary>
		/// Values live in memory only and are lost when the process ends; Unity's are saved to
		/// disk.
		/// </summary>
		public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var v) ? v : defaultValue;
		public static void SetString(string key, string value) => values[key] = value;
	}

	public static class JsonUtility
	{
		// Unity's rule: fields only, the public ones and those marked [SerializeField].
		class Fields : DefaultContractResolver
		{
			protected override List<MemberInfo> GetSerializableMembers(Type type)
			{
				var list = new List<MemberInfo>();
				for (var t = type; t != null && t != typeof(object); t = t.BaseType)
					foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))) list.Add(f);
				return list;
			}
			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				var p = base.CreateProperty(member, memberSerialization);
				p.Readable = p.Writable = true;
				return p;
			}
		}
		static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new Fields() };
		/// <summary>
		/// Json.NET also reads and writes dictionaries and top-level arrays here, which Unity's
		/// JsonUtility does not.
		/// </summary>
		public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
		public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);
	}

	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
		UpArrow = 273, DownArrow, RightArrow, LeftArrow, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
		public static Vector3 mousePosition { get; set; }
		public static float scrollWheel;

		public static bool GetKey(KeyCode key) => held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
		public static bool GetKeyUp(KeyCode key) => up.Contains(key);
		public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
		/// <summary>
		/// Every axis but the scroll wheel reads 0 here; Unity throws for an axis not set up in its
		/// input settings.
		/// </summary>
		public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? scrollWheel : 0f;

		public static void SetKey(KeyCode key, bool isDown)
		{
			if (isDown ? held.Add(key) : held.Remove(key)) (isDown ? down : up).Add(key);
		}
		public static void SetMouseButton(int button, bool isDown) => SetKey(KeyCode.Mouse0 + button, isDown);

		internal static void EndFrame()
		{
			down.Clear();
			up.Clear();
			scrollWheel = 0;
		}
		internal static void Reset()
		{
			EndFrame();
			held.Clear();
			mousePosition = default(Vector3);
		}
	}

	public class SerializeField : Attribute { }
	public class HideInInspector : Attribute { }

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute
	{
		public Type m_Type0;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
	}

	public class AsyncOperation
	{
		internal int doneFrame;
		public bool isDone => Engine.frame >= doneFrame;
	}

	public class ResourceRequest : AsyncOperation
	{
		internal Object loaded;
		public Object asset => loaded;
	}

	public static class Resources
	{
		public static Object Load(string path) => Load(path, typeof(Object));
		public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

		static Object Load(string path, Type type)
		{
			if (Engine.assets.TryGetValue(path, out var a) && type.IsInstanceOfType(a))
				return a;
			if (type.IsAssignableFrom(typeof(TextAsset)))
				foreach (var ext in new[] { ".txt", ".json", ".bytes" })
				{
					var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ext);
					if (File.Exists(file)) return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
				}
			return null;
		}

		// The asset is there at once; like Unity's, the request reports done from the next frame on.
		public static ResourceRequest LoadAsync<T>(string path) where T : Object =>
			new ResourceRequest { loaded = Load<T>(path), doneFrame = Engine.frame + 1 };

		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			var gos = new List<GameObject>(Engine.objects);
			var found = new List<Object>();
			foreach (var a in Engine.assets.Values)
				if (a is GameObject g) foreach (var t in g.GetComponentsInChildren<Transform>(true)) gos.Add(t.go);
				else if (type.IsInstanceOfType(a) && !found.Contains(a)) found.Add(a);
			foreach (var g in gos)
			{
				if (type.IsInstanceOfType(g)) found.Add(g);
				foreach (var c in g.components) if (type.IsInstanceOfType(c)) found.Add(c);
			}
			return found.ToArray();
		}

		/// <summary>
		/// Frees nothing here; the returned operation does no work.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
	}
}

namespace UnityEngine.SceneManagement
{
	public static class SceneManager
	{
		// Unity loads at the end of the current frame.
		public static void LoadScene(string sceneName) => Engine.nextScene = sceneName;
	}
}

namespace UnityEngine.AI
{
	internal static class NavMeshPlaceholder { }
}
