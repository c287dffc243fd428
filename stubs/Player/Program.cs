// Part of the stand-in host, Unity's part: the player program that sets up the machine, starts the game and feeds it typed lines.
using System;
using Steamworks;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		if (!Start(args))
			return 2;
		var runner = new Runner(Console.Out);
		string line;
		while (!Engine.QuitRequested && (line = Console.ReadLine()) != null && runner.Run(line)) { }
		return 0;
	}

	/// <summary>Sets up the machine from the options and starts the game; false on a bad option.</summary>
	public static bool Start(string[] args)
	{
		int width = 1920, height = 1080;
		for (int i = 0; i < args.Length; i += 2)
		{
			string value = i + 1 < args.Length ? args[i + 1] : "";
			try
			{
				switch (args[i])
				{
					case "--screen":
						var size = value.Split('x');
						width = int.Parse(size[0]);
						height = int.Parse(size[1]);
						break;
					case "--language": SteamApps.Language = value; break;
					case "--steam-id": SteamUser.Id = ulong.Parse(value); break;
					case "--memory": SystemInfo.systemMemorySize = int.Parse(value); break;
					case "--shader-level": SystemInfo.graphicsShaderLevel = int.Parse(value); break;
					default: throw new FormatException();
				}
			}
			catch (Exception)
			{
				Console.Error.WriteLine("usage: Player [--screen WxH] [--language NAME] [--steam-id N] [--memory MB] [--shader-level N]");
				return false;
			}
		}
		Screen.SetResolution(width, height, Screen.fullScreen, 60);

		Scenes.Register();
		Content.Register();
		Engine.LoadScene("Launcher");
		Engine.Frame(); // App asks for Illusions, loaded at the end of this frame
		Engine.Frame(); // its Start runs
		return true;
	}
}
