/*
 * Tests the game's helper components one at a time: conditional setup, editor-only removal, a
 * banded camera, planar UV mapping, UI-to-world placement, links, mobile options, blend effects,
 * alpha tweens and ejectable panels. Most tests boot a Game first, because the components reach
 * into Env.me, the Scenes cameras, Evts or the options. The camera and UV tests need no boot.
 * Root, Obj and Quad build test objects; Near compares vectors to a thousandth. Engine.Frame
 * advances single frames wherever an effect lands only after a component's first update or after a
 * deferred destroy.
 */
using System.Reflection;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Puzzle;
using PELTALIN.Glass.UX;
using PELTALIN.Glass.VFX;
using PELTALIN.Libraries;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Glass.Tests;

/// <summary>
/// The helper components a scene places on its objects. Those the placeholder scene does not hold are
/// built here as a scene holds them: under an inactive root, fields set, then activated.
/// </summary>
[Collection("game")]
public class ComponentTests
{
	/// <summary>
	/// Returns an inactive object, so components added under it do not wake until the test has set
	/// their fields and calls SetActive(true).
	/// </summary>
	static GameObject Root(string name)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		return go;
	}

	/// <summary>
	/// Creates an object under parent, or at the scene root when parent is null, and adds each
	/// listed component type in order. Passing false to SetParent keeps the new object's local
	/// position, rotation and scale at their defaults.
	/// </summary>
	static GameObject Obj(string name, GameObject parent, params Type[] types)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent?.transform, false);
		foreach (var t in types) go.AddComponent(t);
		return go;
	}

	/// <summary>
	/// Builds a mesh from bare vertices with no triangles. RecalculateBounds makes its bounds match
	/// those vertices.
	/// </summary>
	static Mesh Quad(params Vector3[] vertices)
	{
		var mesh = new Mesh { vertices = vertices };
		mesh.RecalculateBounds();
		return mesh;
	}

	static void Near(Vector3 expected, Vector3 actual)
	{
		// The tolerance absorbs float error from camera projections and tweened positions.
		Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");
	}

	[Fact]
	public void Conditional_AtAwake_RunsItsActionOnlyWhenItsConditionHolds() => Game.Isolated(() =>
	{
		new Game().Do("wait 3");
		var host = Root("Host");
		// Each Conditional sits on its own object under the inactive host, so they all wake
		// together when the host is activated. obj is the target when given; otherwise the asserts
		// show the action falling on the Conditional's own object.
		Conditional When(string name, Conditional.Condition condition, Conditional.Action action, UnityEngine.Object obj = null, params Type[] types)
		{
			var c = Obj(name, host, types).AddComponent<Conditional>();
			(c.condition, c.action, c.obj) = (condition, action, obj);
			return c;
		}
		// At the default desktop screen, if_MOBILE and if_SUPERWIDE do not hold, so these two
		// objects stay active. if_not_MOBILE does hold, so "hidden" gets deactivated.
		var mobile = When("mobile", Conditional.Condition.if_MOBILE, Conditional.Action.DisableComponent);
		var superwide = When("superwide", Conditional.Condition.if_SUPERWIDE, Conditional.Action.DisableComponent);
		var hidden = When("hidden", Conditional.Condition.if_not_MOBILE, Conditional.Action.DisableComponent);
		var renderer = Obj("renderer", host, typeof(MeshRenderer)).GetComponent<MeshRenderer>();
		// if_not_SUPERWIDE holds at the default screen, so the renderer passed as obj is disabled.
		When("render-off", Conditional.Condition.if_not_SUPERWIDE, Conditional.Action.DisableComponent, renderer);
		var image = Obj("image", host, typeof(RawImage)).GetComponent<RawImage>();
		image.enabled = false;
		// EnableComponent turns on a disabled component, and it activates an inactive GameObject
		// passed as obj.
		When("image-on", Conditional.Condition.if_not_MOBILE, Conditional.Action.EnableComponent, image);
		var sleeper = Obj("sleeper", host);
		sleeper.SetActive(false);
		When("wake", Conditional.Condition.if_not_MOBILE, Conditional.Action.EnableComponent, sleeper);
		// SetScaleAndPosition moves the Conditional's own object, not obj: the asserts read
		// placed.transform, while sleeper keeps its zero position.
		var placed = When("placed", Conditional.Condition.if_not_MOBILE, Conditional.Action.SetScaleAndPosition, sleeper);
		(placed.position, placed.scale) = (new Vector3(1, 2, 3), new Vector3(2, 2, 1));
		var source = new Material(Shader.Find("Glass/Source"));
		// With no obj, SetMaterial paints the MeshRenderer on the Conditional's own object. The
		// asserts expect a new material with the source's shader, never the source itself.
		var painted = When("painted", Conditional.Condition.if_not_MOBILE, Conditional.Action.SetMaterial, null, typeof(MeshRenderer));
		painted.material = source;
		var group = Obj("group", host);
		var leaves = new[] { Obj("a", group, typeof(MeshRenderer)), Obj("b", Obj("c", group), typeof(MeshRenderer)) };
		// recursive reaches renderers at any depth below group (b sits under c), and both leaves
		// must end up with the very same material instance.
		var all = When("all", Conditional.Condition.if_not_MOBILE, Conditional.Action.SetMaterial, group);
		(all.material, all.recursive) = (source, true);
		var byRenderer = Obj("byRenderer", host, typeof(MeshRenderer)).GetComponent<MeshRenderer>();
		When("paint-renderer", Conditional.Condition.if_not_MOBILE, Conditional.Action.SetMaterial, byRenderer).material = source;
		var doomed = When("doomed", Conditional.Condition.if_not_MOBILE, Conditional.Action.Destroy);
		// SetPower writes value both to the BlendVFX's power field and to _POWER on its material.
		var powered = When("powered", Conditional.Condition.if_not_MOBILE, Conditional.Action.SetPower, null, typeof(BlendVFX));
		powered.value = 0.8f;
		host.SetActive(true);

		Assert.True(mobile.gameObject.activeSelf && superwide.gameObject.activeSelf);
		Assert.False(hidden.gameObject.activeSelf);
		Assert.False(renderer.enabled);
		Assert.True(image.enabled && sleeper.activeSelf);
		Assert.Equal(new Vector3(1, 2, 3), placed.transform.localPosition);
		Assert.Equal(new Vector3(2, 2, 1), placed.transform.localScale);
		Assert.Equal(Vector3.zero, sleeper.transform.localPosition);
		var copy = painted.GetComponent<MeshRenderer>().material;
		Assert.True(copy != source && copy.shader == source.shader);
		var shared = leaves[0].GetComponent<MeshRenderer>().material;
		Assert.True(shared != source && shared.shader == source.shader);
		Assert.Same(shared, leaves[1].GetComponent<MeshRenderer>().material);
		Assert.True(byRenderer.material != source && byRenderer.material.shader == source.shader);
		Assert.False(doomed.gameObject.activeSelf);
		// Destroy is deferred until the frame ends: the object is only deactivated at first, and
		// it is gone after one frame.
		Engine.Frame();
		// A destroyed object compares equal to null only through Unity's overloaded == operator,
		// which Assert.Null would not use.
		Assert.True(doomed == null);
		var vfx = powered.GetComponent<BlendVFX>();
		Assert.Equal(0.8f, vfx.power);
		Assert.Equal(0.8f, vfx.GetMaterial().GetFloat("_POWER"));
	});

	[Fact]
	public void EditorOnlyPieces_RemoveThemselvesAtLoad_TheCameraStays() => Game.Isolated(() =>
	{
		new Game().Do("wait 3");
		// The boot leaves no custom render target: Env holds none, and no root object carries that
		// name.
		Assert.True(Env.me.custom_rt == null);
		Assert.DoesNotContain(Engine.SceneRoots(), g => g.name == "CustomRenderTarget");

		var go = Root("Cam");
		var cam = go.AddComponent<Camera>();
		go.AddComponent<MyGizmo>();
		go.AddComponent<CustomRenderTargetCamera>();
		go.SetActive(true);
		// MyGizmo must already be gone once activation has run, while CustomRenderTargetCamera
		// lingers until a frame passes. That is why the two checks sit on either side of
		// Engine.Frame; the Camera and its object survive both.
		Assert.Null(go.GetComponent<MyGizmo>());
		Engine.Frame();
		Assert.Null(go.GetComponent<CustomRenderTargetCamera>());
		Assert.True(cam != null && go.activeSelf);
	});

	[Fact]
	public void WideCam_FitsItsCameraToTheBand_WithTheParentsUnitsPerPixel() => Game.Isolated(() =>
	{
		// No Game is booted here. The parent camera is built by hand, and the WideCam on its child
		// reads it through the parent.
		var main = new GameObject("Main").AddComponent<Camera>();
		main.orthographicSize = 5;
		main.transform.position = new Vector3(1, 2, -10);
		var go = Root("Wide");
		go.transform.SetParent(main.transform, false);
		go.transform.localPosition = new Vector3(3, 3, 0);
		var cam = go.AddComponent<Camera>();
		var wide = go.AddComponent<WideCam>();
		(wide.top_ratio, wide.bottom_ratio) = (0.1f, 0.2f);
		go.SetActive(true);

		// A top ratio of 0.1 and a bottom ratio of 0.2 leave a band from 0.2 to 0.9 of the screen
		// height: rect.y is 0.2, and the height is 1 − 0.1 − 0.2 = 0.7. Keeping the parent's world
		// units per pixel then makes the orthographic size 0.7 × 5 = 3.5.
		Assert.Equal(0.2f, cam.rect.y, 4);
		Assert.Equal(0.7f, cam.rect.height, 4);
		Assert.Equal(main.orthographicSize / main.pixelRect.height, cam.orthographicSize / cam.pixelRect.height, 5);
		// The band's corners must land on the parent's viewport points (0, 0.2) and (1, 0.9), so
		// the test expects the child camera to be placed by WideCam rather than left at its local
		// offset of (3, 3).
		Near(main.ViewportToWorldPoint(new Vector3(0, 0.2f, 0)), cam.ViewportToWorldPoint(Vector3.zero));
		Near(main.ViewportToWorldPoint(new Vector3(1, 0.9f, 0)), cam.ViewportToWorldPoint(new Vector3(1, 1, 0)));
	});

	[Fact]
	public void PlannarMap_MapsChildUVsOntoTheQuad_UMirrored_RefusesNonQuads() => Game.Isolated(() =>
	{
		var logged = new List<string>();
		// Unity's log stream is collected so the test can see the exception PlannarMap logs for a
		// bounds mesh that is not a quad.
		Application.logMessageReceived += (text, trace, type) => logged.Add(type + " " + text);
		var quad = Quad(new Vector3(-2, -1), new Vector3(2, -1), new Vector3(-2, 1), new Vector3(2, 1));
		var piece = Quad(new Vector3(0, 0), new Vector3(2, 1), new Vector3(-2, -1));
		// Three maps are built: a four-vertex quad, the same quad with KeepBounds set, and a
		// three-vertex bounds mesh that the component refuses.
		var maps = new[] { quad, quad, Quad(new Vector3(-2, -1), new Vector3(2, -1), new Vector3(2, 1)) }.Select((bounds, i) =>
		{
			var root = Root("Map" + i);
			var map = root.AddComponent<PlannarMap>();
			map.ExternalRootQuad = Obj("Bounds", root, typeof(MeshFilter)).transform;
			map.ExternalRootQuad.GetComponent<MeshFilter>().sharedMesh = bounds;
			map.KeepBounds = i == 1;
			Obj("Piece", root, typeof(MeshFilter)).GetComponent<MeshFilter>().sharedMesh = piece;
			root.SetActive(true);
			return root.transform;
		}).ToArray();
		// One frame lets every map run and lets the removal of the bounds objects take effect.
		Engine.Frame();

		// The bounds quad spans x from −2 to 2 and y from −1 to 1. The expected UVs follow u = −(x
		// + 2) / 4 and v = (y + 1) / 2. For example, (0, 0) maps to (−0.5, 0.5), (2, 1) to (−1,
		// 1), and (−2, −1) to (0, 0). The same values must appear in uv, uv2 and uv3.
		var uv = new[] { new Vector2(-0.5f, 0.5f), new Vector2(-1, 1), new Vector2(0, 0) };
		var mapped = maps[0].Find("Piece").GetComponent<MeshFilter>().mesh;
		Assert.Equal(uv, mapped.uv);
		Assert.Equal(uv, mapped.uv2);
		Assert.Equal(uv, mapped.uv3);
		// Without KeepBounds the bounds object is removed; with it, the bounds object stays.
		Assert.Null(maps[0].Find("Bounds"));
		Assert.NotNull(maps[1].Find("Bounds"));
		Assert.Contains("Exception Exception: Non-quad object was pointed out for plannar mapping", logged);
		// The refused map leaves its piece with no UVs at all.
		Assert.Empty(maps[2].Find("Piece").GetComponent<MeshFilter>().mesh.uv);
	});

	[Fact]
	public void UIAdapter_SpawnsUnderItsContainer_PlacesItWhereTheUIPointShows_Hides() => Game.Isolated(() =>
	{
		new Game().Do("wait 3");
		var world = new GameObject("TankCamera").AddComponent<Camera>();
		world.orthographicSize = 4;
		// The world camera covers only the middle 80% of the screen and looks at x = 100. A sim
		// placed by simply copying the UI position would therefore fail the pixel check.
		world.rect = new Rect(0.1f, 0.1f, 0.8f, 0.8f);
		world.transform.position = new Vector3(100, 0, -10);
		var go = Root("Adapter");
		var adapter = go.AddComponent<UIAdapter>();
		(adapter.container, adapter.uiCam, adapter.worldCam) = (new GameObject("Sims").transform, Scenes.UiCamera, world);
		go.SetActive(true);

		var pair = new UIAdapter.Pair { uiPosition = new Vector3(2, -1, 0), uiScale = 0.5f };
		// The sim is named after its key's hash, and the prefab named FragmentGlow is spawned as
		// its "(Clone)" child. UpdateSim then places and scales it from the pair the delegate
		// returns.
		adapter.SpawnSim("card", "FragmentGlow", () => pair);
		var sim = adapter.container.GetChild(0);
		Assert.Equal("card".GetHashCode().ToString(), sim.name);
		Assert.Equal("FragmentGlow(Clone)", sim.GetChild(0).name);
		adapter.UpdateSim("card");
		// Placement is checked in screen space: the UI point seen by the UI camera must fall on
		// the same pixel as the sim seen by the world camera. Depth is ignored.
		var shown = Scenes.UiCamera.WorldToScreenPoint(pair.uiPosition);
		var placed = world.WorldToScreenPoint(sim.position);
		Near(new Vector3(shown.x, shown.y), new Vector3(placed.x, placed.y));
		Assert.Equal(Vector3.one * 0.5f, sim.localScale);
		adapter.SetVisible("card", false);
		Assert.False(sim.gameObject.activeSelf);
		adapter.SetVisible("card", true);
		Assert.True(sim.gameObject.activeSelf);
	});

	[Fact]
	public void Hyperlink_HoverColoursTheText_ReleaseEmitsItsEvtWithItsData() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do("wait 8");
		var go = Root("Link");
		go.transform.SetParent(Env.me.ux.entry_screen.transform.Find("Menu"), false);
		var link = go.AddComponent<Hyperlink>();
		// The Text is expected to come with the Hyperlink, since the test never adds one itself.
		var text = go.GetComponent<Text>();
		text.color = Color.gray;
		(link.highlight, link.evt, link.evt_data) = (Color.yellow, Evt.btn_use_hint, "manual");
		go.SetActive(true);
		object got = null;
		// The handler stores whatever payload the link emits with btn_use_hint.
		Evts.me.Register(Evt.btn_use_hint, data => got = data);

		// Enter and exit are called directly to check the colour swap. The click line then goes
		// through a real press and release, after which the text must be gray again and the
		// payload delivered.
		link.OnPointerEnter(new PointerEventData());
		Assert.Equal(Color.yellow, text.color);
		link.OnPointerExit(new PointerEventData());
		Assert.Equal(Color.gray, text.color);
		game.Do("click Entry/Menu/Link");
		Assert.Equal("manual", got);
		Assert.Equal(Color.gray, text.color);
	});

	/// <summary>
	/// Builds an OptionsHandlerMobile with one control per field, all set while the root is
	/// inactive. The side-dials toggle sits in its own row so that the handler can show or hide
	/// that row: it is shown at 16:9 and hidden at 3:2 or below.
	/// </summary>
	static OptionsHandlerMobile MobileOptions()
	{
		var go = Root("OptionsMobile");
		var h = go.AddComponent<OptionsHandlerMobile>();
		// Creates a child holding a single control of type T, under the root unless another parent
		// is given.
		T Control<T>(string name, GameObject parent = null) where T : Component => Obj(name, parent ?? go, typeof(T)).GetComponent<T>();
		(h.tg_postfxs, h.tg_antialiasing, h.tg_framerate_cap) = (Control<Toggle>("postfxs"), Control<Toggle>("aa"), Control<Toggle>("cap"));
		(h.sl_clarity, h.sl_effects, h.sl_music) = (Control<Slider>("clarity"), Control<Slider>("effects"), Control<Slider>("music"));
		h.tg_starters_hint = Control<Toggle>("hint");
		h.tg_remove_side_dials = Control<Toggle>("dials", Obj("DialsRow", go));
		go.SetActive(true);
		return h;
	}

	[Fact]
	public void OptionsHandlerMobile_ControlsReachTheOptions_SideDialsRespawnAnOpenPuzzle() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do("wait 3");
		var h = MobileOptions();
		var options = Env.me.options;
		Assert.True(h.tg_remove_side_dials.transform.parent.gameObject.activeSelf);

		// Each toggle is flipped twice, because a Toggle raises onValueChanged only when its value
		// actually changes. Whatever a toggle's starting state, the second set is sure to fire and
		// is the one checked.
		h.tg_postfxs.isOn = true;
		h.tg_postfxs.isOn = false;
		Assert.False(Env.me.fx_contrast.enabled);
		h.tg_antialiasing.isOn = true;
		h.tg_antialiasing.isOn = false;
		Assert.Equal(0, QualitySettings.antiAliasing);
		// On gives 4x antialiasing and off gives 0. The framerate cap toggle applies
		// App.DESKTOP_FRAMERATE_CAP.
		h.tg_antialiasing.isOn = true;
		Assert.Equal(4, QualitySettings.antiAliasing);
		h.tg_framerate_cap.isOn = true;
		Assert.Equal(App.DESKTOP_FRAMERATE_CAP, Application.targetFrameRate);
		h.sl_clarity.value = 0.3f;
		Assert.Equal(0.3f, options.GetClarity());
		Assert.True(h._clarity_changed);
		h.sl_effects.value = 0.25f;
		// The effects and music sliders each set every source of their own group, inactive ones
		// included, to exactly the slider's value.
		Assert.All(Env.me.sounds.GetComponentsInChildren<AudioSource>(true), s => Assert.Equal(0.25f, s.volume));
		h.sl_music.value = 0.4f;
		Assert.All(Env.me.music.GetComponentsInChildren<AudioSource>(true), s => Assert.Equal(0.4f, s.volume));
		h.tg_starters_hint.isOn = true;
		h.tg_starters_hint.isOn = false;
		Assert.False(options.GetStartersHintSetting());
		h.tg_remove_side_dials.isOn = true;
		Assert.True(options.GetRemoveSideDials());
		// Toggling side dials with no puzzle open must not spawn one.
		Assert.DoesNotContain("PuzzleHandler.SpawnPuzzle(", game.Output);

		game.Do("click Entry/Menu/btn_enter_lobby; wait 20; click Lobby/Info/btn_play_puzzle; wait 6");
		// The number of pieces from splitting the output on the spawn log line counts the spawns
		// so far. Turning side dials back on with the puzzle open must add exactly one spawn and
		// leave a spawned entry.
		int spawns = game.Output.Split("PuzzleHandler.SpawnPuzzle(DISHES)").Length;
		h.tg_remove_side_dials.isOn = false;
		Assert.False(options.GetRemoveSideDials());
		Assert.Equal(spawns + 1, game.Output.Split("PuzzleHandler.SpawnPuzzle(DISHES)").Length);
		Assert.NotNull(Env.me.puzzle.SpawnedEntry());
	});

	[Fact]
	public void OptionsHandlerMobile_On3x2_HidesTheSideDialsRow() => Game.Isolated(() =>
	{
		// 1440x960 is 3:2, which App counts as ASPECT_32_OR_LOWER.
		new Game("--screen 1440x960").Do("wait 3");
		Assert.True(App.ASPECT_32_OR_LOWER);
		Assert.False(MobileOptions().tg_remove_side_dials.transform.parent.gameObject.activeSelf);
	});

	[Fact]
	public void BlendVFX_StartsItsOwnMaterial_WithShaderTextureAndPower_SetPowerBeforeStart() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do("wait 3");
		var texture = new Texture2D(1, 1);
		var image = Obj("Fluid", null, typeof(RawImage)).GetComponent<RawImage>();
		image.texture = texture;
		var fluid = image.gameObject.AddComponent<BlendVFX>();
		// A power set before the component starts must carry into its material once it starts.
		fluid.power = 0.4f;
		var own = new Texture2D(1, 1);
		var ghost = Obj("Ghost", null, typeof(MeshRenderer), typeof(RawImage)).AddComponent<BlendVFX>();
		(ghost.shader, ghost.main_tex) = (BlendVFX.Rendering.Ghost, own);
		var early = Obj("Early", null, typeof(MeshRenderer)).AddComponent<BlendVFX>();
		// SetPower called before Start already creates the renderer's material. After the wait,
		// Start must keep that same instance and its 0.7.
		early.SetPower(0.7f);
		var set = early.GetComponent<MeshRenderer>().material;
		Assert.Equal(0.7f, set.GetFloat("_POWER"));
		game.Do("wait 0.1");

		var mat = image.material;
		// With no shader chosen, Fluid is used, and the RawImage gets a material of its own rather
		// than Env's default runtime material, with the image's texture as _MAINTEX.
		Assert.True(mat != null && mat != Env.me.default_runtime_material);
		Assert.Equal("Glass/Blend/Fluid", mat.shader.name);
		Assert.Same(texture, mat.GetTexture("_MAINTEX"));
		Assert.Equal(0.4f, mat.GetFloat("_POWER"));
		var ghostMat = ghost.GetComponent<MeshRenderer>().material;
		Assert.Same(ghostMat, ghost.GetComponent<RawImage>().material);
		Assert.Equal("Glass/Blend/Ghost", ghostMat.shader.name);
		Assert.Same(own, ghostMat.GetTexture("_MAINTEX"));
		Assert.Same(set, early.GetComponent<MeshRenderer>().material);
		Assert.Equal(0.7f, set.GetFloat("_POWER"));
		// A later change of the power field reaches the material within the short wait, with no
		// call to SetPower.
		fluid.power = 0.9f;
		game.Do("wait 0.05");
		Assert.Equal(0.9f, mat.GetFloat("_POWER"));
	});

	/// <summary>
	/// Joins names from the root down, the path form the drag line takes for its target.
	/// </summary>
	static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

	[Fact]
	public void AlphaTween_FadesInTheCompletedMark_WhenAPuzzleIsSolved() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do("wait 3; click Entry/Menu/btn_enter_lobby; wait 20; click Lobby/Info/btn_play_puzzle; wait 6");
		// Each fragment is dropped on its place in the picture, as the puzzle keeps it.
		var place = typeof(FragmentHandler).GetField("_completedWorldPosition", BindingFlags.NonPublic | BindingFlags.Instance);
		var cam = Scenes.PuzzleCamera;
		foreach (var f in Env.me.puzzle.GetComponentsInChildren<FragmentHandler>())
		{
			var d = cam.WorldToScreenPoint((Vector3)place.GetValue(f)) - cam.WorldToScreenPoint(f.transform.position);
			// Invariant formatting keeps a decimal point in the offsets, so a culture that writes
			// decimal commas cannot change the numbers the line carries.
			game.Do(FormattableString.Invariant($"drag {PathOf(f.transform)} {d.x} {d.y}; wait 2"));
		}
		game.Do("wait 3; click Puzzle/UI/CompleteName/btn_complete_from_puzzle");
		// The AlphaTween named Completed under the F1 bulb is found even while inactive, and its
		// target is the graphic whose alpha is sampled.
		var mark = Env.me.globe.BulbsRoot.Find("F1").GetComponentsInChildren<AlphaTween>(true).First(a => a.name == "Completed").target;
		var seen = new List<float>();
		// 600 single frames are stepped, recording alpha only while the mark is active in the
		// hierarchy. At least one value strictly between 0 and 1 shows a fade rather than a jump,
		// and the last value must be 1.
		for (int i = 0; i < 600; i++, Engine.Frame())
			if (mark.gameObject.activeInHierarchy) seen.Add(mark.color.a);
		Assert.Contains(seen, a => a > 0 && a < 1);
		Assert.Equal(1f, seen.Last());
	});

	[Fact]
	public void AlphaTween_OnAnImageOrABlendVFX_ResetTo_CallsBackAtTheEnd() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do("wait 3");
		var root = Root("Tweens");
		var img = Obj("img", root, typeof(Image), typeof(AlphaTween)).GetComponent<AlphaTween>();
		img.target_img = img.GetComponent<Image>();
		var vfx = Obj("vfx", root, typeof(BlendVFX), typeof(AlphaTween)).GetComponent<AlphaTween>();
		vfx.target_vfx = vfx.GetComponent<BlendVFX>();
		// One reader per tween: the image's alpha and the effect's power.
		Func<float>[] values = { () => img.target_img.color.a, () => vfx.target_vfx.power };
		foreach (var t in new[] { img, vfx })
			t.profiles = new List<AlphaTween.Profile> { new AlphaTween.Profile { name = "In", source = 0.2f, target = 1, time = 0.5f, curve = AnimationCurve.Linear(0, 0, 1, 1) } };
		root.SetActive(true);

		int done = 0;
		foreach (var t in new[] { img, vfx })
		{
			// ResetTo applies 0.1 at once, below the profile's source of 0.2.
			t.ResetTo(0.1f);
			t.Tween("In", () => done++);
		}
		Assert.All(values, v => Assert.Equal(0.1f, v()));
		game.Do("wait 0.25");
		// A quarter second into the half-second profile, the linear curve gives 0.2 + (1 − 0.2) ×
		// 0.5 = 0.6. This shows the tween starts from the profile's source, not from the reset
		// value, and neither callback has run yet.
		Assert.All(values, v => Assert.Equal(0.6f, v(), 2));
		Assert.Equal(0, done);
		game.Do("wait 0.3");
		Assert.All(values, v => Assert.Equal(1f, v()));
		// Once the half second has passed, both targets sit at 1 and each callback has run exactly
		// once.
		Assert.Equal(2, done);
	});

	[Fact]
	public void Ejectable_MovesOrScalesBetweenEjectedAndInside_AnInactiveOneCatchesUp() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do("wait 3; click Entry/Menu/btn_enter_lobby; wait 20");
		var lobby = Env.me.ux.lobby_screen.transform;
		// Up, Down, Left, Right pieces, where the scene put them: the lobby's roll-in left them there.
		var moves = new (string path, Vector3 inside, Vector3 dir)[] { ("Clock", new Vector3(480, 150), new Vector3(0, -1)),
			("Ribbon", new Vector3(-600, -430), Vector3.up), ("Hints", new Vector3(-420, -250), new Vector3(-1, 0)), ("Info", new Vector3(480, -230), Vector3.right) };
		// For each piece, EjectBy(t) leaves an offset of (1 − t) × distance along its direction.
		// At t = 0 the piece is fully out, at 0.25 three quarters out, and at 1 back inside.
		foreach (var (path, inside, dir) in moves)
		{
			var e = lobby.Find(path).GetComponent<Ejectable>();
			Near(inside, e.transform.localPosition);
			e.EjectBy(0);
			Near(inside + dir * e.distance, e.transform.localPosition);
			e.EjectBy(0.25f);
			Near(inside + dir * e.distance * 0.75f, e.transform.localPosition);
			e.EjectBy(1);
			Near(inside, e.transform.localPosition);
		}

		// Scale cases with distance 0.5: the root at scale 2 ejecting Outside goes to 2 − 0.5 =
		// 1.5. The child at scale 1 ejecting Inside goes to 1 + 0.5 = 1.5, and at t = 0.5 to 1 +
		// 0.5 × 0.5 = 1.25.
		var go = Root("Scaled");
		go.transform.localScale = Vector3.one * 2;
		var outside = go.AddComponent<Ejectable>();
		(outside.eject_direction, outside.distance) = (EjectDirection.Outside, 0.5f);
		var inner = Obj("Inner", go, typeof(RectTransform)).AddComponent<Ejectable>();
		(inner.eject_direction, inner.distance) = (EjectDirection.Inside, 0.5f);
		go.SetActive(true);
		// The short wait lets both components start before the first EjectBy.
		game.Do("wait 0.05");
		outside.EjectBy(0);
		inner.EjectBy(0);
		Near(Vector3.one * 1.5f, go.transform.localScale);
		Near(Vector3.one * 1.5f, inner.transform.localScale);
		inner.EjectBy(0.5f);
		Near(Vector3.one * 1.25f, inner.transform.localScale);

		var menu = Env.me.ux.entry_screen.transform.Find("Menu");
		Assert.False(menu.gameObject.activeInHierarchy);
		var was = menu.localPosition;
		// In the lobby the entry menu is inactive, so these calls must not move it. Once the entry
		// screen is activated, the menu catches up with the last request: 0.75 leaves 0.25 of its
		// 1500 distance, so x = −500 − 1500 × 0.25 = −875.
		menu.GetComponent<Ejectable>().EjectBy(0.5f);
		menu.GetComponent<Ejectable>().EjectBy(0.75f);
		Assert.Equal(was, menu.localPosition);
		Env.me.ux.entry_screen.SetActive(true);
		Near(new Vector3(-500 - 1500 * 0.25f, 0, 0), menu.localPosition);
	});

	[Fact]
	public void GlobeEjectable_EjectsAndResyncsTheGlobe() => Game.Isolated(() =>
	{
		new Game().Do("wait 3");
		var globe = Env.me.globe;
		// The test gives the globe a camera and a world-map canvas before the GlobeEjectable
		// starts.
		globe.globeCam = new GameObject("GlobeCamera").AddComponent<Camera>();
		globe.WorldMapCanvas = new GameObject("WorldMap", typeof(RectTransform)).AddComponent<Canvas>();
		var go = Root("GlobePlate");
		var e = go.AddComponent<GlobeEjectable>();
		(e.eject_direction, e.distance) = (EjectDirection.Up, 100);
		go.SetActive(true);
		// After one frame the plate is registered among the UX ejectables, and EjectBy(0) must put
		// it 100 below its inside position.
		Engine.Frame();
		e.EjectBy(0);
		Near(new Vector3(0, -100, 0), go.transform.localPosition);
		Assert.Contains(e, Env.me.ux.allEjectables);
	});
}
