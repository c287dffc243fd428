// Part of the stand-in host: the game's placeholder content (countries, puzzles, prefabs and puzzle assets).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.Puzzle;
using PELTALIN.Glass.UX;
using PELTALIN.Glass.VFX;
using PELTALIN.Libraries;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Content
{
	// Where each country's c_<tag> node sits on the globe map (BulbsRoot local units, 100 or more apart).
	public static readonly (string tag, float x, float y)[] Places = {
		("F1", 0, 0), ("F2", 300, 100), ("F3", 600, 0), ("F4", 400, -250), ("F5", 800, -200),
		("CMASTER", -300, 300), ("D1", -250, -250) };

	// The sroad splines: one from each required country to the country that requires it.
	public static readonly (string from, string to)[] Roads = {
		("F1", "F2"), ("F2", "F3"), ("F2", "F4"), ("F3", "F5"), ("F4", "F5"), ("F1", "D1") };

	// The puzzle picture: a square of this side centred on the world origin at z = 0.
	public const float PictureSize = 6f;

	// name, country, fragments, theme, dlc, label slot (map_angle), anchored fragments
	static readonly (string name, string tag, int frags, string theme, int dlc, int angle, int[] anchors)[] Puzzles = {
		("DISHES", "F1", 4, "Day", 0, 0, new int[0]),
		("TWINS", "F2", 4, "Night", 0, 1, new[] { 1 }),
		("ULITKA", "F3", 4, "Day", 0, 2, new int[0]),
		("FISH", "F4", 12, "Night", 0, 3, new[] { 1, 2 }),
		("PUMP", "F5", 4, "Day", 0, 0, new int[0]),
		("MASTER", "CMASTER", 6, "Master", 0, 1, new int[0]),
		("MOLE", "D1", 4, "Night", 1, 2, new int[0]) };

	public static void FillCfg(Cfg cfg)
	{
		cfg.cursor_tex = Tex("cursor");
		cfg.cursor_tex_drag = Tex("cursor_drag");
		cfg.regions = new List<RegionCard>();
		cfg.countries = new List<CountryCard> {
			new CountryCard { country_tag = "F1", required = "", size = 1, keytag = "K" },
			new CountryCard { country_tag = "F2", required = "F1", keytag = "K" },
			new CountryCard { country_tag = "F3", required = "F2", keyhost = true, keytag = "K" },
			new CountryCard { country_tag = "F4", required = "F2", reward_shards_count = 4, reward_shards_tag = "S" },
			new CountryCard { country_tag = "F5", required = "F3 F4", reward_shards_count = 4, reward_shards_tag = "S" },
			new CountryCard { country_tag = "CMASTER", required = "", shardhost = true, shardtag = "S" },
			new CountryCard { country_tag = "D1", required = "F1" } };
		cfg.puzzles_cfg = Puzzles.Select((p, i) => {
			var e = ScriptableObject.CreateInstance<PuzzleEntrySetup>();
			e.name = e.puzzle_name = p.name;
			e.country_tag = p.tag;
			e.frags_count = p.frags;
			e.theme = p.theme;
			e.dlc = p.dlc;
			e.map_angle = p.angle;
			e.thumb = Tex(p.name + "_thumb");
			e.badge = Tex(p.name + "_badge");
			e.color = Color.HSVToRGB((float)i / Puzzles.Length, 0.6f, 0.8f);
			return e;
		}).ToList();
	}

	public static void Register()
	{
		Engine.RegisterAsset("PuzzleCard", Engine.MakeAsset(Card));
		foreach (var name in new[] { "GlobeBulb", "GlobeBulbBig", "GlobeBulbMaster", "GlobeBulb_DLC1" })
			Engine.RegisterAsset(name, Engine.MakeAsset(() => Bulb(name)));
		Engine.RegisterAsset("FragmentGlow", Engine.MakeAsset(() => Leaf("FragmentGlow", null, new Rect(-0.5f, -0.5f, 1, 1), 1)));
		foreach (var p in Puzzles)
		{
			var assets = ScriptableObject.CreateInstance<PuzzleEntryAssets>();
			assets.name = p.name + "_assets";
			assets.blank = Tex(p.name + "_blank");
			assets.key = Tex(p.name + "_key");
			assets.glass = Tex(p.name + "_glass");
			assets.gloss = Tex(p.name + "_gloss");
			assets.portal = Tex(p.name + "_portal");
			// In Unity a Sprite comes from Sprite.Create and its texture is read-only, but this
			// stub builds one directly and sets its texture.
			assets.portal_thumb = new Sprite { name = p.name + "_portal_thumb", texture = assets.portal };
			assets.mask = Tex(p.name + "_mask");
			assets.back = Tex(p.name + "_back");
			assets.prefab = Engine.MakeAsset(() => Picture(p.name, p.frags, p.anchors));
			// The game loads them by either name: preloaded, or asynchronously on low memory.
			Engine.RegisterAsset("Assets/" + p.name + "_assets", assets);
			Engine.RegisterAsset(p.name + "_config", assets);
		}
	}

	static Texture2D Tex(string name) => new Texture2D(1, 1) { name = name };

	static GameObject Ui(string name, Transform parent, params Type[] types)
	{
		var go = new GameObject(name, types.Prepend(typeof(RectTransform)).ToArray());
		if (parent != null)
			go.transform.SetParent(parent, false);
		return go;
	}

	static readonly AnimationCurve Ease = AnimationCurve.EaseInOut(0, 0, 1, 1);

	static List<ScaleTween.Profile> Scales(params (string name, float scale)[] profiles) =>
		profiles.Select(p => new ScaleTween.Profile { name = p.name, scale = p.scale, time = 0.25f, curve = Ease }).ToList();

	// A scale and an alpha tween for a mark that unveils from 20x and fades in.
	static GameObject Mark(string name, Transform parent)
	{
		var go = Ui(name, parent, typeof(RawImage), typeof(ScaleTween), typeof(AlphaTween));
		go.GetComponent<ScaleTween>().profiles = Scales(("Unveil", 1), ("Shutdown", 0));
		var alpha = go.GetComponent<AlphaTween>();
		alpha.target = go.GetComponent<RawImage>();
		alpha.profiles = new List<AlphaTween.Profile> {
			new AlphaTween.Profile { name = "Unveil", source = 0, target = 1, time = 0.25f, curve = Ease } };
		return go;
	}

	static GameObject Card()
	{
		var go = Ui("PuzzleCard", null, typeof(CardHandler), typeof(ScaleTween));
		go.GetComponent<ScaleTween>().profiles = Scales(("Hover", 1.1f), ("UnHover", 1), ("Select", 1.2f), ("DeSelect", 1), ("Unveil", 1));
		var card = go.GetComponent<CardHandler>();
		card.content = (RectTransform)Ui("Content", go.transform).transform;
		go.GetComponent<ScaleTween>().target = card.content;
		card.flag_img = Ui("Flag", card.content, typeof(Image)).GetComponent<Image>();
		card.blank_img_atlassed = Ui("Blank", card.content, typeof(Image)).GetComponent<Image>();
		card.clock_img_single = Ui("Clock", card.content, typeof(RawImage), typeof(ShineVFX)).GetComponent<RawImage>();
		card.clock_img_atlassed = Ui("ClockAtlassed", card.content, typeof(Image)).GetComponent<Image>();
		var label = Ui("Country", go.transform, typeof(TextMeshProUGUI), typeof(Localize));
		label.GetComponent<Localize>().string_id = "";
		card.country_label = label.GetComponent<TextMeshProUGUI>();
		return go;
	}

	static GameObject Bulb(string name)
	{
		var go = Ui(name, null, typeof(CountryHandler));
		var bulb = go.GetComponent<CountryHandler>();
		bulb.root = (RectTransform)Ui("Root", go.transform).transform;
		var body = Ui("Body", bulb.root, typeof(ScaleTween));
		bulb.scale_tween = body.GetComponent<ScaleTween>();
		bulb.scale_tween.profiles = Scales(("Hover", 1.1f), ("UnHover", 1), ("Select", 1.2f), ("Unveil1", 0), ("Unveil2", 1));
		bulb.back_obj = Ui("Back", body.transform, typeof(RawImage));
		bulb.badge_obj = Ui("Badge", body.transform, typeof(RawImage), typeof(ShineVFX));
		bulb.invite_obj = Mark("Invite", body.transform);
		bulb.completed_obj = Mark("Completed", body.transform);
		bulb.nightmare_orel = Ui("Nightmare", body.transform, typeof(RawImage));
		bulb.img_pass = Ui("Pass", body.transform, typeof(Image)).GetComponent<Image>();
		bulb.img_pass_upper = Ui("PassUpper", body.transform, typeof(Image)).GetComponent<Image>();
		var selector = Ui("Selector", body.transform, typeof(RawImage), typeof(ScaleTween));
		bulb.selector = selector.GetComponent<RawImage>();
		bulb.selector_tween = selector.GetComponent<ScaleTween>();
		bulb.selector_tween.profiles = Scales();
		bulb.country_labels = Enumerable.Range(0, 4)
			.Select(i => Ui("Label" + i, body.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>()).ToArray();
		bulb.keyhost_label = Ui("Counter", body.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
		bulb.tex_locked = Tex("locked");
		bulb.tex_locked_spec = Tex("locked_spec");
		bulb.tex_open = Tex("open");
		bulb.tex_open_spec = Tex("open_spec");
		bulb.tex_construction = Tex("construction");
		return go;
	}

	// A quad as an imported model holds it: scale 100, vertices in hundredths, where it lies in the picture.
	static GameObject Leaf(string name, Transform parent, Rect r, float scale = 100)
	{
		var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
		if (parent != null)
			go.transform.SetParent(parent, false);
		go.transform.localScale = Vector3.one * scale;
		var mesh = new Mesh { name = name };
		mesh.vertices = new[] { new Vector3(r.xMin, r.yMin), new Vector3(r.xMax, r.yMin), new Vector3(r.xMin, r.yMax), new Vector3(r.xMax, r.yMax) }
			.Select(v => v / scale).ToArray();
		mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
		mesh.RecalculateBounds();
		go.GetComponent<MeshFilter>().sharedMesh = mesh;
		return go;
	}

	static Transform Child(string name, Transform parent)
	{
		var t = new GameObject(name).transform;
		t.SetParent(parent, false);
		return t;
	}

	// The picture cut into a grid of two rows: fragment n (from 1) is cell n - 1, left to right, bottom up.
	static Rect Cell(int n, int frags, float shrink = 1)
	{
		int cols = frags / 2;
		float w = PictureSize / cols, h = PictureSize / 2;
		var centre = new Vector2(-PictureSize / 2 + ((n - 1) % cols + 0.5f) * w, -PictureSize / 2 + ((n - 1) / cols + 0.5f) * h);
		return new Rect(centre.x - w * shrink / 2, centre.y - h * shrink / 2, w * shrink, h * shrink);
	}

	static GameObject Picture(string name, int frags, int[] anchors)
	{
		var go = new GameObject(name);
		var whole = new Rect(-PictureSize / 2, -PictureSize / 2, PictureSize, PictureSize);
		Child("Pivot", go.transform);
		var fragments = Child("Fragments", go.transform);
		var outlines = Child("Outlines", go.transform);
		var blanks = Child("Blanks", go.transform);
		for (int n = 1; n <= frags; n++)
		{
			Leaf(name + "." + n, fragments, Cell(n, frags));
			Leaf(name + "." + n, outlines, Cell(n, frags));
		}
		var map = fragments.gameObject.AddComponent<PlannarMap>();
		map.ExternalRootQuad = Leaf("Curve", fragments, whole).transform;
		map.KeepBounds = true;
		Leaf("Overlay", blanks, whole);
		Leaf("Blank", blanks, whole);
		// PuzzleSetup is internal to the game, so it is reached by name.
		var setup = go.AddComponent(typeof(Cfg).Assembly.GetType("PELTALIN.Glass.Puzzle.PuzzleSetup"));
		if (anchors.Length == 0)
			return go;
		var roots = new[] { Child("Anchors", go.transform), Child("Anchors2", go.transform) };
		foreach (var root in roots)
			Child("Curve", root);
		var bindType = setup.GetType().GetNestedType("AnchorBind");
		var binds = (IList)setup.GetType().GetField("anchors").GetValue(setup);
		foreach (int n in anchors)
		{
			foreach (var root in roots)
				Leaf("Anchor." + n, root, Cell(n, frags, 0.3f));
			var bind = Activator.CreateInstance(bindType);
			bindType.GetField("anchor").SetValue(bind, "Anchor." + n);
			bindType.GetField("fragment").SetValue(bind, name + "." + n);
			binds.Add(bind);
		}
		return go;
	}
}
