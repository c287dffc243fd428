// Part of the stand-in host, Unity's part: the event system and input device, turning typed lines into pointer, key and mouse input, frames and printouts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Puzzle;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Runner
{
	class BadLine : Exception { }

	readonly TextWriter _out;

	public Runner(TextWriter output)
	{
		_out = output;
	}

	// Runs one line; false once the game quits or the line says quit.
	public bool Run(string line)
	{
		line = line.Trim();
		if (line.Length == 0 || line[0] == '#') return !Engine.QuitRequested;
		var words = Split(line);
		try
		{
			if (!Do(words[0], words.Skip(1).ToList())) return false;
		}
		catch (BadLine)
		{
			_out.WriteLine("error: bad line: " + line);
		}
		return !Engine.QuitRequested;
	}

	bool Do(string verb, List<string> a)
	{
		switch (verb)
		{
			case "quit": return false;
			case "wait": Need(a, 1, 1); Engine.RunFor(Num(a, 0)); return true;
			case "key": Key(a, true); Key(a, false); return true;
			case "hold": Key(a, true); return true;
			case "release": Key(a, false); return true;
			case "mouse":
				Need(a, 2, 2);
				Input.mousePosition = new Vector3(Num(a, 0), Num(a, 1), 0f);
				Engine.Frame();
				return true;
			case "button":
				Need(a, 1, 1);
				int button = (int)Num(a, 0);
				Input.SetMouseButton(button, true);
				Engine.Frame();
				Input.SetMouseButton(button, false);
				Engine.Frame();
				return true;
			case "show":
				Need(a, 0, 1);
				if (a.Count == 0)
				{
					foreach (var root in Engine.SceneRoots()) Show(root.transform, 0);
					return true;
				}
				break;
			case "click": case "where": Need(a, 1, 1); break;
			case "scroll": Need(a, 2, 2); break;
			case "drag": case "rdrag": Need(a, 3, 4); break;
			default: throw new BadLine();
		}
		var n = Enumerable.Range(1, a.Count - 1).Select(i => Num(a, i)).ToList(); // the numbers after PATH
		int steps = n.Count > 2 ? (int)n[2] : 10;
		if (steps < 1) throw new BadLine();
		var t = Find(a[0]);
		if (t == null)
		{
			_out.WriteLine("error: no object at " + a[0]);
			return true;
		}
		if (verb == "show") Show(t, 0);
		else if (CameraFor(t) == null) _out.WriteLine("error: no camera for " + a[0]);
		else if (verb == "where") Where(a[0], t);
		else if (!t.gameObject.activeInHierarchy) _out.WriteLine("error: inactive: " + a[0]);
		else if (verb == "click") Click(t);
		else if (verb == "scroll") Scroll(t, n[0]);
		else Drag(t, n[0], n[1], steps, verb == "drag" ? PointerEventData.InputButton.Left : PointerEventData.InputButton.Right);
		return true;
	}

	static void Need(List<string> a, int min, int max)
	{
		if (a.Count < min || a.Count > max) throw new BadLine();
	}

	// Words split on spaces; a double-quoted word may hold spaces (object names such as "Point 3").
	static List<string> Split(string line)
	{
		var words = new List<string>();
		for (int i = 0; i < line.Length;)
		{
			if (line[i] == ' ' || line[i] == '\t') { i++; continue; }
			int end;
			if (line[i] == '"')
			{
				end = line.IndexOf('"', i + 1);
				if (end < 0) end = line.Length;
				words.Add(line.Substring(i + 1, end - i - 1));
				i = end + 1;
				continue;
			}
			end = line.IndexOfAny(new[] { ' ', '\t' }, i);
			if (end < 0) end = line.Length;
			words.Add(line.Substring(i, end - i));
			i = end;
		}
		return words;
	}

	static float Num(List<string> a, int i)
	{
		float value;
		if (!float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out value)) throw new BadLine();
		return value;
	}

	static void Key(List<string> a, bool down)
	{
		KeyCode key;
		Need(a, 1, 1);
		if (!Enum.TryParse(a[0], true, out key)) throw new BadLine();
		Input.SetKey(key, down);
		Engine.Frame();
	}

	// Root/Child/...: the first name among the scene roots (an active one first), the rest through Transform.Find.
	static Transform Find(string path)
	{
		int slash = path.IndexOf('/');
		string first = slash < 0 ? path : path.Substring(0, slash);
		var roots = Engine.SceneRoots().Where(g => g != null && g.name == first).ToList();
		var root = roots.FirstOrDefault(g => g.activeSelf) ?? roots.FirstOrDefault();
		if (root == null) return null;
		return slash < 0 ? root.transform : root.transform.Find(path.Substring(slash + 1));
	}

	void Show(Transform t, int depth)
	{
		string text = new string(' ', depth * 2) + t.name;
		var tmp = t.GetComponent<TMP_Text>();
		var label = t.GetComponent<Text>();
		string s = tmp != null ? tmp.text : label != null ? label.text : null;
		if (s != null) text += " \"" + s.Replace("\r", "").Replace("\n", "\\n") + "\"";
		if (!t.gameObject.activeInHierarchy)
		{
			if (depth == 0) _out.WriteLine(text + " (inactive)");
			return;
		}
		_out.WriteLine(text);
		for (int i = 0; i < t.childCount; i++)
		{
			var child = t.GetChild(i);
			if (child.gameObject.activeSelf) Show(child, depth + 1);
		}
	}

	void Where(string path, Transform t)
	{
		var cam = CameraFor(t);
		var line = path + " at " + Pixels(ScreenPoint(cam, t.position)) + " (" + cam.name + ")";
		var filter = t.GetComponent<MeshFilter>();
		if (filter != null && filter.mesh != null)
		{
			var b = filter.mesh.bounds;
			Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
			for (int i = 0; i < 8; i++)
			{
				var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
				var p = ScreenPoint(cam, t.TransformPoint(corner));
				min = new Vector2(Math.Min(min.x, p.x), Math.Min(min.y, p.y));
				max = new Vector2(Math.Max(max.x, p.x), Math.Max(max.y, p.y));
			}
			line += " mesh " + Pixels(min) + " to " + Pixels(max);
		}
		_out.WriteLine(line);
	}

	static string Pixels(Vector2 p)
	{
		return p.x.ToString("0.#", CultureInfo.InvariantCulture) + "," + p.y.ToString("0.#", CultureInfo.InvariantCulture);
	}

	// The camera that shows t: the nearest of a Canvas (UI camera), the puzzle handler's object or a needle (puzzle camera) above it.
	static Camera CameraFor(Transform t)
	{
		var puzzle = Env.me != null && Env.me.puzzle != null ? Env.me.puzzle.transform : null;
		for (; t != null; t = t.parent)
		{
			if (t.GetComponent<Canvas>() != null) break;
			if (t == puzzle || t.GetComponent<NeedleHandler>() != null) return Scenes.PuzzleCamera;
		}
		return Scenes.UiCamera;
	}

	// Through the camera's viewport rect, as Unity's: the inverse of the ScreenToWorldPoint the game uses.
	static Vector2 ScreenPoint(Camera cam, Vector3 world)
	{
		return cam.WorldToScreenPoint(world);
	}

	PointerEventData Pointer(Transform t, PointerEventData.InputButton button)
	{
		var cam = CameraFor(t);
		var e = new PointerEventData { button = button, pressEventCamera = cam, position = ScreenPoint(cam, t.position) };
		Input.mousePosition = e.position;
		return e;
	}

	void Click(Transform t)
	{
		var e = Pointer(t, PointerEventData.InputButton.Left);
		Send<IPointerEnterHandler>(t, h => h.OnPointerEnter(e));
		Engine.Frame();
		Input.SetMouseButton(0, true);
		Send<IPointerDownHandler>(t, h => h.OnPointerDown(e));
		Engine.Frame();
		Input.SetMouseButton(0, false);
		Send<IPointerUpHandler>(t, h => h.OnPointerUp(e));
		Send<IPointerClickHandler>(t, h => h.OnPointerClick(e));
		Engine.Frame();
		Send<IPointerExitHandler>(t, h => h.OnPointerExit(e));
		Engine.Frame();
	}

	// Press, then steps one a frame (the first also begins the drag, as Unity's does once the pointer moves), then release and end.
	void Drag(Transform t, float dx, float dy, int steps, PointerEventData.InputButton button)
	{
		int mouse = button == PointerEventData.InputButton.Left ? 0 : 1;
		var e = Pointer(t, button);
		Input.SetMouseButton(mouse, true);
		Send<IPointerDownHandler>(t, h => h.OnPointerDown(e));
		Engine.Frame();
		for (int i = 1; i <= steps; i++)
		{
			e.delta = new Vector2(dx * i / steps - dx * (i - 1) / steps, dy * i / steps - dy * (i - 1) / steps);
			e.position = e.position + e.delta;
			Input.mousePosition = e.position;
			if (i == 1) Send<IBeginDragHandler>(t, h => h.OnBeginDrag(e));
			Send<IDragHandler>(t, h => h.OnDrag(e));
			Engine.Frame();
		}
		Input.SetMouseButton(mouse, false);
		Send<IPointerUpHandler>(t, h => h.OnPointerUp(e));
		Send<IEndDragHandler>(t, h => h.OnEndDrag(e));
		Engine.Frame();
	}

	void Scroll(Transform t, float dy)
	{
		var e = Pointer(t, PointerEventData.InputButton.Left);
		e.scrollDelta = new Vector2(0f, dy);
		Input.scrollWheel = dy;
		Send<IScrollHandler>(t, h => h.OnScroll(e));
		Engine.Frame();
	}

	// As Unity's event system: the nearest object from t up that handles T gets it, on each of its enabled handlers;
	// an exception in a handler is logged and the rest go on.
	static void Send<T>(Transform t, Action<T> call)
	{
		for (; t != null; t = t.parent)
		{
			if (!t.gameObject.activeInHierarchy) continue;
			var handlers = t.GetComponents<MonoBehaviour>().Where(c => c is T && c.enabled).ToList();
			if (handlers.Count == 0) continue;
			foreach (var h in handlers)
			{
				try { call((T)(object)h); }
				catch (Exception ex) { Debug.LogException(ex); }
			}
			return;
		}
	}
}
