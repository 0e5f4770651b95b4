/*
 * End-to-end battle and AI-menu tests: each test builds a GameRun whose data callback rewrites the
 * XML server answers in its data folder, then drives the game with command strings through Do and
 * polls frame by frame with FramesUntil. The assertions read BattleManager state, the current
 * BattleSceneController's ship entities, the user's trophies, the rendered screen text and the
 * run's log. Most battle tests go through Attack, which moves from the main scene into the battle
 * scene and starts the fight, then wait on Ended before checking the outcome.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using Xunit;

namespace PixelStarships.Tests
{
	public class BattleTests
	{
		/// <summary>
		/// Fetched on every access, so it always reflects the current BattleManager singleton.
		/// </summary>
		static BattleManager Battles { get { return SingletonManager<BattleManager>.Instance; } }

		/// <summary>
		/// Looked up again on each use, so after a scene change it finds the controller of the
		/// scene now loaded, or null if there is none.
		/// </summary>
		static BattleSceneController Scene { get { return Object.FindObjectOfType<BattleSceneController>(); } }

		// A run from the start (with a player past the tutorial if asked)
		static GameRun Run(bool pastTutorial = false, System.Action<string> editData = null)
		{
			// The callback gets the data folder's path, which Edit joins with an answer file's
			// relative path; the tutorial edit runs before any custom edit, so both can touch the
			// same run.
			return new GameRun(data =>
			{
				// A plain text replace: if the login answer has no TutorialStatus="0", nothing
				// changes and the player stays wherever the file puts them.
				if (pastTutorial)
					Edit(data, "UserService/DeviceLogin.xml", x => x.Replace("TutorialStatus=\"0\"", "TutorialStatus=\"57\""));
				editData?.Invoke(data);
			});
		}

		/// <summary>
		/// Rewrites one answer file in place: reads all of it, applies the edit, writes the result
		/// back; an edit whose Replace finds no match leaves the file as it was.
		/// </summary>
		static void Edit(string data, string file, System.Func<string, string> edit)
		{
			string path = Path.Combine(data, file);
			System.IO.File.WriteAllText(path, edit(System.IO.File.ReadAllText(path)));
		}

		// From the ship to the battle scene: it finds the opponent (the Drifter) and the player attacks.
		static void Attack(GameRun run)
		{
			run.ToMainScene();
			run.Do("call MainSceneUIManager.GoToScene BattleScene");
			// The opponent's name on screen marks the end of matchmaking; the screen and the log
			// go into the failure message.
			Assert.True(run.FramesUntil(() => run.Screen().Contains("Drifter")), run.Screen() + run.Log);
			run.Do("call BattleSceneUIManager.AttackEnemyShip");
			// Only once battleRunning is set does a test start sending drags and taps to the
			// battle.
			Assert.True(run.FramesUntil(() => Battles.battleRunning), run.Log.ToString());
		}

		// The battle is over and its outcome decided (the game over comes a moment after the last frame)
		static bool Ended { get { return !Battles.battleRunning && Battles.currentBattle.OutcomeType != OutcomeType.Playing; } }

		[Fact]
		public void AttackingTheSmallerShipWinsItsTrophiesAndGoesBackToTheShip()
		{
			using (var run = Run())
			{
				Attack(run);
				// The laser's aim button dragged onto a room of the Drifter: the finger enters the room, the laser targets it.
				int laser = Scene.attackingShipEntity.battleRooms.FindIndex(r => r is WeaponRoomEntity);
				RoomEntity aimed = Scene.defendingShipEntity.roomEntities.Last();
				// Drag commands name a room as RoomEntity# plus its position in
				// FindObjectsOfType's array, counted from 1, hence the +1.
				int aimedIndex = System.Array.IndexOf(Object.FindObjectsOfType<RoomEntity>(), aimed) + 1;
				run.Do("press 300 40", "frames 1", "call BattleSceneUIManager.BeginAimDrag " + laser, "drag RoomEntity#" + aimedIndex, "frames 1",
					"call BattleSceneUIManager.StopAimDrag " + laser, "release", "frames 5");
				// The laser now aims at the exact RoomEntity picked, not just at any room of the
				// Drifter.
				Assert.Same(aimed, Scene.attackingShipEntity.battleRooms[laser].TargetRoom);
				// Its power bar dragged down a step: less power for the laser.
				int power = Scene.attackingShipEntity.battleRooms[laser].AssignedPower;
				// Dragging the power bar down from y 200 to 100 is expected to lower the power by
				// exactly one step, as the SetRoomPower check below shows.
				run.Do("press 300 200", "frames 1", "call BattleSceneUIManager.PowerControlBeginDrag " + laser, "drag 300 100", "frames 2",
					"call BattleSceneUIManager.PowerControlDrag " + laser, "call BattleSceneUIManager.PowerControlEndDrag " + laser, "release", "frames 5");
				// A crew member dragged into another room of the ship.
				CharacterEntity ada = Scene.attackingShipEntity.characterEntities.First(c => c.Character.CharacterId == 1);
				RoomEntity shield = Scene.attackingShipEntity.roomEntities.First(r => r is ShieldRoomEntity);
				// Ada, the crew member with CharacterId 1, is pressed and dragged onto the shield
				// room; both are named by 1-based index in the same way as the aimed room.
				run.Do("press CharacterEntity#" + (System.Array.IndexOf(Object.FindObjectsOfType<CharacterEntity>(), ada) + 1), "frames 1",
					"drag RoomEntity#" + (System.Array.IndexOf(Object.FindObjectsOfType<RoomEntity>(), shield) + 1), "frames 2", "release", "frames 5");
				// The battle's commands carry them, as the server is sent them.
				string commands = Battles.ManualCommandsString;
				int laserId = Scene.attackingShipEntity.battleRooms[laser].room.RoomId;
				// Frame is matched as any number, since the frame on which each command lands can
				// vary; ActorId and TargetId are the room ids.
				Assert.Matches("CommandType=\"SetTarget\" Frame=\"\\d+\" ActorId=\"" + laserId + "\" TargetId=\"" + aimed.room.RoomId + "\"", commands);
				// Power is one below what was read before the drag: if it was 3, Parameter must be
				// "2". TargetId is 0 for a power change.
				Assert.Matches("CommandType=\"SetRoomPower\" Frame=\"\\d+\" ActorId=\"" + laserId + "\" TargetId=\"0\" Parameter=\"" + (power - 1) + "\"", commands);
				// A crew move is sent as a SetTarget whose actor is the character's id, 1, and
				// whose target is the shield room.
				Assert.Matches("CommandType=\"SetTarget\" Frame=\"\\d+\" ActorId=\"1\" TargetId=\"" + shield.room.RoomId + "\"", commands);
				// Up to 900 frames for the commands to reach the server, then up to 6000 for the
				// battle to end.
				Assert.True(run.FramesUntil(() => run.Log.ToString().Contains("GameServer: /BattleService/UpdateManualCommands"), 900), run.Log.ToString());
				Assert.True(run.FramesUntil(() => Ended, 6000), run.Log.ToString());

				ShipEntity drifter = Scene.defendingShipEntity;
				Assert.Equal(OutcomeType.AttackerWon, Battles.currentBattle.OutcomeType);
				Assert.Equal(0, drifter.Hp);
				// At least one Drifter room took damage without being destroyed.
				Assert.Contains(drifter.roomEntities, r => r.Hp > 0 && r.Hp < r.MaxHp);
				// The player's hull takes no damage in this fight.
				Assert.Equal(1000, Scene.attackingShipEntity.Hp);
				// The win is expected to leave the user with 1010 trophies; the losing test
				// expects 990 and the retreat 1000.
				Assert.Equal(1010, SingletonManager<UserManager>.Instance.user.Trophy);

				run.Do("frames 60", "call BattleSceneController.GoToScene MainScene");
				// The ship entity being set shows that the main scene is built, not just active.
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "MainScene" && run.MainScene.playerShipEntity != null), run.Screen());
				Assert.Null(Battles.currentBattle);
				run.Do("frames 300");
				// Three hundred frames later the main scene's UI shows the new trophy count.
				Assert.Contains("1010", run.Screen());
			}
		}

		[Fact]
		public void TheMatchFoundPreviewRatesTheMineralsAndTheGasEachByItsOwnWin()
		{
			// Minerals get a very high win and gas none, so the two gains texts can only differ if
			// each is rated on its own value.
			using (var run = Run(editData: data => Edit(data, "BattleService/CreateBattle3.xml",
				x => x.Replace("WinMineralsResult=\"100\" WinGasResult=\"100\"", "WinMineralsResult=\"100000\" WinGasResult=\"0\""))))
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.GoToScene BattleScene");
				Assert.True(run.FramesUntil(() => run.Screen().Contains("Drifter")), run.Screen() + run.Log);
				BattleSceneUIManager ui = Object.FindObjectOfType<BattleSceneUIManager>();
				Assert.Equal("JACKPOT", ui.matchmakingMineralGainsText.text);
				Assert.Equal("BARREN", ui.matchmakingGasGainsText.text);
			}
		}

		[Fact]
		public void AnAndroidRoomToldToWieldTheHighestCrewDamageWieldsIt()
		{
			using (var run = Run(editData: data =>
			{
				// The missile launcher made an android room, with a second missile (a higher crew damage, a later id) and the AI
				// line "always wield the highest crew damage" (action 38).
				Edit(data, "RoomService/ListRoomDesigns2.xml", x => x.Replace("RoomType=\"Missile\"", "RoomType=\"Android\""));
				// The second missile has CharacterDamage 5, which the room's AI line should
				// prefer.
				Edit(data, "RoomService/ListMissileDesigns.xml", x => x.Replace("</MissileDesigns>",
					"<MissileDesign MissileDesignId=\"2\" MissileDesignName=\"Crew Missile\" MissileType=\"Rocket\" FlightType=\"Straight\" CharacterDamage=\"5\" SpriteId=\"1501\" /></MissileDesigns>"));
				Edit(data, "ItemService/ListItemDesigns2.xml", x => x.Replace("</ItemDesigns>",
					"<ItemDesign ItemDesignId=\"22\" ItemDesignName=\"Crew Missile\" ItemType=\"Missile\" Rarity=\"Common\" Rank=\"1\" ImageSpriteId=\"1305\" LogoSpriteId=\"1355\" MissileDesignId=\"2\" /></ItemDesigns>"));
				Edit(data, "RoomService/ListActionTypes2.xml", x => x.Replace("</ActionTypes>",
					"<ActionType ActionTypeId=\"38\" ActionTypeKey=\"SetItemCharacterDamage\" ActionTypeName=\"Highest Crew Damage\" ActionTypeCategory=\"SetItem\" ConditionTypeCategory=\"None\" RoomType=\"All\" IsAvailable=\"true\" /></ActionTypes>"));
				// AttackingShipXml carries the whole ship as XML text inside an attribute, so it
				// is parsed, edited and written back as a string.
				string file = Path.Combine(data, "BattleService", "CreateBattle3.xml");
				XDocument answer = XDocument.Load(file);
				XElement battle = answer.Descendants("Battle").Single();
				XElement ship = XElement.Parse((string)battle.Attribute("AttackingShipXml"));
				// Only the room with RoomDesignId 11 gets the line, as its first (index 0) with
				// condition 1 and action 38.
				ship.Descendants("Room").Single(r => (string)r.Attribute("RoomDesignId") == "11").Add(XElement.Parse(
					"<RoomActions><RoomAction RoomActionId=\"11\" RoomId=\"11\" RoomActionIndex=\"0\" ConditionTypeId=\"1\" ActionTypeId=\"38\" /></RoomActions>"));
				// Five of the new missile item go into the ship's stock for the android room to
				// pick from.
				ship.Element("Items").Add(XElement.Parse("<Item ItemId=\"22\" ItemDesignId=\"22\" ShipId=\"1\" Quantity=\"5\" />"));
				battle.SetAttributeValue("AttackingShipXml", ship.ToString(SaveOptions.DisableFormatting));
				System.IO.File.WriteAllText(file, answer.ToString(SaveOptions.DisableFormatting));
			}))
			{
				Attack(run);
				AndroidRoomEntity android = Scene.attackingShipEntity.battleRooms.OfType<AndroidRoomEntity>().Single();
				// Waits for the android room to choose its item; the choice happens during the
				// battle, not at its start.
				Assert.True(run.FramesUntil(() => android.androidItem != null), run.Log.ToString());
				// Item design 22 is the one added with the crew missile, so the higher crew damage
				// won the choice.
				Assert.Equal(22, android.androidItem.ItemDesignId);
			}
		}

		[Fact]
		public void AStrongerShipDestroysThePlayersShip()
		{
			using (var run = Run(editData: data =>
			{
				// The opponent with a hull of 3000, a shield, a second reactor and two lasers that target any room.
				string file = Path.Combine(data, "BattleService", "CreateBattle3.xml");
				XDocument answer = XDocument.Load(file);
				XElement battle = answer.Descendants("Battle").Single();
				XElement ship = XElement.Parse((string)battle.Attribute("DefendingShipXml"));
				ship.SetAttributeValue("Hp", 3000);
				// Each row is RoomId, RoomDesignId, Row and Column, in the order of the format
				// string below.
				int[][] rooms = { new[] { 104, 2, 0, 6 }, new[] { 105, 4, 1, 1 }, new[] { 106, 3, 1, 3 }, new[] { 107, 3, 1, 5 } };
				foreach (int[] r in rooms)
					ship.Element("Rooms").Add(XElement.Parse(string.Format("<Room RoomId=\"{0}\" ShipId=\"2\" RoomDesignId=\"{1}\" Row=\"{2}\" Column=\"{3}\" RoomStatus=\"Normal\">{4}</Room>", r[0], r[1], r[2], r[3],
						r[1] == 3 ? "<RoomActions><RoomAction RoomActionId=\"" + r[0] + "\" RoomId=\"" + r[0] + "\" ConditionTypeId=\"1\" ActionTypeId=\"2\" /></RoomActions>" : "")));
				battle.SetAttributeValue("DefendingShipXml", ship.ToString(SaveOptions.DisableFormatting));
				System.IO.File.WriteAllText(file, answer.ToString(SaveOptions.DisableFormatting));
			}))
			{
				Attack(run);
				Assert.True(run.FramesUntil(() => Ended, 6000), run.Log.ToString());

				Assert.Equal(OutcomeType.DefenderWon, Battles.currentBattle.OutcomeType);
				Assert.Equal(0, Scene.attackingShipEntity.Hp);
				// The opponent survives with hull left, so the outcome follows from the player's
				// hull reaching 0.
				Assert.True(Scene.defendingShipEntity.Hp > 0);
				Assert.Equal(990, SingletonManager<UserManager>.Instance.user.Trophy);
			}
		}

		[Fact]
		public void AnEscapeTriedWhenTheRollFavoursItIsARetreat()
		{
			using (var run = Run())
			{
				Attack(run);
				// The player taps ESCAPE at a frame whose roll is under the escape chance (the escape is tried the frame after).
				int chance = 0;
				// chance is set inside the condition as a side effect, and only once the frame
				// passes 60, so after the wait it holds the probability of the frame that
				// satisfied the roll, which the screen check then reads.
				Assert.True(run.FramesUntil(() => Battles.currentFrame > 60
					&& Battles.GetRandomNumber(Battles.currentFrame + 1) < (chance = Scene.attackingShipEntity.GetEscapeProbability(Scene.defendingShipEntity.ship))));
				Assert.Contains("ESCAPE: " + chance + "%", run.Screen());
				run.Do("call BattleSceneUIManager.AttemptEscape");
				// The escape roll favoured the player, so the battle ends with a retreat rather
				// than a win or a loss.
				Assert.True(run.FramesUntil(() => Ended), run.Log.ToString());

				Assert.Equal(OutcomeType.AttackerRetreated, Battles.currentBattle.OutcomeType);
				Assert.True(Scene.attackingShipEntity.Hp > 0 && Scene.defendingShipEntity.Hp > 0);
				// A retreat leaves trophies unchanged at 1000.
				Assert.Equal(1000, SingletonManager<UserManager>.Instance.user.Trophy);
			}
		}

		[Fact]
		public void TheStarlogReplaysTheDefenceToItsRecordedEnd()
		{
			using (var run = Run(pastTutorial: true))
			{
				// Past the tutorial, the captain's log opens after login with the Drifter's attack
				// on the player's ship.
				run.ToMainScene(readTheCaptainsLog: true); // the captain's log opens: the Drifter attacked since the last login
				Assert.Contains("Defense against <color=white>Drifter</color>", run.Screen());
				run.Do("call StarlogMenuItem.ViewReplay");
				// In a replay the battle scene shows the player's own ship by name.
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "BattleScene" && run.Screen().Contains("Sample Starship")), run.Screen() + run.Log);
				Assert.True(Battles.currentBattle.isReplay);
				run.Do("call BattleSceneUIManager.AttackEnemyShip");
				Assert.True(run.FramesUntil(() => Battles.battleRunning));
				// A replay's end is spotted by the attacker's hull reaching 0, not by Ended, since
				// the recorded outcome comes from the defence.
				Assert.True(run.FramesUntil(() => !Battles.battleRunning && Scene.attackingShipEntity.Hp == 0, 6000), run.Log.ToString());

				// The Drifter attacked and lost: the replay ends with its ship destroyed; a replay changes nothing.
				Assert.Equal("Drifter", Scene.attackingShipEntity.ship.ShipName);
				Assert.Equal(0, Scene.attackingShipEntity.Hp);
				Assert.True(Scene.defendingShipEntity.Hp > 0);
				// Trophies stay at 1000: a replay touches no user state.
				Assert.Equal(1000, SingletonManager<UserManager>.Instance.user.Trophy);
				run.Do("call BattleSceneController.GoToScene MainScene");
				Assert.True(run.FramesUntil(() => Engine.ActiveSceneName == "MainScene"));
			}
		}

		[Fact]
		public void ARoomAICommandMadeInTheAIMenuIsKeptOnTheRoom()
		{
			using (var run = Run())
			{
				run.ToMainScene();
				// Each selection picks entry 0 of the list shown, first for the condition and then
				// for the action; the frames between calls let each panel open.
				run.Do("tap WeaponRoomEntity", "frames 30", "call MainSceneUIManager.ShowAIMenu false", "frames 60",
					"call AIMenuPanel.NewAICommandClicked", "frames 30",
					"call AIMenuPanel.AIMenuSetupSelectionClicked 0", "frames 30", // condition: Always
					"call AIMenuPanel.AIMenuSetupSelectionClicked 0", "frames 30", // action: Target Any Room
					"call AIMenuPanel.ConfirmAICommand", "frames 60");

				// The laser had one line (Always: Target Any Room); the new one comes second.
				Room laser = run.MainScene.playerShipEntity.ship.Rooms.Single(r => r.RoomType == RoomType.Laser);
				// The laser starts with one line from the data files, so the confirmed one makes
				// two.
				Assert.Equal(2, laser.RoomActions.Count);
				RoomAction action = laser.RoomActions[1];
				Assert.Equal(new[] { "Always", "Target Any Room" }, new[] { action.ConditionType.ConditionTypeName, action.ActionType.ActionTypeName });
				// AI lines are shown numbered from 1, so the second line reads "2. Always".
				Assert.Contains("2. Always", run.Screen());

				// A third line is answered at its own index.
				run.Do("call AIMenuPanel.NewAICommandClicked", "frames 30", "call AIMenuPanel.AIMenuSetupSelectionClicked 0", "frames 30",
					"call AIMenuPanel.AIMenuSetupSelectionClicked 0", "frames 30", "call AIMenuPanel.ConfirmAICommand", "frames 60");
				// Every line gets the next index in order, with no gaps or repeats.
				Assert.Equal(new[] { 0, 1, 2 }, laser.RoomActions.Select(a => a.RoomActionIndex));
				Assert.Contains("3. Always", run.Screen());
			}
		}

		[Fact]
		public void ACrewMembersAICommandsCopiedArePastedOntoAnother()
		{
			using (var run = Run())
			{
				run.ToMainScene();
				// Characters 2 and 3 are tapped in turn; the copy is kept after the menu is closed
				// and pasted when it is opened for the second character.
				run.Do("tap CharacterEntity#2", "frames 10", "call MainSceneUIManager.ShowAIMenu true", "frames 60", "call AIMenuPanel.CopyAICommands",
					"call AIMenuPanel.CloseMenu", "frames 50", "tap CharacterEntity#3", "frames 10", "call MainSceneUIManager.ShowAIMenu true", "frames 60",
					"call AIMenuPanel.PasteAICommands", "frames 60");
				// The paste is a single server request that names both the source and the target
				// character.
				Assert.Contains("GameServer: /CharacterService/CopyCharacterActions?characterId=2&toCharacterId=3", run.Log.ToString());
				Character cy = run.MainScene.playerShipEntity.ship.Characters.Single(c => c.CharacterId == 3);
				// The pasted line now belongs to character 3, and it is its only line.
				Assert.Equal(3, cy.CharacterActions.Single().CharacterId);
				Assert.Contains("1. Always", run.Screen());
			}
		}
	}
}
