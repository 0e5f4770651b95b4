using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;

namespace PixelStarships.Tests
{
	/// <summary>
	/// A run of the game from its start: the game-server stand-in in-process on a free port of 127.0.0.1 with a copy of
	/// the sample data (and of an overlaying data folder, if named), a fresh engine and device folder, and the start (example/Player) loading LoadingScene.
	/// </summary>
	public sealed class GameRun : IDisposable
	{
		readonly GameServer.Server server;
		public readonly string DataFolder, OverlayFolder;
		public readonly StringWriter Log = new StringWriter();

		public GameRun(Action<string> editData = null, string overlay = null)
		{
			// A fresh root per run, so no run sees data, overlay or device files that another run
			// left.
			string root = Path.Combine(Path.GetTempPath(), "pss-test-" + Guid.NewGuid().ToString("N"));
			DataFolder = Path.Combine(root, "data");
			// The run works on a copy. editData changes it before the server starts, so the server
			// reads the edited files.
			CopyFolder(Path.Combine(AppContext.BaseDirectory, "data"), DataFolder);
			editData?.Invoke(DataFolder);
			// Copied after editData, so edits reach only the sample data. OverlayFolder stays null
			// without an overlay.
			if (overlay != null)
				CopyFolder(Path.Combine(AppContext.BaseDirectory, overlay), OverlayFolder = Path.Combine(root, overlay));
			// Port 0 lets the system pick a free port. The probe is stopped so the server can bind
			// that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			server = new GameServer.Server(port, DataFolder, OverlayFolder == null ? new string[0] : new[] { OverlayFolder });
			// Set before the program starts.
			Environment.SetEnvironmentVariable("PIXELSTARSHIPS_SERVER", "http://127.0.0.1:" + port);
			// Tests search Log for the server's "GameServer: " request lines and for errors.
			Console.SetError(Log);
			// Runs before Engine.Reset and the start, so nothing an earlier run put in the game's
			// statics is left.
			ResetGameStatics();
			Engine.Reset();
			Application.persistentDataPath = Path.Combine(root, "device");
			Player.Program.Start();
		}

		static Dictionary<FieldInfo, object> initialStatics;

		/// <summary>The game's static fields as a new process has them: each run starts as the program does.</summary>
		static void ResetGameStatics()
		{
			if (initialStatics == null)
			{
				// The first call only records the values. Open generic types are skipped because
				// their fields can't be read, and readonly and const fields because they can't be
				// set back.
				initialStatics = typeof(FadeAnimator).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
					.SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					.Where(f => !f.IsInitOnly && !f.IsLiteral)
					.ToDictionary(f => f, f => f.GetValue(null));
				return;
			}
			// Only the field's value is put back. An object it refers to keeps whatever an earlier
			// run did to it.
			foreach (var field in initialStatics)
				field.Key.SetValue(null, field.Value);
		}

		static void CopyFolder(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				System.IO.File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string folder in Directory.GetDirectories(from))
				CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
		}

		/// <summary>Runs the player's commands, as on its standard input; answers what they printed.</summary>
		public string Do(params string[] lines)
		{
			var output = new StringWriter();
			foreach (string line in lines)
				Player.Program.Execute(line, output);
			return output.ToString();
		}

		public string Screen() { return string.Join("\n", Engine.ScreenTexts()); }

		/// <summary>Runs frames until the condition holds (false if it never does within the frames given).</summary>
		public bool FramesUntil(Func<bool> condition, int maxFrames = 600)
		{
			// With maxFrames 0 no frame runs, and the condition is only asked.
			for (int i = 0; i < maxFrames && !condition(); i++)
				Engine.RunFrames(1);
			// Asked again, so a condition that came true on the last frame still counts.
			return condition();
		}

		/// <summary>The start job: past the integrity check, log in, download, and on into MainScene, where the captain's log
		/// that a returning player first sees is closed (unless it is to be read).</summary>
		public void ToMainScene(bool readTheCaptainsLog = false)
		{
			Do("call DownloadSceneController.DownloadSettings");
			FramesUntil(() => DownloadSceneController.assetDownloadComplete);
			Do("call DownloadSceneController.HideNotificationPanel");
			// Every room must have its entity, because tests look rooms up among roomEntities.
			if (!FramesUntil(() => Engine.ActiveSceneName == "MainScene" && MainScene != null && MainScene.playerShipEntity != null
				&& MainScene.playerShipEntity.roomEntities.Count == MainScene.playerShipEntity.ship.Rooms.Count))
				throw new InvalidOperationException("MainScene didn't come up: " + Screen());
			// Frames for the scene to settle and the captain's log to come up before it is closed.
			Engine.RunFrames(150);
			if (!readTheCaptainsLog)
				Do("call AnnouncementsMenuPanel.CloseMenu", "frames 30");
		}

		public MainSceneController MainScene { get { return UnityEngine.Object.FindObjectOfType<MainSceneController>(); } }

		public void Dispose() { server.Dispose(); }
	}
}
