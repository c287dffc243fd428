using PELTALIN.Glass.Globals;
using PELTALIN.Glass.UX;

namespace Glass.Tests;

[Collection("game")]
public class ActionTests
{
    [Fact]
    public void EntryToCreditsAndBack_RunsToItsEnd_ClicksBlockedDuringTheFades() => Game.Isolated(() =>
    {
        var game = new Game();
        game.Do("wait 3; click Entry/Menu/btn_enter_credits");
        var ux = Env.me.ux;
        Assert.True(ux.fading_count > 0);

        game.Do("click Entry/Menu/btn_enter_lobby; wait 6"); // during the fade: nothing
        Assert.Equal("Credits", Shown(ux));
        Assert.Equal(0, ux.fading_count);

        game.Do("click Credits/btn_quit_from_credits; wait 6");
        Assert.Equal("Entry", Shown(ux));
        Assert.False(ux.black_fader.activeSelf);
        Assert.Equal(0, ux.fading_count);

        game.Do("click Entry/Menu/btn_enter_lobby; wait 0.3"); // after the fades: it works, and the screen darkens
        Assert.True(ux.black_fader.activeSelf && ux.black_fader_image.color.a > 0);
        game.Do("wait 6");
        Assert.Equal("Intermission", Shown(ux)); // a first start greets before the lobby
    });

    static string Shown(UXAnimator ux) => string.Join(" ", new[] { ux.entry_screen, ux.credits_screen, ux.intermission_screen, ux.lobby_screen, ux.puzzle_screen }
        .Where(s => s.activeSelf).Select(s => s.name));

    // Branches no screen change takes: an accord waits for its slowest child; a conditional with no action for its branch finishes at once.
    [Fact]
    public void Accord_WaitsForItsSlowest_Conditional_EmptyBranchFinishes() => Game.Isolated(() =>
    {
        var game = new Game();
        game.Do("wait 1");
        bool ran = false;
        var accord = new ActionAccord(new ActionDelay(0.2f), new ActionDelay(1f), new ActionCall(() => ran = true));
        accord.Start();
        game.Do("wait 0.5");
        Assert.True(ran);
        Assert.Equal(ActionState.Started, accord.state);
        game.Do("wait 0.6");
        Assert.Equal(ActionState.Finished, accord.state);

        ran = false;
        var conditional = new ActionConditional(() => false, new ActionCall(() => ran = true), null);
        conditional.Start();
        Assert.Equal(ActionState.Finished, conditional.state);
        Assert.False(ran);
    });
}
