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
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "StoryScene" && run.Screen().Contains("Fly on")), run.Screen() + run.Log);
				Assert.Contains("Answer the call", run.Screen());

				run.Do("call StorySelection.SelectStory");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "BattleScene"), run.Screen());
				var battles = SingletonManager<BattleManager>.Instance;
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
		public void AnAdventurePicksCrewScansTheEnemyAndFightsOnTheCommandsGiven()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.GoToScene AdventureScene");
				var game = (AdventureSceneController)null;
				Assert.True(run.FramesUntil(() => (game = Object.FindObjectOfType<AdventureSceneController>()) != null && game.enemyCharacterEntities.Count == 1), run.Screen() + run.Log);
				Assert.Equal(3, game.playerCharacterEntities.Count);
				Assert.Contains("LV:??", run.Screen());

				Tap(game.playerCharacterEntities[0]);
				Assert.Contains("START (1/3) CREW)", run.Do("frames 5", "screen"));
				run.Do("call AdventureSceneUIManager.ScanEnemies", "frames 30");
				Assert.Equal(998, SingletonManager<UserManager>.Instance.user.Credits);
				Assert.DoesNotContain("LV:??", run.Screen());

				run.Do("call AdventureSceneUIManager.StartAdventure");
				var ui = Object.FindObjectOfType<AdventureSceneUIManager>();
				CharacterEntity enemy = game.enemyCharacterEntities[0];
				Assert.True(run.FramesUntil(() => ui.currentTurnCharacter == game.playerCharacterEntities[0], 1500), run.Log.ToString());
				run.Do("call AdventureSceneUIManager.CommandClicked 0", "frames 5");
				Assert.Contains("Select Attack Target", run.Screen());
				double before = enemy.Hp;
				Tap(enemy);
				Assert.True(run.FramesUntil(() => enemy.Hp < before, 300), run.Log.ToString());
			}
		}

		[Fact]
		public void TheChallengeIsJoinedFreeAtFirstAndTheTournamentInfoOpens()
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
				Assert.True(challenge.matchButton.activeSelf && !challenge.joinButton.activeSelf);

				run.Do("call MissionsMenuPanel.TournamentInfoButtonClicked", "frames 90");
				Assert.Contains("Members of top 25 alliances shared in a pool of Starbux!", run.Screen());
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
				Assert.Equal(0, SingletonManager<UserManager>.Instance.user.ChallengeDesignId);
				Assert.True(Object.FindObjectOfType<ChallengeMenuPanel>().joinButton.activeSelf);
			}
		}

		[Fact]
		public void TheLeagueMenuListsTheLeaguesWithThePlayersOwnMarked()
		{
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
				Assert.Equal(new[] { "First Victory", "Take Command" }, achievements.achievementList.Select(a => a.AchievementDesign.AchievementTitle).ToArray());
				var ui = Object.FindObjectOfType<MainSceneUIManager>();
				Assert.True(ui.availableAchievementsIcon.activeSelf);
				Assert.Equal("1", ui.availableAchievementsText.text);
			}
		}
	}
}
