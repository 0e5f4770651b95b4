using System;
using UnityEngine;

namespace PixelStarships
{
	/// <summary>
	/// The game's settings: which server it talks to, where it keeps its files, and what the build shows.
	/// The server's address is the environment variable PIXELSTARSHIPS_SERVER (e.g. http://127.0.0.1:5000);
	/// without it the game talks to this machine, http://127.0.0.1:8080.
	/// </summary>
	public class Configuration : SingletonManager<Configuration>
	{
		const string ServerVariable = "PIXELSTARSHIPS_SERVER";
		const string DefaultServerUrl = "http://127.0.0.1:8080";

		/// <summary>True while one scene hands over to the next.</summary>
		public static bool sceneTransitioning;

		public string ChecksumKey = "PixelStarships";
		public DateTime OriginDate = new DateTime(2000, 1, 1);
		public string PusherAPIKey = string.Empty;
		public string AppStoreLink = "market://details?id=PixelStarships";
		public bool IsUsingWebPlayer;
		public bool ShouldHideBank;
		public bool ShouldHideChat;
		public bool ShouldHideEnglish;
		public bool StartTutorialFromBeginning;

		public string ServerUrl
		{
			get
			{
				string url = Environment.GetEnvironmentVariable(ServerVariable);
				return (string.IsNullOrEmpty(url) ? DefaultServerUrl : url).TrimEnd('/');
			}
		}

		/// <summary>Where the game's files (images, sounds) are downloaded from: the game's server.</summary>
		public string FileServerUrl
		{
			get { return ServerUrl + "/"; }
		}

		/// <summary>The server's host and port.</summary>
		public string Server
		{
			get { return new Uri(ServerUrl).Authority; }
		}

		/// <summary>The server as a folder name: each server's downloaded tables are kept apart.</summary>
		public string ServerName
		{
			get { return Server.Replace(':', '_'); }
		}

		public string DeviceStoragePath
		{
			get { return Application.persistentDataPath; }
		}

		/// <summary>The public chat channel of the player's language.</summary>
		public string PublicChatChannel
		{
			get { return "public-" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage; }
		}
	}
}
