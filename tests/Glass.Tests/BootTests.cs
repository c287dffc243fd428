namespace Glass.Tests;

public class BootTests
{
    [Fact]
    public void Boot_16x10_PicksItsRange_LoadsIllusions_ReachesEntry()
    {
        var player = new PlayerRun();
        var output = player.Run("wait 8; show Entry", "--screen 1920x1200");

        Assert.Contains("App.ApplySettingsByAspect(from_i1610_to_32)", output);
        Assert.Contains("btn_enter_lobby", output);
        Assert.Contains("Caption \"Begin\"", output);
        Assert.Contains("App.InitLogging()", player.File("log.txt"));
        Assert.True(File.Exists(Path.Combine(player.Folder, "settings.txt")));
        Assert.True(File.Exists(Path.Combine(player.Folder, "Saves", "76561198000000001I1.sav")));
    }
}
