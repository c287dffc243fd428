/*
 * Boots the game inside Game.Isolated, sometimes over a prepared folder, and checks the state,
 * files and command output that result. Folder and Read use the save encoding, in which every byte
 * of ASCII JSON is bit-inverted, so tests can seed saves and inspect what the game wrote. Card
 * reads live puzzle state through Env.me.meta, so it only works after a Game has been constructed.
 * Most tests drive the UI with game.Do command strings such as wait, click and show, then inspect
 * globals like Env.me, Cfg.me, Localization.me and App.
 */
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.Puzzle;
using PELTALIN.Glass.UX;
using PELTALIN.Glass.VFX;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace Glass.Tests;

/// <summary>The rules under the jobs: save file, settings, locale, achievements, aspect, unlocks and roads, events.</summary>
[Collection("game")]
public class RuleTests
{
	/// <summary>
	/// This follows the name the game gives its own save (compare "4242I1.sav" for --steam-id 4242
	/// below), so the game loads the seeded file as its save.
	/// </summary>
	const string Save = "76561198000000001I1.sav";

	// A folder holding saves as the game writes them: every byte of the JSON inverted.
	static string Folder(params (string file, string json)[] saves)
	{
		// Each call gets a fresh temp directory, so tests never share saves; the game reads and
		// writes its saves in the "Saves" subfolder.
		var folder = Directory.CreateTempSubdirectory("glass").FullName;
		Directory.CreateDirectory(Path.Combine(folder, "Saves"));
		foreach (var (file, json) in saves)
			File.WriteAllBytes(Path.Combine(folder, "Saves", file), Encoding.ASCII.GetBytes(json).Select(b => (byte)~b).ToArray());
		return folder;
	}

	static JObject Read(string path) => JObject.Parse(Encoding.ASCII.GetString(File.ReadAllBytes(path).Select(b => (byte)~b).ToArray()));

	/// <summary>
	/// This reads the puzzle state held by the running meta, not the file, so a Game must exist
	/// first.
	/// </summary>
	static PuzzleCard Card(string name) => Env.me.meta.FindPuzzleByName(name);

	[Fact]
	public void Save_WrittenInverted_NamedBySteamIdAndVersion_NotAfterAnException() => Game.Isolated(() =>
	{
		var game = new Game("--steam-id 4242");
		var path = Path.Combine(game.Folder, "Saves", "4242I1.sav");
		// '{' ^ 0xFF is the inverted brace, so this shows the file is stored inverted rather than
		// as plain JSON.
		Assert.Equal('{' ^ 0xFF, File.ReadAllBytes(path)[0]);
		Assert.Equal("DISHES", (string)Read(path)["puzzles"][0]["puzzle_name"]);

		var before = File.ReadAllBytes(path);
		Debug.LogException(new InvalidOperationException("boom"));
		game.Do("wait 3; click Entry/Menu/btn_enter_lobby; wait 20");
		Assert.True(Env.me.meta.HasChapter("I"));
		Assert.Equal(before, File.ReadAllBytes(path));
		Assert.Contains("skipping due to exception", game.Output);
		// The log file must also lack the lobby's screen-specifics line after the exception.
		Assert.DoesNotContain("Options.ApplyScreenSpecifics(Lobby)", game.File("log.txt"));
	});

