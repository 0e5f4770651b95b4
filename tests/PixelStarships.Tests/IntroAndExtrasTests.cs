/*
 * Plays the game from its start through the intro story, the scratch-ticket lottery, the daily box
 * and challenge rewards, the options menu and the captain's log, each in its own GameRun that is
 * disposed at the end. Commands go through run.Do as "call Type.Method args", "set Type.field
 * value" and "frames N", and the tests then read game objects and singletons directly. Server
 * answers are changed on disk before the server starts, through the editData callback built on
 * DataFile and Edit, or later, by deleting an overlay file.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PixelStarships.Tests
{
	public class IntroAndExtrasTests
	{
		/// <summary>
		/// Builds Folder/Service/Method.xml, the file the server answers a service method from;
		/// DataFile(data, "UserService", "DeviceLogin") names data/UserService/DeviceLogin.xml.
		/// </summary>
		static string DataFile(string folder, string service, string method) { return Path.Combine(folder, service, method + ".xml"); }

		/// <summary>
		/// Replaces every occurrence in the whole file; if the text isn't there the file is written
		/// back unchanged, so a mistyped edit leaves the sample data in place without failing here.
		/// </summary>
		static void Edit(string file, string from, string to) { System.IO.File.WriteAllText(file, System.IO.File.ReadAllText(file).Replace(from, to)); }

		/// <summary>A person's tap on an object that the game wired with an EventTrigger.</summary>
		static void Tap(Component target, EventTriggerType type)
		{
			// Invokes the callback of the first entry registered for the type with a fresh pointer
			// event, bypassing the event system; First throws if no entry of that type exists.
			target.GetComponent<EventTrigger>().triggers.First(t => t.eventID == type).callback.Invoke(new PointerEventData(EventSystem.current));
		}

		[Fact]
		public void NewPlayerPicksGenderCrewNameAndShipAndGoesOnToTheMainScene()
		{
			// The new player's data folder overlays the sample data: a login with no ship.
			using (var run = new GameRun(overlay: "newplayer"))
			{
				// The same opening as GameRun.ToMainScene, but without its wait for MainScene,
				// since a login with no ship goes to IntroScene instead.
				run.Do("call DownloadSceneController.DownloadSettings");
				run.FramesUntil(() => DownloadSceneController.assetDownloadComplete);
				run.Do("call DownloadSceneController.HideNotificationPanel", "frames 200");
				Assert.True(Engine.ActiveSceneName == "IntroScene", Engine.ActiveSceneName + run.Log);
				var intro = UnityEngine.Object.FindObjectOfType<IntroSceneController>();
				UserManager users = SingletonManager<UserManager>.Instance;

				// Gender 2 and character 1 are picked, with each ContinueClicked moving the story
				// on; the frame counts let each step's animation finish before the next command.
				run.Do("call IntroSceneController.ContinueClicked", "frames 60", "call IntroSceneController.SelectGender 2", "frames 120",
					"call IntroSceneController.ContinueClicked", "frames 60", "call IntroSceneController.SelectCharacter 1", "frames 120");
				Assert.True(intro.storyObjects[4].activeSelf && !intro.storyObjects[3].activeSelf, run.Log.ToString());

				// An empty name is refused before the server; a taken one by the server's answer.
				run.Do("set IntroSceneController.playerNameInputField \"\"", "call IntroSceneController.InputName", "frames 30");
				Assert.True(intro.nameInputError.activeSelf);
				Assert.Equal("Invalid username.", intro.nameInputErrorMessageText.text);
				// Drifter is another user's name in the sample data, so the server's answer
				// rejects it: the user's name stays unchanged and story step 4 stays open.
				run.Do("call IntroSceneController.CloseNameInputError", "set IntroSceneController.playerNameInputField Drifter", "call IntroSceneController.InputName", "frames 30");
				Assert.Equal("This name is already taken.", intro.nameInputErrorMessageText.text);
				Assert.True(intro.nameInputError.activeSelf && intro.storyObjects[4].activeSelf);
				Assert.NotEqual("Drifter", users.user.Name);

				run.Do("call IntroSceneController.CloseNameInputError", "set IntroSceneController.playerNameInputField Nova", "call IntroSceneController.InputName", "frames 60");
				Assert.Equal("Nova", users.user.Name);
				Assert.Contains("Captain Nova, time to look for your first Job!", run.Screen());

				// The first of the three starter ships, the Scout (design 3): its design is the one sent.
				run.Do("call IntroSceneController.ContinueClicked", "frames 60", "call IntroSceneController.ChangeShipSelection 1", "frames 60",
					"call IntroSceneController.SelectShip", "frames 200");
				// The logged request proves design 3 was sent, and the ship manager's ship carries
				// that design afterwards.
				Assert.Contains("GameServer: /ShipService/ChooseShip?shipDesignId=3&", run.Log.ToString());
				Assert.Equal(3, SingletonManager<ShipManager>.Instance.playerShip.ShipDesignId);
				Assert.True(intro.storyObjects[7].activeSelf, run.Log.ToString());

				// The server now has the ship: the intro's end goes back through LoadingScene to the main scene.
				System.IO.File.Delete(DataFile(run.OverlayFolder, "ShipService", "GetShipByUserId"));
				// With the overlay's GetShipByUserId answer deleted just before, that request is
				// answered from the sample data, whose ship is the Sample Starship checked below;
				// ToMainScene can then run the start again from DownloadSettings.
				run.Do("call IntroSceneController.EndStory", "frames 60");
				Assert.Equal("LoadingScene", Engine.ActiveSceneName);
				run.ToMainScene();
				Assert.Equal("Sample Starship", run.MainScene.playerShipEntity.ship.ShipName);
			}
		}

		[Fact]
		public void UsingAScratchyTicketOpensTheLotteryWhoseScratchedBoxesRevealTheWonItem()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				// The helmet, design 3, is also the lottery's prize, so its quantity should go
				// from 1 to 2.
				Item helmet = SingletonManager<ShipManager>.Instance.playerShip.itemList.First(i => i.ItemDesignId == 3);
				Tap(UnityEngine.Object.FindObjectsOfType<EquipmentInventoryItem>().First(e => e.item.ItemDesignId == 2101), EventTriggerType.PointerClick);
				run.Do("call ItemOptionsMenuPanel.ShowActivatePanel", "call ItemOptionsMenuPanel.ActivateItem");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "LotteryScene"), run.Screen() + run.Log);
				run.Do("frames 5");

				var lottery = UnityEngine.Object.FindObjectOfType<LotterySceneController>();
				Assert.Equal(3, LotterySceneController.lotteryItem.itemDesignId);
				Assert.Equal(2, helmet.Quantity);
				// Three different boxes must be scratched, each showing a quantity of 1, and the
				// ticket doesn't count as scratched yet.
				Assert.Equal(3, lottery.requiredScratches.Distinct().Count());
				Assert.All(lottery.requiredScratches, box => Assert.Equal("1", box.GetComponent<ScratchBoxGenerator>().itemText.text));
				Assert.Contains("Scratch All", run.Screen());
				Assert.False(lottery.IsAllScratched());

				// ScratchAndReturn acts on the state it finds: the first call reveals every box
				// and enables the return button, and the second leaves for MainScene.
				run.Do("call LotterySceneController.ScratchAndReturn");
				Assert.True(run.FramesUntil(() => lottery.returnButton.interactable), run.Log.ToString());
				Assert.All(lottery.scratchBoxes, box => Assert.True(box.GetComponent<ScratchBoxGenerator>().revealed));
				Assert.Contains("Return", run.Screen());
				run.Do("call LotterySceneController.ScratchAndReturn");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "MainScene"));
			}
		}

		/// <summary>
		/// Edits the login answer before the server starts so the user is in challenge 1 with 3
		/// wins, which is enough to collect its rewards.
		/// </summary>
		static void AfterTheChallenge(string data)
		{
			Edit(DataFile(data, "UserService", "DeviceLogin"), "<User Id=\"1\"", "<User Id=\"1\" ChallengeDesignId=\"1\" ChallengeWins=\"3\"");
		}

		[Fact]
		public void TheDailyBoxGivesStarbuxAndAFinishedChallengesRewardBoxesAreCollected()
		{
			using (var run = new GameRun(AfterTheChallenge))
			{
				run.ToMainScene();
				User user = SingletonManager<UserManager>.Instance.user;
				// Past the tutorial, the drop ship comes by with the day's reward box.
				Assert.Same(run.MainScene.dropShip, UnityEngine.Object.FindObjectOfType<DropShipBehavior>()?.gameObject);
				Assert.Same(run.MainScene.dropShip.transform, UnityEngine.Object.FindObjectOfType<DailyRewardBoxBehavior>().transform.parent);
				run.Do("call DailyRewardBoxBehavior.BoxClicked", "frames 60");
				// The box adds 100 to the sample's 5000 starbux, giving 5100, which is shown as
				// 5.1K; DailyRewardStatus 1 marks the day's box as taken.
				Assert.Equal(5100, user.Credits);
				Assert.Equal(1, user.DailyRewardStatus);
				Assert.Contains("5.1K", run.Screen());

				Item helmet = SingletonManager<ShipManager>.Instance.playerShip.itemList.First(i => i.ItemDesignId == 3);
				run.Do("call MainSceneUIManager.MissionButtonClicked", "frames 10", "call MissionsMenuPanel.ShowChallengeMenu", "frames 10", "call ChallengeMenuPanel.CollectButtonClicked");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "RewardCollectionScene"), run.Screen() + run.Log);
				var rewards = UnityEngine.Object.FindObjectOfType<RewardCollectionSceneController>();
				// The boxes fill only when the server's reward answer arrives, so the test waits
				// on the first box's itemReward rather than on a frame count.
				Assert.True(run.FramesUntil(() => rewards.rewardBoxes[0].itemReward != null), run.Log.ToString());
				run.Do("frames 90");
				// After collecting, the user leaves the challenge (ChallengeDesignId 0), the
				// helmet goes from 1 to 2, and the shown boxes read 1 and 100.
				Assert.Equal(0, user.ChallengeDesignId);
				Assert.Equal(2, helmet.Quantity);
				Assert.Equal(new[] { "1", "100" }, rewards.rewardBoxes.Where(b => b.gameObject.activeSelf).Select(b => b.quantityText.text).ToArray());

				run.Do("call RewardCollectionSceneController.CollectAndReturn", "frames 120");
				Assert.All(rewards.rewardBoxes.Take(2), b => Assert.False(b.realBox.activeSelf));
				Assert.False(rewards.collectButton.gameObject.activeSelf);
				run.Do("call RewardCollectionSceneController.GoToScene MainScene");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "MainScene"));
			}
		}

		[Fact]
		public void ARewardTheServerRefusesShowsItsMessageInAPopupWhoseButtonGoesBackToTheShip()
		{
			using (var run = new GameRun(data =>
			{
				AfterTheChallenge(data);
				// CollectReward is answered with only an errorMessage attribute, so no reward is
				// granted and the helmet stays at 1.
				System.IO.File.WriteAllText(DataFile(data, "ChallengeService", "CollectReward"), "<ChallengeService><CollectReward errorMessage=\"Reward already collected.\" /></ChallengeService>");
			}))
			{
				run.ToMainScene();
				Item helmet = SingletonManager<ShipManager>.Instance.playerShip.itemList.First(i => i.ItemDesignId == 3);
				run.Do("call MainSceneUIManager.MissionButtonClicked", "frames 10", "call MissionsMenuPanel.ShowChallengeMenu", "frames 10", "call ChallengeMenuPanel.CollectButtonClicked");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "RewardCollectionScene"));
				PopupPanel popup = UnityEngine.Object.FindObjectOfType<RewardCollectionSceneController>().popupPanel;
				Assert.True(run.FramesUntil(() => popup.message.text != ""));
				Assert.True(popup.gameObject.activeSelf);
				Assert.Equal("Oops", popup.title.text);
				Assert.Equal("Reward already collected.", popup.message.text);
				Assert.Equal(1, helmet.Quantity);

				run.Do("call RewardCollectionSceneController.HidePopupPanel");
				Assert.False(popup.gameObject.activeSelf);
				// Hiding the popup clears its closeAction, and the scene goes back to MainScene
				// with nothing collected.
				Assert.Null(popup.closeAction);
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "MainScene"));
			}
		}

		[Fact]
		public void OptionsSetTheVolumesAndChatAndANewLanguageReloadsTheGameInIt()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.ShowOptionsMenu", "frames 10");
				Assert.Contains("Chat: Unmuted", run.Screen());
				// Volume and chat mute are saved to PlayerPrefs at once, but the language choice
				// is only shown: the user's key stays en until ConfirmOptions.
				run.Do("set OptionsMenuPanel.optionsMenuMusicSlider 0.25", "call OptionsMenuPanel.UpdateMusicVolume", "call OptionsMenuPanel.ToggleChatMute",
					"call OptionsMenuPanel.ShowLanguagePanel", "call OptionsMenuPanel.ChangeLocalizationLanguage French", "frames 5");
				Assert.Equal(0.25f, PlayerPrefs.GetFloat("MusicVolume"));
				Assert.Equal(1, PlayerPrefs.GetInt("ChatMuted"));
				Assert.Contains("Chat: Muted", run.Screen());
				Assert.Contains("French", run.Screen());
				Assert.Equal("en", SingletonManager<UserManager>.Instance.user.LanguageKey);

				// Confirming switches both the user and the localization to fr, deletes the saved
				// ItemDesignVersion and reloads from LoadingScene.
				run.Do("call OptionsMenuPanel.ConfirmOptions", "frames 60");
				Assert.Equal("fr", SingletonManager<UserManager>.Instance.user.LanguageKey);
				Assert.Equal("fr", SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage);
				Assert.False(PlayerPrefs.HasKey("ItemDesignVersion"));
				Assert.Equal("LoadingScene", Engine.ActiveSceneName);
			}
		}

		[Fact]
		public void TheCaptainsLogOpensWithTheNewsAndTheBattlesSinceTheLastLoginAndInspectsTheAttacker()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene(readTheCaptainsLog: true);
				Assert.True(run.FramesUntil(() => UnityEngine.Object.FindObjectOfType<StarlogMenuItem>() != null), run.Log.ToString());
				string screen = run.Screen();
				Assert.Contains("CAP LOG", screen);
				Assert.Contains("Welcome to the sample server.", screen);
				StarlogMenuItem battle = UnityEngine.Object.FindObjectsOfType<StarlogMenuItem>().Single();
				// The sample holds a single battle, a won defence against Drifter. The
				// elapsed-time prefix varies with the clock, so only the end of the text is
				// compared, colour tags included.
				Assert.EndsWith("ago: <color=lime>SUCCESSFUL</color> Defense against <color=white>Drifter</color>", battle.infoText.text);
				Assert.Equal("YOU WON:", battle.resultText.text);

				run.Do("call StarlogMenuItem.InspectShip");
				// InspectShip stores the other side's user id, 2, in a static field before
				// InspectScene loads.
				Assert.Equal(2, InspectSceneController.inspectedUserId);
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "InspectScene"));
			}
		}
	}
}
