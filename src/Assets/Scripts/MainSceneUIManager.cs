/*
 * Drives the main scene's UI flows: buying or upgrading the ship and rushing the upgrade, showing
 * purchased crew, popup, wait and yes/no panels, the resource sub-menu, and refilling minerals or
 * gas with Starbux. Server-backed actions share one pattern: show the wait panel (which also
 * raises selectionBlocker), pass a completion lambda that captures the arguments, then close the
 * wait panel in the callback and either apply local changes or show an error popup. The shared
 * index resourcesSubMenuSelection (-1 when closed, 0 to 4 otherwise) picks what
 * UpdateResourceSubMenu draws and what ResourceSubMenuButtonClicked does.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using System.Linq;

namespace PixelStarships
{
public partial class MainSceneUIManager : TempSingleton<MainSceneUIManager>
{

	#region Ship Purchase

	/// <summary>
	/// Costs are not charged here. They are captured in the completion lambda and subtracted
	/// locally only after the server reports success. The default of 0 means no local deduction for
	/// that currency.
	/// </summary>
	public void PurchaseShip(ShipDesign shipDesign, int mineralCost = 0, int starbuxCost = 0)
	{
		ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));
		Action<ServerMessage> completionAction =  (error) => PurchaseShipComplete(error, shipDesign, mineralCost, starbuxCost);
		// A design at the same ShipLevel as the current one is sent as TransformShip; any other
		// level goes through UpgradeShip. Both use the same completion handler.
		if (SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel == shipDesign.ShipLevel) {
			SingletonManager<ShipManager>.Instance.TransformShip(shipDesign.ShipDesignId, completionAction);
		}
		else {
			SingletonManager<ShipManager>.Instance.UpgradeShip(shipDesign.ShipDesignId, completionAction);
		}
	}

	/// <summary>
	/// The wait panel is closed first so that an error popup is not left under it. On success the
	/// captured costs are subtracted (for example, mineralCost 5000 with TotalMinerals 12000 leaves
	/// 7000), and the target design id and start time are recorded on the ship so that its upgrade
	/// timer has something to count from.
	/// </summary>
	public void PurchaseShipComplete(ServerMessage error, ShipDesign shipDesign, int mineralCost = 0, int starbuxCost = 0)
	{
		CloseWaitPanel();

		if (error == null)
		{
			gameManager.playerShipEntity.ship.TotalMinerals -= mineralCost;
			SingletonManager<UserManager>.Instance.user.Credits -= starbuxCost;
			gameManager.playerShipEntity.ship.UpgradeShipDesignId = shipDesign.ShipDesignId;
			// This is the same clock that ShouldShowStarbuxSale compares against user and sale
			// dates.
			gameManager.playerShipEntity.ship.UpgradeStartDate = sharedManager.CurrentTime();
			DisplayShipUpgradeTimer();
			gameManager.playerShipEntity.StartShipUpgradeTimer();
			gameManager.EnvelopCanvasOverShip(3);
		}
		else
		{
			ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true);
		}

		// This runs on both branches, so the resource panels are refreshed even when the purchase
		// failed.
		UpdateAllResourcePanels();
	}

	/// <summary>
	/// Only makes the timer text and bar frame visible. The countdown itself is started separately,
	/// by StartShipUpgradeTimer in PurchaseShipComplete.
	/// </summary>
	public void DisplayShipUpgradeTimer()
	{
		gameManager.playerShipEntity.shipUpgradeTimerText.SetActive(true);
		gameManager.playerShipEntity.shipUpgradeTimerBarFrame.SetActive(true);
	}

	public void RushShipUpgradeClicked()
	{
		SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
		// The remaining time is clamped at zero, so an upgrade whose remaining time has gone
		// negative (say -12) is priced as 0 seconds.
		var cost = sharedManager.GetSpeedUpCostWithConstructionTime(Math.Max (0, gameManager.playerShipEntity.ship.UpgradeTimeRemaining));

		// The balance is checked locally before asking for confirmation. If Credits are below the
		// cost, only the insufficient-Starbux dialogue appears.
		if (cost > SingletonManager<UserManager>.Instance.user.Credits)
		{
			ShowInsufficientStarbuxDialogue(cost);
			return;
		}

		var message = string.Format(localizationManager.GetLocalizedText("Speed up ship upgrade for {0} {1}?"), cost, localizationManager.GetLocalizedText("Starbux"));

		// The rush request is sent only if the player answers yes in the options panel.
		ShowOptionsPanel (localizationManager.GetLocalizedText ("Rush Ship Upgrade"), message, () => RushShipUpgrade ());
	}

	public void RushShipUpgrade()
	{
		// ShowOptionsPanel raised the blocker for the dialog. It is lowered here and then raised
		// again straight away by ShowWaitPanel for the server call.
		selectionBlocker.SetActive(false);

		ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));
		Action<ServerMessage> completionAction = (error) => RushShipUpgradeComplete(error);
		SingletonManager<ShipManager>.Instance.RushShipUpgrade(completionAction);
	}

	public void RushShipUpgradeComplete(ServerMessage error)
	{
		CloseWaitPanel();

		if (error == null)
		{
			// A successful rush reloads through LoadingScene instead of editing local ship fields
			// as PurchaseShipComplete does.
			GoToScene("LoadingScene");
		}
		else
		{
			ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true);
		}
	}

	public void ShipUpgradeComplete()
	{
		// Takes the same reload path as a successful rush.
		GoToScene ("LoadingScene");
	}

	#endregion

	#region Crew Purchase

	/// <summary>
	/// The character is handed over through a static field on CrewDisplaySceneController, because a
	/// static value outlives the scene change that follows. The popup is hidden before leaving the
	/// scene.
	/// </summary>
	public void CrewDownloaded(Character character)
	{
		HidePopupPanel ();
		CrewDisplaySceneController.purchasedCharacter = character;
		GoToScene ("CrewDisplayScene");
	}

	public void ShowPurchasedCrew(Character character)
	{
		// Each call instantiates a new panel from the prefab under menuPanel. The character is
		// assigned before OpenMenu so that the panel has it when it opens.
		var obj = Instantiate (Resources.Load ("MenuPrefabs/CrewPurchasePanel"), menuPanel.transform) as GameObject;
		obj.SetActive (true);
		obj.GetComponent<CrewPurchasePanel> ().purchasedCharacter = character;
		obj.GetComponent<CrewPurchasePanel> ().OpenMenu ();
	}


	#endregion

	#region Popup Panels

	/// <summary>
	/// The sound depends on isError. The icon is replaced only when spriteKey has non-blank text;
	/// otherwise the sprite already on the panel stays. Any close callback runs once, when
	/// HidePopupPanel is called.
	/// </summary>
	public void ShowPopupPanel(string title, string message, bool isError = false, Action closeAction = null, string spriteKey = null)
	{
		if (isError)
			SingletonManager<SoundManager>.Instance.PlaySound("error.wav");
		else
			SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");

		// The null-conditional Trim makes both a null key and a key of only spaces skip the sprite
		// lookup.
		if (!string.IsNullOrEmpty(spriteKey?.Trim()))
		{
			var sprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey(spriteKey);
			sharedManager.SetImageWithUnitySprite(popupPanel.icon.GetComponent<Image>(), sprite);
		}

		// This is assigned even when null, which drops a callback from an earlier popup that was
		// never closed.
		popupPanel.closeAction = closeAction;

		HideSelectionMenu ();
		popupPanel.gameObject.SetActive(true);
		popupPanel.title.text = title;
		popupPanel.message.text = message;
	}

	/// <summary>
	/// The popup button is reactivated on every hide. The stored callback runs after the panel is
	/// deactivated and is then cleared so that it cannot fire a second time.
	/// </summary>
	public void HidePopupPanel()
	{
		SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
		popupPanel.button.SetActive(true);
		popupPanel.gameObject.SetActive(false);
		if (popupPanel.closeAction != null)
		{
			popupPanel.closeAction.Invoke();
			popupPanel.closeAction = null;
		}
	}

	#endregion

	#region Resource Submenu

	/// <summary>
	/// Does nothing while the sub-menu panel is not active in the hierarchy. Otherwise it rebuilds
	/// the info rows from scratch for the current selection: 0 Starbux, 1 crew, 2 minerals, 3 gas,
	/// 4 items. Any other value, including -1, only clears the rows.
	/// </summary>
	public void UpdateResourceSubMenu()
	{
		if (!resourceSubMenuPanel.activeInHierarchy)
		{
			return;
		}

		// Clearing the old rows first keeps repeated refreshes from stacking duplicate rows.
		sharedManager.DestroyAllChildObjects(resourceSubMenuInfoPanel.transform);

		switch (resourcesSubMenuSelection)
		{
		case 0:
			resourceSubMenuStarbuxIndicator.SetActive(true);
			resourceSubMenuTitleText.text = localizationManager.GetLocalizedText("Starbux");
			resourceSubMenuButtonText.text = localizationManager.GetLocalizedText("BANK");
			resourceSubMenuCurrentAmountBar.SetActive(false);
			// Starbux have no capacity, so the fill bar is hidden and only the balance is shown.
			resourceSubMenuCurrentAmountText.text = "" + SingletonManager<UserManager>.Instance.user.Credits;
			resourceSubMenuButton.GetComponent<Button>().interactable = true;
			sharedManager.SetImageWithUnitySprite(resourceSubMenuIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("iconCash"));

			// Every row is created from the same text prefab, with its scale and position reset
			// after parenting.
			var newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
			newGameObj.transform.localScale = Vector3.one;
			newGameObj.transform.localPosition = Vector3.zero;

            // ShowResourceSubMenu reactivates the button before each redraw, so this hide must be
            // applied again every time.
            if(SingletonManager<Configuration>.Instance.ShouldHideBank)
            {
                resourceSubMenuButton.SetActive(false);
            }

            if (ShouldShowStarbuxSale()) {
				newGameObj.GetComponent<Text>().color = Color.yellow;
				var timeSinceCreation = Singleton<SharedManager>.Instance.CurrentTime() - SingletonManager<UserManager>.Instance.user.CreationDate;
				// This repeats the new-player test in ShouldShowStarbuxSale. A non-paying account
				// younger than NEW_PLAYER_TIME_INTERVAL seconds gets the first-purchase text
				// whatever SaleType is set.
				if (timeSinceCreation.TotalSeconds < NEW_PLAYER_TIME_INTERVAL && SingletonManager<UserManager>.Instance.user.UserType != UserType.UserTypePaying)
				{
					newGameObj.GetComponent<Text>().text = " " + localizationManager.GetLocalizedText("48 Hour Sale: 10% Free Starbux on first purchase!");
				}
				else
				{
					var onSaleStringFormat = localizationManager.GetLocalizedText("On Sale:") + localizationManager.GetLocalizedText("Free {0} on purchase");
					// SaleArgument is read differently for each SaleType: as a character design
					// id, a room design id or an item design id, and in the default case as the
					// percentage number. In the item case, SaleItemMask is placed in front of the
					// item name. In the default case, a SaleArgument of 20 fills {0} with 20.
					switch (SingletonManager<SystemManager>.Instance.settings.SaleType)
					{
					case SaleType.Character:
						newGameObj.GetComponent<Text>().text = string.Format(onSaleStringFormat, SingletonManager<CharacterManager>.Instance.GetCharacterDesignByID(SingletonManager<SystemManager>.Instance.settings.SaleArgument).CharacterDesignName);
						break;
					case SaleType.Room:
						newGameObj.GetComponent<Text>().text = string.Format(onSaleStringFormat, SingletonManager<RoomManager>.Instance.GetRoomDesignByID(SingletonManager<SystemManager>.Instance.settings.SaleArgument).RoomName);
						break;
					case SaleType.Item:
						newGameObj.GetComponent<Text>().text = string.Format(onSaleStringFormat, SingletonManager<SystemManager>.Instance.settings.SaleItemMask + " " + SingletonManager<ItemManager>.Instance.GetItemDesignByID(SingletonManager<SystemManager>.Instance.settings.SaleArgument).ItemDesignName);
						break;
					default:
						// Only this default format puts a space between the two localized parts.
						// The other cases concatenate them directly.
						onSaleStringFormat = localizationManager.GetLocalizedText("On Sale:") + " " + localizationManager.GetLocalizedText("{0}% Free {1} on purchase");
						newGameObj.GetComponent<Text>().text = string.Format(onSaleStringFormat, SingletonManager<SystemManager>.Instance.settings.SaleArgument, localizationManager.GetLocalizedText("Starbux"));
						break;
					}
				}
			}
			else
			{
				newGameObj.GetComponent<Text>().text = localizationManager.GetLocalizedText("Currency accepted all over the galaxy.");
			}
			break;
		case 1:
			var totalCrewInShip = gameManager.playerShipEntity.ship.TotalCrewInShip;
			var crewCapcity = gameManager.playerShipEntity.ship.CrewCapacity;

			resourceSubMenuCrewIndicator.SetActive(true);
			resourceSubMenuTitleText.text = localizationManager.GetLocalizedText("Crew");
			// On a station login the recruit button is hidden. Otherwise it is enabled and
			// labelled RECRUIT.
			if (UserManager.stationLogin)
			{
				resourceSubMenuButton.SetActive(false);
			}
			else
			{
				resourceSubMenuButton.GetComponent<Button>().interactable = true;
				resourceSubMenuButtonText.text = localizationManager.GetLocalizedText("RECRUIT");
			}
			resourceSubMenuCurrentAmountBar.SetActive(true);
			sharedManager.SetImageWithUnitySprite(resourceSubMenuIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("iconCrew"));
			resourceSubMenuCurrentAmountText.text = totalCrewInShip + "/" + crewCapcity;
			// The cast to float prevents integer division; for example, 6 crew out of 8 fills the
			// bar to 0.75.
			resourceSubMenuCurrentAmountBar.GetComponent<Image>().fillAmount = (float)totalCrewInShip / crewCapcity;

			newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
			newGameObj.transform.localScale = Vector3.one;
			newGameObj.transform.localPosition = Vector3.zero;
			newGameObj.GetComponent<Text>().text = localizationManager.GetLocalizedText("CAPACITY");

			// Iterates over a snapshot from ToArray. Bedroom rows are listed whatever their
			// RoomStatus, whereas the storage lists below skip inactive rooms.
			foreach (var roomEntity in gameManager.playerShipEntity.roomEntities.ToArray())
			{
				var room = roomEntity.room;
				if (room != null && room.RoomType == RoomType.Bedroom)
				{
					newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
					newGameObj.transform.localScale = Vector3.one;
					newGameObj.transform.localPosition = Vector3.zero;
					newGameObj.GetComponent<Text>().text = room.RoomDesign.RoomShortName + " <color=lime>" + "+" + room.RoomDesign.Capacity + "</color>";
				}
			}
			break;
		case 2:
			var totalMinerals = gameManager.playerShipEntity.ship.TotalMinerals;
			var shipMineralCapacity = gameManager.playerShipEntity.ship.MineralCapacity;

			resourceSubMenuMineralIndicator.SetActive(true);
			resourceSubMenuTitleText.text = localizationManager.GetLocalizedText("Minerals");
			// The fill button is enabled only while the stock is below capacity; at or above
			// capacity it reads FULL and is disabled.
			if (totalMinerals < shipMineralCapacity)
			{
				resourceSubMenuButtonText.text = localizationManager.GetLocalizedText("FILL");
				resourceSubMenuButton.GetComponent<Button>().interactable = true;
			}
			else
			{
				resourceSubMenuButtonText.text = localizationManager.GetLocalizedText("FULL");
				resourceSubMenuButton.GetComponent<Button>().interactable = false;
			}
			resourceSubMenuCurrentAmountBar.SetActive(true);
			sharedManager.SetImageWithUnitySprite(resourceSubMenuIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("iconMineral"));
			// Only the capacity goes through ConvertNumToString; the current amount is printed as
			// a raw number.
			resourceSubMenuCurrentAmountText.text = totalMinerals + "/" + sharedManager.ConvertNumToString(shipMineralCapacity);
			resourceSubMenuCurrentAmountBar.GetComponent<Image>().fillAmount = (float)totalMinerals / shipMineralCapacity;

			newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
			newGameObj.transform.localScale = Vector3.one;
			newGameObj.transform.localPosition = Vector3.zero;
			newGameObj.GetComponent<Text>().text = localizationManager.GetLocalizedText("CAPACITY");
			newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
			newGameObj.transform.localScale = Vector3.one;
			newGameObj.transform.localPosition = Vector3.zero;
			// The base capacity row reads the ship design held by ShipManager. After it comes one
			// row per active mineral storage room.
			newGameObj.GetComponent<Text>().text = localizationManager.GetLocalizedText("SHIP") + " <color=lime>+" + sharedManager.ConvertNumToString(SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.MineralCapacity) + "</color>";

			foreach (var roomEntity in gameManager.playerShipEntity.roomEntities.ToArray())
			{
				var room = roomEntity.room;
				if (room != null && room.RoomStatus != RoomStatus.Inactive && room.RoomType == RoomType.Storage && room.RoomDesign.ManufactureType == ItemType.Mineral)
				{
					newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
					newGameObj.transform.localScale = Vector3.one;
					newGameObj.transform.localPosition = Vector3.zero;
					newGameObj.GetComponent<Text>().text = room.RoomDesign.RoomShortName + " <color=lime>" + "+" + sharedManager.ConvertNumToString(room.RoomDesign.Capacity) + "</color>";
				}
			}
			break;
		// Mirrors the mineral case, using gas totals and gas storage rooms.
		case 3:
			var totalGas = gameManager.playerShipEntity.ship.TotalGas;
			var shipGasCapacity = gameManager.playerShipEntity.ship.GasCapacity;

			resourceSubMenuGasIndicator.SetActive(true);
			resourceSubMenuTitleText.text = localizationManager.GetLocalizedText("Gas");
			if (totalGas < shipGasCapacity)
			{
				resourceSubMenuButtonText.text = localizationManager.GetLocalizedText("FILL");
				resourceSubMenuButton.GetComponent<Button>().interactable = true;
			}
			else
			{
				resourceSubMenuButtonText.text = localizationManager.GetLocalizedText("FULL");
				resourceSubMenuButton.GetComponent<Button>().interactable = false;
			}
			resourceSubMenuCurrentAmountBar.SetActive(true);
			sharedManager.SetImageWithUnitySprite(resourceSubMenuIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("iconFuel"));
			resourceSubMenuCurrentAmountText.text = totalGas + "/" + sharedManager.ConvertNumToString(shipGasCapacity);
			resourceSubMenuCurrentAmountBar.GetComponent<Image>().fillAmount = (float)totalGas / shipGasCapacity;

			newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
			newGameObj.transform.localScale = Vector3.one;
			newGameObj.transform.localPosition = Vector3.zero;
			newGameObj.GetComponent<Text>().text = localizationManager.GetLocalizedText("CAPACITY");
			newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
			newGameObj.transform.localScale = Vector3.one;
			newGameObj.transform.localPosition = Vector3.zero;
			newGameObj.GetComponent<Text>().text = localizationManager.GetLocalizedText("SHIP") + " <color=lime>+" + sharedManager.ConvertNumToString(SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.GasCapacity) + "</color>";
			foreach (var roomEntity in gameManager.playerShipEntity.roomEntities.ToArray())
			{
				var room = roomEntity.room;
				if (room != null && room.RoomStatus != RoomStatus.Inactive && room.RoomType == RoomType.Storage && room.RoomDesign.ManufactureType == ItemType.Gas)
				{
					newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
					newGameObj.transform.localScale = Vector3.one;
					newGameObj.transform.localPosition = Vector3.zero;
					newGameObj.GetComponent<Text>().text = room.RoomDesign.RoomShortName + " <color=lime>" +  "+" + sharedManager.ConvertNumToString(room.RoomDesign.Capacity) + "</color>";
				}
			}
			break;
		// Item capacity is shown from the design's EquipmentCapacity and from storage rooms whose
		// ManufactureType is Equipment.
		case 4:
			var totalItems = gameManager.playerShipEntity.ship.TotalItems;
			var shipItemCapacity = gameManager.playerShipEntity.ship.ItemCapacity;

			resourceSubMenuItemIndicator.SetActive(true);
			resourceSubMenuTitleText.text = localizationManager.GetLocalizedText("Items");
            // The button for this tab opens the market tab of the chat menu (see
            // ResourceSubMenuButtonClicked), so it is hidden when chat is hidden.
            if (SingletonManager<Configuration>.Instance.ShouldHideChat)
            {
                resourceSubMenuButton.SetActive(false);
            }
			if (totalItems < shipItemCapacity)
			{
				resourceSubMenuButtonText.text = localizationManager.GetLocalizedText("MARKET");
				resourceSubMenuButton.GetComponent<Button>().interactable = true;
			}
			else
			{
				resourceSubMenuButtonText.text = localizationManager.GetLocalizedText("FULL");
				resourceSubMenuButton.GetComponent<Button>().interactable = false;
			}
			resourceSubMenuCurrentAmountBar.SetActive(true);
			sharedManager.SetImageWithUnitySprite(resourceSubMenuIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("itemIcon"));
			resourceSubMenuCurrentAmountText.text = totalItems + "/" + sharedManager.ConvertNumToString(shipItemCapacity);
			resourceSubMenuCurrentAmountBar.GetComponent<Image>().fillAmount = (float)totalItems / shipItemCapacity;

			newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
			newGameObj.transform.localScale = Vector3.one;
			newGameObj.transform.localPosition = Vector3.zero;
			newGameObj.GetComponent<Text>().text = localizationManager.GetLocalizedText("CAPACITY");
			newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
			newGameObj.transform.localScale = Vector3.one;
			newGameObj.transform.localPosition = Vector3.zero;
			newGameObj.GetComponent<Text>().text = localizationManager.GetLocalizedText("SHIP") + " <color=lime>+" + sharedManager.ConvertNumToString(SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.EquipmentCapacity)  + "</color>";
			foreach (var roomEntity in gameManager.playerShipEntity.roomEntities.ToArray())
			{
				var room = roomEntity.room;
				if (room != null && room.RoomStatus != RoomStatus.Inactive && room.RoomType == RoomType.Storage && room.RoomDesign.ManufactureType == ItemType.Equipment)
				{
					newGameObj = Instantiate<GameObject>(resourceSubMenuTextPrefab, resourceSubMenuInfoPanel.transform);
					newGameObj.transform.localScale = Vector3.one;
					newGameObj.transform.localPosition = Vector3.zero;
					newGameObj.GetComponent<Text>().text = room.RoomDesign.RoomShortName + " <color=lime>" + "+" + sharedManager.ConvertNumToString(room.RoomDesign.Capacity) + "</color>";
				}
			}
			break;
		}

	}

	/// <summary>
	/// Works as a toggle. Selecting a new type opens or switches the panel, while selecting the
	/// current type closes it. The Starbux tab is ignored on station logins. The selection and
	/// mouse attachments are cleared in every case except that early return.
	/// </summary>
	public void ShowResourceSubMenu(int type)
	{
		if (type == 0 && UserManager.stationLogin)
		{
			return;
		}

		SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");

		resourceSubMenuStarbuxIndicator.SetActive(false);
		resourceSubMenuCrewIndicator.SetActive(false);
		resourceSubMenuMineralIndicator.SetActive(false);
		resourceSubMenuGasIndicator.SetActive(false);
		resourceSubMenuCurrentAmountBarFrame.SetActive(true);
		// The button is reactivated here so that each case in UpdateResourceSubMenu starts from a
		// visible button and hides it only where needed.
		resourceSubMenuButton.SetActive(true);

		// Because CloseResourceSubMenu resets the selection to -1, the toggle cycles cleanly.
		// Opening 2 sets the selection to 2, tapping 2 again closes it (selection -1), and tapping
		// 2 once more reopens it.
		if (type != resourcesSubMenuSelection)
		{
			resourcesSubMenuSelection = type;
			resourceSubMenuPanel.SetActive(true);
			uiInvisibleScreen.SetActive (true);
			UpdateResourceSubMenu();
		}
		else
		{
			CloseResourceSubMenu();
			uiInvisibleScreen.SetActive (false);
		}

		Deselect();
		ClearMouseAttachments();
	}

	/// <summary>
	/// Checks run in a fixed order. Tutorial progress below 59 returns false. A new non-paying
	/// account returns true before any sale dates are read. After that, a current time past
	/// SaleEndDate returns false. A once-only sale returns false if the last purchase came after
	/// SaleStartDate. Finally, the room limit check below is applied.
	/// </summary>
	public bool ShouldShowStarbuxSale()
	{
        if (SingletonManager<UserManager>.Instance.user.TutorialStatus < 59)
        {
            return false;
        }

        var timeSinceCreation = Singleton<SharedManager>.Instance.CurrentTime() - SingletonManager<UserManager>.Instance.user.CreationDate;
		if (timeSinceCreation.TotalSeconds < NEW_PLAYER_TIME_INTERVAL && SingletonManager<UserManager>.Instance.user.UserType != UserType.UserTypePaying)
		{
			return true;
		}

		var now = Singleton<SharedManager>.Instance.CurrentTime();

		if (now.CompareTo(SingletonManager<SystemManager>.Instance.settings.SaleEndDate) > 0)
		{
			return false;
		}

		if (SingletonManager<UserManager>.Instance.user.LastPurchaseDate.CompareTo(SingletonManager<SystemManager>.Instance.settings.SaleStartDate) > 0 &&
			SingletonManager<SystemManager>.Instance.settings.SaleOnceOnly)
		{
			return false;
		}

		// For room sales with a positive SaleItemMask, rooms whose root design matches
		// SaleArgument are counted. With a mask of 2, owning 2 such rooms hides the sale, while
		// owning 1 keeps it.
		if (SingletonManager<SystemManager>.Instance.settings.SaleType == SaleType.Room && SingletonManager<SystemManager>.Instance.settings.SaleItemMask > 0)
		{
			var roomCount = 0;
			foreach (var room in gameManager.playerShipEntity.ship.Rooms)
			{
				if (room.RoomDesign.RootRoomDesignId == SingletonManager<SystemManager>.Instance.settings.SaleArgument)
				{
					roomCount++;
				}
			}

            if (roomCount >= SingletonManager<SystemManager>.Instance.settings.SaleItemMask)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Clears the selection, starts fading out the invisible screen, closes the resource sub-menu
    /// and the options panel, and then calls CloseMenu on every active object tagged MenuPanel or
    /// DialogPanel.
    /// </summary>
    public void DeactivateAllMenus()
	{
		Deselect ();
		ClearMouseAttachments();
		sharedManager.FadeImage(uiInvisibleScreen, 0.0f, 0.5f, false, 0.0f, true, null);
		CloseResourceSubMenu ();

		optionsPanel.SetActive (false);

		var objs = GameObject.FindGameObjectsWithTag ("MenuPanel");
		foreach (var obj in objs) {
			if (obj.activeInHierarchy) {
				obj.GetComponent<MenuPanel> ().CloseMenu ();
			}
		}
		var objs2 = GameObject.FindGameObjectsWithTag ("DialogPanel");
		foreach (var obj in objs2) {
			if (obj.activeInHierarchy) {
				obj.GetComponent<DialogPanel> ().CloseMenu ();
			}
		}
	}

    /// <summary>
    /// Setting the selection to -1 ensures that the next ShowResourceSubMenu call treats any type
    /// as a new selection, not as a toggle off.
    /// </summary>
    public void CloseResourceSubMenu()
	{
		resourceSubMenuPanel.SetActive(false);
		resourcesSubMenuSelection = -1;

		resourceSubMenuStarbuxIndicator.SetActive(false);
		resourceSubMenuCrewIndicator.SetActive(false);
		resourceSubMenuMineralIndicator.SetActive(false);
		resourceSubMenuGasIndicator.SetActive(false);
	}

	/// <summary>
	/// The action depends on the current selection. The sub-menu is closed afterwards in every
	/// case.
	/// </summary>
	public void ResourceSubMenuButtonClicked()
	{
		SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
		switch (resourcesSubMenuSelection)
		{
		case 0:
			OpenBankMenu ();
			break;
		case 1:
			OpenMenuPanel ("ShopMenuPanel");
			break;
		case 2:
			// The amount offered is capacity minus current stock, so capacity 10000 with 7500 held
			// offers 2500. The Starbux price comes from GetStarbuxRequiredToPurchaseResources for
			// that amount.
			var mineralsToFill = gameManager.playerShipEntity.ship.MineralCapacity - gameManager.playerShipEntity.ship.TotalMinerals;
			var mineralMsg = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), mineralsToFill, localizationManager.GetLocalizedText("Minerals"), sharedManager.GetStarbuxRequiredToPurchaseResources(mineralsToFill), localizationManager.GetLocalizedText("Starbux"));

			ShowOptionsPanel (localizationManager.GetLocalizedText ("Fill Minerals"), mineralMsg, () => FillMinerals ());
			break;
		case 3:
			var gasToFill = gameManager.playerShipEntity.ship.GasCapacity - gameManager.playerShipEntity.ship.TotalGas;
			var gasMsg = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), gasToFill, localizationManager.GetLocalizedText("Gas"), sharedManager.GetStarbuxRequiredToPurchaseResources(gasToFill), localizationManager.GetLocalizedText("Starbux"));

			ShowOptionsPanel (localizationManager.GetLocalizedText ("Fill Gas"), gasMsg, () => FillGas ());
			break;

		case 4:
			// The static tab is set before opening, so the chat menu opens on the market tab.
			ChatMenuPanel.currentTab = ChatMenuTab.Market;
			OpenMenuPanel ("ChatMenuPanel");
			break;

		}

		CloseResourceSubMenu();
	}

	#endregion

	#region Wait Panel

	/// <summary>
	/// Raises selectionBlocker together with the wait panel. CloseWaitPanel lowers both, so the two
	/// calls are meant to be used as a pair.
	/// </summary>
	public void ShowWaitPanel(string message)
	{
		selectionBlocker.SetActive(true);
		waitPanel.SetActive(true);
		waitMessageText.text = message;
	}

	public void CloseWaitPanel()
	{
		selectionBlocker.SetActive(false);
		waitPanel.SetActive(false);
	}

	#endregion

	#region Options Panel

	/// <summary>
	/// Wraps the parameterless yesAction in an Action&lt;bool&gt; that runs it only on a yes. It
	/// passes localized Yes and No labels, no sprite, and raises selectionBlocker for the dialog.
	/// </summary>
	[Obsolete("This is an obsolete method")]
	public void ShowOptionsPanel(string title, string message, Action yesAction, float countdownTime = 0)
	{
		Action<bool> action = (ok) => {
			if(ok && yesAction != null) yesAction();
		};
		selectionBlocker.SetActive (true);
		optionsPanel.GetComponent<OptionPanelControoler> ().UpdateMessage (title, message, localizationManager.GetLocalizedText("Yes"), localizationManager.GetLocalizedText("No"), null, countdownTime, action);
	}

	/// <summary>
	/// Unlike ShowOptionsPanel, the callback receives the answer in both cases, and null button
	/// labels are passed through to the controller unchanged.
	/// </summary>
	public void ShowOptionsPanel2(string title, string message, Action<bool> yesAction=null, string yesString=null, string noString=null, string spriteKey=null, float countdownTime = 0)
	{
		selectionBlocker.SetActive (true);
		optionsPanel.GetComponent<OptionPanelControoler> ().UpdateMessage (title, message, yesString, noString, spriteKey, countdownTime, yesAction);
	}

	/// <summary>
	/// The yes argument is not read; this only plays the click sound and lowers the blocker raised
	/// by the options panel.
	/// </summary>
	public void OptionsDialogButtonClicked(bool yes)
	{
		SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

		selectionBlocker.SetActive (false);
	}

	#endregion

	#region Restore Resource

	/// <summary>
	/// Lowers the blocker raised by the confirmation dialog. It then recomputes the amount at the
	/// moment of confirmation and buys it with Starbux, using the design id of the first mineral
	/// item on the player's ship. If no such item exists, it returns without sending a request or
	/// showing a message.
	/// </summary>
	public void FillMinerals()
	{
		selectionBlocker.SetActive (false);
		var maxMinerals = gameManager.playerShipEntity.ship.MineralCapacity;
		var mineralsToFill = maxMinerals - gameManager.playerShipEntity.ship.TotalMinerals;

		Item mineralItem = null;
		foreach (var item in gameManager.playerShipEntity.ship.itemList.ToArray())
		{
			if (item.ShipId == gameManager.playerShipEntity.ship.ShipId && item.ItemDesign.ItemType == ItemType.Mineral)
			{
				mineralItem = item;
				break;
			}
		}

		if (mineralItem != null)
		{
			Action<ServerMessage> action = (error) => FillMineralsSuccess(mineralsToFill, error);
			SingletonManager<UserManager>.Instance.BuyItemWithStarbux(mineralItem.ItemDesignId, mineralsToFill, action);
		}
	}

	/// <summary>
	/// Local totals are not changed here; success only refreshes the resource panel. On an error,
	/// the popup's close action reloads through LoadingScene.
	/// </summary>
	public void FillMineralsSuccess(int mineralsToFill, ServerMessage error = null)
	{
		if (error == null)
		{
			UpdateResourcePanel();
			selectionBlocker.SetActive (false);
		}
		else
		{
			ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () => GoToScene("LoadingScene") );
		}

	}

	/// <summary>
	/// Same flow as FillMinerals, but looks for the first item on the ship of type Gas.
	/// </summary>
	public void FillGas()
	{
		selectionBlocker.SetActive (false);
		var maxGas = gameManager.playerShipEntity.ship.GasCapacity;
		var gasToFill = maxGas - gameManager.playerShipEntity.ship.TotalGas;

		Item gasItem = null;
		foreach (var item in gameManager.playerShipEntity.ship.itemList.ToArray())
		{
			if (item.ShipId == gameManager.playerShipEntity.ship.ShipId && item.ItemDesign.ItemType == ItemType.Gas)
			{
				gasItem = item;
				break;
			}
		}

		if (gasItem != null)
		{
			Action<ServerMessage> action = (error) => FillGasSuccess(gasToFill, error);
			SingletonManager<UserManager>.Instance.BuyItemWithStarbux(gasItem.ItemDesignId, gasToFill, action);
		}
	}

	/// <summary>
	/// Same handling as FillMineralsSuccess: refresh on success, otherwise an error popup whose
	/// close action reloads the scene.
	/// </summary>
	public void FillGasSuccess(int gasToFill, ServerMessage error = null)
	{
		if (error == null)
		{
			UpdateResourcePanel();
			selectionBlocker.SetActive (false);
		}
		else
		{
			ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () => GoToScene("LoadingScene") );
		}

	}

	#endregion

	#region Option Menu

	/// <summary>
	/// The static subMenuOpened flag blocks a second options menu. It is set before the panel is
	/// created and this method never clears it, so later calls return early until something else
	/// sets it back to false.
	/// </summary>
	public void ShowOptionsMenu()
	{
		if (MainSceneController.subMenuOpened)
		{
			return;			
		}			
		MainSceneController.subMenuOpened = true;
		var obj = (Instantiate(Resources.Load("MenuPrefabs/OptionsMenuPanel"), menuPanel.transform) as GameObject);
		obj.SetActive(true);
		obj.GetComponent<OptionsMenuPanel>().OpenMenu();

		Deselect();
		ClearMouseAttachments();
	}

	#endregion
}

}