	[Fact]
	public void Save_Revision00_LosesStuckOfThreePuzzles_GainsConfiguredPuzzles() => Game.Isolated(() =>
	{
		// In this revision-00 save, DISHES is stuck on Normal and TWINS on Nightmare; both lose
		// that stuck list and that difficulty's investment while keeping completion and their
		// other difficulty (TWINS Normal stays 30). ULITKA and FISH keep theirs.
		var folder = Folder((Save, """
			{"revision":"00","current":"DISHES","puzzles":[
			{"puzzle_name":"DISHES","completed":1,"invested_current":{"Normal":50,"Nightmare":0},"last_sticked":{"Normal":["DISHES.1"],"Nightmare":[]}},
			{"puzzle_name":"TWINS","invested_current":{"Normal":30,"Nightmare":40},"last_sticked":{"Normal":[],"Nightmare":["TWINS.2"]}},
			{"puzzle_name":"ULITKA","invested_current":{"Normal":20,"Nightmare":0}},
			{"puzzle_name":"FISH","invested_current":{"Normal":10,"Nightmare":0},"last_sticked":{"Normal":["FISH.1"],"Nightmare":[]}}]}
			"""));
		new Game("", folder);

		Assert.Equal(1, Card("DISHES").completed);
		Assert.Empty(Card("DISHES").last_sticked[Diff.Normal]);
		Assert.Equal(0, Card("DISHES").invested_current[Diff.Normal]);
		Assert.Empty(Card("TWINS").last_sticked[Diff.Nightmare]);
		Assert.Equal(0, Card("TWINS").invested_current[Diff.Nightmare]);
		Assert.Equal(30, Card("TWINS").invested_current[Diff.Normal]);
		Assert.Equal(20, Card("ULITKA").invested_current[Diff.Normal]);
		Assert.Equal(new[] { "FISH.1" }, Card("FISH").last_sticked[Diff.Normal]);
		Assert.Equal(10, Card("FISH").invested_current[Diff.Normal]);

		// The save is rewritten as revision "01": the four seeded puzzles first, then PUMP, MASTER
		// and MOLE appended in that order.
		var saved = Read(Path.Combine(folder, "Saves", Save));
		Assert.Equal("01", (string)saved["revision"]);
		Assert.Equal(new[] { "DISHES", "TWINS", "ULITKA", "FISH", "PUMP", "MASTER", "MOLE" },
			saved["puzzles"].Select(p => (string)p["puzzle_name"]));
	});

	[Fact]
	public void Save_RestoredIsLoadedFirstThenDeleted() => Game.Isolated(() =>
	{
		// The regular save completes TWINS and the restored one completes DISHES; the asserts
		// expect the restored data to win, its file to be deleted, and its content written back to
		// the regular save.
		var folder = Folder((Save, """{"current":"DISHES","puzzles":[{"puzzle_name":"TWINS","completed":1}]}"""),
			("RestoredI1.sav", """{"current":"DISHES","puzzles":[{"puzzle_name":"DISHES","completed":1}]}"""));
		new Game("", folder);

		Assert.Equal(1, Card("DISHES").completed);
		Assert.Equal(0, Card("TWINS").completed);
		Assert.False(File.Exists(Path.Combine(folder, "Saves", "RestoredI1.sav")));
		Assert.Equal(1, (int)Read(Path.Combine(folder, "Saves", Save))["puzzles"][0]["completed"]);
	});

	[Fact]
	public void Save_Unreadable_StartsANewGameAndWritesIt() => Game.Isolated(() =>
	{
		// The inverted bytes of this text don't parse as JSON.
		var folder = Folder((Save, "not a save"));
		var game = new Game("", folder);

		Assert.Contains("Error parsing save file", game.Output);
		Assert.Equal("DISHES", Env.me.meta.State().current);
		// A new game writes all seven puzzles, the same seven listed after migration above.
		Assert.Equal(7, Read(Path.Combine(folder, "Saves", Save))["puzzles"].Count());
	});

	[Fact]
	public void Settings_MissingFileWrittenWithDefaults_MissingKeysKeepDefaults_UnknownKeysIgnored() => Game.Isolated(() =>
	{
		// A fresh folder has no settings.txt, so one is written with defaults; it is plain JSON,
		// unlike saves.
		var first = new Game();
		var defaults = JObject.Parse(first.File("settings.txt"));
		Assert.Equal(0.17f, (float)defaults["opt_MusicVolume"]);
		Assert.Equal(0.6f, (float)defaults["opt_EffectsVolume"]);
		Assert.Equal(4, (int)defaults["opt_AA_level"]);
		Assert.True((bool)defaults["opt_StartersHint"]);

		var folder = Directory.CreateTempSubdirectory("glass").FullName;
		// Only music volume is given, plus an unknown key: music comes from the file (0.5), while
		// anti-aliasing 4, starters hint and effects 0.6 keep their defaults.
		File.WriteAllText(Path.Combine(folder, "settings.txt"), """{"opt_MusicVolume":0.5,"opt_Retired":3}""");
		Game.Isolated(folder =>
		{
			new Game("", folder);
			Assert.Equal(4, QualitySettings.antiAliasing);
			Assert.True(Env.me.options.GetStartersHintSetting());
			Assert.Equal(0.5f, Env.me.music.GetComponentInChildren<AudioSource>().volume);
			Assert.Equal(0.6f, Env.me.sounds.GetComponentInChildren<AudioSource>().volume);
		}, folder);
	});

