/*
 * Runs the game through command strings and samples transforms to check tweened effects: a menu
 * button's press pulse, a globe waypoint scaling up as it gains focus while the previous one
 * shrinks, and the corner wheels that turn when a puzzle needle scrolls.
 */
using PELTALIN.Glass.Globals;
using UnityEngine;

namespace Glass.Tests;

[Collection("game")]
public class VfxTests
{
    /// <summary>
    /// This path prefix reaches the lobby globe's bulbs in click commands.
    /// </summary>
    const string Bulbs = "Lobby/Globe/GlobeRoot/GlobeContainer/Bulbs/";

    [Fact]
    public void ButtonPress_PulsesAndRestoresItsScale() => Game.Isolated(() =>
    {
        var game = new Game();
        game.Do("wait 3");
        var button = Env.me.ux.entry_screen.transform.Find("Menu/btn_show_options");
        float max = 0;
        // The peak is sampled every update because the pulse has ended by the time wait 1 returns.
        Env.me.OnUpdate += () => max = Mathf.Max(max, button.localScale.x);
        game.Do("click Entry/Menu/btn_show_options; wait 1");

        Assert.InRange(max, 1.03f, 1.04f); // pressed: 1.033 times the hover it has reached
        // After the pulse the scale is back to 1, to four decimals.
        Assert.Equal(1f, button.localScale.x, 4);
    });

    [Fact]
    public void FocusedWaypoint_TweensToSelect() => Game.Isolated(() =>
    {
        var game = new Game();
        game.Do("wait 3; click Entry/Menu/btn_enter_lobby; wait 30");
        var body = Env.me.ux.lobby_screen.transform.Find("Globe/GlobeRoot/GlobeContainer/Bulbs/F2/GlobeBulb(Clone)/Root/Body");
        var start = Env.me.ux.lobby_screen.transform.Find("Globe/GlobeRoot/GlobeContainer/Bulbs/F1/GlobeBulbBig(Clone)/Root/Body");
        // On entering the lobby, the big F1 bulb is the focused one at 1.2.
        Assert.Equal(1.2f, start.localScale.x, 4);

        game.Do("click " + Bulbs + "F2/GlobeBulb(Clone)");
        // Right after the click F2 sits strictly between 1 and 1.2, so it tweens rather than
        // jumping.
        Assert.InRange(body.localScale.x, 1.001f, 1.199f);
        game.Do("wait 1");
        Assert.Equal(1.2f, body.localScale.x, 4);
        Assert.Equal(1f, start.localScale.x, 4);
    });

    [Fact]
    public void NeedleScroll_TurnsItsCornerWheels() => Game.Isolated(() =>
    {
        var game = new Game();
        // Every puzzle solved by the developer shortcut, then the six-fragment MASTER: two fragments overfill a needle, so it scrolls.
        game.Do("wait 3; click Entry/Menu/btn_enter_lobby; wait 30; hold RightShift; hold LeftShift; hold A; key L; release A; release LeftShift; release RightShift");
        // This opens the MASTER bulb and plays its puzzle.
        game.Do("click " + Bulbs + "CMASTER/GlobeBulbMaster(Clone); wait 5; click Lobby/Info/btn_play_puzzle; wait 6");
        var wheels = new[] { "needle_left1/corner_top", "needle_left1/corner_bottom", "needle_right2/corner_top" }
            .Select(p => Env.me.puzzle.transform.Find(p)).ToArray();
        var before = wheels.Select(w => w.localEulerAngles.z).ToArray();

        game.Do("scroll Puzzle/PuzzleHandler/needle_left1 -1; wait 1");
        // The difference is wrapped into [-180, 180): for 350° → 10°, (−340 % 360 + 540) % 360 −
        // 180 = 20.
        var turned = wheels.Select((w, i) => ((w.localEulerAngles.z - before[i]) % 360 + 540) % 360 - 180).ToArray();

        // A turn of more than 10° counts as a real scroll, and the two corners of the same needle
        // must match.
        Assert.True(Mathf.Abs(turned[0]) > 10, "turned " + turned[0]);
        Assert.Equal(turned[0], turned[1], 3);
        Assert.Equal(0f, turned[2], 3); // another needle's wheels stay
    });
}
