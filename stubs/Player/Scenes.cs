// Part of the stand-in host, Unity's part: the game's two scenes, Launcher and Illusions, built from blank placeholder objects.
using System;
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
using UnityStandardAssets.ImageEffects;
using Button = PELTALIN.Glass.UX.Button;

public static class Scenes
{
	public static Camera UiCamera, PuzzleCamera;

	// UI canvases are in reference pixels: 1080 of them span the UI camera's height (orthographic size 5).
	const float UiScale = 10f / 1080f;

	static readonly string[] SoundNames = { "card_click", "card_over", "waypoint_woosh", "waypoint_open", "waypoint_complete",
		"waypoint_click", "waypoint_over", "road_stepping", "puzzle_complete_on_map", "glass_drag", "glass_error", "glass_stick",
		"puzzle_complete", "button_click", "button_over", "roll_in_entry", "roll_out", "roll_in_map", "roll_in_credits",
		"roll_in_puzzle", "panel_hide", "panel_show" };

	static readonly AnimationCurve Ease = AnimationCurve.EaseInOut(0, 0, 1, 1);
	static readonly AnimationCurve Fall = AnimationCurve.Linear(0, 1, 1, 0);
	static readonly AnimationCurve Arc = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.5f, 1), new Keyframe(1, 0));

	public static void Register()
	{
		// Script execution order: the singletons wake before the handlers that read them.
		Engine.ExecutionOrder[typeof(Env)] = -30;
		Engine.ExecutionOrder[typeof(Cfg)] = -20;
		Engine.ExecutionOrder[typeof(Evts)] = -10;
		Engine.RegisterScene("Launcher", Launcher);
		Engine.RegisterScene("Illusions", Illusions);
	}

	static void Launcher()
	{
		var app = new GameObject("App").AddComponent<App>();
		app.unsupported_msg = Label("unsupported_msg", app.transform, 0, 0, "unsupported").gameObject;
	}

	static GameObject Obj(string name, Transform parent, float x = 0, float y = 0)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent, false);
		go.transform.localPosition = new Vector3(x, y, 0);
		return go;
	}

	static GameObject Ui(string name, Transform parent, float x = 0, float y = 0)
	{
		var go = new GameObject(name, typeof(RectTransform));
		go.transform.SetParent(parent, false);
		go.transform.localPosition = new Vector3(x, y, 0);
		return go;
	}

	static T Ui<T>(string name, Transform parent, float x = 0, float y = 0) where T : Component => Ui(name, parent, x, y).AddComponent<T>();

	static RectTransform Rect(string name, Transform parent, float x = 0, float y = 0) => (RectTransform)Ui(name, parent, x, y).transform;

	// A canvas shown by the UI camera.
	static Transform CanvasRoot(string name, Transform parent = null)
	{
		var go = Ui(name, parent);
		go.AddComponent<Canvas>();
		go.transform.localScale = Vector3.one * UiScale;
		return go.transform;
	}

	static TextMeshProUGUI Label(string name, Transform parent, float x = 0, float y = 0, string text = "")
	{
		var label = Ui<TextMeshProUGUI>(name, parent, x, y);
		label.text = text;
		return label;
	}

	static RawImage Img<T>(string name, Transform parent, float x = 0, float y = 0) where T : Component
	{
		var img = Ui<RawImage>(name, parent, x, y);
		img.gameObject.AddComponent<T>();
		return img;
	}

	static List<ScaleTween.Profile> Scales(params (string name, float scale)[] profiles) =>
		profiles.Select(p => new ScaleTween.Profile { name = p.name, scale = p.scale, time = 0.25f, curve = Ease }).ToList();

	static Button Btn(Evt evt, Transform parent, float x, float y, string name = null)
	{
		var go = Ui(name ?? evt.ToString(), parent, x, y);
		go.AddComponent<RawImage>();
		go.AddComponent<ScaleTween>().profiles = Scales(("Hover", 1.05f), ("UnHover", 1));
		var button = go.AddComponent<Button>();
		button.evt = evt;
		return button;
	}

	static GameObject Eject(GameObject go, string tag, EjectDirection dir, float distance = 1500)
	{
		var e = go.AddComponent<Ejectable>();
		e.eject_tag = tag;
		e.eject_direction = dir;
		e.distance = distance;
		return go;
	}

	static void Wheel(string tag, Transform parent, float x, float y, string name = null)
	{
		Obj(name ?? tag, parent, x, y).AddComponent<RotationVFX>().rotation_tag = tag;
	}

	static Camera Cam(string name, float size)
	{
		var cam = new GameObject(name).AddComponent<Camera>();
		cam.orthographic = true;
		cam.orthographicSize = size;
		cam.transform.position = new Vector3(0, 0, -10);
		return cam;
	}

	static Texture2D Tex(string name) => new Texture2D(1, 1) { name = name };

	static void Illusions()
	{
		var core = new GameObject("Env");
		var env = core.AddComponent<Env>();
		var cfg = core.AddComponent<Cfg>();
		Content.FillCfg(cfg);
		core.AddComponent<Evts>();
		env.meta = core.AddComponent<MetaHandler>();
		var options = env.options = core.AddComponent<Options>();
		var tutorial = env.tutorial = core.AddComponent<TutorialHandler>();
		var ux = env.ux = core.AddComponent<UXAnimator>();
		env.vfx_supervisor = core.AddComponent<VFXSupervisor>();
		core.AddComponent(typeof(Env).Assembly.GetType("PELTALIN.Glass.Puzzle.PuzzleEditor"));
		env.default_runtime_material = new Material(Shader.Find("Standard"));

		UiCamera = Cam("UICamera", 5);
		env.fx_root = UiCamera.gameObject;
		env.fx_contrast = env.fx_root.AddComponent<ContrastEnhance>();
		env.fx_saturation = env.fx_root.AddComponent<ColorCorrectionCurves>();
		env.fx_color = env.fx_root.AddComponent<ColorCorrectionCurves>();
		options.bloom = env.fx_root.AddComponent<BloomOptimized>();
		PuzzleCamera = Cam("PuzzleCamera", 6);
		ux.clock_camera = Cam("ClockCamera", 6);
		env.custom_rt = Cam("CustomRenderTarget", 5).gameObject.AddComponent<CustomRenderTarget>();

		var music = new GameObject("Music");
		options.music_channel = music.AddComponent<AudioChannel>();
		env.music = music.AddComponent<AudioPlayer>();
		foreach (var theme in new[] { "Entry", "Lobby" }.Concat(cfg.puzzles_cfg.Select(p => p.theme)).Distinct())
			Obj(theme, music.transform).AddComponent<AudioSource>();
		var sounds = new GameObject("Sounds");
		options.sounds_channel = sounds.AddComponent<AudioChannel>();
		env.sounds = sounds.AddComponent<SoundsPlayer>();
		foreach (var sound in SoundNames)
		{
			var go = Obj(sound, sounds.transform);
			go.AddComponent<AudioSource>();
			go.AddComponent<AudioPool>();
		}

		ux.black_fader_curve = ux.eject_curve = ux.bum_fade_curve = ux.bum_fly_curve = ux.bum_zoom_curve = Ease;
		ux.clock_camera_zoom_curve = ux.clock_zoom_complete_curve = Ease;
		ux.bum_velocity_curve = ux.decay_curve = Fall;
		ux.clock_eject_profile = new UXAnimator.ClockZoomProfile { clock_camera_far_size = 8, clock_camera_normal_size = 6, in_time = 0.5f, out_time = 0.5f };
		ux.clock_complete_profile = new UXAnimator.ClockZoomProfile { clock_camera_far_size = 6, clock_camera_normal_size = 6.5f, in_time = 0.5f, out_time = 0.5f };

		ux.splash_screen = CanvasRoot("Splash").gameObject;
		BuildEntry(ux, cfg);
		BuildLobby(env, tutorial);
		BuildPuzzle(env, tutorial);

		var credits = CanvasRoot("Credits");
		ux.credits_screen = credits.gameObject;
		Label("Text", Eject(Ui("Roll", credits), "credits", EjectDirection.Up).transform, 0, 0, "Credits");
		Btn(Evt.btn_quit_from_credits, credits, -880, 480);

		var intermission = CanvasRoot("Intermission");
		ux.intermission_screen = intermission.gameObject;
		var text = Eject(Ui("Text", intermission), "intermission", EjectDirection.Down).transform;
		ux.intermission_chapter = Label("Chapter", text, 0, 200);
		ux.intermission_caption = Label("Caption", text, 0, 100);
		ux.intermission_body = Label("Body", text, 0, -100);

		var opts = CanvasRoot("Options");
		ux.options_screen = opts.gameObject;
		var handler = opts.gameObject.AddComponent<OptionsHandler>();
		handler.dd_resolutions = Ui<Dropdown>("dd_resolutions", opts, 0, 420);
		handler.tg_fullscreen = Ui<Toggle>("tg_fullscreen", opts, 0, 360);
		handler.tg_vsync = Ui<Toggle>("tg_vsync", opts, 0, 300);
		handler.dd_antialiasing = Ui<Dropdown>("dd_antialiasing", opts, 0, 240);
		handler.tg_postfxs = Ui<Toggle>("tg_postfxs", opts, 0, 180);
		handler.tg_hcursor = Ui<Toggle>("tg_hcursor", opts, 0, 120);
		handler.tg_starters_hint = Ui<Toggle>("tg_starters_hint", opts, 0, 60);
		handler.sl_sensitivity = Ui<Slider>("sl_sensitivity", opts, 0, 0);
		handler.sl_sensitivity2 = Ui<Slider>("sl_sensitivity2", opts, 0, -60);
		handler.tg_inversed_scroll = Ui<Toggle>("tg_inversed_scroll", opts, 0, -120);
		handler.tg_inversed_rotation = Ui<Toggle>("tg_inversed_rotation", opts, 0, -180);
		handler.tg_exclusive_rotation = Ui<Toggle>("tg_exclusive_rotation", opts, 0, -240);
		handler.sl_effects = Ui<Slider>("sl_effects", opts, 0, -300);
		handler.sl_music = Ui<Slider>("sl_music", opts, 0, -360);
		Btn(Evt.btn_show_reset_confirmation, opts, -200, -450);
		Btn(Evt.btn_close_options, opts, 200, -450);

		var escape = CanvasRoot("EscapePanel");
		ux.escape_panel = escape.gameObject;
		Btn(Evt.btn_close_escape_panel, escape, 0, 100);
		Btn(Evt.btn_show_options, escape, 0, 0);
		Btn(Evt.btn_exit_application_now, escape, 0, -100);

		var tickets = CanvasRoot("TicketsPanel");
		ux.tickets_panel = tickets.gameObject;
		tickets.gameObject.AddComponent<TicketsHandler>();
		foreach (SimpleBuyButton.Product product in Enum.GetValues(typeof(SimpleBuyButton.Product)))
			Ui<SimpleBuyButton>("buy_" + product, tickets, -450 + 300 * (int)product, 0).product = product;
		Btn(Evt.btn_close_tickets_panel, tickets, 0, -300);

		var reset = CanvasRoot("ResetConfirmation");
		ux.reset_confirmation = reset.gameObject;
		Btn(Evt.btn_reset_game_progress, reset, -150, 0);
		Btn(Evt.btn_hide_reset_confirmation, reset, 150, 0);

		var fader = CanvasRoot("BlackFader");
		ux.black_fader = fader.gameObject;
		ux.black_fader_image = fader.gameObject.AddComponent<RawImage>();
		ux.black_fader_image.color = Color.black;

		ux.black_bars = CanvasRoot("BlackBars");
		ux.black_bars_vs = Ui("Vertical", ux.black_bars).transform;
		ux.black_bars_hs = Ui("Horizontal", ux.black_bars).transform;
	}

	static void BuildEntry(UXAnimator ux, Cfg cfg)
	{
		var entry = CanvasRoot("Entry");
		ux.entry_screen = entry.gameObject;
		var handler = ux.entry_handler = entry.gameObject.AddComponent<EntryHandler>();
		Eject(Ui("Back", entry), "entry_back", EjectDirection.Down).AddComponent<RawImage>();

		var menu = Eject(Ui("Menu", entry, -500, 0), "entry", EjectDirection.Left).transform;
		var caption = Label("Caption", Btn(Evt.btn_enter_lobby, menu, 0, 200).transform);
		handler.continue_label = caption.gameObject.AddComponent<Localize>();
		handler.continue_label.string_id = "STR_ENTER_BEGIN";
		Btn(Evt.btn_enter_credits, menu, 0, 100);
		Btn(Evt.btn_show_options, menu, 0, 0);
		handler.exit_btn = Btn(Evt.btn_quit_from_entry, menu, 0, -100).gameObject;
		handler.tickets_btn = Btn(Evt.btn_show_tickets_panel, menu, 0, -200).gameObject;
		Btn(Evt.btn_dorvovo_hub, menu, 0, -300);

		// One badge panel per puzzle, by kind: Panel (regular), dlc-Panel, master-Panel (the shard host's).
		var stats = Eject(Ui("Stats", entry, 500, 100), "entry_stats", EjectDirection.Right).transform;
		handler.badges_panel = Ui("Badges", stats).transform;
		int n = 0;
		foreach (var p in cfg.puzzles_cfg)
		{
			string kind = cfg.countries.Any(c => c.country_tag == p.country_tag && c.shardhost) ? "master-Panel" : p.dlc > 0 ? "dlc-Panel" : "Panel";
			var panel = Ui<UnityEngine.UI.Image>(kind + (++n), handler.badges_panel, -300 + 100 * (n % 7), 0);
			Img<ShineVFX>("sub_Badge", panel.transform);
		}

		handler.dlc_ads_plate = Ui("DlcPlate", entry, 500, -300);
		Btn(Evt.btn_get_more_content, handler.dlc_ads_plate.transform, 0, 0);
		ux.version_info = Label("Version", entry, 760, -500);
	}

	static void BuildLobby(Env env, TutorialHandler tutorial)
	{
		var lobby = CanvasRoot("Lobby");
		env.ux.lobby_screen = lobby.gameObject;
		var handler = env.lobby = lobby.gameObject.AddComponent<LobbyHandler>();
		handler.tween_temp = lobby.gameObject.AddComponent<PostFxTween>();
		handler.tween_temp.profiles = new List<PostFxTween.Profile> { new PostFxTween.Profile { name = "Up", time = 1, curve = Ease } };
		handler.TemplatesToDestroy = new GameObject[0];
		Ui<SpotlightVFX>("Spotlight", lobby);

		// The globe: c_<tag> places and sroad splines (control points p0..p3) in one map frame.
		var globeObj = Ui("Globe", lobby, -420, 60);
		globeObj.AddComponent<RawImage>();
		var globe = env.globe = handler.globe = globeObj.AddComponent<GlobeHandler>();
		globeObj.AddComponent<GlobeDragger>().globe = globe;
		globe.globe_root = Rect("GlobeRoot", globeObj.transform);
		globe.globe_root.localScale = Vector3.one * 0.92f;
		globe.globe_container = Rect("GlobeContainer", globe.globe_root);
		globe.RoadsRoot = Ui("Roads", globe.globe_container).transform;
		globe.BulbsRoot = Ui("Bulbs", globe.globe_container).transform;
		globe.BulbsAnimationsRoot = Ui("BulbsAnimations", globeObj.transform).transform;
		var places = Content.Places.ToDictionary(p => p.tag, p => new Vector3(p.x, p.y, 0));
		foreach (var place in places)
			Ui("c_" + place.Key, globe.BulbsRoot, place.Value.x, place.Value.y);
		foreach (var road in Content.Roads)
		{
			var spline = Ui("sroad_" + road.from + "_" + road.to, globe.RoadsRoot).AddComponent<BezierSolution.BezierSpline>();
			for (int i = 0; i < 4; i++)
			{
				var p = Vector3.Lerp(places[road.from], places[road.to], i / 3f);
				Ui("p" + i, spline.transform, p.x, p.y);
			}
		}
		globe.Zoom_Intro = globe.Zoom_Outro = globe.Zoom_Roll = globe.Zoom_Focus = globe.Zoom_Enter = Ease;
		globe.Roll_Roll = globe.wheels_curve = globe.pimp_curve = Ease;
		globe.road_default = Tex("road_default");
		globe.road_invite = Tex("road_invite");
		globe.road_complete = Tex("road_complete");
		globe.road_disabled = Tex("road_disabled");
		globe.road_default_color = globe.road_invite_color = globe.road_complete_color = globe.road_disabled_color = Color.white;
		globe.road_default_scale = globe.road_invite_scale = globe.road_complete_scale = globe.road_disabled_scale = 1;
		Ui<SimpleBuyButton>("buy_on_map", globeObj.transform, 300, -300).onMap = true;

		// The lobby clock: releasing over it rolls back to the focused country.
		var clock = Eject(Ui("Clock", lobby, 480, 150), "lobby_clock", EjectDirection.Up);
		clock.AddComponent<RawImage>();
		clock.AddComponent<ClockDragger>().globe = globe;
		handler.clock_glass = Img<GlassVFX>("ClockGlass", clock.transform);
		handler.clock_blank = Img<GlassVFX>("ClockBlank", clock.transform);
		handler.clock_overlay = Img<ShineVFX>("ClockOverlay", clock.transform);
		Wheel("needle_big", clock.transform, 0, 0);
		Wheel("needle_left2", clock.transform, -250, 0);
		Wheel("needle_right2", clock.transform, 250, 0);

		var info = Eject(Ui("Info", lobby, 480, -230), "lobby_puzzle", EjectDirection.Right).transform;
		handler.clock_name = Label("Name", info, 0, 120);
		handler.clock_desc_group = Ui("DescGroup", info);
		handler.clock_description = Label("Description", handler.clock_desc_group.transform);
		handler.clock_riddle_group = Ui("RiddleGroup", info, 0, 60);
		handler.clock_riddle = Label("Riddle", handler.clock_riddle_group.transform);
		handler.clock_stats_group = Ui("StatsGroup", info);
		handler.stats_block = Rect("Stats", handler.clock_stats_group.transform);
		handler.stat_fragments = Label("Fragments", handler.stats_block, -200, 0);
		handler.stat_time_normal_val = Label("NormalTime", handler.stats_block, 0, 0);
		handler.stat_time_normal_sub = Label("NormalCaption", handler.stats_block, 0, -30);
		handler.stat_time_nightmare_val = Label("NightmareTime", handler.stats_block, 200, 0);
		handler.stat_time_nightmare_sub = Label("NightmareCaption", handler.stats_block, 200, -30);
		handler.stat_time_nightmare_val.color = handler.stat_time_nightmare_sub.color = Color.gray;
		handler.reward_plate = Ui("Reward", info, 300, 120);
		handler.reward_counter = Label("Counter", handler.reward_plate.transform);
		handler.reward_keys = Ui("Keys", handler.reward_plate.transform);
		handler.reward_shards = Ui("Shards", handler.reward_plate.transform);
		handler.dlc_plate = Ui("DlcPlate", info, 0, -60);
		handler.dlc_text = Label("Text", handler.dlc_plate.transform);
		handler.btn_play = Btn(Evt.btn_play_puzzle, info, 0, -120);
		handler.btn_zoom = Btn(Evt.btn_zoom_puzzle, info, -200, -120);
		handler.btn_text = Btn(Evt.btn_toggle_description, info, 200, -120);

		var title = Eject(Ui("Title", lobby, 0, 470), "lobby_title", EjectDirection.Up);
		handler.title_plate = title.AddComponent<RawImage>();
		title.AddComponent<ShineVFX>();
		handler.progress_indicator = Label("Progress", title.transform, -100, 0);
		handler.progress_indicator_pcnt = Label("ProgressCount", title.transform, 100, 0);

		// The ribbon of solved puzzles: its two placeholder cards are what its Awake removes.
		var ribbonObj = Eject(Ui("Ribbon", lobby, -600, -430), "lobby_stand", EjectDirection.Down);
		var ribbon = handler.ribbon = ribbonObj.AddComponent<RibbonHandler>();
		ribbon.spacing = 200;
		ribbon.items_count_169 = 6;
		ribbon.container = Rect("Cards", ribbonObj.transform, 25, 0);
		Ui("Placeholder1", ribbon.container);
		Ui("Placeholder2", ribbon.container);
		Wheel("lobby_needle_left1", ribbonObj.transform, -100, 0);
		Wheel("lobby_needle_right1", ribbonObj.transform, 1300, 0);

		var hints = Eject(Ui("Hints", lobby, -420, -250), "lobby_hints", EjectDirection.Left).transform;
		tutorial.msg_iceland = Rect("msg_iceland", hints);
		tutorial.msg_iceland_big = Rect("msg_iceland_big", hints);
		handler.invitation_panel = Ui("Invitation", lobby, -800, 300);
		Btn(Evt.btn_quit_from_lobby, lobby, -880, 480);
		handler.tickets_btn = Btn(Evt.btn_show_tickets_panel, lobby, 760, 480).gameObject;
		handler.options_btn = Btn(Evt.btn_show_options, lobby, 880, 480).gameObject;
	}

	static void BuildPuzzle(Env env, TutorialHandler tutorial)
	{
		var screen = new GameObject("Puzzle").transform;
		env.ux.puzzle_screen = screen.gameObject;
		var ui = CanvasRoot("UI", screen);
		var handler = env.puzzle = Obj("PuzzleHandler", screen).AddComponent<PuzzleHandler>();
		handler.puzzleCamera = PuzzleCamera;

		Eject(Ui("Frame", ui), "puzzle", EjectDirection.Up).AddComponent<RawImage>();
		handler.backround_profile = Ui<RawImage>("Background", ui);
		Eject(Ui("ClockFace", ui), "clock", EjectDirection.Down).AddComponent<RawImage>();
		var stand = Eject(Ui("Stand", ui, 0, -480), "stand", EjectDirection.Down).transform;
		handler.progress_plate = Img<ShineVFX>("ProgressPlate", stand).GetComponent<ShineVFX>();
		handler.stand_plate = Img<ShineVFX>("StandPlate", stand).GetComponent<ShineVFX>();
		handler.progress_indicator = Label("Progress", stand, -100, 0);
		handler.progress_indicator_pcnt = Label("ProgressCount", stand, 100, 0);

		var title = Eject(Ui("Title", ui, 0, 470), "title", EjectDirection.Up).transform;
		handler.btn_diff_normal = Btn(Evt.btn_toggle_diff, title, -300, 0, "btn_diff_normal").gameObject;
		handler.btn_diff_nightmare = Btn(Evt.btn_toggle_diff, title, -300, 0, "btn_diff_nightmare").gameObject;
		handler.btn_time_record = Btn(Evt.btn_toggle_timer, title, 300, 0).gameObject;
		handler.diff_desc_plate = Ui("DiffDesc", title, -300, -80);
		handler.diff_caption = Label("Caption", title, -150, 0);
		handler.diff_desc = Label("Desc", handler.diff_desc_plate.transform);
		handler.diff_color1 = Color.white;
		handler.diff_color2 = Color.red;
		handler.diff_cur_time = Label("Time", title, 150, 0);
		handler.diff_1_time = Label("NormalRecord", title, 450, 20);
		handler.diff_2_time = Label("NightmareRecord", title, 450, -20);

		var hints = Eject(Ui("Hints", ui, 0, -380), "puzzle_hints", EjectDirection.Down).transform;
		tutorial.msg_anchors = Rect("msg_anchors", hints);
		tutorial.msg_anchors_big = Rect("msg_anchors_big", hints);

		// What completion shows: the name block (then a play button), the record block.
		handler.complete_name_block = (RectTransform)Eject(Ui("CompleteName", ui, 0, 300), "complete_block_out", EjectDirection.Up).transform;
		handler.complete_name_block.gameObject.AddComponent<ScaleTween>().profiles = Scales(("Up", 1));
		handler.puzzle_name_2 = Label("Name", handler.complete_name_block, 0, 40);
		handler.puzzle_desc = Label("Desc", handler.complete_name_block, 0, 0);
		Btn(Evt.btn_hide_description, handler.complete_name_block, -100, -60);
		Btn(Evt.btn_complete_from_puzzle, handler.complete_name_block, 100, -60);
		handler.complete_name_play_btn = (RectTransform)Btn(Evt.btn_complete_from_puzzle, ui, 0, 300).transform;
		handler.record_block = (RectTransform)Eject(Ui("Record", ui, 0, 200), "record_block_out", EjectDirection.Up).transform;
		handler.record_block.gameObject.AddComponent<ScaleTween>().profiles = Scales(("Up", 1), ("Down", 0));
		handler.final_new_record_label = Label("NewRecord", handler.record_block);
		handler.desc_plate_block = Ui("DescPlate", ui, 0, 250);
		Btn(Evt.btn_quit_from_puzzle, ui, -880, 480);

		// The glass materials the fragments, blanks and outlines take, found by name.
		foreach (var name in new[] { "Clock", "Overlay", "frg_on_needle", "frg_on_needle_anchored", "lead_on_needle", "lead_on_drag", "lead_on_clock", "lead_complete" })
			Obj(name, handler.transform).AddComponent<ShineVFX>();
		foreach (var name in new[] { "frg_on_clock", "frg_on_drag", "frg_complete" })
			Obj(name, handler.transform).AddComponent<GlassVFX>();
		handler.anchor_material = new Material(Shader.Find("Glass/Anchor"));
		handler.handle_stick = Obj("handle_stick", handler.transform);
		Obj("Spotlight", handler.transform).AddComponent<SpotlightVFX>();

		// Four vertical rails beside the 6x6 picture, from y -3 up 6 world units; opposite pairs left1/right1, left2/right2.
		var needles = new Dictionary<string, NeedleHandler>();
		handler.needles = new List<NeedleHandler>();
		foreach (var (name, x) in new[] { ("needle_left1", -8f), ("needle_left2", -5.3f), ("needle_right2", 5.3f), ("needle_right1", 8f) })
		{
			bool left = x < 0;
			var needle = needles[name] = Obj(name, handler.transform, x, -3).AddComponent<NeedleHandler>();
			handler.needles.Add(needle);
			needle.fragmentsLayer = PuzzleHandler.FragmentsLayer.FragmentsOnNeedle;
			needle.worldSpacing = 0.35f;
			needle.worldHeight = 6;
			needle.dragCamera = PuzzleCamera;
			needle.container = Eject(Obj("container", needle.transform), "fragments", left ? EjectDirection.Left : EjectDirection.Right, 20).transform;
			needle.buffer1 = Obj("buffer1", needle.transform).transform;
			needle.buffer2 = Obj("buffer2", needle.transform).transform;
			needle.arc = Obj("arc", needle.transform, left ? 0.4f : -0.4f).transform;
			needle.arc_curve = Arc;
			needle.shrink_curve = Ease;
			needle.rotation_tag_corner = name + "_corner";
			Wheel(needle.rotation_tag_corner, needle.transform, 0, 0, "corner_bottom");
			Wheel(needle.rotation_tag_corner, needle.transform, 0, 6, "corner_top");
		}
		foreach (var pair in new[] { ("needle_left1", "needle_right1"), ("needle_left2", "needle_right2") })
		{
			needles[pair.Item1].opposite_needle = needles[pair.Item2];
			needles[pair.Item2].opposite_needle = needles[pair.Item1];
		}
	}
}
