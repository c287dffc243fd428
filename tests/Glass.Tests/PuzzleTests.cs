/*
 * End-to-end tests that drive the running game through text command scripts passed to game.Do,
 * then check the outcome in live objects (Env.me, scene roots, audio sources) and in Steam
 * achievement state. The helpers parse the printed output of "show" (an indented tree) and "where"
 * (coordinate pairs) to find where a fragment sits and to work out the screen point of its place
 * in the picture, which Put then drags or clicks toward. Each test runs inside Game.Isolated;
 * tests about saving open a second, nested Isolated game on game.Folder to reload what the first
 * one wrote.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.Puzzle;
using Steamworks;
using UnityEngine;

namespace Glass.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters here because every test works
/// on the same static Env.me and scene.
/// </summary>
[Collection("game")]
public class PuzzleTests
{
    /// <summary>
    /// Wraps a command so both Shift keys are held around it, as the developer shortcuts need;
    /// Shifts ends with "; " and Unshift starts with "; ", so the command in between takes no
    /// separators of its own.
    /// </summary>
    const string Shifts = "hold LeftShift; hold RightShift; ";
    const string Unshift = "; release LeftShift; release RightShift";
    /// <summary>
    /// Each child of this path is a globe bulb named by its country key, such as F2 or CMASTER.
    /// </summary>
    const string Bulbs = "Lobby/Globe/GlobeRoot/GlobeContainer/Bulbs/";

    // A new game (or the one saved in folder) in the lobby; a new one passes the welcome intermission first.
    static Game Lobby(string folder = null)
    {
        var game = new Game("", folder);
        game.Do("wait 3; click Entry/Menu/btn_enter_lobby; wait " + (folder == null ? 26 : 8));
        return game;
    }

    /// <summary>
    /// With a country, it first runs "show" on that bulb, takes the second output line (the bulb's
    /// first child, trimmed of its indent) and clicks it to select the country before pressing
    /// play; without one, it plays whatever the lobby has selected.
    /// </summary>
    static void Play(Game game, string country = null) =>
        game.Do((country == null ? "" : "click " + Bulbs + country + "/" + game.Do("show " + Bulbs + country).Split('\n')[1].Trim() + "; wait 3; ")
            + "click Lobby/Info/btn_play_puzzle; wait 6");

    // The path `show` prints for a fragment on a needle; null when it is on none.
    static string OnNeedle(Game game, string name)
    {
        // Rebuilds each line's ancestor chain from its indent of two spaces per level: with lines
        // "PuzzleHandler", "  needle_left1", "    container", "      DISHES.1", the last has depth
        // 3 and yields Puzzle/PuzzleHandler/needle_left1/container/DISHES.1.
        var stack = new List<string>();
        foreach (var line in game.Do("show Puzzle/PuzzleHandler").Split('\n'))
        {
            int depth = (line.Length - line.TrimStart().Length) / 2;
            // Cuts the stack back to the line's depth; the Math.Min keeps RemoveRange in range
            // when the indent jumps deeper than the stack is long.
            stack.RemoveRange(Math.Min(depth, stack.Count), stack.Count - Math.Min(depth, stack.Count));
            stack.Add(line.Trim());
            // Requiring "container" among the ancestors means a fragment already stuck in the
            // picture, which sits elsewhere in the tree, gives null.
            if (line.Trim() == name && stack.Contains("container")) return "Puzzle/" + string.Join("/", stack);
        }
        return null;
    }

    /// <summary>
    /// Flattens every "x,y" pair printed by "where" into one array, so [0],[1] is the first point;
    /// for the Blank, [2..5] is read as its rectangle's min and max corners. Parsing is
    /// culture-invariant because the output uses '.' decimals.
    /// </summary>
    static float[] Where(Game game, string path) =>
        Regex.Matches(game.Do("where " + path), @"-?[\d.]+,-?[\d.]+").SelectMany(m => m.Value.Split(','))
            .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

    // Drags a fragment from where it is to its place, shifted by dx,dy: the picture (the Blank's rectangle)
    // is cut as the content cuts it, two rows of frags/2 cells, fragment n in cell n-1 from the bottom left.
    // With how "click" it is picked up by a click and the mouse moved there; returns that screen point.
    static string Put(Game game, string name, float dx = 0, float dy = 0, string how = "drag")
    {
        var path = OnNeedle(game, name);
        for (int i = 0; path == null && i < 3; i++) // its needle is still closing a gap
        {
            game.Do("wait 1");
            path = OnNeedle(game, name);
        }
        var at = Where(game, path);
        // "DISHES.3" gives the puzzle "DISHES" and cell index n = 2.
        var puzzle = name.Split('.')[0];
        var pic = Where(game, "Puzzle/PuzzleHandler/" + puzzle + "(Clone)/Blanks/Blank");
        int cols = Cfg.me.FindPuzzle(puzzle).frags_count / 2, n = int.Parse(name.Split('.')[1]) - 1;
        // Example: with 4 fragments, cols = 2; for n = 2, column 0 and row 1 give x at a quarter
        // of the width and y at three quarters of the height, so the centre of the upper-left
        // cell, since rows count up from the bottom.
        float x = pic[2] + (n % cols + 0.5f) * (pic[4] - pic[2]) / cols + dx, y = pic[3] + (n / cols + 0.5f) * (pic[5] - pic[3]) / 2 + dy;
        var to = FormattableString.Invariant($"{x} {y}");
        // A drag takes an offset from the fragment's current point, while the click mode moves the
        // mouse to the absolute target after the pickup; both are formatted invariantly so the
        // script reads '.' decimals.
        game.Do(how == "drag" ? FormattableString.Invariant($"drag {path} {x - at[0]} {y - at[1]}") : $"click {path}; wait 0.5; mouse {to}");
        return to;
    }

    static FragmentHandler Frag(string name) => Env.me.puzzle.FindFragment(name);

    /// <summary>
    /// Returns the text between the first pair of double quotes in the "show" output, so it throws
    /// when the output holds no quote.
    /// </summary>
    static string Text(Game game, string path) => game.Do("show " + path).Split('"')[1];

    static Transform Obj(string path)
    {
        var names = path.Split('/', 2);
        // Sorting by !activeSelf puts active roots first, because false orders before true, so an
        // active root wins over an inactive one with the same name; First throws when no root has
        // that name.
        var root = Engine.SceneRoots().Where(g => g.name == names[0]).OrderBy(g => !g.activeSelf).First().transform;
        return names.Length == 1 ? root : root.Find(names[1]);
    }

    /// <summary>
    /// A missing child gives false, but a missing root still throws inside Obj.
    /// </summary>
    static bool Active(string path) => Obj(path) != null && Obj(path).gameObject.activeInHierarchy;

    static bool Playing(string path) => Obj(path).GetComponent<AudioSource>().isPlaying;

    static List<string> Children(Transform t) => Enumerable.Range(0, t.childCount).Select(i => t.GetChild(i).name).ToList();

    [Fact]
    public void Play_SpawnsAndDealsFragments_FadesIn_PlaysTheTheme() => Game.Isolated(() =>
    {
        var game = Lobby();
        game.Do("click Lobby/Info/btn_play_puzzle; wait 1");
        Assert.True(Active("Lobby") && Env.me.ux.black_fader_image.color.a > 0.5f);
        Assert.True(Playing("Music/Day"));
        game.Do("wait 5");
        Assert.False(Active("Lobby") || Active("BlackFader") || Playing("Music/Lobby"));
        Assert.Equal(0, Env.me.ux.black_fader_image.color.a);
        // The flag is private, so reflection reads it straight from the live PuzzleHandler.
        Assert.True((bool)typeof(PuzzleHandler).GetField("_puzzle_active", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Env.me.puzzle));
        var dealt = Env.me.puzzle.needles.Select(n => Children(n.container)).ToList();
        // Each needle must hold exactly one dealt fragment.
        Assert.All(dealt, names => Assert.Single(names));
        Assert.Equal(new[] { "DISHES.1", "DISHES.2", "DISHES.3", "DISHES.4" }, dealt.SelectMany(d => d).OrderBy(s => s));
        var shown = game.Do("show Puzzle/PuzzleHandler/needle_left1/container");
        var name = dealt[0][0];
        Assert.Contains(name + "_outline", shown);
        Assert.Contains(name + "_handle", shown);
        Assert.Contains("FragmentGlow(Clone)", shown);
        var turn = Frag(name).transform.rotation;
        game.Do("wait 1");
        // Over one second, an untouched fragment must turn by between 2 and 5 degrees.
        Assert.InRange(Quaternion.Angle(turn, Frag(name).transform.rotation), 2f, 5f);
        Assert.Equal("0/4", Text(game, "Puzzle/UI/Stand/ProgressCount"));
    });

    [Fact]
    public void Fragments_StickInPlace_FlyBackElsewhere_ClickToDrag_TimeCountsOnlyInPlay() => Game.Isolated(() =>
    {
        var game = Lobby();
        Play(game);
        var card = Env.me.puzzle.SpawnedPuzzle();
        var path = OnNeedle(game, "DISHES.1");
        var home = Frag("DISHES.1").transform.position;
        // Dropping 150 units right of the place must miss: the error sound plays and, after two
        // seconds, the fragment is back on the same needle within 0.01 of where it started.
        Put(game, "DISHES.1", 150, 0);
        Assert.True(Playing("Sounds/glass_error"));
        game.Do("wait 2");
        Assert.Equal(path, OnNeedle(game, "DISHES.1"));
        Assert.True(Vector3.Distance(home, Frag("DISHES.1").transform.position) < 0.01f);
        // After a miss alone, the assertion expects no time to be invested yet.
        Assert.Equal(0f, card.invested_current[Diff.Normal]);

        Put(game, "DISHES.1");
        Assert.True(Playing("Sounds/glass_stick"));
        game.Do("wait 2");
        Assert.Null(OnNeedle(game, "DISHES.1"));
        Assert.Equal("1/4", Text(game, "Puzzle/UI/Stand/ProgressCount"));
        Assert.Equal(new[] { "DISHES.1" }, card.last_sticked[Diff.Normal]);
        // About the two seconds just waited, with a margin of half a second either way.
        Assert.InRange(card.invested_current[Diff.Normal], 1.5f, 2.5f);

        // Time stops while the escape panel or the options are open.
        float time = card.invested_current[Diff.Normal];
        game.Do("key Escape; wait 3");
        Assert.True(Active("EscapePanel"));
        game.Do("click EscapePanel/btn_show_options; wait 3");
        Assert.True(Active("Options"));
        // Three seconds with the escape panel open plus three with the options open must leave the
        // invested time unchanged; only after closing them may it grow.
        Assert.Equal(time, card.invested_current[Diff.Normal]);
        game.Do("key Escape; wait 1");
        Assert.True(card.invested_current[Diff.Normal] > time);

        // Click-to-drag: a click picks it up, it follows the mouse; a left click drops it, right or middle sends it back.
        foreach (var button in new[] { 1, 2 })
        {
            path = OnNeedle(game, "DISHES.2");
            Put(game, "DISHES.2", 0, 0, "click");
            Assert.Equal(Frag("DISHES.2"), Env.me.puzzle.dragging);
            game.Do("button " + button + "; wait 2");
            Assert.Null(Env.me.puzzle.dragging);
            Assert.Equal(path, OnNeedle(game, "DISHES.2"));
        }
        Put(game, "DISHES.2", 0, 0, "click");
        game.Do("button 0; wait 2");
        Assert.Null(OnNeedle(game, "DISHES.2"));
        Assert.Equal("2/4", Text(game, "Puzzle/UI/Stand/ProgressCount"));
    });

    [Fact]
    public void Nightmare_TurnsTheDraggedFragment_ToggleDiffKeepsEachOwnProgress() => Game.Isolated(() =>
    {
        var game = Lobby();
        Play(game);
        Put(game, "DISHES.1");
        // The difficulty button carries the current difficulty, so clicking the Normal one
        // switches to Nightmare, which has its own progress, and DISHES.1 shows up on a needle
        // again.
        game.Do("click Puzzle/UI/Title/btn_diff_normal; wait 1");
        Assert.Equal("Nightmare", Text(game, "Puzzle/UI/Title/Caption"));
        Assert.Equal("0/4", Text(game, "Puzzle/UI/Stand/ProgressCount"));
        Assert.NotNull(OnNeedle(game, "DISHES.1"));

        var to = Put(game, "DISHES.2", 0, 0, "click");
        var f = Frag("DISHES.2");
        // The z angle is read in 30-degree steps, twelve per turn.
        int step = (int)Math.Round(f.transform.eulerAngles.z / 30) % 12, was = step;
        // The signed step change is folded into -6..5 across the wrap: from 11 to 0 gives
        // (0-11+18)%12-6 = 1, and from 0 to 11 gives (29)%12-6 = -1.
        int Turned() { int now = (int)Math.Round(f.transform.eulerAngles.z / 30) % 12, d = (now - was + 18) % 12 - 6; was = now; return d; }
        game.Do("key D");
        Assert.Equal(1, Turned());
        game.Do("key A");
        Assert.Equal(-1, Turned());
        // Holding A for 0.45 s must turn it back by three to five steps.
        game.Do("hold A; wait 0.45; release A");
        Assert.InRange(Turned(), -5, -3);
        // Scrolling up turns it back one step; the mouse is then put back on the target point.
        game.Do("scroll Puzzle/UI/Frame 1; mouse " + to);
        Assert.Equal(-1, Turned());
        // Before the options change, a right click while holding must turn the fragment one step
        // forward.
        game.Do("button 1");
        Assert.Equal(1, Turned());
        // Step 0 is the upright angle, at which the drop would stick; one more D makes it wrong,
        // so the left-button drop must send it back to a needle.
        if (was == 0) game.Do("key D");
        game.Do("button 0; wait 2");
        Assert.NotNull(OnNeedle(game, "DISHES.2"));

        // After the inversed and exclusive rotation options are toggled, D must turn it backwards,
        // and a right click then returns it to its needle.
        game.Do("key Escape; click EscapePanel/btn_show_options; click Options/tg_inversed_rotation; click Options/tg_exclusive_rotation; key Escape");
        Put(game, "DISHES.2", 0, 0, "click");
        was = (int)Math.Round(f.transform.eulerAngles.z / 30) % 12;
        game.Do("key D");
        Assert.Equal(-1, Turned());
        game.Do("button 1; wait 2");
        Assert.NotNull(OnNeedle(game, "DISHES.2"));
        Put(game, "DISHES.2", 0, 0, "click");
        // Presses D until the angle is upright, at most twelve times, so the drop sticks.
        for (int i = 0; i < 12 && (int)Math.Round(f.transform.eulerAngles.z / 30) % 12 != 0; i++) game.Do("key D");
        game.Do("button 0; wait 2");
        Assert.Null(OnNeedle(game, "DISHES.2"));
        Assert.Equal(new[] { "DISHES.2" }, Env.me.puzzle.SpawnedPuzzle().last_sticked[Diff.Nightmare]);

        // Switching back to Normal restores its own state: one placed, and DISHES.1 off the
        // needles.
        game.Do("click Puzzle/UI/Title/btn_diff_nightmare; wait 1");
        Assert.Equal("1/4", Text(game, "Puzzle/UI/Stand/ProgressCount"));
        Assert.Null(OnNeedle(game, "DISHES.1"));
        Assert.NotNull(OnNeedle(game, "DISHES.2"));
    });

    // The screen heights of the fragments on a needle, by name.
    static Dictionary<string, float> Strip(Game game, string needle) =>
        Children(Obj("Puzzle/PuzzleHandler/" + needle + "/container")).ToDictionary(n => n, n => Where(game, "Puzzle/PuzzleHandler/" + needle + "/container/" + n)[1]);

    [Fact]
    public void Needles_ScrollWithTheOpposite_WrapDriftTurnWheels_CloseGaps() => Game.Isolated(() =>
    {
        var game = Lobby();
        // Runs the both-Shift P shortcut twice, with the F2 bulb chosen in between, before F4 is
        // played.
        game.Do(Shifts + "key P; wait 5; click " + Bulbs + "F2/GlobeBulb(Clone); wait 3; key P; wait 5" + Unshift);
        Play(game, "F4");
        Assert.All(Env.me.puzzle.needles, n => Assert.Equal(3, n.container.childCount));
        Assert.Equal(new[] { "FISH.1", "FISH.2" }, Env.me.puzzle.needles.Take(2).Select(n => Children(n.container)[0])); // anchored ones first
        float Y(string needle) => Where(game, "Puzzle/PuzzleHandler/" + needle + "/container")[1];
        float left = Y("needle_left1"), right = Y("needle_right1");
        var strip = Strip(game, "needle_left1");
        var corner = Obj("Puzzle/PuzzleHandler/needle_left1/corner_bottom").rotation;
        // Dragging one needle up must move the opposite one down, turn its corner wheel by more
        // than 10 degrees, and wrap at least one fragment lower than it was.
        game.Do("drag Puzzle/PuzzleHandler/needle_left1 0 300");
        Assert.True(Y("needle_left1") > left + 100 && Y("needle_right1") < right - 100);
        Assert.True(Quaternion.Angle(corner, Obj("Puzzle/PuzzleHandler/needle_left1/corner_bottom").rotation) > 10);
        Assert.Contains(Strip(game, "needle_left1"), p => p.Value < strip[p.Key]);
        left = Y("needle_left1");
        // With no further input, the needle must keep drifting upward by more than 100 in one
        // second.
        game.Do("wait 1");
        Assert.True(Y("needle_left1") > left + 100);

        left = Y("needle_left2");
        game.Do("scroll Puzzle/PuzzleHandler/needle_left2 1; wait 1");
        Assert.True(Y("needle_left2") > left + 50);

        right = Y("needle_right1");
        var path = OnNeedle(game, Children(Obj("Puzzle/PuzzleHandler/needle_right1/container"))[0]);
        // A vertical drag on a fragment must scroll its needle rather than pick it up: the
        // fragment keeps its path and nothing is dragged.
        game.Do("drag " + path + " 0 200");
        Assert.True(Y("needle_right1") > right + 50);
        Assert.Equal(path, OnNeedle(game, path.Split('/').Last()));
        Assert.Null(Env.me.puzzle.dragging);

        strip = Strip(game, "needle_right2");
        // Takes the middle fragment of the three by height, so that placing it leaves a gap
        // between the other two.
        var middle = strip.OrderBy(p => p.Value).ElementAt(1).Key;
        Put(game, middle);
        game.Do("wait 2");
        var left2 = Strip(game, "needle_right2").Values.ToList();
        // Once the gap closes, the two left must be half the old span apart: heights 100, 300 and
        // 500 give an expected spacing of 200, within 1.
        Assert.Equal((strip.Values.Max() - strip.Values.Min()) / 2, Math.Abs(left2[0] - left2[1]), 1f);
    });

    [Fact]
    public void Complete_ShowsBlocksAndTime_Achievements_Saved_ABetterTimeLaterIsARecord() => Game.Isolated(() =>
    {
        var game = Lobby();
        Play(game);
        Put(game, "DISHES.1");
        game.Do("click Puzzle/UI/Title/btn_toggle_timer; wait 5");
        // The timer is off until clicked here, five seconds after DISHES.1 is placed, so it must
        // read 4 to 6 seconds; clicking again hides it and the label goes back to "Time".
        Assert.Matches("00:0[4-6]", Text(game, "Puzzle/UI/Title/Time"));
        game.Do("click Puzzle/UI/Title/btn_toggle_timer; wait 5");
        Assert.Equal("Time", Text(game, "Puzzle/UI/Title/Time"));
        Put(game, "DISHES.2");
        Put(game, "DISHES.3");
        Put(game, "DISHES.4");
        // The puzzle's own achievement arrives when the last fragment is placed, and ACH_F1 only
        // after the four-second wait.
        Assert.Contains("ACH_DISHES", SteamUserStats.Achievements);
        Assert.DoesNotContain("ACH_F1", SteamUserStats.Achievements);
        Assert.True(Playing("Sounds/puzzle_complete"));
        game.Do("wait 4");
        Assert.Contains("ACH_F1", SteamUserStats.Achievements);
        var shown = game.Do("show Puzzle/UI");
        Assert.Contains("Name \"Dishes \"", shown);
        Assert.Contains("Desc \"\"A table laid for guests who never came.\"\"", shown);
        Assert.Matches("00:1[01]", Text(game, "Puzzle/UI/Title/Time"));
        Assert.Equal(Text(game, "Puzzle/UI/Title/Time"), Text(game, "Puzzle/UI/Title/NormalRecord"));
        // On a first completion the record equals the time and the record panel stays hidden.
        Assert.False(Active("Puzzle/UI/Record"));
        game.Do("click Puzzle/UI/CompleteName/btn_hide_description; wait 1");
        Assert.False(Active("Puzzle/UI/CompleteName"));
        game.Do("click Puzzle/UI/btn_complete_from_puzzle; wait 8");
        Assert.True(Active("Lobby"));

        Play(game);
        foreach (var n in new[] { 1, 2, 3, 4 }) Put(game, "DISHES." + n);
        game.Do("wait 3");
        // A quick second run must beat the first, show the record panel and raise the completion
        // count to 2.
        Assert.Matches("New record - 00:0[0-2]", Text(game, "Puzzle/UI/Record/NewRecord"));
        Assert.True(Active("Puzzle/UI/Record"));
        Assert.Equal(2, Env.me.meta.FindPuzzleByName("DISHES").completed);

        // Zoom: the finished picture with its record time; difficulty and record buttons do nothing.
        game.Do("click Puzzle/UI/CompleteName/btn_complete_from_puzzle; wait 8");
        Play(game);
        game.Do("key Escape; click Puzzle/UI/btn_quit_from_puzzle; wait 8; click Lobby/Info/btn_zoom_puzzle; wait 6");
        Assert.Equal("4/4", Text(game, "Puzzle/UI/Stand/ProgressCount"));
        Assert.All(Env.me.puzzle.needles, n => Assert.Equal(0, n.container.childCount));
        Assert.Equal(Text(game, "Puzzle/UI/Title/NormalRecord"), Text(game, "Puzzle/UI/Title/Time"));
        // In zoom mode, neither the difficulty button nor the timer button changes the caption or
        // the time shown.
        game.Do("click Puzzle/UI/Title/btn_diff_normal; click Puzzle/UI/Title/btn_toggle_timer; wait 2");
        Assert.Equal("Normal", Text(game, "Puzzle/UI/Title/Caption"));
        Assert.Equal(Text(game, "Puzzle/UI/Title/NormalRecord"), Text(game, "Puzzle/UI/Title/Time"));
        Assert.Equal(2, Env.me.meta.FindPuzzleByName("DISHES").completed);
        // A fresh game on the same folder must load the count of 2 and a Normal record of 0 to 2
        // seconds.
        Game.Isolated(folder =>
        {
            new Game("", folder).Do("wait 3");
            var card = Env.me.meta.FindPuzzleByName("DISHES");
            Assert.Equal(2, card.completed);
            Assert.InRange(card.record_sec[Diff.Normal], 0, 2);
        }, game.Folder);
    });

    [Fact]
    public void BackToLobby_QuitKeepsProgressInTheSave_TwinsChapterIII_CardRoadsAndWaypoints() => Game.Isolated(() =>
    {
        var game = Lobby();
        game.Do(Shifts + "key P; wait 5" + Unshift);
        Play(game, "F2");
        // TWINS.1 is anchored: it starts on needle_left1, carries Anchor.1, and the matching
        // anchor in the picture stays shown until the fragment is placed.
        Assert.Equal("needle_left1", Frag("TWINS.1").transform.parent.parent.name);
        Assert.Contains("Anchor.1", Children(Frag("TWINS.1").transform));
        Assert.True(Active("Puzzle/PuzzleHandler/TWINS(Clone)/Anchors/Anchor.1"));
        Put(game, "TWINS.1");
        Assert.False(Active("Puzzle/PuzzleHandler/TWINS(Clone)/Anchors/Anchor.1"));
        game.Do("key Escape; click Puzzle/UI/btn_quit_from_puzzle; wait 8");
        Assert.True(Active("Lobby"));
        // The F2 bulb must show one of four placed after quitting mid-puzzle.
        Assert.Contains("1</color>/4", game.Do("show " + Bulbs + "F2"));
        Game.Isolated(folder =>
        {
            var game = Lobby(folder);
            Play(game, "F2");
            Assert.Equal("1/4", Text(game, "Puzzle/UI/Stand/ProgressCount"));
            Assert.Null(OnNeedle(game, "TWINS.1"));
            // This image is fetched before the puzzle is completed and checked again afterwards,
            // so its texture must change on the same object.
            var road = Obj("Lobby/Globe/GlobeRoot/GlobeContainer/Roads/r_F2_F4").GetChild(0).GetComponent<UnityEngine.UI.RawImage>();
            Assert.Equal("road_default", road.texture.name);
            foreach (var n in new[] { 2, 3, 4 }) Put(game, "TWINS." + n);
            game.Do("wait 8; click Puzzle/UI/CompleteName/btn_complete_from_puzzle; wait 5");
            Assert.Equal("III", Text(game, "Intermission/Text/Chapter"));
            Assert.Contains("III", Env.me.meta.State().chapters);
            game.Do("wait 22");
            // After the chapter III intermission, the lobby must hold two puzzle cards, and the
            // roads and bulbs must show F2 completed, with F3 and F4 opened up.
            Assert.Equal(2, Children(Obj("Lobby/Ribbon/Cards")).Count(n => n == "PuzzleCard(Clone)"));
            Assert.Equal("road_invite", road.texture.name);
            Assert.Contains("Completed", game.Do("show " + Bulbs + "F2"));
            Assert.Contains("Invite", game.Do("show " + Bulbs + "F3"));
            Assert.Contains("Invite", game.Do("show " + Bulbs + "F4"));
        }, game.Folder);
    });

    [Fact]
    public void Replay_DealsTheFragmentsAtTheSamePlacesEachTime() => Game.Isolated(() =>
    {
        var game = Lobby();
        var dealt = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            Play(game);
            // Records each dealt fragment's first coordinate pair, sorted, so the order of needles
            // and children does not matter; all three runs must give the same string.
            dealt.Add(string.Join(" ", Env.me.puzzle.needles.SelectMany(n => Children(n.container)
                .Select(f => string.Join(",", Where(game, $"Puzzle/PuzzleHandler/{n.name}/container/{f}").Take(2)))).OrderBy(p => p)));
            game.Do("key Escape; click Puzzle/UI/btn_quit_from_puzzle; wait 8");
        }
        Assert.Single(dealt.Distinct());
    });

    [Fact]
    public void Shards_MasterSpawnsWhatWasCollected_LastPuzzlePlaysTheFinaleThenCredits() => Game.Isolated(() =>
    {
        var game = Lobby();
        game.Do(Shifts + "key P; wait 5; click " + Bulbs + "F2/GlobeBulb(Clone); wait 3; key P; wait 5" + Unshift);
        // The master bulb counts collected shards; finishing F4 must raise it from 0 to 4 of 6.
        Assert.Contains("0</color>/6", game.Do("show " + Bulbs + "CMASTER"));
        Play(game, "F4");
        game.Do(Shifts + "key P" + Unshift + "; wait 8; click Puzzle/UI/CompleteName/btn_complete_from_puzzle; wait 10");
        Assert.Contains("4</color>/6", game.Do("show " + Bulbs + "CMASTER"));
        Assert.Contains("Invite", game.Do("show " + Bulbs + "CMASTER"));
        Play(game, "CMASTER");
        // Only the collected shards are dealt, and progress counts out of those four rather than
        // six.
        Assert.Equal(new[] { "MASTER.1", "MASTER.2", "MASTER.5", "MASTER.6" },
            Env.me.puzzle.needles.SelectMany(n => Children(n.container)).OrderBy(n => n));
        Assert.Equal("0/4", Text(game, "Puzzle/UI/Stand/ProgressCount"));

        // Quits, then completes F3 and F5 with the shortcut to collect the last two shards.
        game.Do("key Escape; click Puzzle/UI/btn_quit_from_puzzle; wait 8; click " + Bulbs + "F3/GlobeBulb(Clone); wait 3; "
            + Shifts + "key P; wait 5; click " + Bulbs + "F5/GlobeBulb(Clone); wait 3; key P; wait 5" + Unshift);
        Assert.Equal(6, Env.me.meta.FindPuzzleByName("MASTER").collected);
        Assert.Contains("6</color>/6", game.Do("show " + Bulbs + "CMASTER"));
        Play(game, "CMASTER");
        foreach (var n in new[] { 1, 2, 3, 4, 5, 6 }) Put(game, "MASTER." + n);
        game.Do("wait 8; click Puzzle/UI/CompleteName/btn_complete_from_puzzle; wait 5");
        Assert.Equal("IX", Text(game, "Intermission/Text/Chapter"));
        // After 32 more seconds the intermission must still be on chapter IX with an empty
        // caption, and after 12 more the credits must play to the entry music.
        game.Do("wait 32");
        Assert.True(Active("Intermission"));
        Assert.Equal("IX", Text(game, "Intermission/Text/Chapter"));
        Assert.Equal("", Text(game, "Intermission/Text/Caption")); // the thanks, not "The Master" again
        Assert.Contains("ACH_FAREWELL", SteamUserStats.Achievements);
        game.Do("wait 12");
        Assert.True(Active("Credits"));
        Assert.True(Playing("Music/Entry"));
    });

    [Fact]
    public void DeveloperShortcuts_BothShifts_P_AL_W() => Game.Isolated(() =>
    {
        var game = Lobby();
        // In the lobby the shortcut completes the selected puzzle; inside a puzzle it fills the
        // progress to 4/4 and completes that puzzle.
        game.Do(Shifts + "key P; wait 5" + Unshift);
        Assert.Equal(1, Env.me.meta.FindPuzzleByName("DISHES").completed);
        Play(game, "F2");
        game.Do(Shifts + "key P; wait 1" + Unshift);
        Assert.Equal("4/4", Text(game, "Puzzle/UI/Stand/ProgressCount"));
        Assert.Equal(1, Env.me.meta.FindPuzzleByName("TWINS").completed);
        // Both Shifts with A held and L pressed must complete every puzzle.
        game.Do(Shifts + "hold A; key L; release A" + Unshift);
        Assert.All(Env.me.meta.GetPuzzles(), c => Assert.True(c.completed > 0, c.puzzle_name));
        // Both Shifts with W must reset: the restart call appears in the output, the game is back
        // at Entry with every count at 0, and a reload from the folder must find the reset saved.
        game.Do(Shifts + "key W; wait 3" + Unshift);
        Assert.Contains("App.Restart(", game.Output);
        Assert.True(Active("Entry"));
        Assert.All(Env.me.meta.GetPuzzles(), c => Assert.Equal(0, c.completed));
        Game.Isolated(folder =>
        {
            new Game("", folder).Do("wait 3");
            Assert.All(Env.me.meta.GetPuzzles(), c => Assert.Equal(0, c.completed));
        }, game.Folder);
    });
}