	[Fact]
	public void Locale_EachSteamLanguageMapsToItsLocale_UnknownToEn()
	{
		// french: BootTests.
		foreach (var pair in new[] { "schinese chs", "tchinese cht", "english en", "german de", "italian it",
			"japanese jp", "koreana ko", "brazilian br", "russian ru", "spanish sp", "klingon en" })
			Game.Isolated(pair =>
			{
				var p = pair.Split(' ');
				new Game("--language " + p[0]);
				Assert.Equal(p[1], Localization.me.CurrentLocale());
			}, pair);
	}

	[Fact]
	public void Locale_OwnStringThenEnglishThenId_LabelsFollowAChange() => Game.Isolated(() =>
	{
		// The data file holds English only: give German one string of its own.
		var locales = (Dictionary<string, Dictionary<string, string>>)typeof(Localization)
			.GetField("_locales", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Localization.me);
		locales["de"]["STR_ENTER_BEGIN"] = "Beginnen";

		var game = new Game();
		// The same show command reports the German caption after ChangeLocale, so labels refresh
		// without a new Game.
		Assert.Contains("Caption \"Begin\"", game.Do("wait 3; show Entry/Menu"));
		Localization.me.ChangeLocale("de");
		Assert.Contains("Caption \"Beginnen\"", game.Do("show Entry/Menu"));
		// German lacks this id, so English is used; an unknown id comes back upper-cased between
		// question marks, "str_nowhere" → "?STR_NOWHERE?".
		Assert.Equal("Continue", Localization.me.Localize("STR_ENTER_CONTINUE"));
		Assert.Equal("?STR_NOWHERE?", Localization.me.Localize("str_nowhere"));

		// Italian has no own STR_ENTER_BEGIN, so the caption returns to English.
		Localization.me.ChangeLocale("it");
		Assert.Contains("Caption \"Begin\"", game.Do("show Entry/Menu"));
	});

	[Fact]
	public void Locale_ABlankCellFallsBackToEnglish_LaterCellsKeepTheirLocale() => Game.Isolated(() =>
	{
		// In this tab-separated table the STR_ONE row has an empty fr cell: fr falls back to
		// "One", while de still reads "Eins", so the blank does not shift later columns.
		Engine.RegisterAsset("Localization/Localization_i2", new TextAsset("KEY\ten\tfr\tde\r\nSTR_ONE\tOne\t\tEins\t\r\n"));
		Localization.me.ChangeLocale("fr");
		Assert.Equal("One", Localization.me.Localize("STR_ONE"));
		Localization.me.ChangeLocale("de");
		Assert.Equal("Eins", Localization.me.Localize("STR_ONE"));
	});

	[Fact]
	public void FormatSpan_DashesMinutesHours() => Game.Isolated(() =>
	{
		// Zero shows dashes; 65 s gives "01:05"; 3599 is the last mm:ss value; from 3600 hours
		// appear, as in 7384 = 2·3600 + 3·60 + 4 → "02:03:04".
		Assert.Equal("--:--", Localization.me.FormatSpan(0));
		Assert.Equal("01:05", Localization.me.FormatSpan(65));
		Assert.Equal("59:59", Localization.me.FormatSpan(3599));
		Assert.Equal("01:00:00", Localization.me.FormatSpan(3600));
		Assert.Equal("02:03:04", Localization.me.FormatSpan(7384));
	});

