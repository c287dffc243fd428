/*
 * Drives the entry screen, lobby, panels and options as a user would, then checks screens, save
 * and settings files, achievements and globe state. Shared command strings reach the lobby and
 * complete the focused puzzle. Helpers read the save with every byte inverted, find a globe
 * waypoint by its parent's tag, and name the badge texture it shows. Persistence tests start a
 * second Game in a nested Isolated call on the first game's folder, so only files carry state
 * across. Several checks read Env.me, which a reset or a restart replaces with a new instance.
 */
using System.Text;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.Puzzle;
using PELTALIN.Glass.VFX;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Glass.Tests;

/// <summary>The entry screen, lobby, options, panels, quit, reset, tickets and store links, as a user drives them (credits in and out: ActionTests).</summary>
[Collection("game")]
public class MetaTests
{
	/// <summary>
	/// Three seconds for the boot, then twenty for a first visit, which passes through the
	/// intermission before the lobby.
	/// </summary>
	const string Lobby = "wait 3; click Entry/Menu/btn_enter_lobby; wait 20";
	/// <summary>
	/// Both Shift keys held while P is pressed, then six seconds. The tests rely on this to
	/// complete the puzzle the lobby has in focus.
	/// </summary>
	const string CompleteFocused = "hold LeftShift; hold RightShift; key P; release LeftShift; release RightShift; wait 6";
	const string Globe = "Lobby/Globe/GlobeRoot/GlobeContainer";

