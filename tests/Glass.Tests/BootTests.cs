/*
 * Boots the game with command-line options for screen size, language, shader level and memory, and
 * checks what each boot chooses: App's aspect range and flags, the locale, the black bars, the
 * unsupported message, and whether puzzle assets are loaded up front. Persistence tests boot a
 * second Game in a nested Isolated call on the first game's folder. That second boot sees the
 * first one's settings and save files but none of its statics. Printed "show" trees are matched as
 * text, with carriage returns removed before comparing exact layouts.
 */
using System.Reflection;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Puzzle;
using PELTALIN.Glass.UX;
using UnityEngine;

namespace Glass.Tests;

[Collection("game")]
public class BootTests
{
    [Fact]
    public void Boot_16x10_PicksItsRange_LoadsIllusions_ReachesEntry() => Game.Isolated(() =>
    {
        // 1920x1200 is 16:10, which the test expects to fall in the 16:10-to-3:2 range, with only
        // the 16:10 flag set.
        var game = new Game("--screen 1920x1200");
        var output = game.Do("wait 8; show Entry");

        Assert.Equal(AspectRange.from_i1610_to_32, App.current_aspect);
        Assert.True(App.ASPECT_1610_ONLY);
        Assert.False(App.ASPECT_32_OR_LOWER);
        Assert.Contains("Caption \"Begin\"", output);
        Assert.Contains("App.InitLogging()", game.File("log.txt"));
        Assert.True(File.Exists(Path.Combine(game.Folder, "settings.txt")));
        // A first boot already writes the settings file and a save under Saves, before any
        // progress is made.
        Assert.True(File.Exists(Path.Combine(game.Folder, "Saves", "76561198000000001I1.sav")));
    });

    [Fact]
    public void SecondBoot_LoadsTheSave() => Game.Isolated(() =>
    {
        var first = new Game();
        first.Do("wait 3");
        // The nested run loads the assemblies afresh, so Env and App are rebuilt from nothing.
        // Only the folder, passed in as an argument rather than captured, ties it to the first
        // boot.
        Game.Isolated(folder =>
        {
            var second = new Game("", folder);
            second.Do("wait 3");
            Assert.Contains("Env.LoadGameFromSave(", second.Output);
        }, first.Folder);
    });

    [Fact]
    public void Boot_5x4_French_PicksTheRangeBarsAndLocale() => Game.Isolated(() =>
    {
        // 1280x1024 is exactly 5:4, so the test expects the vertical bars only and the lowest
        // aspect flag.
        var game = new Game("--screen 1280x1024 --language french");
        var output = game.Do("wait 8; show BlackBars; show Entry/Menu");

        Assert.Equal(AspectRange.exact_54, App.current_aspect);
        Assert.True(App.ASPECT_32_OR_LOWER);
        Assert.False(App.ASPECT_1610_ONLY);
        // Removing carriage returns lets the expected layout, an indented Vertical child right
        // under BlackBars, match whatever line endings the output uses.
        Assert.Contains("BlackBars\n  Vertical\n", output.Replace("\r", ""));
        Assert.DoesNotContain("Horizontal", output);
        Assert.Equal("fr", Localization.me.CurrentLocale());
        Assert.Contains("Caption \"Begin\"", output); // fr falls back to the English text
    });

    [Fact]
    public void Boot_LowShaderLevel_ShowsUnsupported_LoadsNothing() => Game.Isolated(() =>
    {
        var game = new Game("--shader-level 20");
        var output = game.Do("wait 3; show");

        // The whole printed tree is compared, so the App node with its unsupported message must be
        // the only thing shown. Env.me staying null confirms that no game environment was built.
        Assert.Equal("App\n  unsupported_msg \"unsupported\"\n", output.Replace("\r", ""));
        Assert.Null(Env.me);
        Assert.Contains("Failed to initialize video", game.File("log.txt"));
    });

    [Fact]
    public void Boot_LowMemory_LoadsAssetsOnDemand_PlaysAPuzzle() => Game.Isolated(() =>
    {
        var game = new Game("--memory 400");
        var entry = game.Do("wait 3; show Entry/Menu");
        // With a memory of 400, App.AsyncAssets() reports true, and every puzzle config must still
        // have null assets after the boot.
        Assert.True(App.AsyncAssets());
        Assert.Contains("Caption \"Begin\"", entry);
        Assert.All(Cfg.me.puzzles_cfg, p => Assert.Null(p.assets)); // nothing preloaded

        game.Do("click Entry/Menu/btn_enter_lobby; wait 30; click Lobby/Info/btn_play_puzzle; wait 6");
        var frag = Env.me.puzzle.GetComponentsInChildren<FragmentHandler>()[0].transform;
        // The fragment's target lives in a private field, read by reflection. The drag offset is
        // the difference between the target and the fragment's current position, both in the
        // puzzle camera's screen space, so the drop lands on the target.
        var place = (Vector3)typeof(FragmentHandler).GetField("_completedWorldPosition", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(frag.GetComponent<FragmentHandler>());
        var d = Scenes.PuzzleCamera.WorldToScreenPoint(place) - Scenes.PuzzleCamera.WorldToScreenPoint(frag.position);
        var output = game.Do($"drag Puzzle/PuzzleHandler/{frag.parent.parent.name}/container/{frag.name} {d.x} {d.y}; wait 2; show Puzzle/UI/Stand");

        // One fragment placed out of the puzzle's four gives the progress text 1/4.
        Assert.Contains("ProgressCount \"1/4\"", output);
        Assert.DoesNotContain("EXCEPTION", game.Output);
    });

    [Fact]
    public void LowMemory_CompletedCardIsBuiltAndToggled_TheCompletionIsSaved() => Game.Isolated(() =>
    {
        var game = new Game("--memory 256");
        // Holding both Shift keys while pressing P is the shortcut these tests use to finish the
        // open puzzle without placing fragments. The completion button then returns to the lobby
        // with one card.
        game.Do("wait 3; click Entry/Menu/btn_enter_lobby; wait 26; click Lobby/Info/btn_play_puzzle; wait 6; hold LeftShift; hold RightShift; key P; "
            + "release LeftShift; release RightShift; wait 8; click Puzzle/UI/CompleteName/btn_complete_from_puzzle; wait 30; click Lobby/Info/btn_toggle_description; wait 1");

        Assert.Equal(1, Env.me.lobby.ribbon.container.childCount);
        Assert.DoesNotContain("EXCEPTION", game.Output);
        // The second boot on the same folder checks that the completion was saved. DISHES must
        // report completed 1, and its card must open with the glass clock, which the description
        // toggle swaps for the blank one.
        Game.Isolated(folder =>
        {
            var again = new Game("--memory 256", folder);
            again.Do("wait 3; click Entry/Menu/btn_enter_lobby; wait 8; click Lobby/Ribbon/Cards/PuzzleCard(Clone); wait 3");
            Assert.Equal(1, Env.me.meta.FindPuzzleByName("DISHES").completed);
            Assert.True(Env.me.lobby.clock_glass.gameObject.activeSelf);
            again.Do("click Lobby/Info/btn_toggle_description; wait 1");
            Assert.True(Env.me.lobby.clock_blank.gameObject.activeSelf);
            Assert.DoesNotContain("EXCEPTION", again.Output);
        }, game.Folder);
    });
}
