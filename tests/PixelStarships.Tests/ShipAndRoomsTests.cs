/*
 * Drives the game through scripted runs and checks the player's ship, its rooms and modules, and
 * the room and ship menus. Each test builds a GameRun with Run, which can first rewrite the
 * recorded server data files (through Edit or MoreMinerals). It then reaches the main scene, and
 * acts through Tap, direct EventTrigger events or Do's command strings. Assertions read the scene
 * objects, the managers' state, the text on screen (Screen) and the server request log (Log).
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PixelStarships.Tests
{
	public class ShipAndRoomsTests
	{
		// A run from the start, as a fresh program: the game's static state as it starts.
		static GameRun Run(System.Action<string> editData = null)
		{
			// Static fields keep their values between tests in one process, so a flag left set by
			// an earlier run would carry over as tutorial or open-menu state.
			TutorialManager.tutorialing = TutorialManager.tutorialManagerExist = TutorialCanvasSingleton.tutorialCanvasExist = false;
			MainSceneController.subMenuOpened = MainSceneController.selectionMenuOpened = false;
			return new GameRun(editData);
		}

		/// <summary>
		/// A plain text Replace on the file under the data folder, which changes every match; when
		/// from is not found, the file is written back unchanged and no error is raised.
		/// </summary>
		static void Edit(string data, string file, string from, string to)
		{
			string path = Path.Combine(data, file);
			System.IO.File.WriteAllText(path, System.IO.File.ReadAllText(path).Replace(from, to));
		}

		// Enough minerals (1000) for the laser's upgrade (800).
		static void MoreMinerals(string data)
		{
			// The same item record sits in both files, and both are raised so the item list and
			// the ship agree. With 1000 minerals, the 800 upgrade leaves 200.
			foreach (string file in new[] { "ItemService/ListItemsOfAShip.xml", "ShipService/GetShipByUserId.xml" })
				Edit(data, file, "<Item ItemId=\"1\" ItemDesignId=\"1\" ShipId=\"1\" Quantity=\"500\" />", "<Item ItemId=\"1\" ItemDesignId=\"1\" ShipId=\"1\" Quantity=\"1000\" />");
		}

		// A tap on a room, a list cell...: its EventTrigger's click.
		static void Tap(GameObject target)
		{
			target.GetComponent<EventTrigger>().Execute(EventTriggerType.PointerClick, new PointerEventData(EventSystem.current));
		}

		static RoomEntity Room(GameRun run, string name)
		{
			// Single throws unless exactly one room has that name, so names held by two rooms,
			// such as "Lift", can't be looked up here.
			return run.MainScene.playerShipEntity.roomEntities.Single(r => r.room.RoomName == name);
		}

		[Fact]
		public void TheShipShowsItsBackgroundCrewInTheirRoomsModulesAndItems()
		{
			using (var run = Run())
			{
				run.ToMainScene();
				ShipEntity ship = run.MainScene.playerShipEntity;
				Assert.Same(SingletonManager<SpriteManager>.Instance.GetSpriteById(1401).unitySprite, run.MainScene.background.GetComponent<Image>().sprite);
				foreach (CharacterEntity crew in ship.characterEntities)
				{
					RoomEntity room = crew.CurrentRoom;
					Assert.Equal(crew.Character.RoomId, room.room.RoomId);
					Assert.Contains(crew, room.friendlyCharactersInRoom);
					// A room is 25 units wide per column, so a crew member must stand between the
					// room's left edge and that edge plus Columns × 25; a 2-column room spans 50
					// units.
					Assert.InRange(crew.transform.localPosition.x, room.transform.localPosition.x, room.transform.localPosition.x + room.RoomDesign.Columns * 25);
					Assert.All(crew.parts, part => Assert.NotNull(part.GetComponent<Image>().sprite));
				}
				RoomEntity shield = Room(run, "Shield");
				// IsType fails unless the shield room holds exactly one module and that module is
				// a trap module.
				var trap = Assert.IsType<TrapModuleEntity>(shield.modules.Single());
				Assert.Equal("Trap", trap.item.ItemDesign.ItemDesignName);
				Assert.Same(shield.moduleContainer.transform, trap.transform.parent);
				// Tapped, its info shown, the module goes back into its room.
				run.Do("tap TrapModuleEntity", "frames 10", "call MainSceneUIManager.ShowModuleInfo", "frames 10");
				Assert.Contains("Trap.", run.Screen());
				// The explicit null check passes only while the trap object still exists, and it
				// must be back under the shield's module container after its info was shown.
				Assert.True(trap != null && trap.transform.parent == shield.moduleContainer.transform);
				// Each entry is the design name joined to the text the list shows for it, as in
				// "Helmet 1(1)".
				string[] equipment = run.MainScene.uiManager.inventoryEquipmentList.GetComponentsInChildren<EquipmentInventoryItem>()
					.Select(e => e.item.ItemDesign.ItemDesignName + " " + e.equipmentText.text).ToArray();
				Assert.Contains("Helmet 1(1)", equipment);
				Assert.Contains("Trap 1(1)", equipment);
				Assert.Equal(100, Room(run, "Mineral Storage").resourceObject.GetComponent<ItemEntity>().Quantity);
			}
		}

		[Fact]
		public void TheRoomMenuUpgradesALaserAndTheRushFinishesIt()
		{
			using (var run = Run(MoreMinerals))
			{
				run.ToMainScene();
				RoomEntity laser = Room(run, "Laser");
				Tap(laser.gameObject);
				run.Do("frames 10", "call MainSceneUIManager.OpenRoomProfileMenu", "frames 20");
				// The room profile menu shows the laser's upgrade cost of 800.
				Assert.Contains("800", run.Screen());
				run.Do("call RoomMenuPanel.UpgradeRoom", "frames 30");
				Assert.Equal(RoomStatus.Upgrading, laser.room.RoomStatus);
				Assert.Equal("Laser Lv2", laser.room.upgradeToRoomDesign.RoomName);
				// The edited data gives 1000 minerals, and the 800 upgrade leaves 1000 − 800 =
				// 200.
				Assert.Equal(200, run.MainScene.playerShipEntity.ship.TotalMinerals);

				Tap(laser.gameObject);
				run.Do("frames 10");
				// A second tap on a room that is upgrading offers Rush in the selection menu.
				Assert.Contains("Rush", run.Screen());
				run.Do("call MainSceneUIManager.SelectionMenuRush", "frames 30");
				Assert.Equal(RoomStatus.Normal, laser.room.RoomStatus);
				// Once rushed, the same RoomEntity now carries the upgraded design's name "Laser
				// Lv2"; no new room object is made.
				Assert.Same(laser, Room(run, "Laser Lv2"));
			}
		}

		[Fact]
		public void CancellingAnUpgradeGivesBackHalfItsCost()
		{
			using (var run = Run(MoreMinerals))
			{
				run.ToMainScene();
				RoomEntity laser = Room(run, "Laser");
				Tap(laser.gameObject);
				run.Do("frames 10", "call MainSceneUIManager.OpenRoomProfileMenu", "frames 20", "call RoomMenuPanel.UpgradeRoom", "frames 30");
				Tap(laser.gameObject);
				// The cancel opens a confirmation that appears over about 100 frames;
				// ButtonClicked with true answers it with yes.
				run.Do("frames 10", "call MainSceneUIManager.SelectionMenuCancel", "frames 100", "call OptionPanelControoler.ButtonClicked true", "frames 30");
				Assert.Equal(RoomStatus.Normal, laser.room.RoomStatus);
				Assert.Equal("Laser", laser.room.RoomName);
				// The upgrade leaves 200, and cancelling returns half of the 800 cost: 200 + 400 =
				// 600.
				Assert.Equal(600, run.MainScene.playerShipEntity.ship.TotalMinerals);
			}
		}

		[Fact]
		public void ARemovedRoomLeavesTheShipForTheInventory()
		{
			using (var run = Run())
			{
				run.ToMainScene();
				ShipEntity ship = run.MainScene.playerShipEntity;
				Tap(Room(run, "Shield").gameObject);
				run.Do("frames 10", "call MainSceneUIManager.StoreRoomToInventory", "frames 60");
				Assert.DoesNotContain(ship.roomEntities, r => r.room.RoomName == "Shield");
				// The room stays in the ship's data under RoomId 4, only its status changes to
				// Inventory.
				Assert.Equal(RoomStatus.Inventory, ship.ship.Rooms.Single(r => r.RoomId == 4).RoomStatus);
				Assert.Equal("Shield", run.MainScene.uiManager.inventoryRoomList.GetComponentInChildren<RoomEntity>().inventoryRoomDesign.RoomName);
				// The grid is indexed by column first, then row: the shield stood at column 6 of
				// row 0.
				Assert.Null(ship.gridMap.grid[6, 0].room);
			}
		}

		// The camera shows one world unit a pixel, the ship's centre at the screen's (568, 320): the columns 6-7 of rows 2, 1
		// and 0 centre at (618, 295), (618, 320) and (618, 345). The third deck's cells right of the council are free.
		[Fact]
		public void AShopRoomDraggedOntoFreeCellsIsBuiltThere()
		{
			using (var run = Run())
			{
				run.ToMainScene();
				ShipEntity ship = run.MainScene.playerShipEntity;
				// The shop (the RECRUIT button) lists the rooms the ship can buy; a tap on its shield buys it when the finger lifts.
				run.Do("call MainSceneUIManager.ShowResourceSubMenu 1", "call MainSceneUIManager.ResourceSubMenuButtonClicked", "frames 60");
				// The shield is offered at 400 minerals, and buying it from 500 leaves the 100
				// checked below.
				Assert.Contains("Shield 400", run.Screen());
				// The press before BuyRoom holds a finger down, so the release in the next step is
				// the lift that completes the purchase.
				run.Do("press 100 100", "frames 1", "call ShopMenuPanel.BuyRoom 3");
				// The new room waits on the highlight in the middle; a press on it (wired to SelectionHighlightClicked) picks it up.
				run.Do("release", "frames 5", "press 568 320", "frames 1", "call MainSceneUIManager.SelectionHighlightClicked",
					"drag 618 295", "frames 10", "release", "frames 60");
				// 20 is the id given to the newly bought room.
				RoomEntity built = ship.roomEntities.Single(r => r.room.RoomId == 20);
				Assert.Equal((2, 6, "Shield"), (built.room.Row, built.room.Column, built.room.RoomName));
				// The built room spans columns 6 and 7 of row 2, so grid cell [7, 2] points to it
				// too.
				Assert.Same(built.gameObject, ship.gridMap.grid[7, 2].room);
				Assert.Equal(100, ship.ship.TotalMinerals);
			}
		}

		[Fact]
		public void ASelectedRoomDraggedOntoFreeCellsMovesThere()
		{
			using (var run = Run())
			{
				run.ToMainScene();
				ShipEntity ship = run.MainScene.playerShipEntity;
				// The first press and release selects the shield; the second press grabs it so the
				// drag can move it. The drag ends at the centre of columns 6-7 of row 2.
				run.Do("press ShieldRoomEntity", "release", "frames 30", "press ShieldRoomEntity", "drag 618 295", "frames 10", "release", "frames 60");
				RoomEntity shield = Room(run, "Shield");
				Assert.Equal((2, 6), (shield.room.Row, shield.room.Column));
				Assert.Same(shield.gameObject, ship.gridMap.grid[6, 2].room);
				Assert.Null(ship.gridMap.grid[6, 0].room);
				// The move is sent to the server with the room's id and its new row and column.
				Assert.Contains("GameServer: /RoomService/MoveRoom?roomId=4&row=2&column=6", run.Log.ToString());
				// Moved, it is picked up and moved again: back to row 0.
				run.Do("press ShieldRoomEntity", "release", "frames 30", "press ShieldRoomEntity", "drag 618 345", "frames 10", "release", "frames 60");
				Assert.Equal((0, 6), (shield.room.Row, shield.room.Column));
				Assert.Contains("GameServer: /RoomService/MoveRoom?roomId=4&row=0&column=6", run.Log.ToString());
			}
		}

		[Fact]
		public void AModuleDraggedFromTheInventoryIntoARoomIsFittedThere()
		{
			using (var run = Run(data =>
			{
				// A completed research of type ModuleCapacity is added with argument 1, so rooms
				// can take a module.
				Edit(data, "ResearchService/ListAllResearchDesigns2.xml", "</ResearchDesigns>", "<ResearchDesign ResearchDesignId=\"97\" ResearchName=\"Modules\" ResearchDescription=\"Modules.\" ResearchDesignType=\"ModuleCapacity\" Argument=\"1\" SpriteId=\"1503\" ResearchTime=\"60\" GasCost=\"100\" StarbuxCost=\"0\" RequiredLabLevel=\"1\" RequiredResearchDesignId=\"0\" /></ResearchDesigns>");
				Edit(data, "ResearchService/ListAllResearches.xml", "<Researches />", "<Researches><Research ResearchId=\"97\" ResearchDesignId=\"97\" ShipId=\"1\" ResearchStartDate=\"2016-01-01T00:00:00\" ResearchState=\"Completed\" /></Researches>");
			}))
			{
				run.ToMainScene();
				// The trap item, dragged up out of the list; the point the game places it by (half its size below and left of
				// the finger) lands in the laser.
				run.Do("press EquipmentInventoryItem#3", "drag 568 330", "drag 618 395", "frames 10", "release", "frames 60");
				RoomEntity laser = Room(run, "Laser");
				Assert.Equal("Trap", Assert.IsType<TrapModuleEntity>(laser.modules.Single()).item.ItemDesign.ItemDesignName);
				// The server is told which item ids the laser (roomId 3) now holds.
				Assert.Contains("GameServer: /RoomService/UpdateItemsForRoom?roomId=3&itemIds=6", run.Log.ToString());
			}
		}

		[Fact]
		public void AnUpgradeTheServerRefusesShowsItsErrorAndChangesNothing()
		{
			using (var run = Run(data =>
			{
				MoreMinerals(data);
				// With no recorded reply for UpgradeRoom, the upgrade request fails.
				System.IO.File.Delete(Path.Combine(data, "RoomService", "UpgradeRoom.xml"));
			}))
			{
				run.ToMainScene();
				RoomEntity laser = Room(run, "Laser");
				Tap(laser.gameObject);
				run.Do("frames 10", "call MainSceneUIManager.OpenRoomProfileMenu", "frames 20", "call RoomMenuPanel.UpgradeRoom", "frames 30");
				// The failure shows an error message containing "Oops", and the room and minerals
				// stay as they were: Normal status and all 1000 minerals.
				Assert.Contains("Oops", run.Screen());
				Assert.Equal(RoomStatus.Normal, laser.room.RoomStatus);
				Assert.Equal(1000, run.MainScene.playerShipEntity.ship.TotalMinerals);
			}
		}

		[Fact]
		public void ANewPlayersTutorialResumesPastThePhasesTheShipHasDone()
		{
			// Tutorial status 0 makes the user a new player starting the tutorial.
			using (var run = Run(data => Edit(data, "UserService/DeviceLogin.xml", "TutorialStatus=\"59\"", "TutorialStatus=\"0\"")))
			{
				run.ToMainScene();
				Assert.Equal(0, SingletonManager<UserManager>.Instance.user.TutorialStatus);
				// The ship has a laser (phase 7), crew not special (32) and crew working in the laser (42).
				Assert.Equal(42, SingletonManager<TutorialManager>.Instance.currentStep);
				Assert.True(TutorialManager.tutorialing);
			}
		}

		[Fact]
		public void DraggingTheHueBarRepaintsTheShipAndSaveSendsIt()
		{
			using (var run = Run(data =>
			{
				// A completed Paint research is added; with it the colour picker opens with its
				// disable panel hidden.
				Edit(data, "ResearchService/ListAllResearchDesigns2.xml", "</ResearchDesigns>", "<ResearchDesign ResearchDesignId=\"90\" ResearchName=\"Paint\" ResearchDescription=\"Paint.\" ResearchDesignType=\"Paint\" Argument=\"1\" SpriteId=\"1503\" ResearchTime=\"60\" GasCost=\"100\" StarbuxCost=\"0\" RequiredLabLevel=\"1\" RequiredResearchDesignId=\"0\" /></ResearchDesigns>");
				Edit(data, "ResearchService/ListAllResearches.xml", "<Researches />", "<Researches><Research ResearchId=\"90\" ResearchDesignId=\"90\" ShipId=\"1\" ResearchStartDate=\"2016-01-01T00:00:00\" ResearchState=\"Completed\" /></Researches>");
			}))
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.OpenShipColorPickerMenu", "frames 30");
				var panel = Object.FindObjectOfType<ShipColorPickerPanel>();
				Assert.False(panel.paintDisablePanel.activeSelf);
				var hue = panel.hueSettings.GetComponent<EventTrigger>();
				// The drag on the hue bar moves from y 0 to y 100, and the exterior's material
				// then reads a _Hue of 0.5.
				hue.Execute(EventTriggerType.BeginDrag, new PointerEventData(EventSystem.current) { position = new Vector2(0, 0) });
				hue.Execute(EventTriggerType.Drag, new PointerEventData(EventSystem.current) { position = new Vector2(0, 100) });
				hue.Execute(EventTriggerType.EndDrag, new PointerEventData(EventSystem.current) { position = new Vector2(0, 100) });
				Assert.Equal(0.5f, run.MainScene.playerShipEntity.shipExterior.GetComponent<Image>().material.GetFloat("_Hue"));
				// Confirming closes the panel, logs the new hue and writes it into the ship
				// manager's shared material.
				run.Do("call ShipColorPickerPanel.ConfirmColorChanges", "frames 60");
				Assert.Null(Object.FindObjectOfType<ShipColorPickerPanel>());
				Assert.Contains("Hue: 0.5", run.Log.ToString());
				Assert.Equal(0.5f, SingletonManager<ShipManager>.Instance.playerShip.sharedMaterial.GetFloat("_Hue"));
			}
		}
	}
}