	/// <summary>
	/// The save stores every byte XOR 0xFF. Inverting the bytes again gives ASCII JSON, which the
	/// tests match with Contains and Matches.
	/// </summary>
	static string Save(Game game) =>
		Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(game.Folder, "Saves", "76561198000000001I1.sav")).Select(b => (byte)(b ^ 0xFF)).ToArray());

	/// <summary>
	/// Single throws unless exactly one CountryHandler sits under an object with that name.
	/// </summary>
	static CountryHandler Waypoint(string tag) => UnityEngine.Object.FindObjectsOfType<CountryHandler>().Single(c => c.transform.parent.name == tag);

	/// <summary>
	/// The badge is identified by the name of the main texture on its ShineVFX.
	/// </summary>
	static string Badge(string tag) => Waypoint(tag).badge_obj.GetComponent<ShineVFX>().main_tex.name;

	[Fact]
	public void EnterLobby_FirstThroughWelcome_ThenStraight() => Game.Isolated(() =>
	{
		var first = new Game();
		Assert.Contains("Caption \"Begin\"", first.Do("wait 3; show Entry/Menu"));
		first.Do("click Entry/Menu/btn_enter_lobby; wait 5");
		Assert.Contains("Chapter \"I\"", first.Do("show Intermission"));
		Assert.False(Env.me.ux.lobby_screen.activeSelf);
		first.Do("wait 12");
		Assert.True(Env.me.ux.lobby_screen.activeSelf);
		Assert.Contains("ACH_WELCOME", SteamUserStats.Achievements);
		Assert.Matches("\"chapters\": \\[\\s*\"I\"", Save(first));
		Game.Isolated(folder =>
		{
			var second = new Game("", folder);
			// With a save present, the menu offers Continue, and the lobby opens directly without
			// the intermission.
			Assert.Contains("Caption \"Continue\"", second.Do("wait 3; show Entry/Menu"));
			second.Do("click Entry/Menu/btn_enter_lobby; wait 3");
			Assert.True(Env.me.ux.lobby_screen.activeSelf);
			Assert.False(Env.me.ux.intermission_screen.activeSelf);
		}, first.Folder);
	});

	[Fact]
	public void Lobby_RibbonWaypointsAndFocus() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do(Lobby);
		var lobby = Env.me.lobby;
		Assert.True(Env.me.ux.entry_handler.dlc_ads_plate.activeSelf); // DLC not owned: the entry shows the extra-content plate
		Assert.Equal(0, lobby.ribbon.container.childCount);
		// Before any completion, F1 is open, F2 and CMASTER are locked, and D1 shows the special
		// locked badge.
		Assert.Equal(("open", "locked", "locked", "locked_spec"), (Badge("F1"), Badge("F2"), Badge("CMASTER"), Badge("D1")));
		Assert.Contains("ProgressCount \"0/7\"", game.Do("show Lobby/Title"));

		game.Do(CompleteFocused);
		Assert.Equal("PuzzleCard(Clone)", lobby.ribbon.container.GetChild(0).name);
		Assert.Equal(1, lobby.ribbon.container.childCount);
		// Completing the focused puzzle adds one card, gives F1 its DISHES badge, opens F2 and D1,
		// and raises the progress from 0/7 to 1/7.
		Assert.Equal(("DISHES_badge", "open", "open_spec"), (Badge("F1"), Badge("F2"), Badge("D1")));
		Assert.True(Waypoint("F1").completed_obj.activeSelf && Waypoint("F2").invite_obj.activeSelf);
		Assert.Contains("ProgressCount \"1/7\"", game.Do("show Lobby/Title"));
		lobby.ribbon.DespawnCards();
		game.Do("wait 0.1");
		lobby.ribbon.SpawnAlreadyCompletedCards(); // placed from the start again
		// After despawning and respawning, the first card sits at x = 0 again.
		Assert.Equal(0, lobby.ribbon.container.GetChild(0).localPosition.x);

		game.Do($"click {Globe}/Bulbs/F2/GlobeBulb(Clone); wait 3");
		// Clicking the F2 bulb moves the globe container to (−300, −100) and fills the clock with
		// TWINS: its name, riddle, fragment count, reward, key texture and colour.
		Assert.Equal(new Vector3(-300, -100, 0), Env.me.globe.globe_container.localPosition);
		Assert.Equal(("Twins ", "\"Look twice to find the Twins.\"", "4", "2"), (lobby.clock_name.text, lobby.clock_riddle.text, lobby.stat_fragments.text, lobby.reward_counter.text));
		Assert.Equal("TWINS_key", lobby.clock_blank.texture.name);
		Assert.Equal(Cfg.me.FindPuzzle("TWINS").color, Env.me.fx_color.selectiveToColor);
		Assert.True(lobby.clock_riddle_group.activeSelf && !lobby.clock_desc_group.activeSelf);

		// A card drag that ends while interactions are blocked still ends: the card takes the click.
		var card = lobby.ribbon.container.GetChild(0).GetComponent<CardHandler>();
		card.OnBeginDrag(new PointerEventData());
		// Raising fading_count between the begin and the end of the drag imitates interactions
		// being blocked while the card is dropped.
		Env.me.ux.fading_count++;
		card.OnEndDrag(new PointerEventData());
		Env.me.ux.fading_count--;
		game.Do("click Lobby/Ribbon/Cards/PuzzleCard(Clone); wait 3");
		Assert.Equal(Vector3.zero, Env.me.globe.globe_container.localPosition);
		Assert.Equal("Dishes ", lobby.clock_name.text);
		Assert.Equal(Cfg.me.FindPuzzle("DISHES").color, Env.me.fx_color.selectiveToColor);
		// Clicking the completed card recentres the globe and shows its description and glass
		// clock; the toggle swaps them for the riddle and the blank clock.
		Assert.True(lobby.clock_desc_group.activeSelf && lobby.clock_glass.gameObject.activeSelf && !lobby.clock_riddle_group.activeSelf);
		game.Do("click Lobby/Info/btn_toggle_description; wait 1");
		Assert.True(!lobby.clock_desc_group.activeSelf && lobby.clock_blank.gameObject.activeSelf && lobby.clock_riddle_group.activeSelf);

		var output = game.Do($"click {Globe}/Bulbs/D1/GlobeBulb_DLC1(Clone); wait 3; show Lobby/Info/DlcPlate; click Lobby/Info/btn_play_puzzle; wait 5");
		// D1 is a DLC puzzle. Its plate names the DLC, and with the DLC not owned, Play leaves the
		// lobby up and the puzzle screen closed.
		Assert.Contains("Text \"<COLOR=#984158>TEMPTATIONS</COLOR> DLC\"", output);
		Assert.True(Env.me.ux.lobby_screen.activeSelf);
		Assert.False(Env.me.ux.puzzle_screen.activeSelf);
	});

	[Fact]
	public void Lobby_GlobeAndRibbonDriftWithinBounds_ClockRollsBack() => Game.Isolated(() =>
	{
		var game = new Game();
		// The extra key chord runs before the drags. Seven cards are then on the ribbon, as the
		// ribbon bounds below assume.
		game.Do(Lobby + "; hold LeftShift; hold RightShift; hold A; key L; release A; release LeftShift; release RightShift; wait 2");
		var globe = Env.me.globe.globe_container;
		game.Do("drag Lobby/Globe 100 50");
		var dropped = globe.localPosition;
		game.Do("wait 0.3");
		// The globe keeps drifting after a drag: 0.3 seconds later it has moved past where it was
		// dropped, in the same direction.
		Assert.True(globe.localPosition.x > dropped.x && dropped.x > 0 && globe.localPosition.y > dropped.y && dropped.y > 0);
		game.Do("drag Lobby/Globe 3000 -3000; wait 3");
		// A huge drag is clamped to (1200, −1000). A click on the clock brings the globe back to
		// the origin.
		Assert.Equal(new Vector3(1200, -1000, 0), globe.localPosition);
		game.Do("click Lobby/Clock; wait 3");
		Assert.Equal(Vector3.zero, globe.localPosition);

		var ribbon = Env.me.lobby.ribbon.container;
		game.Do("drag Lobby/Ribbon/Cards/PuzzleCard(Clone) -30 0");
		dropped = ribbon.localPosition;
		game.Do("wait 0.3");
		Assert.True(ribbon.localPosition.x < dropped.x && dropped.x < 25);
		// With 7 cards, 6 in view, and a step of 200, the ribbon can scroll one step: from its
		// rest x of 25 down to 25 − 200 = −175. Dragging back to the right clamps it at 25 again.
		game.Do("drag Lobby/Ribbon/Cards/PuzzleCard(Clone) -3000 0; wait 3");
		Assert.Equal(25 - 200, ribbon.localPosition.x); // 7 cards, 6 in view, 200 apart
		game.Do("drag Lobby/Ribbon/Cards/PuzzleCard(Clone) 3000 0; wait 3");
		Assert.Equal(25, ribbon.localPosition.x);
	});

	[Fact]
	public void QuitFromLobby_BackToEntry() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do(Lobby + "; click Lobby/btn_quit_from_lobby; wait 5");
		Assert.True(Env.me.ux.entry_screen.activeSelf);
		Assert.False(Env.me.ux.lobby_screen.activeSelf);
		Assert.True(Env.me.music.transform.Find("Entry").GetComponent<AudioSource>().isPlaying);
		Assert.False(Env.me.music.transform.Find("Lobby").GetComponent<AudioSource>().isPlaying);
	});

	[Fact]
	public void StoreLinks_OpenTheirAddresses() => Game.Isolated(() =>
	{
		// Each store button's address appears in the output as an OpenURL line.
		var output = new Game().Do("wait 8; click Entry/Menu/btn_dorvovo_hub; click Entry/DlcPlate/btn_get_more_content");
		Assert.Contains("OpenURL: https://store.steampowered.com/dev/dorvovo", output);
		Assert.Contains("OpenURL: https://store.steampowered.com/dlc/STEAM_APP_ID", output);
	});

	[Fact]
	public void Escape_OpensThePanel_ThenClosesOneLayerEachPress() => Game.Isolated(() =>
	{
		var game = new Game();
		var ux = Env.me.ux;
		game.Do(Lobby + "; key Escape");
		Assert.True(ux.escape_panel.activeSelf);
		// Escape closes the topmost layer each time: options over tickets goes first, then
		// tickets. With nothing open, a further Escape brings the escape panel back, and its
		// options button replaces it with the options screen.
		game.Do("click Lobby/Globe/buy_on_map; key Escape");
		Assert.True(!ux.escape_panel.activeSelf && ux.tickets_panel.activeSelf);
		game.Do("click Lobby/btn_show_options; key Escape");
		Assert.True(!ux.options_screen.activeSelf && ux.tickets_panel.activeSelf);
		game.Do("key Escape");
		Assert.False(ux.tickets_panel.activeSelf);
		game.Do("key Escape");
		Assert.True(ux.escape_panel.activeSelf);
		game.Do("click EscapePanel/btn_show_options");
		Assert.True(ux.options_screen.activeSelf && !ux.escape_panel.activeSelf);
	});

	[Fact]
	public void QuitFromEntry_FadesScreenAndMusic_ThenQuits() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do("wait 8; click Entry/Menu/btn_quit_from_entry");
		var theme = Env.me.music.transform.Find("Entry").GetComponent<AudioSource>();
		float alpha = Env.me.ux.black_fader_image.color.a;
		// Right after the click, the theme is mid-fade, between 0.01 and the channel volume less
		// 0.01. Half a second later the screen is darker and the music has stopped, but the quit
		// request comes only after another 1.2 seconds.
		Assert.InRange(theme.volume, 0.01f, Env.me.options.music_channel.volume - 0.01f);
		game.Do("wait 0.5");
		Assert.True(Env.me.ux.black_fader_image.color.a > alpha);
		Assert.False(theme.isPlaying);
		Assert.False(Engine.QuitRequested);
		game.Do("wait 1.2");
		Assert.True(Engine.QuitRequested);
	});

	[Fact]
	public void ExitApplicationNow_QuitsAtOnce() => Game.Isolated(() =>
	{
		// The escape panel's exit button requests the quit in the same step, with no wait.
		new Game().Do("wait 8; key Escape; click EscapePanel/btn_exit_application_now");
		Assert.True(Engine.QuitRequested);
	});

	[Fact]
	public void ResetProgress_ConfirmationOpensAndCloses_ResetSavesNewGameAndRestarts() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do(Lobby + "; " + CompleteFocused + "; click Lobby/btn_show_options; click Options/btn_show_reset_confirmation");
		Assert.True(Env.me.ux.reset_confirmation.activeSelf);
		game.Do("click ResetConfirmation/btn_hide_reset_confirmation");
		Assert.False(Env.me.ux.reset_confirmation.activeSelf);
		// The old Env is kept in a local. After the reset it compares equal to null as a destroyed
		// object, while Env.me is a new instance.
		var env = Env.me;
		Assert.Contains("\"completed\": 1", Save(game));
		game.Do("click Options/btn_show_reset_confirmation; click ResetConfirmation/btn_reset_game_progress; wait 3");
		Assert.True(env == null && Env.me != null);
		// The reset writes a new game over the save, so the menu offers Begin again and the ribbon
		// is empty.
		Assert.DoesNotContain("\"completed\": 1", Save(game));
		Assert.Contains("Caption \"Begin\"", game.Do("show Entry/Menu"));
		Assert.Equal(0, Env.me.lobby.ribbon.container.childCount);
	});

	[Fact]
	public void Tickets_PanelOpensFromMap_BuyUnlocksRegionAndRefreshesWaypoints() => Game.Isolated(() =>
	{
		var game = new Game();
		game.Do(Lobby + "; click Lobby/Globe/buy_on_map");
		Assert.True(Env.me.ux.tickets_panel.activeSelf);
		Assert.False(Env.me.meta.IsRegionUnlocked("America"));
		Env.me.meta.FindPuzzleByName("DISHES").completed = 1; // as a completion elsewhere leaves it, waypoints not yet redrawn
		Assert.Equal("locked", Badge("F2"));
		// Buying America redraws the waypoints, so F2 now shows open because of the DISHES
		// completion set above.
		game.Do("click TicketsPanel/buy_America");
		Assert.True(Env.me.meta.IsRegionUnlocked("America"));
		Assert.Matches("\"passes\": \\[\\s*\"America\"", Save(game));
		Assert.Equal("open", Badge("F2"));
		game.Do("click TicketsPanel/btn_close_tickets_panel");
		Assert.False(Env.me.ux.tickets_panel.activeSelf);
	});

	[Fact]
	public void Options_EachControlChangesItsSetting_ClosingSaves_NextStartLoads() => Game.Isolated(() =>
	{
		var game = new Game();
		// Each slider press puts the value under the pointer, in the middle at 0.5, and every 10
		// pixels of drag move it by 0.1. Music at −40 gives 0.1, effects at +20 gives 0.7,
		// sensitivity at +30 gives 0.8, and sensitivity2 at −30 gives 0.2.
		game.Do("wait 3; click Entry/Menu/btn_show_options; drag Options/sl_music -40 0; drag Options/sl_effects 20 0; drag Options/sl_sensitivity 30 0; drag Options/sl_sensitivity2 -30 0");
		Assert.Equal(0.7f, Env.me.sounds.transform.Find("button_click").GetComponent<AudioSource>().volume, 3);
		game.Do("click Options/tg_vsync; click Options/dd_antialiasing; click Options/tg_postfxs");
		// One click each: vsync goes to 0, the antialiasing dropdown picks 8, post effects switch
		// off, and every spotlight effect is hidden.
		Assert.Equal((0, 8), (QualitySettings.vSyncCount, QualitySettings.antiAliasing));
		Assert.False(Env.me.fx_contrast.enabled);
		Assert.All(Resources.FindObjectsOfTypeAll(typeof(SpotlightVFX)), s => Assert.False(((SpotlightVFX)s).gameObject.activeSelf));
		game.Do("click Options/tg_hcursor; click Options/tg_starters_hint; click Options/tg_inversed_scroll; click Options/tg_inversed_rotation; click Options/tg_exclusive_rotation");
		// Nothing is written before closing: settings.txt is either absent or does not yet hold a
		// vsync of 0.
		Assert.False(File.Exists("settings.txt") && File.ReadAllText("settings.txt").Contains("\"opt_VSync\": 0"));
		game.Do("click Options/btn_close_options");
		Assert.False(Env.me.ux.options_screen.activeSelf);
		// Closing the options writes settings.txt, which is read back with Newtonsoft into
		// Options.Settings.
		var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<Options.Settings>(game.File("settings.txt"));
		Assert.Equal("0.1 0.7 0.8 0.2", string.Join(" ", new[] { saved.opt_MusicVolume, saved.opt_EffectsVolume, saved.opt_DialsSensitivity, saved.opt_MapSensitivity }.Select(v => v.ToString("0.0"))));
		Assert.Equal((0, 8, false, false), (saved.opt_VSync, saved.opt_AA_level, saved.opt_PostFXs, saved.opt_Spots));
		Assert.Equal((false, false, true, true, true), (saved.opt_HardwareCursor, saved.opt_StartersHint, saved.opt_InversedScrolling, saved.opt_InversedRotation, saved.opt_ExclusiveRotation));
		Game.Isolated(folder =>
		{
			// The next start on the same folder applies the saved quality, music volume and
			// control states before any change is made.
			new Game("", folder).Do("wait 3; click Entry/Menu/btn_show_options");
			Assert.Equal((0, 8), (QualitySettings.vSyncCount, QualitySettings.antiAliasing));
			Assert.Equal(0.1f, Env.me.options.music_channel.volume, 3);
			var handler = Env.me.ux.options_screen.GetComponent<OptionsHandler>();
			Assert.Equal((0.8f, false, true), (handler.sl_sensitivity.value, handler.tg_hcursor.isOn, handler.tg_exclusive_rotation.isOn));
		}, game.Folder);
	});

	[Fact]
	public void Options_ResolutionInOtherAspectRangeRestartsKeepingTheSave() => Game.Isolated(() =>
	{
		var game = new Game("--screen 1920x1200");
		// A globe drag marks the lobby hint seen, in memory only: the restart saves it.
		game.Do(Lobby + "; drag Lobby/Globe 50 0; click Lobby/btn_show_options; click Options/dd_resolutions; click Options/btn_close_options; wait 5");
		// The clicked mode, 1366 x 768 at 60 Hz, falls in the universal range instead of 16:10's,
		// so closing restarts the App with the save kept: Continue shows, and the hint flag
		// survives.
		Assert.Equal((1366, AspectRange.universal), (Screen.width, App.current_aspect));
		Assert.Contains("App.Restart(True,1366 x 768 @ 60Hz)", game.Output);
		Assert.Contains("Caption \"Continue\"", game.Do("show Entry/Menu"));
		Assert.True(Env.me.meta.State().msg_intro_shown);
	});

	[Fact]
	public void Options_ResolutionInSameAspectRangeOnlyApplies() => Game.Isolated(() =>
	{
		var game = new Game();
		var env = Env.me;
		game.Do("wait 3; click Entry/Menu/btn_show_options");
		var dropdown = Env.me.ux.options_screen.GetComponent<OptionsHandler>().dd_resolutions;
		Assert.Equal("1920 x 1080 @ 60Hz", dropdown.options[dropdown.value].text); // the current mode is shown
		game.Do("click Options/dd_resolutions; click Options/btn_close_options; wait 1");
		// The click picks 2560x1440, still in the same aspect range, so the mode is applied
		// without a restart and Env stays the same instance.
		Assert.Equal((2560, 1440), (Screen.width, Screen.height));
		Assert.True(env == Env.me && env != null);
		Assert.False(Env.me.ux.options_screen.activeSelf);
	});
}
