/*
 * Plays crew actions on the player's ship: selecting, equipping, levelling, storing, moving and
 * firing crew, recruiting, merging and gym training. Crew finds a ship's crew member by name, and
 * Tap sends a click straight to an object's EventTrigger when no screen position is needed. Drags
 * go through press, drag and release commands in screen pixels, using the camera mapping in the
 * existing comment. Several tests make the server refuse or the player short of starbux, and check
 * that nothing is spent.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PixelStarships.Tests
{
	public class CrewTests
	{
		/// <summary>
		/// First throws if no crew member has that name, so a missing crew member fails the test at
		/// the lookup.
		/// </summary>
		static CharacterEntity Crew(GameRun run, string name)
		{
			return run.MainScene.playerShipEntity.characterEntities.First(c => c.Character.CharacterName == name);
		}

		/// <summary>A tap on a crew member or room, as the event system hands it to the object's trigger.</summary>
		static void Tap(Component target)
		{
			// A crew member's trigger sits on its container object, while rooms carry theirs on
			// their own object.
			GameObject on = target is CharacterEntity crew ? crew.container : target.gameObject;
			// GetComponent returns null when the object has no EventTrigger, so the call then
			// throws.
			on.GetComponent<EventTrigger>().Execute(EventTriggerType.PointerClick, new PointerEventData(EventSystem.current));
		}

		[Fact]
		public void CrewMemberIsSelectedEquippedLevelledUpAndStoredInTheInventory()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				CharacterEntity ada = Crew(run, "Ensign Ada");
				Tap(ada);
				run.Do("frames 10");
				Assert.Contains("Level Up", run.Screen());

				run.Do("call MainSceneUIManager.OpenCharacterProfileMenu", "frames 30", "call CharacterMenuPanel.ToggleEquipMenu", "frames 10",
					"call CharacterMenuPanel.ToggleEquipSelectedItem", "frames 10");
				Assert.Contains("Level: 1/40", run.Screen());
				Assert.Contains("Remove", run.Screen());
				Assert.Equal("Helmet", ada.Character.EquippedItems.Single().ItemDesign.ItemDesignName);

				run.Do("call CharacterMenuPanel.ToggleEquipMenu", "call CharacterMenuPanel.UpgradeCharacter", "frames 60");
				Assert.Equal(2, ada.Character.Level);
				// Levelling to 2 costs 90 gas, taking the ship from 500 to 410.
				Assert.Equal(410, run.MainScene.playerShipEntity.ship.TotalGas);
				Assert.Contains("LV:2", run.Screen());

				Tap(ada);
				run.Do("frames 10", "call MainSceneUIManager.StoreCharacterToInventory", "frames 60");
				Assert.Equal(0, ada.Character.RoomId);
				// Storing clears the crew member's room id to 0, and the crew count on screen
				// drops to four of five.
				Assert.Contains("4/5", run.Screen());
			}
		}

		// Selected by a tap, a crew member is dragged by a second press (the camera: one world unit a pixel, the ship's
		// centre at the screen's (568, 320)).
		[Fact]
		public void ACrewMemberDraggedIntoAnotherRoomMovesThere()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				// The first press and release select the crew member; only the second press starts
				// the drag, 13 pixels left of the ship's centre, which lands in room 8.
				run.Do("press CharacterEntity#1", "release", "frames 30", "press CharacterEntity#1", "drag 555 320", "frames 10", "release", "frames 60");
				CharacterEntity ada = Crew(run, "Ensign Ada");
				Assert.Equal(8, ada.Character.RoomId);
				Assert.Equal("Bedroom", ada.CurrentRoom.room.RoomName);
				Assert.Contains("GameServer: /CharacterService/MoveCharacterToRoom?characterId=1&roomId=8", run.Log.ToString());
			}
		}

		[Fact]
		public void ACrewMemberDraggedOffTheShipIsFired()
		{
			// Crew of designs above 6 can be fired: Vet Eve (CharacterEntity#4) is a Veteran, design 7.
			using (var run = new GameRun())
			{
				run.ToMainScene();
				// The drag goes 240 pixels below the ship's centre, off the ship, which asks to
				// fire the crew member; the 150 frames let the question appear.
				run.Do("press CharacterEntity#4", "release", "frames 30", "press CharacterEntity#4", "drag 568 560", "frames 10", "release", "frames 150");
				Assert.Contains("Would you like to fire \"Vet Eve\" and get 100 Mineral back?", run.Screen());
				run.Do("call OptionPanelControoler.ButtonClicked true", "frames 30");
				Assert.DoesNotContain(run.MainScene.playerShipEntity.characterEntities, c => c.Character.CharacterName == "Vet Eve");
				Assert.Contains("4/5", run.Screen());
				// 600 minerals are the ship's minerals plus the 100 the firing question promises.
				Assert.Equal(600, run.MainScene.playerShipEntity.ship.TotalMinerals);
				Assert.Contains("GameServer: /CharacterService/DeleteCharacter?characterId=5", run.Log.ToString());
			}
		}

		[Fact]
		public void AnUpgradeTheServerRefusesShowsWhyAndCostsNothing()
		{
			using (var run = new GameRun(data => System.IO.File.WriteAllText(Path.Combine(data, "CharacterService/UpgradeCharacter.xml"), "<UpgradeCharacter errorMessage=\"Crew is busy.\" />")))
			{
				run.ToMainScene();
				CharacterEntity ada = Crew(run, "Ensign Ada");
				Tap(ada);
				run.Do("frames 10", "call MainSceneUIManager.OpenCharacterProfileMenu", "frames 30", "call CharacterMenuPanel.UpgradeCharacter", "frames 60");
				Assert.Contains("Crew is busy.", run.Screen());
				Assert.Equal(1, ada.Character.Level);
				// The refused upgrade keeps level 1 and all 500 gas.
				Assert.Equal(500, run.MainScene.playerShipEntity.ship.TotalGas);
			}
		}

		[Fact]
		public void ABoughtCrewMemberIsShownInTheCrewDisplaySceneAndJoinsTheShip()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.ShowResourceSubMenu 1", "call MainSceneUIManager.ResourceSubMenuButtonClicked", "frames 60", "call ShopMenuPanel.RecruitCrew");
				Assert.True(run.FramesUntil(() => run.Screen().Contains("Recruit Dee")), run.Screen() + run.Log);
				Assert.Equal("CrewDisplayScene", Engine.ActiveSceneName);
				Assert.Contains("5.0/20.0", run.Screen());
				// A recruit joins the ship's crew with room id 0, so it is not placed in any room.
				Assert.Contains(SingletonManager<ShipManager>.Instance.playerShip.Characters, c => c.CharacterName == "Recruit Dee" && c.RoomId == 0);

				run.Do("call CrewDisplaySceneController.ReturnToMainScene");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "MainScene" && run.MainScene != null && run.MainScene.playerShipEntity != null));
				run.Do("frames 150");
				// After returning, the recruit appears in the inventory list, not on the ship.
				Assert.Contains(run.MainScene.uiManager.inventoryCharacterList.GetComponentsInChildren<CharacterEntity>(), c => c.Character.CharacterName == "Recruit Dee");
			}
		}

		[Fact]
		public void TwoTopLevelCrewInABedroomMergeIntoOneThroughTheCrewMergeScene()
		{
			// The bedroom's two Veterans are level 40; the minerals the merge costs are bought with starbux.
			using (var run = new GameRun())
			{
				run.ToMainScene();
				// Room 8 holds the two level-40 crew members, and tapping it selects them for the
				// merge.
				run.Do("tap RoomEntity#8", "frames 10", "call MainSceneUIManager.RequestPrestigeMerge", "frames 100");
				Assert.Contains("Do you want to spend 418.6K Minerals", run.Screen());
				run.Do("call OptionPanelControoler.ButtonClicked true", "frames 10");
				// The missing 418180 minerals cost 4182 starbux, which is more than the mineral
				// count on screen shows.
				Assert.Contains("Acquire 418180 Minerals using 4182 Starbux?", run.Screen());

				run.Do("call OptionPanelControoler.ButtonClicked true");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "CrewMergeScene"), run.Screen() + run.Log);
				run.Do("frames 5");
				Ship ship = SingletonManager<ShipManager>.Instance.playerShip;
				// Ids 5 and 6 disappear and 7 appears, so the merged crew member has a new id.
				Assert.Equal(new[] { 1, 2, 3, 7 }, ship.Characters.Select(c => c.CharacterId).OrderBy(id => id).ToArray());
				Assert.Contains("GameServer: /CharacterService/MergeCharacters?characterId1=5&characterId2=6", run.Log.ToString());
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "MainScene"));
			}
		}

		[Fact]
		public void AMergeWhoseMineralsThePlayerCannotPayForOffersTheBankAndKeepsTheShip()
		{
			using (var run = new GameRun(data =>
			{
				string login = Path.Combine(data, "UserService", "DeviceLogin.xml");
				System.IO.File.WriteAllText(login, System.IO.File.ReadAllText(login).Replace("Credits=\"5000\"", "Credits=\"1\""));
			}))
			{
				run.ToMainScene();
				run.Do("tap RoomEntity#8", "frames 10", "call MainSceneUIManager.RequestPrestigeMerge", "frames 100",
					"call OptionPanelControoler.ButtonClicked true", "frames 10", "call OptionPanelControoler.ButtonClicked true", "frames 30");
				// With 1 starbux, the 4182 needed leaves 4181 short.
				Assert.Contains("You require 4181 more Starbux for this purchase.", run.Screen());
				Assert.DoesNotContain("Oops", run.Screen());
				run.Do("call MainSceneUIManager.HidePopupPanel", "frames 100");
				Assert.Equal("MainScene", Engine.ActiveSceneName);
				// All five crew members are still on the ship after the unpaid merge.
				Assert.Equal(5, SingletonManager<ShipManager>.Instance.playerShip.Characters.Count);
			}
		}

		[Fact]
		public void CrewTrainsInTheGymAndARushShowsTheTrainingResults()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				// Ada dragged into the gym (row 1's columns 8-9).
				run.Do("press CharacterEntity#1", "release", "frames 30", "press CharacterEntity#1", "drag 668 320", "frames 10", "release", "frames 150");
				CharacterEntity ada = Crew(run, "Ensign Ada");
				Assert.Equal(9, ada.Character.RoomId);
				Tap(ada);
				run.Do("frames 10", "call MainSceneUIManager.OpenGymMenu", "frames 30");
				Assert.Contains("Treadmill", run.Screen());
				Assert.Contains("50%", run.Screen());

				run.Do("call GymMenuPanel.ConfirmTraining", "frames 30");
				Assert.Equal(1, ada.Character.TrainingDesignId);
				// Starting training costs 100 gas, and the on-screen label shows the same total as
				// the ship.
				Assert.Equal(400, run.MainScene.playerShipEntity.ship.TotalGas);
				Assert.Equal("400", run.MainScene.uiManager.gasText.text);

				Tap(ada);
				run.Do("frames 10", "call MainSceneUIManager.RushCharacterClicked", "frames 5");
				Assert.Contains("Speed up crew training for 1 Starbux?", run.Screen());
				run.Do("call OptionPanelControoler.ButtonClicked true", "frames 60");
				Assert.Contains("LVL: 1/40", run.Screen());
				Assert.Contains("+5%", run.Screen());
				// After the rush, training is cleared to 0 and has given 5 HP and 40 XP, and
				// starbux went from 5000 to 4999 for the 1-starbux rush.
				Assert.Equal(new[] { 5, 40, 0, 4999 }, new[] { ada.Character.HpImprovement, ada.Character.Xp, ada.Character.TrainingDesignId, SingletonManager<UserManager>.Instance.user.Credits });
			}
		}
	}
}
