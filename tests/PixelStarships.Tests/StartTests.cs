/*
 * Runs the game from its loading scene. First the unchanged sample data is checked: the loading
 * scene shows its notice, and the run then reaches the player's ship, with the user, ship, rooms
 * and crew loaded. A second test repeats the run under a comma-decimal culture and with an item
 * design of EnhancementType None. A third shows that a maintenance message in the settings stops
 * the run at the loading scene, before any login.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PixelStarships.Tests
{
	public class StartTests
	{
		[Fact]
		public void LoadingSceneRefusesTheUnsafeBuildAndBehindItLogsInAndReachesTheShip()
		{
			using (var run = new GameRun())
			{
				run.Do("frames 5");
				Assert.Equal("LoadingScene", Engine.ActiveSceneName);
				Assert.Contains("Unauthorized changes to the application has been detected", run.Screen());
				// While the loading scene shows its notice, the game data has not been downloaded.
				Assert.False(SingletonManager<SystemManager>.Instance.downloaded);

				run.ToMainScene();

				Assert.Equal("Captain Sample", SingletonManager<UserManager>.Instance.user.Name);
				ShipEntity ship = run.MainScene.playerShipEntity;
				Assert.Equal("Sample Starship", ship.ship.ShipName);
				Assert.Equal(new[] { "Alliance Council", "Bedroom", "Bridge", "Gym", "Laboratory", "Laser", "Lift", "Lift", "Mineral Storage", "Missile Launcher", "Reactor", "Shield" },
					ship.roomEntities.Select(r => r.room.RoomDesign.RoomName).OrderBy(n => n).ToArray());
				Assert.Equal(5, SingletonManager<CharacterManager>.Instance.allCharacters.Count);
				// The message holds the screen text and the log, so a failure shows what the run
				// reached.
				Assert.True(run.Screen().Contains("Lv.1 Captain Sample"), run.Screen() + run.Log);
			}
		}

		[Fact]
		public void ADeviceWithACommaDecimalMarkAndAnItemWithNoEnhancementStillReachTheShip()
		{
			// An item design that raises nothing says so by name; the device writes "1,0" for the version 1.0.
			using (var run = new GameRun(data =>
			{
				string items = Path.Combine(data, "ItemService", "ListItemDesigns2.xml");
				System.IO.File.WriteAllText(items, System.IO.File.ReadAllText(items).Replace("ItemDesignKey=\"Mineral\"", "ItemDesignKey=\"Mineral\" EnhancementType=\"None\""));
			}))
			{
				CultureInfo culture = CultureInfo.CurrentCulture;
				// The run reaches the ship under "de-DE", which writes decimals with a comma.
				CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				try
				{
					run.ToMainScene();
				}
				finally
				{
					// The culture is restored in finally, so later tests don't run under "de-DE"
					// even if the run throws.
					CultureInfo.CurrentCulture = culture;
				}
				Assert.Equal(EnhancementType.None, SingletonManager<ItemManager>.Instance.GetItemDesignByID(1).EnhancementType);
				Assert.True(run.Screen().Contains("Lv.1 Captain Sample"), run.Screen() + run.Log);
			}
		}

		[Fact]
		public void MaintenanceSettingsStopTheLoadingSceneAtTheMaintenanceNotice()
		{
			using (var run = new GameRun(data =>
			{
				string settings = Path.Combine(data, "SettingService", "GetLatestVersion3.xml");
				System.IO.File.WriteAllText(settings, System.IO.File.ReadAllText(settings).Replace("<Setting ", "<Setting MaintenanceMessage=\"Back in an hour.\" "));
			}))
			{
				string said = run.Do("call DownloadSceneController.DownloadSettings", "frames 60");
				// Do returns an empty string here, and the screen shows the maintenance notice; on
				// failure, the message shows what Do returned, the screen and the log.
				Assert.True(said == "" && run.Screen().Contains("Maintenance"), said + run.Screen() + run.Log);
				Assert.Contains("Back in an hour.", run.Screen());
				// The ?. keeps the check from throwing when no login object exists at all.
				Assert.Null(SingletonManager<UserManager>.Instance.userLogin?.accessToken);
				Assert.Equal("LoadingScene", Engine.ActiveSceneName);
			}
		}
	}
}
