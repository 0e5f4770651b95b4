/*
 * Drives a Unity panel for one ship manufacturing room: it lists what the room can build, queues
 * and cancels builds, rushes the queue and shows item or android details. SwitchAmmoCraftingRoom
 * picks the room held in selectedRoom and always ends in UpdateAmmoCraftingMenu, which rebuilds
 * the slots and recomputes the queue and storage totals that CraftItem checks. Queue changes are
 * applied locally at once and sent to the room manager after a half-second countdown, so rapid
 * taps or held buttons become one request. Three handlers take a slot index and rebuild the same
 * filtered item list, so their filters and order must match.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace PixelStarships
{
	/// <summary>
	/// Menu panel for craft, missile and android manufacturing rooms. Only one instance stays
	/// alive: the first to run Awake claims the static slot, and any other copy destroys itself the
	/// first time it is shown.
	/// </summary>
	public class AmmoCraftingMenuPanel : MenuPanel
	{
		/// <summary>
		/// Holds the GameObject of the first instance that ran Awake. ShowMenu compares against it
		/// to keep that instance and destroy any later copy.
		/// </summary>
		static GameObject singletonObject; 

		/// <summary>
		/// Root of the list view. It is swapped with the info panel and the android info panel, and
		/// only one of the three is active at a time.
		/// </summary>
		public GameObject ammoCraftingMenuMainPanel;
		public GameObject ammoCraftingMenuInfoPanel;
		public GameObject ammoCraftingMenuAndroidInfoPanel;
		/// <summary>
		/// The two page arrows are only active when the ship has more than one manufacturing room
		/// to cycle through.
		/// </summary>
		public GameObject ammoCraftingMenuPageLeftButton;
		public GameObject ammoCraftingMenuPageRightButton;
		public GameObject ammoCraftingMenuRushButton;
		public GameObject ammoCraftingMenuRushCostIcon;
		public Text ammoCraftingMenuRushCostText;
		public Text ammoCraftingMenuRushTimeText;
		/// <summary>
		/// Queue slots. Slot i is shown while there are more than i distinct item designs in the
		/// room's queue, and each one carries an AmmoCraftingQueue component that
		/// UpdateAmmoCraftingMenu configures.
		/// </summary>
		public GameObject[] ammoCraftingMenuBuildItems;
		/// <summary>
		/// The selection arrays below run in parallel: entry i of each belongs to the i-th
		/// buildable item found by UpdateAmmoCraftingMenu. All of them must be at least as long as
		/// this array, because it sets the loop bound.
		/// </summary>
		public GameObject[] ammoCraftingMenuSelectionButtons;
		public GameObject[] ammoCraftingMenuSelectionInfoIcons;
		public Text[] ammoCraftingMenuSelectionNameTexts;
		public GameObject[] ammoCraftingMenuSelectionItemIcons;
		public GameObject[] ammoCraftingMenuSelectionCostIcons;
		public Text[] ammoCraftingMenuSelectionCostTexts;
		public Text[] ammoCraftingMenuSelectionStoredTexts;
		public Text ammoCraftingMenuBuildInfoText;
		public GameObject ammoCraftingMenuInfoItemIconFrame;
		public GameObject ammoCraftingMenuInfoItemIcon;
		public Text ammoCraftingMenuInfoNameText;
		public GameObject ammoCraftingMenuInfoCostIcon;
		public Text ammoCraftingMenuInfoCostText;
		public Text ammoCraftingMenuInfoSpaceText;
		public Text ammoCraftingMenuInfoDescriptionText;
		public GameObject ammoCraftingMenuInfoSystemDamageBar;
		public GameObject ammoCraftingMenuInfoSystemDamageTitle;
		public Text ammoCraftingMenuInfoSystemDamageText;
		public GameObject ammoCraftingMenuInfoHullDamageBar;
		public GameObject ammoCraftingMenuInfoHullDamageTitle;
		public Text ammoCraftingMenuInfoHullDamageText;
		public GameObject ammoCraftingMenuInfoCrewDamageBar;
		public GameObject ammoCraftingMenuInfoCrewDamageTitle;
		public Text ammoCraftingMenuInfoCrewDamageText;
		public GameObject ammoCraftingMenuInfoEMPBar;
		public GameObject ammoCraftingMenuInfoEMPTitle;
		public Text ammoCraftingMenuInfoEMPText;
		public GameObject ammoCraftingMenuInfoIncendiaryBar;
		public GameObject ammoCraftingMenuInfoIncendiaryTitle;
		public Text ammoCraftingMenuInfoIncendiaryText;
		public GameObject ammoCraftingMenuInfoBuildTimeBar;
		public GameObject ammoCraftingMenuInfoBuildTimeTitle;
		public Text ammoCraftingMenuInfoBuildTimeText;
		public GameObject ammoCraftingMenuAndroidSpritePanel;
		public Text ammoCraftingMenuAndroidNameText;
		public GameObject ammoCraftingMenuAndroidBadgePanel;
		public Text ammoCraftingMenuAndroidDescriptionText;
		public GameObject ammoCraftingMenuAndroidAbilityInfoIcon;
		public Text ammoCraftingMenuAndroidAbilityText;
		public GameObject ammoCraftingMenuAndroidAbilityIcon;
		public Text ammoCraftingMenuAndroidLevelText;
		public GameObject ammoCraftingMenuAndroidXPBarFrame;
		public GameObject ammoCraftingMenuAndroidXPBar;
		public Text ammoCraftingMenuAndroidXPTitleText;
		public Text ammoCraftingMenuAndroidXPText;
		public GameObject ammoCraftingMenuAndroidProfileImage;
		public GameObject ammoCraftingMenuAndroidStatsHP;
		public GameObject ammoCraftingMenuAndroidStatsAttack;
		public GameObject ammoCraftingMenuAndroidStatsRepair;
		public GameObject ammoCraftingMenuAndroidStatsAbility;
		public GameObject ammoCraftingMenuAndroidStatsStamina;
		public GameObject ammoCraftingMenuAndroidStatsPilot;
		public GameObject ammoCraftingMenuAndroidStatsShield;
		public GameObject ammoCraftingMenuAndroidStatsEngine;
		public GameObject ammoCraftingMenuAndroidStatsScience;
		public GameObject ammoCraftingMenuAndroidStatsWeapon;
		public GameObject characterBadgePrefab;
		/// <summary>
		/// The room whose RoomEntity every method reads. SwitchAmmoCraftingRoom replaces it, and it
		/// must carry a RoomEntity component.
		/// </summary>
		public GameObject selectedRoom;

        /// <summary>
        /// Countdown before the queued additions are sent to the server. A value of zero or less
        /// means no purchase countdown coroutine is running.
        /// </summary>
        float purchaseDelayTimer = 0;
        /// <summary>
        /// Countdown before queued cancellations are sent. ItemCraftingCancelTimer owns it while it
        /// runs, and CancelCraftingQueueItem resets it to extend the wait.
        /// </summary>
        float cancelDelayTimer = 0;
		/// <summary>
		/// Design id of the last cancelled item. A cancel of a different design starts a fresh
		/// countdown instead of extending the current one.
		/// </summary>
		int cancelItemDesignId = 0;
		DateTime cancelStartDate;
		/// <summary>
		/// True while an ItemCraftingCancelTimer is counting down. Later cancel timers spin until
		/// it clears, so only one cancel countdown runs at a time.
		/// </summary>
		bool canceling = false;

		/// <summary>
		/// Set on pointer down and cleared on pointer up. The hold coroutine keeps crafting only
		/// while this flag is true, and the flag also stops a second press from starting a second
		/// coroutine.
		/// </summary>
		bool craftingPointerDown = false;
		bool cancelPointerDown = false;

		/// <summary>
		/// Space taken by stored items plus queued items for this room's rank and type.
		/// UpdateAmmoCraftingMenu recomputes it, and CraftItem reads it for the storage limit
		/// check.
		/// </summary>
		int totalStorageUsed = 0;
		/// <summary>
		/// Space taken by the current room's queue only, summed as item space times count. It stays
		/// 0 when the queue is empty.
		/// </summary>
		int totalQueue = 0;

		/// <summary>
		/// Capacity and queue capacity summed over every matching room on the ship. They are reset
		/// and rebuilt on each menu update.
		/// </summary>
		int maxStorage = 0;
		int maxQueue = 0;

		Sprite normalBadgeSprite;
		Sprite specialBadgeSprite;
		Sprite legendaryBadgeSprite;

		/// <summary>
		/// Ability icons indexed by the integer value of SpecialAbilityType. Awake sizes the array
		/// to the number of enum names, and any ability it does not assign stays null.
		/// </summary>
		Sprite[] skillSprites;

		/// <summary>
		/// The android built by the info panel for display. CharacterAbilityInfoButtonClicked reads
		/// it, so the android info panel must have been opened first.
		/// </summary>
		Character androidCharacter;

		protected override void Awake()
		{
			// Only the first instance sets itself up, including the base Awake call. Later
			// instances skip all setup and are destroyed when shown.
			if (singletonObject == null)
			{
				singletonObject = gameObject;

				base.Awake();

				skillSprites = new Sprite[Enum.GetNames(typeof(SpecialAbilityType)).Length];
				
				#region graphics
				// The rush cost icon is chosen once, from the login mode at Awake time. Station
				// logins show the supply icon, and all other logins show cash.
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuRushCostIcon, SingletonManager<SpriteManager>.Instance.GetSpriteByKey(!UserManager.stationLogin ? "iconCash" : "Supply_Icon"));
				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuRushButton, "drawingButton", true, Image.Type.Sliced);

				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuPageLeftButton, "arrowEnemy");
				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuPageRightButton, "arrowEnemy");

				Sprite buttonSprite;
				// Every queue slot gets its normal sprite in this loop, and the next loop gives
				// each one its pressed state.
				for (int i = 0; i < ammoCraftingMenuBuildItems.Length; i++)
				{
					SharedManager.Instance.SetSpriteKey(ammoCraftingMenuBuildItems[i], "buttonManufactureQueue");
				}
				buttonSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("buttonManufactureQueueClick");
				for (int i = 0; i < ammoCraftingMenuBuildItems.Length; i++)
				{
					SharedManager.Instance.SetImageSpriteStates(ammoCraftingMenuBuildItems[i].GetComponent<Button>(), buttonSprite, null);
				}

				for (int i = 0; i < ammoCraftingMenuSelectionButtons.Length; i++)
				{
					SharedManager.Instance.SetSpriteKey(ammoCraftingMenuSelectionButtons[i], "buttonManufacture");
				}
				buttonSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("buttonManufactureClick");
				for (int i = 0; i < ammoCraftingMenuSelectionButtons.Length; i++)
				{
					SharedManager.Instance.SetImageSpriteStates(ammoCraftingMenuSelectionButtons[i].GetComponent<Button>(), buttonSprite, null);
				}

				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuInfoItemIconFrame, "infoMissileFrame");
				// The trailing flag is passed only for the bar images, whose fillAmount is later
				// set to value/top-value ratios in the info panel.
				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuInfoSystemDamageBar, "infoMissileFrameBar", false, Image.Type.Sliced, true);
				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuInfoHullDamageBar, "infoMissileFrameBar", false, Image.Type.Sliced, true);
				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuInfoCrewDamageBar, "infoMissileFrameBar", false, Image.Type.Sliced, true);
				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuInfoEMPBar, "infoMissileFrameBar", false, Image.Type.Sliced, true);
				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuInfoIncendiaryBar, "infoMissileFrameBar", false, Image.Type.Sliced, true);
				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuInfoBuildTimeBar, "infoMissileFrameBar", false, Image.Type.Sliced, true);

				for (int i = 0; i < ammoCraftingMenuSelectionInfoIcons.Length; i++)
				{
					SharedManager.Instance.SetSpriteKey(ammoCraftingMenuSelectionInfoIcons[i], "infoMissileInfoButton");
				}
			
				normalBadgeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("CharacterRarityLevelIcon");
				specialBadgeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("CharacterRarityLevelIcon_2");
				legendaryBadgeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("LegendaryCharactersBadge");
			
				// Each skill sprite is stored at its enum's integer index, so that
				// ShowAmmoCraftingSelectionInfoPanel can look it up directly by the character's
				// ability type.
				skillSprites[(int)SpecialAbilityType.CaptainCommand] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_CaptainCommand");
				skillSprites[(int)SpecialAbilityType.AimingWeakness] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_AimmingWeakness");
				skillSprites[(int)SpecialAbilityType.Disassemble] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_Disassemble");
				skillSprites[(int)SpecialAbilityType.PoisonGas] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_PoisonGas");
				skillSprites[(int)SpecialAbilityType.CriticalHack] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_CriticalHack");
				skillSprites[(int)SpecialAbilityType.UrgentRepair] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_UrgentRepair");
				skillSprites[(int)SpecialAbilityType.HealingRain] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_HealingRain");
				skillSprites[(int)SpecialAbilityType.FirstAid] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_FirstAid");
				skillSprites[(int)SpecialAbilityType.Fire] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_fire");
				skillSprites[(int)SpecialAbilityType.Ice] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_ice");
				skillSprites[(int)SpecialAbilityType.SetFire] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Skill_Icon_SetFireLighter");

				// Each android stat row has three layers: a background frame, a current-value bar
				// and an upgrade bar. Each layer gets its own sprite in the three blocks that
				// follow.
				Sprite attributeBarSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("statusBarBG");
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsHP.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsAttack.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsRepair.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsAbility.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsStamina.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsPilot.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsShield.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsEngine.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsScience.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsWeapon.GetComponent<AttributeMenuItem>().barFrame, attributeBarSprite, false, Image.Type.Sliced, false);
			
				attributeBarSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("statusBarShield");
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsHP.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsAttack.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsRepair.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsAbility.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsStamina.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsPilot.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsShield.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsEngine.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsScience.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsWeapon.GetComponent<AttributeMenuItem>().currentBar, attributeBarSprite, false, Image.Type.Sliced, true);

				attributeBarSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("upgradeBar");
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsHP.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsAttack.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsRepair.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsAbility.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsStamina.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsPilot.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsShield.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsEngine.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsScience.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsWeapon.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarSprite, false, Image.Type.Sliced, true);

				// The XP frame and the XP bar share one sprite, and only the bar gets the last
				// flag set to true.
				attributeBarSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("shipUpgradingBarFrame");
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidXPBarFrame, attributeBarSprite, false, Image.Type.Sliced, false);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidXPBar, attributeBarSprite, false, Image.Type.Sliced, true);

				SharedManager.Instance.SetSpriteKey(ammoCraftingMenuAndroidAbilityInfoIcon, "infoMissileInfoButton");
			
				// Level-up icons are assigned here, but ShowAmmoCraftingSelectionInfoPanel hides
				// them on every open.
				attributeBarSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("characterLevelUpSign");
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsAbility.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsStamina.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsAttack.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsEngine.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsHP.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsPilot.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsRepair.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsScience.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsShield.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidStatsWeapon.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarSprite, false, Image.Type.Simple);
				#endregion
			}
		}

		public override void ShowMenu()
		{
			// Only the instance recorded in Awake is allowed to show the menu. Any other instance
			// destroys its own GameObject instead.
			if(singletonObject == gameObject)
			{
				// An offset of 0 keeps the current room but still refocuses the camera on it and
				// runs the full menu update, so the totals are fresh before any craft.
				SwitchAmmoCraftingRoom(0);
				ammoCraftingMenuMainPanel.SetActive(true);
				ammoCraftingMenuInfoPanel.SetActive(false);
				ammoCraftingMenuAndroidInfoPanel.SetActive(false);

				subBackground.SetActive(false);
				mainBackground.SetActive(true);

				// A new rush-cost refresher starts on every show. Each one loops until the panel
				// object leaves the active hierarchy.
				StartCoroutine(AmmoCraftingQueueRushUpdate());
				
				base.ShowMenu();
			}
			else
				Destroy(gameObject);
		}

		/// <summary>
		/// Returns from either info panel to the list, refreshing the current room first so that
		/// stored counts and totals are up to date.
		/// </summary>
		public void ShowAmmoCraftingMainMenu()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			
			SwitchAmmoCraftingRoom(0);

			ammoCraftingMenuMainPanel.SetActive(true);
			ammoCraftingMenuInfoPanel.SetActive(false);
			ammoCraftingMenuAndroidInfoPanel.SetActive(false);
		}

		/// <summary>
		/// Rebuilds the whole list view for the selected room. It fills the item slots, recomputes
		/// totalStorageUsed, totalQueue, maxStorage and maxQueue, lays out the queue slots and rush
		/// cost, and refreshes room notifications. CraftItem relies on the totals it leaves behind,
		/// and each queue slot calls this method again when it finishes.
		/// </summary>
		public void UpdateAmmoCraftingMenu()
		{
			RoomEntity roomEntity = selectedRoom.GetComponent<RoomEntity>();
			
			//Redundancy Check
			List<Item> buildableItems = new List<Item>();
			// An item is buildable when all four checks hold: its type matches the room's
			// manufacture type, the room level meets the item's minimum, its rank equals the
			// room's item rank, and it needs no research or its research is completed. The list
			// keeps the ship's item order, and slot indices depend on that order.
			foreach (Item item in MenuPanel.gameManager.playerShipEntity.ship.itemList.ToArray())
			{
				if (item.ItemDesign.ItemType == roomEntity.room.RoomDesign.ManufactureType)
				{
					if (item.ItemDesign.MinRoomLevel <= roomEntity.room.RoomDesign.Level &&
					    item.ItemDesign.Rank == roomEntity.room.RoomDesign.ItemRank)
					{
						if (item.ItemDesign.RequiredResearchDesignId == 0 ||
							(item.ItemDesign.RequiredResearch != null &&
						    item.ItemDesign.RequiredResearch.ResearchState == ResearchState.Completed))
						{
							buildableItems.Add(item);
						}
					}
				}
			}
			
			// Only as many items as there are selection buttons get a slot, because the slot loop
			// below is bounded by the button count. Any extra items are logged here and never
			// shown.
			if (buildableItems.Count > 6)
				Debug.LogWarning("Error: Valid Missiles more than 6!");
				

			// All four totals are reset before they are recomputed, so values from a previously
			// selected room cannot carry over.
			totalStorageUsed = 0;
			totalQueue = 0;

			maxStorage = 0;
			maxQueue = 0;

			foreach (Room m in MenuPanel.gameManager.playerShipEntity.ship.Rooms.ToArray())
			{
				// Rooms in inventory or being upgraded add nothing. Capacity is pooled over every
				// remaining room of the same rank and type: rooms with capacity 10 and 15 give a
				// maxStorage of 25.
				if(m.RoomStatus != RoomStatus.Inventory && m.RoomStatus != RoomStatus.Upgrading)
				if(m.RoomDesign.ItemRank == roomEntity.room.RoomDesign.ItemRank && 
				   m.RoomDesign.ManufactureType == roomEntity.room.RoomDesign.ManufactureType)
				{
					maxStorage += m.RoomDesign.Capacity;
					maxQueue += m.RoomDesign.ManufactureCapacity;

					// The manufacture queue of each pooled room is brought up to date before the
					// counts below are read.
					m.UpdateManufactureQueue();
				}
			}
			
			for (int i = 0; i < ammoCraftingMenuSelectionButtons.Length; i++)
			{
				if (i < buildableItems.Count)
				{
                    // A slot shows its gas cost when that is positive and its mineral cost
                    // otherwise, so an item with both costs shows only the gas.
                    if (buildableItems[i].ItemDesign.GasCost > 0)
                    {
                        SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuSelectionCostIcons[i].GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconFuel"), false);
						ammoCraftingMenuSelectionCostTexts[i].text = buildableItems[i].ItemDesign.GasCost.ToString();
                    }
					else
					{
						SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuSelectionCostIcons[i].GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconMineral"), false);
                        ammoCraftingMenuSelectionCostTexts[i].text = buildableItems[i].ItemDesign.MineralCost.ToString();
					}
						
					
					ammoCraftingMenuSelectionStoredTexts[i].text = buildableItems[i].Quantity.ToString();
					ammoCraftingMenuSelectionNameTexts[i].text = buildableItems[i].ItemDesign.ItemDesignName;
					ammoCraftingMenuSelectionButtons[i].SetActive(true);
					SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuSelectionItemIcons[i].GetComponent<Image>(), buildableItems[i].ItemDesign.ImageSprite, false);
					// Stored space is item space times the quantity held: three stored items of
					// space 2 add 6.
					totalStorageUsed += buildableItems[i].ItemDesign.ItemSpace * buildableItems[i].Quantity;
				}
				else
				{
					ammoCraftingMenuSelectionButtons[i].SetActive(false);
				}
			}
			
			titleText.text = roomEntity.room.RoomDesign.RoomShortName;
			
			// Items still queued for this room design are added on top of the stored ones, so a
			// queued item counts toward the storage limit before it is built.
			totalStorageUsed += MenuPanel.gameManager.playerShipEntity.ship.GetTotalItemsQueuedByRoomDesign(roomEntity.room.RoomDesign);

			// An empty id string means nothing is queued. In that case the rush button and every
			// queue slot are hidden and totalQueue stays 0.
			if (roomEntity.room.ManufactureItemDesignIds != String.Empty)
			{
				// The queue list repeats an id once per queued unit. It is reduced to distinct ids
				// in first-seen order, so the list [5,5,7] gives two slots, for 5 and 7.
				List<int> itemDesignIdQueue = new List<int>();
				foreach (int designId in roomEntity.room.ManufactureItemDesignIdQueue.ToArray())
				{
					if (!itemDesignIdQueue.Contains(designId))
						itemDesignIdQueue.Add(designId);
				}
				ammoCraftingMenuRushButton.SetActive(true);
				for (int i = 0; i < ammoCraftingMenuBuildItems.Length; i++)
				{
					if (i < itemDesignIdQueue.Count)
					{
						AmmoCraftingQueue queue = ammoCraftingMenuBuildItems[i].GetComponent<AmmoCraftingQueue>();
						queue.room = roomEntity.room;
						// Each active slot is bound to the room and given this method as its
						// finish callback, so the list view refreshes when a queued build
						// completes.
						queue.finishAction = new Action(UpdateAmmoCraftingMenu);
						queue.UpdateBar();
						queue.UpdateUI();
						ammoCraftingMenuBuildItems[i].SetActive(true);
					}
					else
					{
						ammoCraftingMenuBuildItems[i].SetActive(false);
					}
				}

				// Calculate Rush Cost
				double remainingTime = 0;
				foreach (int designId in itemDesignIdQueue.ToArray())
				{
					ItemDesign itemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByID(designId);
					int count = roomEntity.room.GetManufactureItemCount(designId);
					remainingTime += itemDesign.BuildTime * count;
					// The queue total counts item space times count, so two queued items of space
					// 3 use 6 of maxQueue.
					totalQueue += itemDesign.ItemSpace * count;
				}

				remainingTime -= roomEntity.room.ManufactureItem.ItemDesign.BuildTime - roomEntity.room.ManufactureTimeRemaining;
				// The cost is derived from the remaining seconds. Station logins convert it into
				// supplies so that it matches the icon chosen in Awake.
				int rushCost = SharedManager.Instance.GetSpeedUpCostWithConstructionTime(remainingTime);

				if (UserManager.stationLogin)
				{
					rushCost = SharedManager.Instance.ConvertStarbuxToSupplyCost(rushCost);
				}

				ammoCraftingMenuRushCostText.text = rushCost.ToString();
				// The cast to int drops any fraction of a second before the time is formatted.
				ammoCraftingMenuRushTimeText.text = SharedManager.Instance.ConvertTimeToString((int)remainingTime, TimeFormat.NoSuffix, true);
			}
			else
			{
				ammoCraftingMenuRushButton.SetActive(false);
				for (int i = 0; i < ammoCraftingMenuBuildItems.Length; i++)
				{
					ammoCraftingMenuBuildItems[i].SetActive(false);
				}
			}
			
			// The template is localized first and then filled in the order queue used, queue max,
			// storage used and storage max.
			ammoCraftingMenuBuildInfoText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Queue limit: {0}/{1}, Storage limit: {2}/{3}"), totalQueue, maxQueue, totalStorageUsed, maxStorage);

			// Notification badges are refreshed on every room of the same room type, since the
			// pooled totals apply to all of them.
			foreach (RoomEntity r in MenuPanel.gameManager.playerShipEntity.roomEntities.ToArray())
			{
				if(r.room != null && r.room.RoomDesign.RoomType == roomEntity.room.RoomDesign.RoomType)
				{
					r.CheckNotifications();
				}
			}
		}
		
		/// <summary>
		/// Recomputes the rush cost and time every half second with the same formula as
		/// UpdateAmmoCraftingMenu, so the label counts down while the menu is open. It leaves the
		/// totals and slots alone and stops when the panel leaves the active hierarchy.
		/// </summary>
		public IEnumerator AmmoCraftingQueueRushUpdate()
		{
			while (gameObject.activeInHierarchy)
			{
				RoomEntity roomEntity = selectedRoom.GetComponent<RoomEntity>();
				// While the queue is empty the labels are left untouched, and the loop keeps
				// polling.
				if (roomEntity.room.ManufactureItemDesignIds != String.Empty)
				{
					List<int> itemDesignIdQueue = new List<int>();
					foreach (int designId in roomEntity.room.ManufactureItemDesignIdQueue.ToArray())
					{
						if (!itemDesignIdQueue.Contains(designId))
							itemDesignIdQueue.Add(designId);
					}

					// Calculate Rush Cost
					double remainingTime = 0;
					foreach (int designId in itemDesignIdQueue.ToArray())
					{
						remainingTime += SingletonManager<ItemManager>.Instance.GetItemDesignByID(designId).BuildTime * roomEntity.room.GetManufactureItemCount(designId);
					}

					remainingTime -= roomEntity.room.ManufactureItem.ItemDesign.BuildTime - roomEntity.room.ManufactureTimeRemaining;
					int rushCost = SharedManager.Instance.GetSpeedUpCostWithConstructionTime(remainingTime);
					
					if (UserManager.stationLogin)
					{
						rushCost = SharedManager.Instance.ConvertStarbuxToSupplyCost(rushCost);
					}
					
					ammoCraftingMenuRushCostText.text = rushCost.ToString();
					ammoCraftingMenuRushTimeText.text = SharedManager.Instance.ConvertTimeToString((int)remainingTime, TimeFormat.NoSuffix, true);
				}
				
				yield return new WaitForSeconds(0.5f);
			}
		}
		
		/// <summary>
		/// Moves the selection mod places through the ship's manufacturing rooms, wrapping around
		/// the ends, then refocuses the camera and refreshes the menu. An offset of 0 plays no
		/// click and keeps the current room.
		/// </summary>
		public void SwitchAmmoCraftingRoom(int mod)
		{
			if (mod != 0)
				SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			List<RoomEntity> roomEntities = new List<RoomEntity>();
			foreach (RoomEntity roomEntity in MenuPanel.gameManager.playerShipEntity.roomEntities.ToArray())
			{
				// Rooms being upgraded are skipped, and only craft, missile and android
				// manufacture types are kept, in the ship's room entity order.
				if (roomEntity.room != null && roomEntity.room.RoomStatus != RoomStatus.Upgrading)
				{
					if (roomEntity.room.RoomDesign.ManufactureType == ItemType.Craft ||
					    roomEntity.room.RoomDesign.ManufactureType == ItemType.Missile ||
						roomEntity.room.RoomDesign.ManufactureType == ItemType.Android)
					{
						roomEntities.Add(roomEntity);
					}
				}
			}
			
			if (roomEntities.Count > 1)
			{
				ammoCraftingMenuPageLeftButton.SetActive(true);
				ammoCraftingMenuPageRightButton.SetActive(true);
			}
			else
			{
				ammoCraftingMenuPageLeftButton.SetActive(false);
				ammoCraftingMenuPageRightButton.SetActive(false);
			}
			
			for (int i = 0; i < roomEntities.Count; i++)
			{
				if (roomEntities[i].room.RoomId == selectedRoom.GetComponent<RoomEntity>().room.RoomId)
				{
					// The index wraps once in either direction. With 4 rooms, index 3 and offset
					// +1 give 4, which becomes 0; index 0 and offset -1 give -1, which becomes 3.
					// The wrap only covers offsets no larger than the room count. If the current
					// room is not in the list, selectedRoom is left unchanged.
					selectedRoom = roomEntities[i + mod >= 0 ?
					                            (i + mod < roomEntities.Count ? i + mod : i + mod - roomEntities.Count) : 
					                            roomEntities.Count + (i + mod)].gameObject;
					MenuPanel.gameManager.SetFocusTarget(selectedRoom, true, 0.5f);
					break;
				}
			}
			
			// The menu is always rebuilt, even when no room matched, so the page buttons and
			// totals reflect the current state.
			UpdateAmmoCraftingMenu();
		}
        
		/// <summary>
		/// Starts the hold-to-repeat craft loop. The coroutine is started by name so that
		/// OnPointerUpCraftItem can stop it by the same string.
		/// </summary>
		public void OnPointerDownCraftItem(int index)
		{
			if(!craftingPointerDown)
			{
                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

				craftingPointerDown = true;
				StartCoroutine("CraftItemHoldCoroutine", index);
			}
		}

		/// <summary>
		/// Waits 0.3 s before the first craft and then crafts every 0.3 s while the pointer stays
		/// down. Holding for 1 s crafts at about 0.3, 0.6 and 0.9 s, three in all.
		/// </summary>
		public IEnumerator CraftItemHoldCoroutine(int index)
		{
			yield return new WaitForSeconds(0.3f);

			while(craftingPointerDown)
			{
				CraftItem(index);
				yield return new WaitForSeconds(0.3f);
			}
		}
		
		/// <summary>
		/// Clears the flag and stops the named coroutine, so a pending craft does not fire after
		/// release.
		/// </summary>
		public void OnPointerUpCraftItem(int index)
		{
			if(craftingPointerDown)
			{
				craftingPointerDown = false;
				StopCoroutine("CraftItemHoldCoroutine");
			}
		}

		/// <summary>
		/// Adds one unit of the item in selection slot index to the room's queue, paying with
		/// supplies, with held resources, or by offering to buy the shortfall with starbux. The
		/// capacity check reads the totals from the last UpdateAmmoCraftingMenu. Each successful
		/// add reruns that update, so repeated crafts from a held button keep respecting the
		/// limits.
		/// </summary>
		public void CraftItem(int index)
		{
			Debug.LogWarning("Craft Item " + index + " Clicked");
			
			RoomEntity roomEntity = selectedRoom.GetComponent<RoomEntity>();
			
			//Redundancy Check
			List<Item> itemList = new List<Item>();
			// This filter must stay identical to the one in UpdateAmmoCraftingMenu, because index
			// refers to the slot order that method produced. An index beyond the list's end makes
			// the list indexer throw.
			foreach (Item item in MenuPanel.gameManager.playerShipEntity.ship.itemList.ToArray())
			{
				if (item.ItemDesign.ItemType == roomEntity.room.RoomDesign.ManufactureType)
				{
					if (item.ItemDesign.MinRoomLevel <= roomEntity.room.RoomDesign.Level &&
						item.ItemDesign.Rank == roomEntity.room.RoomDesign.ItemRank)
					{
						if (item.ItemDesign.RequiredResearchDesignId == 0 ||
							(item.ItemDesign.RequiredResearch != null &&
						item.ItemDesign.RequiredResearch.ResearchState == ResearchState.Completed))
						{
							itemList.Add(item);
						}
					}
				}
			}
			
			Item selectedItem = itemList[index];
			
			// Both limits are checked with the item's space. At totalQueue 8 of maxQueue 10, an
			// item of space 2 fits (8 + 2 = 10), and the next one (12) is refused. When either
			// limit would be exceeded, nothing happens and no message is shown.
			if(totalQueue + selectedItem.ItemDesign.ItemSpace <= maxQueue && totalStorageUsed + selectedItem.ItemDesign.ItemSpace <= maxStorage)
			{
				if (UserManager.stationLogin)
				{
					// Station logins pay a single supply price: the mineral cost when it is
					// positive, otherwise the gas cost. It is taken from user.Credits, and the
					// method returns before any mineral or gas logic runs.
					int supplyCost = selectedItem.ItemDesign.MineralCost <= 0 ?
						selectedItem.ItemDesign.GasCost : selectedItem.ItemDesign.MineralCost;

					if (supplyCost <= SingletonManager<UserManager>.Instance.user.Credits)
					{
						AddItemToCraftingQueueWithSupplies(selectedItem, supplyCost);
					}
					else
					{
						uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You don't have enough Supplies to make this purchase."));
					}

					return;
				}

				// When both held resources cover the cost, the item is queued at once and both are
				// deducted.
				if (selectedItem.ItemDesign.MineralCost <= MenuPanel.gameManager.playerShipEntity.ship.TotalMinerals &&
				    selectedItem.ItemDesign.GasCost <= MenuPanel.gameManager.playerShipEntity.ship.TotalGas)
				{
					AddItemToCraftingQueue(selectedItem, selectedItem.ItemDesign.MineralCost, selectedItem.ItemDesign.GasCost);
				}
					
				else
				{
					int leftoverCost = 0;
					int starbuxCost = 0;
					Action<ServerMessage> successAction;

					// The shortfall branch is picked by cost type alone: the mineral branch
					// whenever the mineral cost is positive, and the gas branch otherwise. With a
					// cost of 500 minerals and 320 held, the dialog offers 180 minerals for the
					// starbux amount computed from 180.
					if (selectedItem.ItemDesign.MineralCost > 0)
					{
						leftoverCost = selectedItem.ItemDesign.MineralCost - MenuPanel.gameManager.playerShipEntity.ship.TotalMinerals;
						starbuxCost = SharedManager.Instance.GetStarbuxRequiredToPurchaseResources(leftoverCost);
							
						// When the conversion succeeds, this callback queues the item and deducts
						// whatever TotalMinerals holds at the moment it runs. A non-null error is
						// passed through and shown as a popup instead.
						successAction = error => AddItemToCraftingQueue(selectedItem, 
						                                                MenuPanel.gameManager.playerShipEntity.ship.TotalMinerals,
						                                                0,
						                                                error);
						uiManager.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources"),
						                                                               string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), 
						                                                               leftoverCost, 
						                                                               SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Minerals"), 
						                                                               starbuxCost, 
						                                                               SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Starbux")),
						                                                               () => uiManager.ConvertStarbuxToResource(MenuPanel.gameManager.playerShipEntity.ship.MineralItem,
						                                                                                                leftoverCost,
						                                                                                                starbuxCost,
						                                                                                                successAction));
					}
					else
					{
						// The gas branch mirrors the mineral one: the shortfall is the gas cost
						// minus the gas held, and the callback deducts the gas total current at
						// call time.
						leftoverCost = selectedItem.ItemDesign.GasCost - MenuPanel.gameManager.playerShipEntity.ship.TotalGas;
						starbuxCost = SharedManager.Instance.GetStarbuxRequiredToPurchaseResources(leftoverCost);
							
						successAction = error => AddItemToCraftingQueue(selectedItem,
						                                                0, 
						                                                MenuPanel.gameManager.playerShipEntity.ship.TotalGas,
						                                                error);
						uiManager.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources"),
						                                                                string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), 
						                                                               leftoverCost, 
						                                                               SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Gas"), 
						                                                               starbuxCost, 
						                                                               SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Starbux")),
						                                                               () => uiManager.ConvertStarbuxToResource(MenuPanel.gameManager.playerShipEntity.ship.GasItem,
						                                                                                                leftoverCost,
						                                                                                                starbuxCost,
						                                                                                                successAction));
					}
				}
			}
		}

		/// <summary>
		/// Takes the supply price from user.Credits locally, then queues the item with zero mineral
		/// and gas cost so that no resource is charged twice.
		/// </summary>
		public void AddItemToCraftingQueueWithSupplies(Item item, int supplyCost)
		{
			SingletonManager<UserManager>.Instance.user.Credits -= supplyCost;

			AddItemToCraftingQueue(item, 0, 0);
		}

		/// <summary>
		/// Completes an add on the client. It deducts resources, inserts the design id into the
		/// room's queue, and restarts the debounce that sends the whole queue to the server. A
		/// non-null error aborts the add and only shows its message.
		/// </summary>
		public void AddItemToCraftingQueue(Item item, int mineralCost = 0, int gasCost = 0, ServerMessage error = null)
		{
			if (error == null)
			{
				Debug.LogWarning("Adding " + item.ItemDesign.ItemDesignName + " to crafting queue");
				RoomEntity roomEntity = selectedRoom.GetComponent<RoomEntity>();
				
				MenuPanel.gameManager.playerShipEntity.ship.TotalMinerals -= mineralCost;
				MenuPanel.gameManager.playerShipEntity.ship.TotalGas -= gasCost;
				
				List<int> itemDesignIdQueue = roomEntity.room.ManufactureItemDesignIdQueue;
                // On an empty queue the build start is stamped with the current UTC time shifted
                // by the user's server time offset, so the start date follows server time.
                if (roomEntity.room.ManufactureItemDesignIds == String.Empty) {
						itemDesignIdQueue.Add(item.ItemDesignId);
						roomEntity.room.ManufactureStartDate = DateTime.UtcNow.Add(UserManager.Instance.user.serverTimeDiff);
				} else {
					// A repeat design is inserted at the position of its first occurrence, so
					// equal ids stay grouped. Adding 7 to [5,5,7] gives [5,5,7,7], and adding 9
					// appends it: [5,5,7,9].
					bool itemInserted = false;
					for (int i = 0; i < itemDesignIdQueue.Count; i++)
						{
							if (itemDesignIdQueue[i] == item.ItemDesignId)
							{
								itemDesignIdQueue.Insert(i, item.ItemDesignId);
								itemInserted = true;
								break;
							}
						}
						if (!itemInserted)
						{
							itemDesignIdQueue.Add(item.ItemDesignId);
						}
				}

				// The changed list is assigned back to the room's queue property.
				roomEntity.room.ManufactureItemDesignIdQueue = itemDesignIdQueue;

				// Debounce: only the first add starts a timer coroutine, and later adds just reset
				// the countdown to 0.5 s. Taps at 0 s and 0.3 s therefore send one request at
				// about 0.8 s.
				if(purchaseDelayTimer <= 0)
				{
					purchaseDelayTimer = 0.5f;
					StartCoroutine(ItemCraftingPurchaseTimer(roomEntity));
				}
				else
				{
					purchaseDelayTimer = 0.5f;
				}
				
				// The menu is rebuilt before the next add, so that CraftItem's limit check sees
				// this unit in the totals.
				UpdateAmmoCraftingMenu();
				uiManager.UpdateResourcePanel();
				// The selection blocker is turned off because an add can arrive from the starbux
				// purchase dialog path.
				uiManager.selectionBlocker.SetActive(false);
			}
			else
			{
				uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
			}
		}
		
		/// <summary>
		/// Counts the purchase delay down frame by frame, then sends the room's full id string and
		/// start date in a single request. The queue is read at send time, so every add made during
		/// the wait is included.
		/// </summary>
		public IEnumerator ItemCraftingPurchaseTimer(RoomEntity roomEntity)
		{
			while(purchaseDelayTimer > 0)
			{
				yield return null;
				purchaseDelayTimer -= Time.deltaTime;
			}

			SingletonManager<RoomManager>.Instance.BuyMissile(roomEntity.room.RoomId, 
				roomEntity.room.ManufactureItemDesignIds,
				roomEntity.room.ManufactureStartDateString,
				UpdateCraftingComplete);
		}
		
		/// <summary>
		/// Starts the hold-to-repeat cancel loop by coroutine name, in the same way as the craft
		/// button.
		/// </summary>
		public void OnPointerDownCancelItem(int index)
		{
			if(!cancelPointerDown)
			{
                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

				cancelPointerDown = true;
				StartCoroutine("CancelItemHoldCoroutine", index);
			}
		}
		
		/// <summary>
		/// Waits 0.3 s and then cancels one unit every 0.3 s while the pointer stays down.
		/// CancelCraftingQueueItem ends the hold once its design is gone from the queue.
		/// </summary>
		public IEnumerator CancelItemHoldCoroutine(int index)
		{
			yield return new WaitForSeconds(0.3f);
			
			while(cancelPointerDown)
			{
				CancelCraftingQueueItem(index);
				yield return new WaitForSeconds(0.3f);
			}
		}
		
		/// <summary>
		/// Release handler. CancelCraftingQueueItem also calls it to stop a hold once nothing of
		/// the design is left.
		/// </summary>
		public void OnPointerUpCancelItem(int index)
		{
			if(cancelPointerDown)
			{
				cancelPointerDown = false;
				StopCoroutine("CancelItemHoldCoroutine");
			}
		}
		
		/// <summary>
		/// Removes one unit of the design in queue slot index and refunds it locally. The change is
		/// sent through a debounced cancel timer. index counts distinct designs in first-seen
		/// order, matching the order of the queue slots, and an out-of-range index does nothing.
		/// </summary>
		public void CancelCraftingQueueItem(int index)
		{
			RoomEntity roomEntity = selectedRoom.GetComponent<RoomEntity>();
			
			List<int> itemDesignIdQueue = new List<int>();
			foreach (int designId in roomEntity.room.ManufactureItemDesignIdQueue.ToArray())
			{
				if (!itemDesignIdQueue.Contains(designId))
					itemDesignIdQueue.Add(designId);
			}

			if (index < itemDesignIdQueue.Count)
			{
				List<int> itemDesignsIdString = roomEntity.room.ManufactureItemDesignIdQueue;
				foreach (int designId in itemDesignsIdString.ToArray())
				{
					if (designId == itemDesignIdQueue[index])
					{
						// A new countdown starts when the design differs from the last cancelled
						// one or the previous countdown has ended. Otherwise the running countdown
						// is pushed back to 0.5 s, so repeated cancels of one design become one
						// request.
						if(cancelItemDesignId != designId || cancelDelayTimer <= 0)
						{
							cancelItemDesignId = designId;
							cancelDelayTimer = 0;
							StartCoroutine(ItemCraftingCancelTimer(roomEntity, designId, SharedManager.Instance.CurrentTime()));
						}
						else
						{
							cancelDelayTimer = 0.5f;
						}
							
						// List.Remove drops only the first occurrence, so one unit is cancelled
						// per call: [5,5,7] becomes [5,7].
						itemDesignsIdString.Remove(designId);

						ItemDesign itemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByID(designId);

						if (UserManager.stationLogin)
						{
							// The refund follows the same rule as the purchase. Station logins get
							// back the mineral cost, or the gas cost when the mineral cost is not
							// positive, as supplies; other logins get back both resource costs.
							int supplyCost = itemDesign.MineralCost <= 0 ? itemDesign.GasCost : itemDesign.MineralCost;
							
							SingletonManager<UserManager>.Instance.user.Credits += supplyCost;
						}
						else
						{
							MenuPanel.gameManager.playerShipEntity.ship.TotalMinerals += itemDesign.MineralCost;
							MenuPanel.gameManager.playerShipEntity.ship.TotalGas += itemDesign.GasCost;
						}

						break;
					}
				}
				roomEntity.room.ManufactureItemDesignIdQueue = itemDesignsIdString;
				// The distinct list was built before the removal, so index is still valid here.
				// Once the room holds none of that design, the hold is released so it cannot go on
				// to cancel the design that moves into this slot.
				if (roomEntity.room.GetManufactureItemCount(itemDesignIdQueue[index]) == 0)
				{
					OnPointerUpCancelItem(index);
				}
				
				UpdateAmmoCraftingMenu();
				uiManager.UpdateResourcePanel();
			}
		}

		/// <summary>
		/// Waits until no other cancel countdown is active, then claims the flag, counts 0.5 s down
		/// frame by frame and sends the room's current queue with the same request used for
		/// purchases. The flag is cleared as soon as the request is issued, without waiting for its
		/// reply.
		/// </summary>
		public IEnumerator ItemCraftingCancelTimer(RoomEntity roomEntity, int thisItemDesignId, DateTime cancelDate)
		{
			while(canceling)
				yield return null;
			
			canceling = true;
			cancelDelayTimer = 0.5f;
			while(cancelDelayTimer > 0)
			{
				yield return null;
				cancelDelayTimer -= Time.deltaTime;
			}
			
			SingletonManager<RoomManager>.Instance.BuyMissile(roomEntity.room.RoomId, 
				roomEntity.room.ManufactureItemDesignIds,
				roomEntity.room.ManufactureStartDateString,
				UpdateCraftingComplete);

			canceling = false;
		}

		/// <summary>
		/// Shared callback for queue requests. On an error it shows the message with an action that
		/// loads the loading scene, so client and server state are reloaded together; on success it
		/// does nothing.
		/// </summary>
		public void UpdateCraftingComplete(ServerMessage error)
		{
			if (error != null)
			{
				uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true,
				                         () => uiManager.GoToScene("LoadingScene"));
			}
		}
		
		/// <summary>
		/// Finishes the whole queue at once for the rush price. Cost and time use the same formula
		/// as the menu update. On success the request is sent, the price is taken from
		/// user.Credits, the queued counts are added to the ship's items, and the queue is cleared.
		/// </summary>
		public void RushCraftingQueue()
		{
			RoomEntity roomEntity = selectedRoom.GetComponent<RoomEntity>();
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			
			if (roomEntity.room.ManufactureItemDesignIds != String.Empty)
			{
				List<int> itemDesignIdQueue = new List<int>();
				foreach (int designId in roomEntity.room.ManufactureItemDesignIdQueue.ToArray())
				{
					if (!itemDesignIdQueue.Contains(designId))
						itemDesignIdQueue.Add(designId);
				}
				
				// Calculate Rush Cost
				double remainingTime = 0;
				foreach (int designId in itemDesignIdQueue.ToArray())
				{
					remainingTime += SingletonManager<ItemManager>.Instance.GetItemDesignByID(designId).BuildTime * roomEntity.room.GetManufactureItemCount(designId);
				}
				
				remainingTime -= roomEntity.room.ManufactureItem.ItemDesign.BuildTime - roomEntity.room.ManufactureTimeRemaining;
				int rushCost = SharedManager.Instance.GetSpeedUpCostWithConstructionTime(remainingTime);
				
				if (UserManager.stationLogin)
				{
					rushCost = SharedManager.Instance.ConvertStarbuxToSupplyCost(rushCost);
				}
				
				// The rush price is compared with user.Credits in both login modes, after being
				// converted to supplies for station logins. When it is too high, the
				// insufficient-funds dialog is shown with the price.
				if (rushCost <= SingletonManager<UserManager>.Instance.user.Credits)
				{
					SingletonManager<RoomManager>.Instance.RushMissileBuild(roomEntity.room.RoomId);
					SingletonManager<UserManager>.Instance.user.Credits -= rushCost;
					
					// Each queued design must already exist in the ship's item list, because its
					// quantity is raised by that design's queued count.
					foreach (int designId in itemDesignIdQueue.ToArray())
					{
						MenuPanel.gameManager.playerShipEntity.ship.GetItemByItemDesignId(designId).Quantity +=
							roomEntity.room.GetManufactureItemCount(designId);
					}
					
					// The start date is reset and the id string cleared, so the next add starts a
					// fresh queue with a new timestamp.
					roomEntity.room.ManufactureStartDate = DateTime.UtcNow.Add(UserManager.Instance.user.serverTimeDiff);
					roomEntity.room.ManufactureItemDesignIds = String.Empty;

					UpdateAmmoCraftingMenu();
				}
				else
				{
					uiManager.ShowInsufficientStarbuxDialogue(rushCost);
				}
			}
		}
        
		/// <summary>
		/// Opens the detail view for selection slot index. An android room gets a full character
		/// preview at max level; any other room gets a comparison of the item's missile stats
		/// against the top design in its upgrade line. Either way, the list panel is hidden and the
		/// sub background shown.
		/// </summary>
		public void ShowAmmoCraftingSelectionInfoPanel(int index)
		{
			RoomEntity roomEntity = selectedRoom.GetComponent<RoomEntity>();

			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			
			List<Item> itemList = new List<Item>();
			// This is the third copy of the buildable-item filter. It must match
			// UpdateAmmoCraftingMenu so that index points at the slot that was clicked.
			foreach (Item item in MenuPanel.gameManager.playerShipEntity.ship.itemList.ToArray())
			{
				if (item.ItemDesign.ItemType == roomEntity.room.RoomDesign.ManufactureType)
				{
					if (item.ItemDesign.MinRoomLevel <= roomEntity.room.RoomDesign.Level &&
						item.ItemDesign.Rank == roomEntity.room.RoomDesign.ItemRank)
					{
						if (item.ItemDesign.RequiredResearchDesignId == 0 ||
							(item.ItemDesign.RequiredResearch != null &&
						 item.ItemDesign.RequiredResearch.ResearchState == ResearchState.Completed))
						{
							itemList.Add(item);
						}
					}
				}
			}
			
			Item selectedItem = itemList[index];

			if (roomEntity.room.RoomType == RoomType.Android)
			{
				// A throwaway Character is built from the item's character design and set to the
				// design's max level. It is kept in androidCharacter for the ability info button.
				androidCharacter = new Character();
				androidCharacter.CharacterDesignId = selectedItem.ItemDesign.CharacterDesignId;
				androidCharacter.Level = androidCharacter.CharacterDesign.MaxCharacterLevel;
				
				androidCharacter.InitializeCharacter();
				
				// Old preview children are destroyed first, so repeated opens do not stack several
				// crew sprites in the panel.
				SharedManager.Instance.DestroyAllChildObjects(ammoCraftingMenuAndroidSpritePanel.transform);
				CharacterEntity characterEntity = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null,
				                                                                                                  ammoCraftingMenuAndroidSpritePanel,
				                                                                                                  androidCharacter);
				characterEntity.transform.localScale = Vector3.one;
				characterEntity.transform.localPosition = Vector3.zero;
				
				// The preview is reduced to a static sprite: facing fixed, animations stopped,
				// bars, borders, icons and gear removed, and each part reset to its standard
				// sprite.
				characterEntity.SwitchFacing(false);
				
				characterEntity.StopAllPartAnimations();
				characterEntity.SetLevelUpIconState(false);
				characterEntity.superPowerIcon.SetActive(false);
				characterEntity.SetBarState(false);
				characterEntity.SetBorderState(false);
				characterEntity.barFrame.SetActive(false);
				characterEntity.RemoveGears();
				
				foreach (CharacterPartObject part in characterEntity.parts)
				{
					part.ShowStandardSprite();
				}
				
				ammoCraftingMenuAndroidNameText.text = androidCharacter.CharacterDesign.CharacterDesignName;
				ammoCraftingMenuAndroidDescriptionText.text = androidCharacter.CharacterDesign.CharacterDesignDescription;
				
				// The level label pairs the character's level, which is the design's max, with the
				// global max level.
				ammoCraftingMenuAndroidLevelText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Level") + ": " + androidCharacter.Level + "/" + CharacterManager.MAX_CHARACTER_LEVEL;
				
				
				SharedManager.Instance.DestroyAllChildObjects(ammoCraftingMenuAndroidBadgePanel.transform);
				
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidProfileImage.GetComponent<Image>(), androidCharacter.ProfileSprite, true);
				
				// Legendary and special rarities show a single dedicated badge. Every other rarity
				// shows (int)Rarity + 1 normal badges, so a rarity whose value is 2 gets three.
				if (androidCharacter.CharacterDesign.Rarity == Rarity.Legendary)
				{
					SharedManager.Instance.CreateGameObjectWithSprite(characterBadgePrefab, 
					                                                  ammoCraftingMenuAndroidBadgePanel.transform,
					                                                  legendaryBadgeSprite);
				}
				else if (androidCharacter.CharacterDesign.Rarity == Rarity.Special)
				{
					SharedManager.Instance.CreateGameObjectWithSprite(characterBadgePrefab, 
					                                                  ammoCraftingMenuAndroidBadgePanel.transform,
					                                                  specialBadgeSprite);
				}
				else
				{
					for (int i = 0; i <= (int)androidCharacter.CharacterDesign.Rarity; i++)
					{
						SharedManager.Instance.CreateGameObjectWithSprite(characterBadgePrefab, 
						                                                  ammoCraftingMenuAndroidBadgePanel.transform,
						                                                  normalBadgeSprite);
					}
				}
				
				// The ability name is looked up by enum value in both branches. The ability icon
				// is shown only when the type is not None, using the sprite Awake stored at that
				// index.
				if (androidCharacter.CharacterDesign.SpecialAbilityType == SpecialAbilityType.None)
				{
					ammoCraftingMenuAndroidAbilityText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CharacterManager.specialAbilityNames[(int)androidCharacter.CharacterDesign.SpecialAbilityType]);
					ammoCraftingMenuAndroidAbilityIcon.SetActive(false);
				}
				else
				{
					ammoCraftingMenuAndroidAbilityText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CharacterManager.specialAbilityNames[(int)androidCharacter.CharacterDesign.SpecialAbilityType]);
					ammoCraftingMenuAndroidAbilityIcon.SetActive(true);
					SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuAndroidAbilityIcon.GetComponent<Image>(), skillSprites[(int)androidCharacter.CharacterDesign.SpecialAbilityType], true);
				}
				
				// Upgrade icons are hidden and upgrade bars emptied, so only the current-value bar
				// shows in each stat row.
				ammoCraftingMenuAndroidStatsHP.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsHP.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				ammoCraftingMenuAndroidStatsAttack.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsAttack.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				ammoCraftingMenuAndroidStatsRepair.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsRepair.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				ammoCraftingMenuAndroidStatsAbility.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsAbility.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				ammoCraftingMenuAndroidStatsStamina.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsStamina.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				ammoCraftingMenuAndroidStatsPilot.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsPilot.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				ammoCraftingMenuAndroidStatsShield.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsShield.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				ammoCraftingMenuAndroidStatsEngine.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsEngine.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				ammoCraftingMenuAndroidStatsScience.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsScience.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				ammoCraftingMenuAndroidStatsWeapon.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
				ammoCraftingMenuAndroidStatsWeapon.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
				
				// Each maximum is the stat at the global max level, interpolated from the design's
				// base and final values with the character's improvement, plus item enhancement.
				int level = CharacterManager.MAX_CHARACTER_LEVEL;
				
				double hpValue = androidCharacter.GetStatForLevel(level, 
				                                                  androidCharacter.CharacterDesign.Hp, 
				                                                  androidCharacter.CharacterDesign.FinalHp, 
				                                                  androidCharacter.HpImprovement) + 
					androidCharacter.GetItemEnhancementValue(EnhancementType.Hp);
				
				double atkValue = androidCharacter.GetStatForLevel(level, 
				                                                   androidCharacter.CharacterDesign.Attack, 
				                                                   androidCharacter.CharacterDesign.FinalAttack, 
				                                                   androidCharacter.AttackImprovement) +
					androidCharacter.GetItemEnhancementValue(EnhancementType.Attack);
				
				double rprValue = androidCharacter.GetStatForLevel(level, 
				                                                   androidCharacter.CharacterDesign.Repair, 
				                                                   androidCharacter.CharacterDesign.FinalRepair, 
				                                                   androidCharacter.RepairImprovement) +
					androidCharacter.GetItemEnhancementValue(EnhancementType.Repair);
				
				double ablValue = androidCharacter.GetStatForLevel(level, 
				                                                   androidCharacter.CharacterDesign.SpecialAbilityArgument, 
				                                                   androidCharacter.CharacterDesign.SpecialAbilityFinalArgument, 
				                                                   androidCharacter.AbilityImprovement) +
					androidCharacter.GetItemEnhancementValue(EnhancementType.Ability);
				
				double pltValue = androidCharacter.GetStatForLevel(level, 
				                                                   androidCharacter.CharacterDesign.Pilot, 
				                                                   androidCharacter.CharacterDesign.FinalPilot, 
				                                                   androidCharacter.PilotImprovement) +
					androidCharacter.GetItemEnhancementValue(EnhancementType.Pilot);
				
				double shlValue = androidCharacter.GetStatForLevel(level, 
				                                                   androidCharacter.CharacterDesign.Shield, 
				                                                   androidCharacter.CharacterDesign.FinalShield, 
				                                                   androidCharacter.ShieldImprovement) +
					androidCharacter.GetItemEnhancementValue(EnhancementType.Shield);
				
				double engValue = androidCharacter.GetStatForLevel(level, 
				                                                   androidCharacter.CharacterDesign.Engine, 
				                                                   androidCharacter.CharacterDesign.FinalEngine, 
				                                                   androidCharacter.EngineImprovement) +
					androidCharacter.GetItemEnhancementValue(EnhancementType.Engine);
				
				double wpnValue = androidCharacter.GetStatForLevel(level, 
				                                                   androidCharacter.CharacterDesign.Weapon, 
				                                                   androidCharacter.CharacterDesign.FinalWeapon, 
				                                                   androidCharacter.WeaponImprovement) +
					androidCharacter.GetItemEnhancementValue(EnhancementType.Weapon);
				
				// Each row reads current/max with at most one decimal place. Stamina shows its
				// current value twice and a full bar, because no maximum is computed for it.
				ammoCraftingMenuAndroidStatsHP.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", androidCharacter.currentStats.HP, hpValue);
				ammoCraftingMenuAndroidStatsAttack.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", androidCharacter.currentStats.ATK, atkValue);
				ammoCraftingMenuAndroidStatsRepair.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", androidCharacter.currentStats.RPR, rprValue);
				ammoCraftingMenuAndroidStatsAbility.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", androidCharacter.currentStats.ABL, ablValue);
				ammoCraftingMenuAndroidStatsStamina.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0}/{0}", androidCharacter.currentStats.STA);
				ammoCraftingMenuAndroidStatsPilot.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", androidCharacter.currentStats.PLT, pltValue);
				ammoCraftingMenuAndroidStatsShield.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", androidCharacter.currentStats.SHL, shlValue);
				ammoCraftingMenuAndroidStatsEngine.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", androidCharacter.currentStats.ENG, engValue);
				ammoCraftingMenuAndroidStatsWeapon.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", androidCharacter.currentStats.WPN, wpnValue);
				
				
				// Fill is the current value over the level maximum: 50 of 100 fills half the bar.
				ammoCraftingMenuAndroidStatsHP.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(androidCharacter.currentStats.HP / hpValue);
				ammoCraftingMenuAndroidStatsAttack.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(androidCharacter.currentStats.ATK / atkValue);
				ammoCraftingMenuAndroidStatsRepair.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(androidCharacter.currentStats.RPR / rprValue);
				ammoCraftingMenuAndroidStatsAbility.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(androidCharacter.currentStats.ABL / ablValue);
				ammoCraftingMenuAndroidStatsStamina.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = 1;
				ammoCraftingMenuAndroidStatsPilot.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(androidCharacter.currentStats.PLT / pltValue);
				ammoCraftingMenuAndroidStatsShield.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(androidCharacter.currentStats.SHL / shlValue);
				ammoCraftingMenuAndroidStatsEngine.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(androidCharacter.currentStats.ENG / engValue);
				ammoCraftingMenuAndroidStatsWeapon.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(androidCharacter.currentStats.WPN / wpnValue);
				
				ammoCraftingMenuMainPanel.SetActive(false);
				ammoCraftingMenuInfoPanel.SetActive(false);
				ammoCraftingMenuAndroidInfoPanel.SetActive(true);

				subBackground.SetActive(true);
				mainBackground.SetActive(false);
			}
			else
			{
				SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuInfoItemIcon.GetComponent<Image>(), selectedItem.ItemDesign.ImageSprite, false);
				
				ammoCraftingMenuInfoNameText.text = selectedItem.ItemDesign.ItemDesignName;
                // The cost shown follows the same rule as the list slots: gas when it is positive,
                // minerals otherwise.
                if (selectedItem.ItemDesign.GasCost > 0)
                {
                    SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuInfoCostIcon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconFuel"), false);
                    ammoCraftingMenuInfoCostText.text = selectedItem.ItemDesign.GasCost.ToString();
				}
                else
                {
                    SharedManager.Instance.SetImageWithUnitySprite(ammoCraftingMenuInfoCostIcon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconMineral"), false);
                    ammoCraftingMenuInfoCostText.text = selectedItem.ItemDesign.MineralCost.ToString();
				}
				ammoCraftingMenuInfoSpaceText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Space") + ": " + selectedItem.ItemDesign.ItemSpace;

				ammoCraftingMenuInfoDescriptionText.text = selectedItem.ItemDesign.ItemDesignDescription;
				
				// A craft room's item reaches its missile data through its craft design, while
				// other rooms read the missile design on the item directly.
				MissileDesign actualMissileDesign = roomEntity.room.RoomDesign.ManufactureType == ItemType.Craft
					? selectedItem.ItemDesign.CraftDesign.MissileDesign
					: selectedItem.ItemDesign.MissileDesign;

				double dmgSystem = actualMissileDesign.SystemDamage;
				double dmgHull = actualMissileDesign.HullDamage;
				double dmgCrew = actualMissileDesign.CharacterDamage;
				int lenEmp = actualMissileDesign.EMPLength;
				int lenFire = actualMissileDesign.FireLength;
				
				int lenBuild = selectedItem.ItemDesign.BuildTime;
				
				// The top design in the item's root line supplies the maximum for every bar, so
				// each bar shows how far this item is from the best version.
				ItemDesign topItemDesign = SingletonManager<ItemManager>.Instance.GetTopLevelItemDesign(selectedItem.ItemDesign.RootItemDesignId);
				
				MissileDesign topLevelMissileDesign = roomEntity.room.RoomDesign.ManufactureType == ItemType.Craft
					? topItemDesign.CraftDesign.MissileDesign
					: topItemDesign.MissileDesign;

				double topDmgSystem = topLevelMissileDesign.SystemDamage;
				double topDmgHull = topLevelMissileDesign.HullDamage;
				double topDmgCrew = topLevelMissileDesign.CharacterDamage;
				int topLenEmp = topLevelMissileDesign.EMPLength;
				int topLenFire = topLevelMissileDesign.FireLength;
				int topLenBuild = topItemDesign.BuildTime;
				
				// Each row is shown only when the top value is positive, which also keeps the
				// ratio from dividing by zero. A system damage of 12 against a top of 20 reads
				// "12.00/20.00" and fills 0.6.
				if (topDmgSystem > 0)
				{
					ammoCraftingMenuInfoSystemDamageText.text = string.Format("{0:0.00}/{1:0.00}", dmgSystem, topDmgSystem);
					ammoCraftingMenuInfoSystemDamageBar.GetComponent<Image>().fillAmount = (float)(dmgSystem / topDmgSystem);
					ammoCraftingMenuInfoSystemDamageTitle.SetActive(true);
					ammoCraftingMenuInfoSystemDamageBar.SetActive(true);
				}
				else
				{
					ammoCraftingMenuInfoSystemDamageTitle.SetActive(false);
					ammoCraftingMenuInfoSystemDamageBar.SetActive(false);
				}
				
				if (topDmgHull > 0)
				{
					ammoCraftingMenuInfoHullDamageText.text = string.Format("{0:0.00}/{1:0.00}", dmgHull, topDmgHull);
					ammoCraftingMenuInfoHullDamageBar.GetComponent<Image>().fillAmount = (float)(dmgHull / topDmgHull);
					ammoCraftingMenuInfoHullDamageTitle.SetActive(true);
					ammoCraftingMenuInfoHullDamageBar.SetActive(true);
				}
				else
				{
					ammoCraftingMenuInfoHullDamageTitle.SetActive(false);
					ammoCraftingMenuInfoHullDamageBar.SetActive(false);
				}
				
				if (topDmgCrew > 0)
				{
					ammoCraftingMenuInfoCrewDamageText.text = string.Format("{0:0.00}/{1:0.00}", dmgCrew, topDmgCrew);
					ammoCraftingMenuInfoCrewDamageBar.GetComponent<Image>().fillAmount = (float)(dmgCrew / topDmgCrew);
					ammoCraftingMenuInfoCrewDamageTitle.SetActive(true);
					ammoCraftingMenuInfoCrewDamageBar.SetActive(true);
				}
				else
				{
					ammoCraftingMenuInfoCrewDamageTitle.SetActive(false);
					ammoCraftingMenuInfoCrewDamageBar.SetActive(false);
				}
				
				// The integer lengths are cast to float before dividing. Otherwise 3 / 4 would
				// give 0 instead of 0.75.
				if (topLenEmp > 0)
				{
					ammoCraftingMenuInfoEMPText.text = lenEmp + "/" + topLenEmp;
					ammoCraftingMenuInfoEMPBar.GetComponent<Image>().fillAmount = (float)lenEmp / (float)topLenEmp;
					ammoCraftingMenuInfoEMPTitle.SetActive(true);
					ammoCraftingMenuInfoEMPBar.SetActive(true);
				}
				else
				{
					ammoCraftingMenuInfoEMPTitle.SetActive(false);
					ammoCraftingMenuInfoEMPBar.SetActive(false);
				}
				
				if (topLenFire > 0)
				{
					ammoCraftingMenuInfoIncendiaryText.text = lenFire + "/" + topLenFire;
					ammoCraftingMenuInfoIncendiaryBar.GetComponent<Image>().fillAmount = (float)lenFire / (float)topLenFire;
					ammoCraftingMenuInfoIncendiaryTitle.SetActive(true);
					ammoCraftingMenuInfoIncendiaryBar.SetActive(true);
				}
				else
				{
					ammoCraftingMenuInfoIncendiaryTitle.SetActive(false);
					ammoCraftingMenuInfoIncendiaryBar.SetActive(false);
				}
				
				if (topLenBuild > 0)
				{
					ammoCraftingMenuInfoBuildTimeText.text = lenBuild + "/" + topLenBuild;
					ammoCraftingMenuInfoBuildTimeBar.GetComponent<Image>().fillAmount = (float)lenBuild / (float)topLenBuild;
					ammoCraftingMenuInfoBuildTimeTitle.SetActive(true);
					ammoCraftingMenuInfoBuildTimeBar.SetActive(true);
				}
				else
				{
					ammoCraftingMenuInfoBuildTimeTitle.SetActive(false);
					ammoCraftingMenuInfoBuildTimeBar.SetActive(false);
				}
				
				ammoCraftingMenuMainPanel.SetActive(false);
				ammoCraftingMenuInfoPanel.SetActive(true);
				ammoCraftingMenuAndroidInfoPanel.SetActive(false);
				subBackground.SetActive(true);
				mainBackground.SetActive(false);

			}
		}
		
		/// <summary>
		/// Shows the android's ability name and description in a popup, with its sprite key. Below
		/// level 10 an unlock note is appended. Needs androidCharacter from the android info panel,
		/// and types with no ability get a fixed message instead.
		/// </summary>
		public void CharacterAbilityInfoButtonClicked()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

			SpecialAbilityType specialAbilityType = androidCharacter.CharacterDesign.SpecialAbilityType;
			
			if (specialAbilityType != SpecialAbilityType.None)
			{
				string unlockMsg = string.Empty;

				if (androidCharacter.Level < 10)
				{
					unlockMsg = " ( " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Unlocked at crew Lv.10") + " )";
				}

				TempSingleton<MainSceneUIManager>.Instance.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CharacterManager.specialAbilityNames[(int)androidCharacter.CharacterDesign.SpecialAbilityType]), 
				                                         SingletonManager<CharacterManager>.Instance.AbilityDescriptionFromEnum(androidCharacter.CharacterDesign.SpecialAbilityType) + unlockMsg,
				                                         false,
				                                         null,
				                                         SingletonManager<CharacterManager>.Instance.AbilitySpriteKeyFromEnum(specialAbilityType));
			}
			else
			{
				TempSingleton<MainSceneUIManager>.Instance.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Ability"), 
				                                         SingletonManager<LocalizationManager>.Instance.GetLocalizedText("This crew has no special abilities."),
				                                         false);
			}
		}

	}
}