	[Fact]
	public void Achievements_SyncAtEntry_FromSolvedPuzzles() => Game.Isolated(() =>
	{
		var game = new Game();
		// The content is small: the configuration gains 25 puzzles; MOLE, the arm's sixth, is DLC.
		var cfg = Cfg.me.puzzles_cfg;
		foreach (var name in Enumerable.Range(1, 25).Select(i => "X" + i))
		{
			var e = ScriptableObject.CreateInstance<PuzzleEntrySetup>();
			e.puzzle_name = name;
			e.country_tag = "F1";
			cfg.Add(e);
		}
		// With only MOLE solved, the sync at entry grants ACH_MOLE and nothing else.
		Card("MOLE").completed = 1;
		game.Do("wait 5");
		Assert.Equal(new[] { "ACH_MOLE" }, SteamUserStats.Achievements);

		// With all six arm puzzles solved on both difficulties and every X puzzle solved, the
		// expected set includes WELCOME, DISHES, MOLE and X25 but not MASTER, FAREWELL or ARM_1
		// while MOLE is DLC.
		foreach (var name in new[] { "DISHES", "TWINS", "ULITKA", "PUMP", "FISH", "MOLE" })
			Card(name).completed = Card(name).completed_nightmare = 1;
		foreach (var e in cfg.Where(e => e.puzzle_name.StartsWith("X")))
			Card(e.puzzle_name).completed = 1;
		Env.me.meta.SyncAchivements();
		Assert.Contains("ACH_WELCOME", SteamUserStats.Achievements);
		Assert.Contains("ACH_DISHES", SteamUserStats.Achievements);
		Assert.Contains("ACH_MOLE", SteamUserStats.Achievements);
		Assert.Contains("ACH_X25", SteamUserStats.Achievements);
		Assert.DoesNotContain("ACH_MASTER", SteamUserStats.Achievements);
		Assert.DoesNotContain("ACH_FAREWELL", SteamUserStats.Achievements);
		Assert.DoesNotContain("ACH_ARM_1", SteamUserStats.Achievements);

		// Once MOLE is no longer DLC, the same sync adds FAREWELL and ARM_1 but still not ARM_2.
		Cfg.me.FindPuzzle("MOLE").dlc = 0;
		Env.me.meta.SyncAchivements();
		Assert.Contains("ACH_FAREWELL", SteamUserStats.Achievements);
		Assert.Contains("ACH_ARM_1", SteamUserStats.Achievements);
		Assert.DoesNotContain("ACH_ARM_2", SteamUserStats.Achievements);
	});

	[Fact]
	public void Aspect_RangesRatiosFlags_RestartOnlyAcrossRanges() => Game.Isolated(() =>
	{
		var r = AspectRange.universal;
		var i169 = AspectRange.from_i169_to_1610;
		var i1610 = AspectRange.from_i1610_to_32;
		var i32 = AspectRange.from_i32_to_43;
		var i43 = AspectRange.from_i43_to_54;
		// width, height, range, ratio, flags: 16:10 only, 3:2 only, 3:2 or lower, camera adjust disabled
		foreach (var (w, h, range, ratio, flags) in new[] {
			(1920, 1080, r, AspectRatio.Aspect_16x9, "----"), (1366, 768, r, AspectRatio.Aspect_16x9, "----"),
			(1680, 1000, i169, AspectRatio.Aspect_Utall, "X--X"), (1920, 1200, i1610, AspectRatio.Aspect_16x10, "X--X"),
			(1550, 1000, i1610, AspectRatio.Aspect_Utall, "X--X"), (1500, 1000, i32, AspectRatio.Aspect_3x2, "-XXX"),
			(1400, 1000, i32, AspectRatio.Aspect_Utall, "-XXX"), (1024, 768, i43, AspectRatio.Aspect_4x3, "--XX"),
			(1300, 1000, i43, AspectRatio.Aspect_Utall, "--XX"), (1280, 1024, AspectRange.exact_54, AspectRatio.Aspect_5x4, "--XX"),
			(2560, 1080, r, AspectRatio.Aspect_Uwide, "----"), (1080, 1920, r, AspectRatio.Aspect_Utall, "----") })
		{
			// Each row sets the window and restarts App with it, then compares the range, the
			// resolved ratio and the flags.
			Screen.SetResolution(w, h, false, 60);
			App.Restart(true, new Resolution { width = w, height = h });
			// The flags read 16:10 only, 3:2 only, 3:2 or lower, camera adjust disabled; for
			// example 1500×1000 (1.5) lands in i32 as 3:2 with "-XXX".
			var seen = string.Concat(new[] { App.ASPECT_1610_ONLY, App.ASPECT_32_ONLY, App.ASPECT_32_OR_LOWER, App.ASPECT_DISABLE_CAM_ADJUST }
				.Select(f => f ? 'X' : '-'));
			Assert.Equal((range, ratio, flags), (App.current_aspect, App.ResolveAspectRatio(), seen));
		}

		// From a tall screen (universal): another ratio in the same range keeps going, another range with the same flags restarts.
		Assert.False(App.ShouldRestart(new Resolution { width = 2560, height = 1080 }));
		Assert.True(App.ShouldRestart(new Resolution { width = 1680, height = 1000 }));
	});

