using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PixelStarships.Tests
{
	public class AllianceChatInspectTests
	{
		/// <summary>The sample ship with an Alliance Council built (on a third deck), and the minerals an alliance costs.</summary>
		static void CouncilAndMinerals(string data)
		{
			const string council = "<Room RoomId=\"20\" ShipId=\"1\" RoomDesignId=\"30\" Row=\"2\" Column=\"0\" RoomStatus=\"Normal\" CapacityUsed=\"0\" ConstructionStartDate=\"2016-01-01T00:00:00\" ManufactureStartDate=\"2016-01-01T00:00:00\" SystemPower=\"0\" AssignedPower=\"0\" />";
			foreach (string file in new[] { "ShipService/GetShipByUserId.xml", "RoomService/ListRoomsViaAccessToken.xml", "ItemService/ListItemsOfAShip.xml", "ShipService/ListAllShipDesigns2.xml", "FileService/ListSprites.xml" })
			{
				string path = Path.Combine(data, file);
				System.IO.File.WriteAllText(path, System.IO.File.ReadAllText(path).Replace("</Rooms>", council + "</Rooms>")
					.Replace("ItemDesignId=\"1\" ShipId=\"1\" Quantity=\"500\"", "ItemDesignId=\"1\" ShipId=\"1\" Quantity=\"100500\"")
					.Replace("ShipDesignName=\"Starter\" ShipLevel=\"1\" Rows=\"2\"", "ShipDesignName=\"Starter\" ShipLevel=\"1\" Rows=\"3\"")
					.Replace("Width=\"250\" Height=\"50\"", "Width=\"250\" Height=\"75\""));
			}
		}

		[Fact]
		public void AnAllianceFoundedAtTheCouncilMakesThePlayerFounderAndListsItsMembers()
		{
			using (var run = new GameRun(CouncilAndMinerals))
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.ShowAllianceMenu", "frames 5",
					"call AllianceCouncilMenuPanel.OpenCreateAlliancePanel", "call AllianceCouncilMenuPanel.ChangeAllianceBadge", "call BadgeItem.BadgeClicked",
					"set AllianceCouncilMenuPanel.allianceCouncilCreatePanelNameTextField \"Nova Wing\"",
					"call AllianceCouncilMenuPanel.ConfirmAllianceCreation", "frames 60");
				Assert.Contains("You are now the founder of \"Nova Wing\". Congratulations!", run.Screen());
				Assert.Equal(AllianceMembership.Founder, SingletonManager<UserManager>.Instance.user.AllianceMembership);
				Assert.Equal(500, run.MainScene.playerShipEntity.ship.TotalMinerals);

				run.Do("call MainSceneUIManager.HidePopupPanel", "call MainSceneUIManager.ShowAllianceMenu", "frames 60");
				AllianceMenuMembersSelection[] members = Object.FindObjectsOfType<AllianceMenuMembersSelection>();
				Assert.Equal(new[] { "Captain Sample Founder", "Captain Rival Applicant" }, members.Select(m => m.playerNameText.text + " " + m.playerRoleText.text));
				Assert.Contains("Members: 1", run.Screen());
			}
		}

		[Fact]
		public void AnAllianceTheServerRefusesShowsItsErrorAndChangesNothing()
		{
			using (var run = new GameRun(data =>
			{
				CouncilAndMinerals(data);
				System.IO.File.WriteAllText(Path.Combine(data, "AllianceService", "CreateAlliance.xml"), "<CreateAlliance errorMessage=\"Alliance name already taken.\" />");
			}))
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.ShowAllianceMenu", "frames 5",
					"call AllianceCouncilMenuPanel.OpenCreateAlliancePanel", "call AllianceCouncilMenuPanel.ChangeAllianceBadge", "call BadgeItem.BadgeClicked",
					"set AllianceCouncilMenuPanel.allianceCouncilCreatePanelNameTextField \"Sample Alliance\"",
					"call AllianceCouncilMenuPanel.ConfirmAllianceCreation", "frames 60");
				Assert.Contains("Alliance name already taken.", run.Screen());
				Assert.Null(SingletonManager<AllianceManager>.Instance.playerAlliance);
				Assert.Equal(AllianceMembership.None, SingletonManager<UserManager>.Instance.user.AllianceMembership);
				Assert.Equal(100500, run.MainScene.playerShipEntity.ship.TotalMinerals);
			}
		}

		[Fact]
		public void ChatListsTheDownloadedMessagesAndAnInboxRewardIsCollected()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.OpenMenuPanel ChatMenuPanel", "frames 60");
				Assert.Contains("Hello, sample sector!", run.Screen());

				run.Do("call ChatMenuPanel.TabClicked 4", "frames 30", "call InboxChatCell.ClaimButtonPressed", "frames 30");
				Assert.Contains("Collected!", run.Screen());
				Assert.Equal(5010, SingletonManager<UserManager>.Instance.user.Credits);
				Assert.Equal(ActivityType.RewardCollected, SingletonManager<MessageManager>.Instance.inboxMessageList.Single().ActivityType);
			}
		}

		[Fact]
		public void ATopCaptainsShipIsInspectedFromTheLadder()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.OpenMenuPanel LadderMenuPanel", "frames 30", "call TopCaptainsMenuItem.InspectShip");
				Assert.True(run.FramesUntil(() => Object.FindObjectOfType<InspectSceneController>()?.targetShipEntity?.characterEntities.Count == 1), run.Screen() + run.Log);
				InspectSceneController inspect = Object.FindObjectOfType<InspectSceneController>();
				Assert.Equal("InspectScene", Engine.ActiveSceneName);
				Assert.Equal("Captain Rival", inspect.targetUser.Name);
				Assert.Equal(6, inspect.targetShipEntity.roomEntities.Count);
				Assert.Equal("Pilot Zed", inspect.targetShipEntity.characterEntities[0].Character.CharacterName);
				Assert.Contains("Rival Cutter", run.Screen());

				run.Do("call InspectSceneUIManager.ScanEnemyShip", "frames 30");
				Assert.Equal(4998, SingletonManager<UserManager>.Instance.user.Credits);
				Assert.Equal(1f, inspect.targetShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha);
			}
		}
	}
}
