// The start. Unity would load the game's first scene, LoadingScene, and run frames; this does that part and no more.
// It fills the engine stand-in's scene table (each scene with its root components, and the lengths of the arrays
// that the game's code indexes on them), loads LoadingScene, runs frames, and reads commands on standard input,
// as a person's taps would reach the game through the scenes' buttons:
//   frames N                  run N frames
//   call Type.Method [args]   call a public method of the active component of that type (Type#n: the n-th of them; a manager not
//                             yet alive: through its Instance); an exception in it is logged, an argument it can't convert answered
//   tap Type                  tap the object of that component (a list cell, a room, a crew member): its (or its part's) EventTrigger's click
//   press Type | press x y    put the finger down on that component's object (its EventTrigger gets the pointer's events), at the
//                             object's screen position through the scene's camera; or at a screen point, on no object
//   drag Type | drag x y      move the held finger onto that object (it enters it, leaving the one it was over), or to a screen point
//   release                   lift the finger (each press, drag, release takes effect at the next frame, one a frame)
//   set Type.field value      set an InputField's text (the field's or its object's) or a Slider's value (or a plain field)
//   screen                    print the active texts, with the scene's name
// At the end of its input it prints the screen once and exits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Player
{
	public static class Program
	{
		public static void Main()
		{
			Start();
			string line;
			while ((line = Console.In.ReadLine()) != null)
				Execute(line, Console.Out);
			PrintScreen(Console.Out);
		}

		public static void Start()
		{
			Scenes.Register();
			SceneManager.LoadScene("LoadingScene");
			Engine.RunFrames(1);
		}

		public static void Execute(string line, TextWriter output)
		{
			List<string> words = Split(line);
			if (words.Count == 0 || words[0].StartsWith("#"))
				return;
			try
			{
				Run(words, output);
			}
			catch (Exception e)
			{
				output.WriteLine("can't do \"" + line + "\": " + e.Message);
			}
		}

		static void Run(List<string> words, TextWriter output)
		{
			switch (words[0])
			{
				case "frames":
					Engine.RunFrames(int.Parse(words[1], CultureInfo.InvariantCulture));
					break;
				case "screen":
					PrintScreen(output);
					break;
				case "call":
					Call(words[1], words.Skip(2).ToArray(), output);
					break;
				case "set":
					Set(words[1], words.Count > 2 ? words[2] : "", output);
					break;
				case "tap":
					Trigger(Find(words[1], output))?.Execute(UnityEngine.EventSystems.EventTriggerType.PointerClick, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
					break;
				case "press":
				case "drag":
					Pointer(words, output);
					break;
				case "release":
					Input.Release();
					break;
				default:
					output.WriteLine("unknown command: " + words[0]);
					break;
			}
		}

		public static void PrintScreen(TextWriter output)
		{
			output.WriteLine("[" + Engine.ActiveSceneName + "]");
			foreach (string text in Engine.ScreenTexts())
				output.WriteLine(text);
		}

		// "Type" names the active component of that type; "Type#n" the n-th of them (a cell of a list), counting from 1.
		static Component Find(string typeName, TextWriter output)
		{
			string[] parts = typeName.Split('#');
			Type type = Scenes.GameType(parts[0]);
			Component component = type == null ? null : parts.Length == 1 ? UnityEngine.Object.FindObjectOfType(type) as Component
				: ((Array)typeof(UnityEngine.Object).GetMethod("FindObjectsOfType", Type.EmptyTypes).MakeGenericMethod(type).Invoke(null, null))
					.Cast<Component>().Skip(int.Parse(parts[1], CultureInfo.InvariantCulture) - 1).FirstOrDefault();
			// A game-wide manager (SingletonManager<T>) not yet alive comes up through its Instance, as a button's script reaches it.
			if (component == null && type != null && parts.Length == 1 && type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy) is PropertyInfo instance
				&& type.BaseType.IsGenericType && type.BaseType.GetGenericTypeDefinition() == typeof(PixelStarships.SingletonManager<>))
				component = instance.GetValue(null) as Component;
			if (component == null)
				output.WriteLine("no active " + typeName);
			return component;
		}

		// The object's (or its part's) EventTrigger that has entries: what a finger on the object reaches.
		static UnityEngine.EventSystems.EventTrigger Trigger(Component component)
		{
			return component?.GetComponentsInChildren<UnityEngine.EventSystems.EventTrigger>().FirstOrDefault(t => t.triggers.Count > 0);
		}

		static void Pointer(List<string> words, TextWriter output)
		{
			Component component = null;
			Vector2 at;
			if (words.Count > 2)
				at = new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
			else if ((component = Find(words[1], output)) != null)
				at = ScreenPoint(component.transform);
			else
				return;
			if (words[0] == "press")
				Input.Press(at, Trigger(component)?.gameObject);
			else
				Input.MoveTo(at, Trigger(component)?.gameObject);
		}

		// An object's screen position (its rect's centre) through the scene's camera (none: its world position).
		static Vector2 ScreenPoint(Transform transform)
		{
			Vector3 world = transform is RectTransform rect ? transform.TransformPoint(rect.rect.center) : transform.position;
			Camera camera = UnityEngine.Object.FindObjectOfType<Camera>();
			return camera == null ? (Vector2)world : (Vector2)camera.WorldToScreenPoint(world);
		}

		static void Call(string target, string[] args, TextWriter output)
		{
			int dot = target.LastIndexOf('.');
			Component component = Find(target.Substring(0, dot), output);
			if (component == null)
				return;
			string name = target.Substring(dot + 1);
			MethodInfo method = component.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.FirstOrDefault(m => m.Name == name && args.Length <= m.GetParameters().Length && args.Length >= m.GetParameters().Count(p => !p.IsOptional));
			if (method == null)
			{
				output.WriteLine("no method " + target + " taking " + args.Length + " arguments");
				return;
			}
			ParameterInfo[] parameters = method.GetParameters();
			var values = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				try
				{
					values[i] = i < args.Length ? Convert(args[i], parameters[i].ParameterType) : parameters[i].DefaultValue;
				}
				catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
				{
					output.WriteLine("can't convert \"" + args[i] + "\" to " + parameters[i].ParameterType.Name + " for " + target);
					return;
				}
			}
			// As a button's click does: an exception in the method is logged, and the game goes on.
			object result;
			try
			{
				result = method.Invoke(component, values);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
				return;
			}
			if (result is IEnumerator routine && component is MonoBehaviour behaviour)
				behaviour.StartCoroutine(routine);
		}

		static void Set(string target, string value, TextWriter output)
		{
			int dot = target.LastIndexOf('.');
			Component component = Find(target.Substring(0, dot), output);
			if (component == null)
				return;
			FieldInfo field = component.GetType().GetField(target.Substring(dot + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			object current = field?.GetValue(component);
			if (current is GameObject holder)
				current = holder.GetComponent<InputField>();
			if (current is InputField input)
				input.text = value;
			else if (current is Slider slider)
				slider.value = float.Parse(value, CultureInfo.InvariantCulture);
			else if (field != null)
				field.SetValue(component, Convert(value, field.FieldType));
			else
				output.WriteLine("no field " + target);
		}

		static object Convert(string value, Type type)
		{
			if (type.IsEnum)
				return Enum.Parse(type, value);
			if (type.IsArray)
			{
				// A list of values, separated by commas.
				string[] items = value.Split(',');
				Array array = Array.CreateInstance(type.GetElementType(), items.Length);
				for (int i = 0; i < items.Length; i++)
					array.SetValue(Convert(items[i], type.GetElementType()), i);
				return array;
			}
			return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		static List<string> Split(string line)
		{
			var words = new List<string>();
			int i = 0;
			while (i < line.Length)
			{
				if (char.IsWhiteSpace(line[i]))
				{
					i++;
					continue;
				}
				int end;
				if (line[i] == '"')
				{
					end = line.IndexOf('"', i + 1);
					if (end < 0)
						end = line.Length;
					words.Add(line.Substring(i + 1, end - i - 1));
					i = end + 1;
				}
				else
				{
					end = i;
					while (end < line.Length && !char.IsWhiteSpace(line[end]))
						end++;
					words.Add(line.Substring(i, end - i));
					i = end;
				}
			}
			return words;
		}
	}

	/// <summary>The scenes of the game's build, with their root components: what the scene files would hold.</summary>
	public static class Scenes
	{
		static readonly Assembly Game = typeof(PixelStarships.FadeAnimator).Assembly;

		public static Type GameType(string name)
		{
			return Game.GetType("PixelStarships." + name) ?? Game.GetType(name);
		}

		static void Add(string scene, params string[] roots)
		{
			Engine.RegisterScene(scene, roots.Select(GameType).Where(t => t != null).ToArray());
		}

		/// <summary>A prefab holds the objects its script's fields refer to, as its children, so that a copy holds its own.</summary>
		static void PrefabHoldsItsParts(string path)
		{
			var prefab = (GameObject)Resources.Load(path);
			foreach (Component held in prefab.GetComponents<MonoBehaviour>())
				for (Type t = held.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
					foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						foreach (object value in field.GetValue(held) is Array array ? array.Cast<object>() : new[] { field.GetValue(held) })
							if (((value as GameObject)?.transform ?? (value as Component)?.transform) is Transform part && part.parent == null && part != prefab.transform
								&& field.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) < 0)
								part.SetParent(prefab.transform, false);
		}

		public static void Register()
		{
			// Each scene's root components, in the order they wake (the UI managers before the controllers that use them).
			Add("LoadingScene", "DownloadSceneController");
			Add("IntroScene", "IntroSceneController");
			Add("MainScene", "MainSceneUIManager", "MainSceneController");
			Add("BattleScene", "BattleSceneUIManager", "BattleSceneController");
			Add("AdventureScene", "AdventureSceneUIManager", "AdventureSceneController");
			Add("InspectScene", "InspectSceneUIManager", "InspectSceneController");
			Add("LotteryScene", "LotterySceneController");
			Add("RewardCollectionScene", "RewardCollectionSceneController");
			Add("CrewDisplayScene", "CrewDisplaySceneController");
			Add("CrewMergeScene", "CrewMergeSceneController");
			Add("StoryScene", "StorySceneController");
			// Entities refer to each other at run time; the prefabs leave those references empty.
			Engine.LeaveUnset(GameType("GameEntity"));
			Engine.LeaveUnset(GameType("Grid"));
			// A ship's grid cell (GridBoxPrefab, with its Grid) holds no room until the game puts one on it.
			Engine.RegisterAsset("GridBoxPrefab", GameType("Grid"));
			GameType("Grid").GetField("room").SetValue(((GameObject)Resources.Load("GridBoxPrefab")).GetComponent(GameType("Grid")), null);
			// Its size is a cell of the grid (Grid.GRID_WIDTH): dragged rooms snap to the cell within half its diagonal.
			((GameObject)Resources.Load("GridBoxPrefab")).GetComponent<RectTransform>().sizeDelta = new Vector2(25f, 25f);
			Engine.SetArrayLength(typeof(UnityEngine.UI.Extensions.UILineRenderer), "Points", 2);
			foreach (string controller in new[] { "MainSceneController", "BattleSceneController", "InspectSceneController", "AdventureSceneController" })
				Engine.SetArrayLength(GameType(controller), "canvas", 1);
			Engine.SetArrayLength(GameType("IntroSceneController"), "storyTexts", 6);
			Engine.SetArrayLength(GameType("IntroSceneController"), "storyObjects", 8);
			foreach (string field in new[] { "characterOptions", "characterImages", "characterImageFrames", "shipObjects", "shipImages", "shipThrusters", "shipNames", "shipDescriptions", "raceNames", "shipSpriteIds" })
				Engine.SetArrayLength(GameType("IntroSceneController"), field, 3);
			// The intro's three starter ships: the exterior sprites of the level-1 designs Scout, Runner and Starter (the default choice, the third).
			Engine.SetArrayValues(GameType("IntroSceneController"), "shipSpriteIds", new[] { 1011, 1012, 1001 });
			Engine.SetArrayLength(GameType("LotterySceneController"), "scratchBoxes", 6);
			Engine.SetArrayLength(GameType("RewardCollectionSceneController"), "rewardBoxes", 3);
			Engine.SetArrayLength(GameType("CharacterEntity"), "parts", 3);
			Engine.SetArrayLength(GameType("AIMenuPanel"), "aiMenuSelectionPosition", 1);
			Engine.SetArrayLength(GameType("TabLineAnimator"), "lineArrows", 2);
			foreach (string field in new[] { "aiMenuSetupSelectionsButton", "aiMenuSetupSelectionsText" })
				Engine.SetArrayLength(GameType("AIMenuPanel"), field, 9);
			Engine.SetArrayLength(GameType("AdventureSceneController"), "battleLines", 3);
			// The battle scene's row of six weapon panels (the code pages the ship's powered rooms through them), each with its WeaponUI.
			Engine.SetArrayLength(GameType("BattleSceneUIManager"), "weaponPanel", 6);
			Engine.SetArrayLength(GameType("RewardItemBox"), "layers", 1);
			// Each menu prefab (Resources/MenuPrefabs) carries the panel script it is named after.
			foreach (Type panel in Game.GetTypes().Where(t => typeof(MonoBehaviour).IsAssignableFrom(t) && t.Name.EndsWith("Panel")))
				Engine.RegisterAsset("MenuPrefabs/" + panel.Name, panel);
			// The chat menu's tab panels carry their tabs.
			foreach (string tab in new[] { "Public", "Alliance", "Market", "Friends", "Inbox" })
				Engine.DescribeField(GameType("ChatMenuPanel"), tab.ToLower() + "ChatPanel", carries: new[] { GameType(tab + "ChatTab") });
			Engine.DescribeField(GameType("PublicChatTab"), "publicChatCellControlPanel", carries: new[] { GameType("PublicChatCellControlPanel") });
			// Named "...Prefab", the chat tabs' list, text field and send button are parts of the menu all the same.
			foreach (string field in new[] { "chatListPrefab", "chatTextFieldPrefab", "chatSendButtonPrefab" })
				Engine.DescribeField(GameType("ChatTab"), field, part: true);
			Engine.DescribeField(GameType("FriendsChatTab"), "chatFriendListPrefab", part: true);
			// The main scene's tutorial canvas: an inactive root that carries its singleton, kept across scene loads once shown.
			Engine.DescribeField(GameType("MainSceneController"), "tutorialCanvas", "TutorialCanvas", root: true, active: false, carries: new[] { GameType("TutorialCanvasSingleton") });
			Engine.DescribeField(GameType("MainSceneController"), "tutorialManager", "TutorialManager", root: true, active: false, carries: new[] { GameType("TutorialManager") });
			// The main scene's drop ship (shown by the game once the ship is up) carries its script and holds the daily reward box.
			Engine.DescribeField(GameType("MainSceneController"), "dropShip", active: false, carries: new[] { GameType("DropShipBehavior") });
			Engine.DescribeHeldPart(GameType("MainSceneController"), "dropShip", GameType("DailyRewardBoxBehavior"), GameType("StableSpriteRenderScript"));
			// The main scene's ship canvas is the zoomed canvas the game finds by its tag (dragged objects start on it).
			Engine.DescribeField(GameType("MainSceneController"), "mainCanvas", tag: "ZoomCanvas");
			// What the scenes and prefabs leave empty: the game sets it at run time (a selection, the room under the finger, the view's target).
			Engine.LeaveUnset(GameType("MainSceneUIManager"), "selectedObject", "mouseObject");
			foreach (string ui in new[] { "AIMenuPanel", "BattleSceneUIManager", "InspectSceneUIManager" })
				Engine.LeaveUnset(GameType(ui), "selectedObject", "enteredRoom");
			foreach (string menu in new[] { "GymMenuPanel", "CharacterMenuPanel" })
				Engine.LeaveUnset(GameType(menu), "selectedCrew");
			foreach (string menu in new[] { "RoomMenuPanel", "MissionsMenuPanel", "ResearchMenuPanel", "AmmoCraftingMenuPanel" })
				Engine.LeaveUnset(GameType(menu), "selectedRoom");
			foreach (string controller in new[] { "MainSceneController", "BattleSceneController", "InspectSceneController" })
				Engine.LeaveUnset(GameType(controller), "focusTarget");
			// The game's scripts that the scenes' and prefabs' objects carry (owner.field: scripts; each object of an array).
			var stats = new[] { "HP", "Attack", "Repair", "Ability", "Stamina", "Pilot", "Shield", "Engine", "Science", "Weapon" };
			var carried = new List<string> {
				"MainSceneController.background:BackgroundScroller", "MainSceneController.warpBackground:BackgroundScroller", "IntroSceneController.warpBackground:BackgroundScroller",
				"IntroSceneController.shipThrusters:ThrusterAnimator", "TutorialManager.blocker:TutorialBlocker",
				"BattleSceneUIManager.weaponPanel:WeaponUI", "BattleSceneUIManager.chatUILayer:BattleChatPanel", "BattleSceneUIManager.weaponsAmmoSelectionPanel:WeaponsAmmoSelectionPanel",
				"MainSceneUIManager.selectionHighlight:FadeAnimator", "MainSceneUIManager.inventoryButtonsFrame:InventoryButtons", "MainSceneUIManager.selectionMenu:SelectionMenu",
				"MainSceneUIManager.missionIcon:PunchAnimator", "MainSceneUIManager.starbuxIcon:PunchAnimator", "MainSceneUIManager.trophyIcon:PunchAnimator",
				"RewardCollectionSceneController.rewardBoxes:PunchAnimator", "ShipEntity.gridLayer:GridLayerCheckActive", "DownloadSceneController.dialogOptionsPanel:OptionPanelControoler",
				"CharacterMenuPanel.characterMenuEquipItemSelector:FollowObject", "ResearchMenuPanel.researchMenuItemSelector:FollowObject",
				"AIMenuPanel.aiMenuSetupConditionTabLine:TabLineAnimator", "AIMenuPanel.aiMenuSetupActionTabLine:TabLineAnimator",
				"AmmoCraftingMenuPanel.ammoCraftingMenuBuildItems:AmmoCraftingQueue",
				"MarketChatCell.marketBuyButtonIcon:StableSpriteRenderScript", "FriendCell.cellTrophyIcon:StableSpriteRenderScript",
				"PublicChatTab.chatCellPrefab:PublicChatCell", "AllianceChatTab.chatCellPrefab:AllianceChatCell", "MarketChatTab.chatCellPrefab:MarketChatCell",
				"InboxChatTab.chatCellPrefab:InboxChatCell", "FriendsChatTab.chatCellPrefab:FriendChatCell", "BattleChatPanel.chatCellPrefab:BattleChatCell",
				"FriendsChatTab.chatFriendCellPrefab:FriendCell:StableSpriteRenderScript", "FriendsChatTab.chatFriendSearchCellPrefab:FriendSearchCell",
				"AnnouncementsMenuPanel.starlogPrefab:StarlogMenuItem", "StorySceneController.storySelectionPrefab:StorySelection", "AllianceCouncilMenuPanel.badgePrefab:BadgeItem",
				"CharacterMenuPanel.equipSelectionItemPrefab:CharacterMenuEquipSelectionItem", "AllianceRequestMenuPanel.characterButtonPrefab:AllianceRequestMenuCharacterButton",
				"LadderMenuPanel.topAllianceItemPrefab:TopAlliancesMenuItem", "LadderMenuPanel.topCaptainItemPrefab:TopCaptainsMenuItem",
				"AllianceMenuPanel.allianceMemberPrefab:AllianceMenuMembersSelection", "AllianceMenuPanel.allianceSearchResultPrefab:AllianceMenuSearchResultsSelection",
				"LotterySceneController.scratchBoxes:ScratchBoxGenerator", "ScratchBoxGenerator.container:ShineEffector", "GymMenuPanel.itemsSelector:FollowObject" };
			foreach (string ui in new[] { "MainSceneUIManager", "BattleSceneUIManager", "AdventureSceneUIManager", "InspectSceneUIManager", "AllianceRequestMenuPanel" })
				carried.Add(ui + ".optionsPanel:OptionPanelControoler");
			foreach (string stat in new[] { "MinLevel", "Defence", "UnitPrice", "Capacity", "ManCapacity", "ManRate", "PowerOutput", "MaxPower", "ReloadRate", "ManType" })
				carried.Add("RoomMenuPanel.roomMenu" + stat + ":AttributeMenuItem");
			foreach (string stat in new[] { "SystemDamage", "HullDamage", "CrewDamage", "EMP", "Speed", "Flame", "HP", "Mineral", "Gas", "Reload", "Volley", "Weapon" })
				carried.Add("ResearchMenuPanel.researchMenuInfo" + stat + ":AttributeMenuItem");
			foreach (string stat in stats)
				carried.Add("CharacterMenuPanel.characterMenuStats" + stat + ":AttributeMenuItem");
			foreach (string stat in stats)
				carried.Add("AmmoCraftingMenuPanel.ammoCraftingMenuAndroidStats" + stat + ":AttributeMenuItem");
			foreach (string[] held in carried.Select(c => c.Split('.', ':')))
				Engine.DescribeField(GameType(held[0]), held[1], carries: held.Skip(2).Select(GameType).ToArray());
			// A panel's texts are its parts, and hide with it: the wait panel's message, the research timer, the intro's name error, the adventure's commands and target, the challenge's join, the selection menu's buttons' icons and texts.
			Engine.DescribeField(GameType("MainSceneUIManager"), "waitMessageText", parent: "waitPanel");
			foreach (string part in new[] { "researchMenuProgressText", "researchMenuProgressBar" })
				Engine.DescribeField(GameType("ResearchMenuPanel"), part, parent: "researchMenuProgressBarFrame");
			foreach (string part in new[] { "nameInputErrorTitleText", "nameInputErrorNameText", "nameInputErrorMessageText", "nameInputErrorConfirmText" })
				Engine.DescribeField(GameType("IntroSceneController"), part, parent: "nameInputError");
			foreach (string command in new[] { "attack", "defend", "charge", "item", "wait" })
				Engine.DescribeField(GameType("AdventureSceneUIManager"), command + "CommandText", parent: "commandsPanel");
			Engine.DescribeField(GameType("AdventureSceneUIManager"), "selectTargetInstructionText", parent: "selectTargetPanel");
			foreach (string part in new[] { "joinButtonText", "joinInfoText" })
				Engine.DescribeField(GameType("ChallengeMenuPanel"), part, parent: "joinButton");
			Type selectionMenu = GameType("SelectionMenu");
			foreach (FieldInfo button in selectionMenu.GetFields().Where(f => f.Name.EndsWith("Button")))
				foreach (FieldInfo part in selectionMenu.GetFields().Where(f => f != button && f.Name.StartsWith(button.Name.Substring(0, button.Name.Length - 6)) && !f.Name.EndsWith("Button")))
					Engine.DescribeField(selectionMenu, part.Name, parent: button.Name);
			// The prefabs the game loads by path, with the script each carries.
			foreach (string[] prefab in new[] { "ShipPrefab:ShipEntity", "RoomPrefab:ButtonData", "CraftPrefab:CraftEntity", "CharacterPrefab:CharacterEntity:ButtonData", "AnimationObject:AnimationObject", "BackgroundShip:BackgroundShip",
				"EquipmentPrefab:EquipmentInventoryItem", "AIMenuSelectionContainer:AIMenuSelection", "UpgradeIngredientItemPrefab:UpgradeIngredientItem",
				"VictoryRewardsGenericItemPanelPrefab:VictoryRewardsGenericItem", "CharacterTeleportAnimation:AnimationObject",
				"DailyRewardBox:DailyRewardBoxBehavior:StableSpriteRenderScript" }.Select(p => p.Split(':')))
				Engine.RegisterAsset(prefab[0], prefab.Skip(1).Select(GameType).ToArray());
			Engine.RegisterAsset("BackgroundScroller", typeof(Material));
			Engine.RegisterAsset("HSBMaterial", typeof(Material));
			foreach (string field in new[] { "missionsMenuSingleplayerButtons", "missionsMenuSingleplayerButtonAttemptsPanels", "missionsMenuSingleplayerButtonText" })
				Engine.SetArrayLength(GameType("MissionsMenuPanel"), field, 3);
			foreach (string field in new[] { "leagueIcons", "leagueTrophyIcons", "leagueNameText", "leagueBonusText", "leagueTrophyRangeText" })
				Engine.SetArrayLength(GameType("LeagueMenuPanel"), field, 1);
			foreach (string menu in new[] { "MissionsMenuPanel", "LeagueMenuPanel", "TournamentMenuPanel", "ChallengeMenuPanel" })
				PrefabHoldsItsParts("MenuPrefabs/" + menu);
			foreach (string menu in new[] { "CharacterMenuPanel", "GymMenuPanel", "TrainingResultsMenuPanel" })
				PrefabHoldsItsParts("MenuPrefabs/" + menu);
			foreach (string menu in new[] { "RoomMenuPanel", "ShipColorPickerPanel", "ShopMenuPanel" })
				PrefabHoldsItsParts("MenuPrefabs/" + menu);
			PrefabHoldsItsParts("MenuPrefabs/AIMenuPanel");
			// The bank's five starbux packs; their buttons are the store's IAP buttons.
			foreach (string field in new[] { "bankMenuPurchaseButton", "bankMenuPurchaseAmountIcon", "bankMenuPurchaseTitleText", "bankMenuPurchaseAmountText" })
				Engine.SetArrayLength(GameType("BankMenuPanel"), field, 5);
			PrefabHoldsItsParts("MenuPrefabs/BankMenuPanel");
			foreach (GameObject pack in (GameObject[])GameType("BankMenuPanel").GetField("bankMenuPurchaseButton").GetValue(((GameObject)Resources.Load("MenuPrefabs/BankMenuPanel")).GetComponent(GameType("BankMenuPanel"))))
				pack.AddComponent(GameType("IAPButtonExtended"));
			// The ammo crafting menu's six item buttons and its build queue.
			foreach (string field in new[] { "ammoCraftingMenuSelectionButtons", "ammoCraftingMenuSelectionInfoIcons", "ammoCraftingMenuSelectionNameTexts", "ammoCraftingMenuSelectionItemIcons", "ammoCraftingMenuSelectionCostIcons", "ammoCraftingMenuSelectionCostTexts", "ammoCraftingMenuSelectionStoredTexts", "ammoCraftingMenuBuildItems" })
				Engine.SetArrayLength(GameType("AmmoCraftingMenuPanel"), field, 6);
		}
	}
}