	/// <summary>
	/// Gives the texture name of a country bulb's badge, such as "open", "locked" or a puzzle's
	/// "_badge".
	/// </summary>
	static string Badge(string tag) =>
		Env.me.globe.BulbsRoot.Find(tag).GetComponentInChildren<CountryHandler>().badge_obj.GetComponent<ShineVFX>().main_tex.name;

	/// <summary>
	/// Gives the texture name on the first child of the named road.
	/// </summary>
	static string Road(string name) => Env.me.globe.RoadsRoot.Find(name).GetChild(0).GetComponent<RawImage>().texture.name;

	[Fact]
	public void Unlocks_BadgesRoadsAndCounters_FollowCompletions() => Game.Isolated(() =>
	{
		var folder = Folder((Save, """
			{"current":"TWINS","chapters":["I"],"puzzles":[{"puzzle_name":"TWINS","completed":1},
			{"puzzle_name":"ULITKA","completed":1},{"puzzle_name":"MASTER","completed":1}]}
			"""));
		var game = new Game("", folder);
		var counters = game.Do("wait 3; click Entry/Menu/btn_enter_lobby; wait 10; show Lobby/Globe/GlobeRoot/GlobeContainer/Bulbs");

		// MASTER is completed in the save, yet CMASTER shows "locked" until FISH is solved below.
		Assert.Equal("open", Badge("F1"));
		Assert.Equal("TWINS_badge", Badge("F2"));
		Assert.Equal("open", Badge("F4"));
		Assert.Equal("open", Badge("F5"));
		Assert.Equal("locked", Badge("CMASTER"));
		Assert.Equal("locked_spec", Badge("D1"));
		// A tag with no country resolves to Construction.
		Assert.Equal(MetaHandler.BadgeStatus.Construction, Env.me.meta.ResolveBadgeStatusForCountry("NOWHERE"));
		Assert.Equal("road_invite", Road("r_F1_F2"));
		Assert.Equal("road_complete", Road("r_F2_F3"));
		Assert.Equal("road_default", Road("r_F4_F5"));
		// Counters are a colored solved count over a total, as printed by the show command.
		Assert.Contains("<color=#FEB54F>1</color>/2", counters);
		Assert.Contains("<color=#FEB54F>0</color>/6", counters);

		Env.me.meta.CompletePuzzle("FISH", false);
		Assert.Equal("MASTER_badge", Badge("CMASTER"));
		Assert.Equal("road_complete", Road("r_F2_F4"));
		Assert.Equal("road_invite", Road("r_F4_F5"));
		// After FISH, CMASTER counts 4 of its 6 shards.
		Assert.Equal(4, Cfg.me.FindCountry("CMASTER").ShardsCollected());
		Assert.Equal(6, Cfg.me.FindCountry("CMASTER").ShardsTotal());
	});

	[Fact]
	public void Events_SameReactionTwiceThrows_NoneIsNeverDispatched() => Game.Isolated(() =>
	{
		var evts = new GameObject("Evts").AddComponent<Evts>();
		var seen = new List<object>();
		Action<object> reaction = seen.Add;
		evts.Register(Evt.btn_play_puzzle, reaction);
		// Registering the same reaction twice for one event throws.
		Assert.Throws<Exception>(() => evts.Register(Evt.btn_play_puzzle, reaction));
		evts.Register(Evt.none, reaction);

		// The reaction was registered for none as well, yet only "play" arrives.
		evts.Emmit(Evt.none, "none");
		evts.Emmit(Evt.btn_play_puzzle, "play");
		Assert.Equal(new object[] { "play" }, seen);

		// A second bus removes itself; the first stays the one reached.
		new GameObject("Evts").AddComponent<Evts>();
		Assert.Same(evts, Evts.me);
	});
}
