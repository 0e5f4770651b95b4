/*
 * Drives mission battles, the turn-based adventure, the weekly challenge with its realtime chat,
 * the league and achievement menus and video ads, each from a fresh GameRun brought to MainScene.
 * Progress is read from screen text, from singletons such as BattleManager and UserManager, and
 * from the log, where each request the server receives appears as a GameServer line with its path
 * and query. Edit rewrites a file given relative to the data folder before the server starts.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PixelStarships.Tests
{
	public class MissionsAndLeaguesTests
	{
		/// <summary>A tap on a crew member: down, click and up, as the event system delivers them to its trigger.</summary>
		static void Tap(CharacterEntity crew)
		{
			var trigger = crew.container.GetComponent<EventTrigger>();
			foreach (var type in new[] { EventTriggerType.PointerDown, EventTriggerType.PointerClick, EventTriggerType.PointerUp })
				trigger.Execute(type, new PointerEventData(EventSystem.current));
		}

		static void Edit(string data, string file, string from, string to)
		{
			string path = Path.Combine(data, file);
			System.IO.File.WriteAllText(path, System.IO.File.ReadAllText(path).Replace(from, to));
		}

		[Fact]
		public void AMissionOpensItsStoryAndTheChosenEventStartsTheMissionBattle()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.MissionButtonClicked", "frames 60");
				Assert.Contains("First Mission", run.Screen());

				run.Do("call MissionsMenuPanel.StartSinglePlayerMission 0");
				// The wait needs both the scene and the "Fly on" choice on screen, since the story
				// text appears over frames.
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "StoryScene" && run.Screen().Contains("Fly on")), run.Screen() + run.Log);
				Assert.Contains("Answer the call", run.Screen());

				run.Do("call StorySelection.SelectStory");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "BattleScene"), run.Screen());
				var battles = SingletonManager<BattleManager>.Instance;
				// Battle 101 belongs to mission event 11, the event picked in the story; the win
				// may take up to 2000 frames, after which +50 is shown.
				Assert.Equal(101, battles.currentBattle.BattleId);
				Assert.Equal(11, battles.currentBattle.MissionEventId);
				Assert.Equal("Answer the call", battles.missionEvent.MissionEventName);

				run.Do("frames 100", "call BattleSceneUIManager.AttackEnemyShip");
				Assert.True(run.FramesUntil(() => battles.currentBattle.OutcomeType == OutcomeType.AttackerWon, 2000), run.Screen());
				run.Do("frames 100");
				Assert.Contains("+50", run.Screen());
			}
		}

		[Fact]
		public void AMissionsAdventurePicksThreeCrewScansTheEnemyAndIsWonOnTheCommandsGivenForItsRewards()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.MissionButtonClicked", "frames 60", "call MissionsMenuPanel.StartSinglePlayerMission 0");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "StoryScene" && run.Screen().Contains("Board the wreck")), run.Screen() + run.Log);
				// The #3 form addresses a StorySelection other than the first: the one that leads
				// into the adventure, as the next wait shows.
				run.Do("call StorySelection#3.SelectStory");
				var game = (AdventureSceneController)null;
				// The assignment inside the lambda keeps the found controller, and the wait lasts
				// until its three enemy crew have loaded.
				Assert.True(run.FramesUntil(() => (game = Object.FindObjectOfType<AdventureSceneController>()) != null && game.enemyCharacterEntities.Count == 3), run.Screen() + run.Log);
				Assert.Equal(102, AdventureSceneController.missionBattle.BattleId);
				Assert.Equal(5, game.playerCharacterEntities.Count);
				Assert.Contains("LV:??", run.Screen());

				// The design-7 crew and the first two crew are tapped. ToArray evaluates the picks
				// once, before any tap, and the 3/3 label expects three different crew.
				foreach (CharacterEntity crew in game.playerCharacterEntities.Where(c => c.Character.CharacterDesignId == 7).Concat(game.playerCharacterEntities.Take(2)).ToArray())
					Tap(crew);
				Assert.Contains("START (3/3) CREW)", run.Do("frames 5", "screen"));
				run.Do("call AdventureSceneUIManager.ScanEnemies", "frames 30");
				// Scanning costs 2 starbux (5000 to 4998) and reveals the enemy levels that showed
				// as LV:??.
				Assert.Equal(4998, SingletonManager<UserManager>.Instance.user.Credits);
				Assert.DoesNotContain("LV:??", run.Screen());

				// Each turn of the player's crew: attack a standing enemy, until none stands.
				Item minerals = SingletonManager<ShipManager>.Instance.playerShip.GetItemByKey("Mineral");
				int mineralsBefore = minerals.Quantity;
				run.Do("call AdventureSceneUIManager.StartAdventure");
				var ui = Object.FindObjectOfType<AdventureSceneUIManager>();
				// At most 60 turns are played. Each pass waits up to 1500 frames for a turn
				// character with a non-zero ShipId, which the loop takes as the player's crew, or
				// for every enemy to be down.
				for (int turn = 0; turn < 60 && game.enemyCharacterEntities.Any(e => e.IsAlive); turn++)
				{
					Assert.True(run.FramesUntil(() => (ui.currentTurnCharacter != null && ui.currentTurnCharacter.Character.ShipId != 0) || !game.enemyCharacterEntities.Any(e => e.IsAlive), 1500), run.Log.ToString());
					if (!game.enemyCharacterEntities.Any(e => e.IsAlive))
						break;
					// Command 0 asks for an attack target, and tapping the first standing enemy
					// completes the order.
					run.Do("call AdventureSceneUIManager.CommandClicked 0", "frames 5");
					Assert.Contains("Select Attack Target", run.Screen());
					Tap(game.enemyCharacterEntities.First(e => e.IsAlive));
					run.Do("frames 5");
				}
				Assert.True(run.FramesUntil(() => run.Log.ToString().Contains("GameServer: /BattleService/FinaliseBattle7"), 600), run.Log.ToString());
				Assert.Equal(OutcomeType.AttackerWon, AdventureSceneController.missionBattle.OutcomeType);
				run.Do("frames 150");
				Assert.Contains("+30", run.Screen());
				// The event's rewards, not the battle's: its 30 minerals and 2 starbux.
				Assert.Equal(mineralsBefore + 30, minerals.Quantity);
				// The event's 2 starbux bring credits back from 4998 to 5000, and minerals rise by
				// exactly 30.
				Assert.Equal(5000, SingletonManager<UserManager>.Instance.user.Credits);
			}
		}

		[Fact]
		public void TheChallengeIsJoinedFreeAtFirstFoughtWithItsChatAndWonForItsRewards()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.MissionButtonClicked", "frames 60", "call MissionsMenuPanel.ShowChallengeMenu", "frames 30");
				Assert.Contains("Weekly Tournament", run.Screen());
				var challenge = Object.FindObjectOfType<ChallengeMenuPanel>();
				Assert.Equal("First entry free", challenge.joinInfoText.text);
				Assert.Equal("First Victory", challenge.achievementText.text);
				run.Do("call ChallengeMenuPanel.JoinButtonClicked", "frames 30");
				Assert.Equal(1, SingletonManager<UserManager>.Instance.user.ChallengeDesignId);
				// Joining sets challenge design 1 and swaps the join button for the match button.
				Assert.True(challenge.matchButton.activeSelf && !challenge.joinButton.activeSelf);

				run.Do("call MissionsMenuPanel.TournamentInfoButtonClicked", "frames 90");
				Assert.Contains("Members of top 25 alliances shared in a pool of Starbux!", run.Screen());

				// The match: both loaded (the server's BattleLoadProgress on the battle's Pusher channel), on into the battle.
				run.Do("call ChallengeMenuPanel.MatchButtonClicked");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "BattleScene", 900), run.Screen() + run.Log);
				// Full loading for battle 3 is reported to the server before the battle scene
				// opens.
				Assert.Contains("GameServer: /ChallengeService/UpdateLoadingPercentage?battleId=3&loadingPercentage=100", run.Log.ToString());

				// A realtime challenge: the battle chat shows what comes on the battle's channel and posts what is sent.
				Assert.True(run.FramesUntil(() => run.Screen().Contains("Good luck, Captain!"), 3000), run.Screen() + run.Log);
				// The set command fills the chat field; the message goes out on channel battle-3,
				// URL-encoded, with the space sent as %20.
				run.Do("set BattleChatPanel.chatTextFieldPrefab \"gl hf\"", "call BattleChatPanel.SendChatMessage", "frames 10");
				Assert.Contains("GameServer: /MessageService/SendMessage?channelKey=battle-3&message=gl%20hf", run.Log.ToString());

				// Won and finalised, the win counts; the tournament's one win asked for offers its rewards.
				User user = SingletonManager<UserManager>.Instance.user;
				// Both the counted win and the finalise request are awaited for up to 3000 frames,
				// because the challenge battle plays out in real time.
				Assert.True(run.FramesUntil(() => user.ChallengeWins == 1 && run.Log.ToString().Contains("GameServer: /BattleService/FinaliseBattle7"), 3000), run.Screen() + run.Log);
				run.Do("call BattleSceneController.GoToScene MainScene");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "MainScene"));
				// Back in MainScene the captain's log opens again and has to be closed before the
				// missions menu can be reached.
				run.Do("frames 150", "call AnnouncementsMenuPanel.CloseMenu", "frames 30", "call MainSceneUIManager.MissionButtonClicked", "frames 60", "call MissionsMenuPanel.ShowChallengeMenu", "frames 30");
				challenge = Object.FindObjectOfType<ChallengeMenuPanel>();
				// With its one win, the challenge offers collect in place of match.
				Assert.True(challenge.collectButton.activeSelf && !challenge.matchButton.activeSelf);
				run.Do("call ChallengeMenuPanel.CollectButtonClicked");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "RewardCollectionScene"), run.Screen() + run.Log);
				Assert.True(run.FramesUntil(() => run.Screen().Contains("100")), run.Screen());
			}
		}

		[Fact]
		public void AChallengeRefusedByTheServerShowsWhyAndLeavesThePlayerOutOfIt()
		{
			using (var run = new GameRun(data => System.IO.File.WriteAllText(Path.Combine(data, "ChallengeService", "JoinChallenge.xml"),
				"<ChallengeService><JoinChallenge errorMessage=\"Challenge is full.\" /></ChallengeService>")))
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.MissionButtonClicked", "frames 60", "call MissionsMenuPanel.ShowChallengeMenu", "frames 30",
					"call ChallengeMenuPanel.JoinButtonClicked", "frames 30");
				Assert.Contains("Challenge is full.", run.Screen());
				// After the refusal the user stays in no challenge and can still join.
				Assert.Equal(0, SingletonManager<UserManager>.Instance.user.ChallengeDesignId);
				Assert.True(Object.FindObjectOfType<ChallengeMenuPanel>().joinButton.activeSelf);
			}
		}

		[Fact]
		public void TheLeagueMenuListsTheLeaguesWithThePlayersOwnMarked()
		{
			// Raising trophies from 1000 to 2500 places the player in Silver, whose band the menu
			// lists as 2000+; the player's own league name is yellow.
			using (var run = new GameRun(data => Edit(data, "UserService/DeviceLogin.xml", "Trophy=\"1000\"", "Trophy=\"2500\"")))
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.MissionButtonClicked", "frames 60");
				Assert.Contains("League: Silver", run.Screen());

				run.Do("call MissionsMenuPanel.LeagueInfoButtonClicked", "frames 90");
				var league = Object.FindObjectOfType<LeagueMenuPanel>();
				Assert.Equal("Silver", league.leagueNameText[0].text);
				Assert.Equal(Color.yellow, league.leagueNameText[0].color);
				Assert.Contains("Bonus: 200", run.Screen());
				Assert.Contains("2000+", run.Screen());
			}
		}

		[Fact]
		public void TheShipShowsHowManyAchievementsAreReadyToCollect()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				var achievements = SingletonManager<AchievementManager>.Instance;
				// Of the two achievements, only key 2 is ready, hence the icon showing 1.
				Assert.Equal(new[] { "First Victory", "Take Command" }, achievements.achievementList.Select(a => a.AchievementDesign.AchievementTitle).ToArray());
				var ui = Object.FindObjectOfType<MainSceneUIManager>();
				Assert.True(ui.availableAchievementsIcon.activeSelf);
				Assert.Equal("1", ui.availableAchievementsText.text);

				// The one ready is collected: the server is asked and its answer read to the end, with no error.
				run.Do("call AchievementManager.CollectAchievements 2", "frames 30");
				// The query carries the key, and the logged empty answer shows that the response
				// was read.
				Assert.Contains("GameServer: /AchievementService/CollectAchievement?achievementKey=2&", run.Log.ToString());
				Assert.Contains("<CollectAchievement />", run.Log.ToString());
				Assert.DoesNotContain("Error .. ", run.Log.ToString());
			}
		}

		[Fact]
		public void AVideoAdAskedForIsNotAvailableAndFailsToPlay()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				string failed = null;
				// The failure message arrives through AdManager's static event; no ad is ready
				// after the request, so ShowVideoAd raises it.
				AdManager.onRewardedVideoFailedToPlayEvent += message => failed = message;
				run.Do("call AdManager.InitializeVideoAds rewarded1,rewarded2", "call AdManager.RequestVideoAd rewarded1", "frames 30");
				Assert.True(AdManager.initialized);
				Assert.False(SingletonManager<AdManager>.Instance.adReady);
				run.Do("call AdManager.ShowVideoAd rewarded1", "frames 5");
				Assert.Equal("No ad available for rewarded1.", failed);
			}
		}
	}
}
