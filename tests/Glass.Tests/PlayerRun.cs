using System.Diagnostics;

namespace Glass.Tests;

/// <summary>Runs the Player as a user does: a folder of its own, options, typed lines; returns what it printed.</summary>
public sealed class PlayerRun
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("glass").FullName;

    public string Run(string lines, string options = "")
    {
        var player = Path.Combine(AppContext.BaseDirectory, "Player.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{player}\" {options}")
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(lines.Replace("; ", "\n") + "\n");
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output + err.Result;
    }

    public string File(string name) => System.IO.File.ReadAllText(Path.Combine(Folder, name));
}
