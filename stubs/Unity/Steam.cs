// Stand-in for the Steam client (Steamworks.NET): language, DLC ownership, account id and achievements, held in memory.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public struct AppId_t
	{
		public uint m_AppId;

		public AppId_t(uint value) { m_AppId = value; }

		public override string ToString() { return m_AppId.ToString(); }
	}

	public struct CSteamID
	{
		public ulong m_SteamID;

		public CSteamID(ulong id) { m_SteamID = id; }

		public override string ToString() { return m_SteamID.ToString(); }
	}

	public static class SteamApps
	{
		public static string Language = "english";

		static readonly HashSet<uint> _installedDlcs = new HashSet<uint>();

		public static string GetCurrentGameLanguage() { return Language; }

		public static bool BIsDlcInstalled(AppId_t appID) { return _installedDlcs.Contains(appID.m_AppId); }

		// Host only: no DLC is installed unless a test says so.
		public static void SetDlcInstalled(uint appId, bool installed)
		{
			if (installed) _installedDlcs.Add(appId);
			else _installedDlcs.Remove(appId);
		}
	}

	public static class SteamUser
	{
		public static ulong Id = 76561198000000001;

		public static CSteamID GetSteamID() { return new CSteamID(Id); }
	}

	public static class SteamUserStats
	{
		public static HashSet<string> Achievements = new HashSet<string>();
		public static int StoreCount;

		/// <summary>
		/// Always succeeds here and only records the name; Steamworks returns false when the client
		/// is not running.
		/// </summary>
		public static bool SetAchievement(string pchName)
		{
			Achievements.Add(pchName);
			Console.WriteLine("SetAchievement: " + pchName);
			return true;
		}

		public static bool StoreStats()
		{
			StoreCount++;
			Console.WriteLine("StoreStats");
			return true;
		}
	}
}
