using PELTALIN.Glass.Globals;

namespace Glass.Tests;

[Collection("game")]
public class BootTests
{
    [Fact]
    public void Boot_16x10_PicksItsRange_LoadsIllusions_ReachesEntry() => Game.Isolated(() =>
    {
        var game = new Game("--screen 1920x1200");
        var output = game.Do("wait 8; show Entry");

        Assert.Equal(AspectRange.from_i1610_to_32, App.current_aspect);
        Assert.True(App.ASPECT_1610_ONLY);
        Assert.False(App.ASPECT_32_OR_LOWER);
        Assert.Contains("Caption \"Begin\"", output);
        Assert.Contains("App.InitLogging()", game.File("log.txt"));
        Assert.True(File.Exists(Path.Combine(game.Folder, "settings.txt")));
        Assert.True(File.Exists(Path.Combine(game.Folder, "Saves", "76561198000000001I1.sav")));
    });

    [Fact]
    public void SecondBoot_LoadsTheSave() => Game.Isolated(() =>
    {
        var first = new Game();
        first.Do("wait 3");
        Game.Isolated(folder =>
        {
            var second = new Game("", folder);
            second.Do("wait 3");
            Assert.Contains("Env.LoadGameFromSave(", second.Output);
        }, first.Folder);
    });
}
