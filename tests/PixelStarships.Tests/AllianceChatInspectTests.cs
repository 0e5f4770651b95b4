/*
 * Drives the alliance, chat, inbox, realtime-message and ladder-inspect flows of the game through
 * scripted commands, checking the resulting screen text, request log and player state. Each test
 * opens its own GameRun, brings it to the main scene, then alternates command batches from Do with
 * assertions. Some tests overwrite one server answer file before the run starts, so the game reads
 * the edited answer in place of the normal one. FoundAnAlliance is a command list that two tests
 * share, so the founding steps stay identical in both.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PixelStarships.Tests
{
	public class AllianceChatInspectTests
	{
		/// <summary>The start's commands of the alliance job: at the council, an alliance founded (its minerals bought with starbux).</summary>
		static readonly string[] FoundAnAlliance = { "call MainSceneUIManager.ShowAllianceMenu", "frames 5",
			"call AllianceCouncilMenuPanel.OpenCreateAlliancePanel", "call AllianceCouncilMenuPanel.ChangeAllianceBadge", "call BadgeItem.BadgeClicked",
			"set AllianceCouncilMenuPanel.allianceCouncilCreatePanelNameTextField \"Nova Wing\"",
			"call AllianceCouncilMenuPanel.ConfirmAllianceCreation", "call OptionPanelControoler.ButtonClicked true", "frames 60" };

		[Fact]
		public void AnAllianceFoundedAtTheCouncilListsItsMembersLendsCrewBuysAStationAndIsLeftForAnother()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				User user = SingletonManager<UserManager>.Instance.user;
				// Founding ends with "frames 60" so that the create request has answered before
				// the asserts read the user and the ship.
				run.Do(FoundAnAlliance);
				Assert.Contains("You are now the founder of \"Nova Wing\". Congratulations!", run.Screen());
				// The server's answer makes the player founder of alliance 8; both values are
				// compared together as one tuple.
				Assert.Equal((AllianceMembership.Founder, 8), (user.AllianceMembership, user.AllianceId));
				// Founding spends the minerals that were bought for it, so the ship's total and
				// the mineral label both read zero; the refused-founding test keeps the 6000
				// bought.
				Assert.Equal(0, run.MainScene.playerShipEntity.ship.TotalMinerals);
				Assert.Equal("0", run.MainScene.uiManager.mineralText.text);

				// The alliance's chat channel is the new alliance's.
				run.Do("call MainSceneUIManager.HidePopupPanel", "call MainSceneUIManager.OpenMenuPanel ChatMenuPanel", "frames 30", "call ChatMenuPanel.CloseMenu", "frames 30");
				// The chat's alliance channel key carries the new alliance's id, 8, taken from the
				// founding answer.
				Assert.Contains("ListMessagesForChannelKey?channelKey=alliance-8&", run.Log.ToString());

				// The council's requests: an alliance member's crew borrowed onto the ship.
				run.Do("tap RoomEntity#12", "call MainSceneUIManager.OpenAllianceRequestMenu", "frames 30",
					"call AllianceRequestMenuCharacterButton.ButtonClicked", "call AllianceRequestMenuPanel.BorrowCharacter", "frames 30");
				Assert.Contains("BorrowCharacter?characterId=50&", run.Log.ToString());
				Assert.Contains(run.MainScene.playerShipEntity.characterEntities, c => c.Character.CharacterName == "Sgt. Dee");

				run.Do("call MainSceneUIManager.ShowAllianceMenu", "frames 30");
				AllianceMenuMembersSelection[] members = Object.FindObjectsOfType<AllianceMenuMembersSelection>();
				// The list shows two rows, name plus role text, while the screen's count line
				// reads 1; the rows come back in this order.
				Assert.Equal(new[] { "Captain Sample Founder", "Captain Rival Applicant" }, members.Select(m => m.playerNameText.text + " " + m.playerRoleText.text));
				Assert.Contains("Members: 1", run.Screen());

				run.Do("call AllianceMenuPanel.OpenEditStation", "frames 30", "set AllianceStationMenuPanel.nameTextField \"Sample Station\"",
					"call AllianceStationMenuPanel.BuyStation", "call OptionPanelControoler.ButtonClicked true", "frames 30");
				Assert.Contains("You have successfully purchased a station for your Alliance!", run.Screen());
				// The space in the typed station name appears as %20 in the request, as
				// Uri.EscapeDataString writes it.
				Assert.Contains("CreateStarbase?shipDesignId=77&shipName=Sample%20Station&", run.Log.ToString());

				run.Do("call MainSceneUIManager.HidePopupPanel", "call AllianceMenuPanel.LeaveAlliance", "call OptionPanelControoler.ButtonClicked true", "frames 30");
				// After leaving, the id is back to 0 while the membership value read here is still
				// Founder, and the manager holds no alliance.
				Assert.Equal((AllianceMembership.Founder, 0), (user.AllianceMembership, user.AllianceId));
				Assert.Null(SingletonManager<AllianceManager>.Instance.playerAlliance);

				run.Do("call MainSceneUIManager.ShowAllianceMenu", "frames 5", "call AllianceCouncilMenuPanel.OpenJoinAlliancePanel", "frames 60",
					"call AllianceMenuSearchResultsSelection.JoinAlliance", "frames 30");
				Assert.Contains("You sent the application to \"Star Fleet\"!", run.Screen());
				// Applying to a found alliance stores its id, 7, with Applicant membership.
				Assert.Equal((AllianceMembership.Applicant, 7), (user.AllianceMembership, user.AllianceId));
			}
		}

		[Fact]
		public void AnAllianceTheServerRefusesShowsItsErrorAndChangesNothing()
		{
			// The edited CreateAlliance answer carries only an errorMessage, so the founding
			// request fails and its text is shown on screen.
			using (var run = new GameRun(data => System.IO.File.WriteAllText(Path.Combine(data, "AllianceService", "CreateAlliance.xml"),
				"<CreateAlliance errorMessage=\"Alliance name already taken.\" />")))
			{
				run.ToMainScene();
				run.Do(FoundAnAlliance);
				Assert.Contains("Alliance name already taken.", run.Screen());
				Assert.Null(SingletonManager<AllianceManager>.Instance.playerAlliance);
				Assert.Equal((AllianceMembership.None, 0), (SingletonManager<UserManager>.Instance.user.AllianceMembership, SingletonManager<UserManager>.Instance.user.AllianceId));
				// The minerals bought for it stay.
				Assert.Equal(6000, run.MainScene.playerShipEntity.ship.TotalMinerals);
			}
		}

		[Fact]
		public void ChatListsTheDownloadedMessagesAddsAFriendAndAnInboxRewardIsCollected()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.OpenMenuPanel ChatMenuPanel", "frames 60");
				// Assert.Single with a value checks that the downloaded message appears exactly
				// once among the screen texts, so a duplicated message fails.
				Assert.Single(Engine.ScreenTexts(), "Hello, sample sector!");

				// A friend found by name and added.
				run.Do("call ChatMenuPanel.TabClicked 3", "frames 30", "call FriendsChatTab.reloadChatForFriendSearch", "set FriendsChatTab.chatTextFieldPrefab Third",
					"call FriendsChatTab.UserDidInputText Third", "frames 30", "call FriendSearchCell.AddButtonPressed", "frames 30");
				Assert.Contains("GameServer: /UserService/AddFriend?friendUserId=3&", run.Log.ToString());
				Assert.Contains("Added", run.Screen());

				run.Do("call ChatMenuPanel.TabClicked 4", "frames 30", "call InboxChatCell.ClaimButtonPressed", "frames 30");
				Assert.Contains("Collected!", run.Screen());
				// Credits start at 5000 in the login answer, so 5010 means the claimed reward
				// added 10.
				Assert.Equal(5010, SingletonManager<UserManager>.Instance.user.Credits);
				// The inbox still holds its one message, now marked as collected.
				Assert.Equal(ActivityType.RewardCollected, SingletonManager<MessageManager>.Instance.inboxMessageList.Single().ActivityType);
			}
		}

		[Fact]
		public void AfterABattleTheRealtimeServiceKeepsOneConnectionAndThePlayersMessagesStillArrive()
		{
			// A friend's message on the player's channel comes 20 seconds after the channel's first answer.
			using (var run = new GameRun(data => System.IO.File.WriteAllText(Path.Combine(data, "Pusher", "user-1.xml"),
				"<Channel><message After=\"20\" MessageId=\"901\" MessageType=\"Private\" ActivityType=\"None\" MessageString=\"Back yet?\" " +
				"MessageDate=\"2017-01-22T10:01:00\" UserId=\"3\" ToUserId=\"1\" UserName=\"Third\" /></Channel>")))
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.GoToScene BattleScene", "frames 100", "call BattleSceneController.GoToScene MainScene");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "MainScene"));
				// The message is due 20 seconds after the channel's first answer; 1500 frames is
				// the wait allowed for it to land in the private list after the return from
				// battle.
				Assert.True(run.FramesUntil(() => SingletonManager<MessageManager>.Instance.privateMessageList.Exists(m => m.MessageId == 901), 1500), run.Log.ToString());
				// A second connection left over from the battle scene would make this fail.
				Assert.Single(Object.FindObjectsOfType<PusherClient.PusherConnection>());
			}
		}

		[Fact]
		public void ATopCaptainsShipIsInspectedFromTheLadder()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.OpenMenuPanel LadderMenuPanel", "frames 30", "call TopCaptainsMenuItem.InspectShip");
				// The ?. chain stays null, so the comparison is false, until the inspect scene
				// exists and its target ship has loaded one crew member.
				Assert.True(run.FramesUntil(() => Object.FindObjectOfType<InspectSceneController>()?.targetShipEntity?.characterEntities.Count == 1), run.Screen() + run.Log);
				InspectSceneController inspect = Object.FindObjectOfType<InspectSceneController>();
				Assert.Equal("InspectScene", Engine.ActiveSceneName);
				Assert.Equal("Captain Rival", inspect.targetUser.Name);
				Assert.Equal(6, inspect.targetShipEntity.roomEntities.Count);
				Assert.Equal("Pilot Zed", inspect.targetShipEntity.characterEntities[0].Character.CharacterName);
				Assert.Contains("Rival Cutter", run.Screen());

				run.Do("call InspectSceneUIManager.ScanEnemyShip", "frames 30");
				// Scanning the enemy ship costs 2 starbux from the starting 5000.
				Assert.Equal(4998, SingletonManager<UserManager>.Instance.user.Credits);
				// After the scan the interior's canvas group is fully opaque.
				Assert.Equal(1f, inspect.targetShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha);
			}
		}
	}
}
