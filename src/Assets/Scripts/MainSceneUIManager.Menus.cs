/*
 * Opens the main scene's sub-menus and runs its Starbux and resource purchase flows, for the UI
 * manager singleton. Several menu openers use the static MainSceneController.subMenuOpened flag so
 * that only one sub-menu opens at a time. Many of them also read selectedObject before calling
 * Deselect or DeselectRoom. Most purchases go through these steps: work out a cost, confirm it
 * with ShowOptionsPanel, check Credits, show a wait panel, then call a manager with a callback
 * that changes local state only when the ServerMessage is null. A prestige merge runs through a
 * chain of callbacks: validation, a mineral purchase, a server merge, then asset downloads tracked
 * by StartDownloadAssets, AssetFilesDownloaded and AnimateLoadingText, ending in the
 * CrewMergeScene.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

namespace PixelStarships
{
	/// <summary>
	/// Main scene user interface controller
	/// Handles functions that is related to in-game UI elements.
	/// </summary>
	public partial class MainSceneUIManager : TempSingleton<MainSceneUIManager>
	{
		#region Selection

		/// <summary>
		/// Opens the research panel for the selected room, and does nothing while another sub-menu
		/// is open.
		/// </summary>
		public void ShowResearchMenu()
		{
			if (!MainSceneController.subMenuOpened)
			{
				// Set before instantiating, so a second call made while this menu is up is
				// ignored.
				MainSceneController.subMenuOpened = true;

				var researchMenu = Instantiate(Resources.Load("MenuPrefabs/ResearchMenuPanel"), menuPanel.transform) as GameObject; // load ResearchMenuPanel prefab
				researchMenu.SetActive(true);

				// selectedObject is read here and handed to the panel before DeselectRoom runs at
				// the end.
				selectedRoom = selectedObject.GetComponent<RoomEntity>(); // get RoomEntity from selectedObject
				researchMenu.GetComponent<ResearchMenuPanel>().selectedRoom = selectedObject; // set selector in ResearchMenu to the selected object
				researchMenu.GetComponent<ResearchMenuPanel>().OpenMenu(); // call OpenMenu method in ResearchMenu
				DeselectRoom(true);
			}
		}

		/// <summary>
		/// Closes the other menus at once, then opens the bank after delay seconds;
		/// ShowInsufficientStarbuxDialogue passes 1.
		/// </summary>
		public void OpenBankMenu(float delay = 0)
		{
			DeactivateAllMenus();
			selectionBlocker.SetActive(false);

			Singleton<SharedManager>.Instance.DelayAction(() =>
			{
				// OpenMenuPanel ignores the request if subMenuOpened is still true when the delay
				// ends.
				OpenMenuPanel("BankMenuPanel");
			}, delay);
		}


		/// <summary>
		/// The menuPanel parameter hides the menuPanel field that the other openers in this class
		/// parent their prefabs to.
		/// </summary>
		public void ShowMenu(GameObject menuPanel)
		{
			SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav"); // play menu opening sound effect

			ResetInventoryUI(); // move inventory out of the way
			// bring selection panel up
			iTween.MoveTo(inventoryFrame, iTween.Hash("y", sharedManager.GetUIPositionY(-50), "time", 0.5f, "islocal", true));
			// The panel's target y is converted from screen to canvas space on the first canvas,
			// and the tween starts 0.2 seconds after the inventory starts moving.
			iTween.MoveTo(menuPanel, iTween.Hash("y", sharedManager.ConvertScreenToCanvasPosition(new Vector3(0, sharedManager.GetUIPositionY(0), 0), gameManager.canvas[0]).y, "time", 0.5f, "delay", 0.2f));
		}


		public void CloseMenu(GameObject menuPanel, string oncomplete)
		{
			// An inactive panel gets no sound, no tweens and no AllowMainSceneUpdate call.
			if (menuPanel.activeInHierarchy)
			{

				// iTween sends the oncomplete method name as a message to this GameObject once the
				// inventory tween ends.
				SingletonManager<SoundManager>.Instance.PlaySound("Click.wav"); // play button click sound effect
																				// push selection panel off screen
				iTween.MoveTo(menuPanel, iTween.Hash("y", sharedManager.ConvertScreenToCanvasPosition(new Vector3(0, sharedManager.GetUIPositionY(-100), 0), gameManager.canvas[0]).y, "time", 0.5f));
				// bring inventory back in
				iTween.MoveTo(inventoryFrame, iTween.Hash("y", 0f, "time", 0.5f, "islocal", true, "delay", 0.2f, "oncomplete", oncomplete, "oncompletetarget", this.gameObject));

				// Runs as soon as the tweens are started, not when they finish.
				AllowMainSceneUpdate();
			}
		}

		/// <summary>
		/// Same flow as ShowResearchMenu, using the ammo crafting prefab.
		/// </summary>
		public void ShowAmmoCraftingMenu()
		{
			if (!MainSceneController.subMenuOpened)
			{
				MainSceneController.subMenuOpened = true;

				var ammoCraftingMenu = Instantiate(Resources.Load("MenuPrefabs/AmmoCraftingMenuPanel"), menuPanel.transform) as GameObject;
				ammoCraftingMenu.SetActive(true);

				selectedRoom = selectedObject.GetComponent<RoomEntity>(); // get RoomEntity from selectedObject
				ammoCraftingMenu.GetComponent<AmmoCraftingMenuPanel>().selectedRoom = selectedObject;
				ammoCraftingMenu.GetComponent<AmmoCraftingMenuPanel>().OpenMenu();
				DeselectRoom(true);
			}
		}

		/// <summary>
		/// Refills the selected room's charges with gas, and offers to buy any missing gas with
		/// Starbux first.
		/// </summary>
		public void RefillRoomChargesClicked()
		{
			// Disabled before any dialog, so repeated clicks can't start a second refill.
			selectionMenu.GetComponent<SelectionMenu>().roomRefillButton.GetComponent<Button>().interactable = false;

			var refillRoom = selectedObject.GetComponent<RoomEntity>();

			// The cost covers only the empty slots; for example, a unit cost of 5, a capacity of
			// 10 and 4 used gives 5 × 6 = 30 gas.
			var roomRefillCost = refillRoom.RoomDesign.RefillUnitCost * (refillRoom.RoomDesign.Capacity - refillRoom.room.CapacityUsed);
			if (gameManager.playerShipEntity.ship.TotalGas < roomRefillCost)
			{
				// With 30 needed and 20 gas on hand, 10 gas is bought and its Starbux price is
				// asked of SharedManager.
				var leftoverCost = roomRefillCost - gameManager.playerShipEntity.ship.TotalGas;
				var starbuxCost = sharedManager.GetStarbuxRequiredToPurchaseResources(leftoverCost);

				Action<ServerMessage> successAction = (ServerMessage error) =>
				{
					// ConvertStarbuxToResource reports a Starbux shortfall through this same
					// callback, so the Credits check tells that case apart from a server error,
					// which is still passed on.
					if (error != null && starbuxCost > SingletonManager<UserManager>.Instance.user.Credits) return; // insufficient Starbux dialogue already shown
					// The cost passed is the whole TotalGas read when the callback runs, so the
					// refill leaves TotalGas at zero.
					RefillRoomCharges(refillRoom, gameManager.playerShipEntity.ship.TotalGas, error);
				};

				var confirmMessage = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, localizationManager.GetLocalizedText("Gas"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));
				ShowOptionsPanel(localizationManager.GetLocalizedText("Not enough resources"), confirmMessage, () =>
				{
					ConvertStarbuxToResource(gameManager.playerShipEntity.ship.GasItem, leftoverCost, starbuxCost, successAction);
				});
			}
			else
			{
				// perform normal refill with gas
				RefillRoomCharges(refillRoom, roomRefillCost);
			}
		}

		/// <summary>
		/// Applies a finished refill locally and updates the selection menu, or on error shows the
		/// message and reloads the game.
		/// </summary>
		public void RefillRoomCharges(RoomEntity refillRoom, int gasCost, ServerMessage error = null)
		{
			if (error == null)
			{
				// The RoomManager call takes no callback here; the local state below is changed
				// straight after it.
				SingletonManager<RoomManager>.Instance.RefillRoom(refillRoom.room.RoomId);
				gameManager.playerShipEntity.ship.TotalGas -= gasCost;
				// Marks the room full so that the next refill cost works out to zero.
				refillRoom.room.CapacityUsed = refillRoom.RoomDesign.Capacity;

				var menu = selectionMenu.GetComponent<SelectionMenu>();
				menu.roomRefillButton.GetComponent<Button>().interactable = false;
				menu.roomRefillCostIcon.SetActive(false);
				menu.roomRefillCostText.text = localizationManager.GetLocalizedText("Full");
				// White at 50% alpha greys out the refill icon and text.
				var greyColorWithTransparency = Color.white;
				greyColorWithTransparency.a = 0.5f;
				menu.roomRefillIcon.GetComponent<Image>().color = greyColorWithTransparency;
				menu.roomRefillCostText.color = greyColorWithTransparency;
				selectionBlocker.SetActive(false);

				refillRoom.CheckNotifications();
			}
			else
			{ // something is wrong
				ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () => //inform user
				{
					GoToScene("LoadingScene"); // reload game
				});
			}
		}

		/// <summary>
		/// Buys amount of item with Starbux through UserManager; endAction gets the result and the
		/// wait panel closes in the final callback.
		/// </summary>
		public void ConvertStarbuxToResource(Item item, int amount, int starbuxCost, Action<ServerMessage> endAction)
		{
			// Credits is checked on the client before any request is sent.
			if (starbuxCost <= SingletonManager<UserManager>.Instance.user.Credits)
			{
				ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));
				SingletonManager<UserManager>.Instance.BuyItemWithStarbux(item.ItemDesignId, amount, endAction, () =>
				{
					CloseWaitPanel();
				});
			}
			else
			{
				ShowInsufficientStarbuxDialogue(starbuxCost);
				var error = new ServerMessage("Not enough Starbux");
				// Runs endAction synchronously with a new error, so callers see a shortfall just
				// like a failed purchase.
				endAction(error);
			}
		}

		/// <summary>
		/// Same as ConvertStarbuxToResource, but buys two items in one request at a combined
		/// Starbux cost.
		/// </summary>
		public void ConvertStarbuxToResources(Item item1, int amount1, Item item2, int amount2, int starbuxCost, Action<ServerMessage> endAction)
		{
			if (starbuxCost <= SingletonManager<UserManager>.Instance.user.Credits)
			{
				ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));
				SingletonManager<UserManager>.Instance.BuyItemsWithStarbux(item1.ItemDesignId, amount1, item2.ItemDesignId, amount2, endAction, () =>
				{
					CloseWaitPanel();
				});
			}
			else
			{
				ShowInsufficientStarbuxDialogue(starbuxCost);
				var error = new ServerMessage("Not enough Starbux");
				endAction(error);
			}
		}

		/// <summary>
		/// Shows how many Starbux are missing, e.g. a cost of 50 with 30 Credits shows 20, and
		/// offers the bank unless the configuration hides it.
		/// </summary>
		public void ShowInsufficientStarbuxDialogue(int starbuxCost)
		{
			if (!SingletonManager<Configuration>.Instance.ShouldHideBank)
			{
				var confirmMessage = string.Format(localizationManager.GetLocalizedText("You require {0} more Starbux for this purchase. Would you like to visit the Bank to buy more Starbux?"), starbuxCost - SingletonManager<UserManager>.Instance.user.Credits);
				ShowOptionsPanel(localizationManager.GetLocalizedText("Not enough Starbux"), confirmMessage, () =>
				{
					// Opens the bank after a one second delay.
					OpenBankMenu(1);
				});
			}
			else
			{
				// Without a bank there is nothing to offer, so only an informational popup is
				// shown.
				ShowPopupPanel(localizationManager.GetLocalizedText("Not enough Starbux"), localizationManager.GetLocalizedText("You don't have enough Starbux to make this purchase."), true);
			}
		}

        #endregion

        /// <summary>
        /// Closes every menu, then changes scene through the game manager after 0.5 seconds.
        /// </summary>
        public void GoToScene(string scene)
		{
			DeactivateAllMenus();

			Singleton<SharedManager>.Instance.DelayAction(() =>
			{
				gameManager.GoToScene(scene);
			}, 0.5f);
		}

		/// <summary>
		/// Fades the UI, foreground, viewport and background canvases to zero alpha over time
		/// seconds.
		/// </summary>
		public void FadeAll(float time = 0.5f)
		{
			sharedManager.FadePanel(uiLayer, 0, time, false, 0f, true);
			sharedManager.FadePanel(gameManager.viewPort, 0, time, false, 0f, true);
			sharedManager.FadePanel(foreLayer, 0, time, false, 0f, true);
			sharedManager.FadePanel(gameManager.backgroundCanvas, 0, time, false, 0f, true);
			// The background is faded by material, and only while it is active in the hierarchy.
			if (gameManager.background.activeInHierarchy)
			{
				sharedManager.FadeMaterial(gameManager.background, 0, time);
			}
		}

		#region Ship Repair

		/// <summary>
		/// Offers a Starbux-paid full repair, and does nothing when the ship is already at full HP.
		/// </summary>
		public void RepairShipClicked()
		{
			// MaxHp is divided by 100 and truncated before the comparison, e.g. 1250 becomes 12.
			var maxHp = (int)(gameManager.playerShipEntity.MaxHp / 100d);
			if (ShipCurrentHP < maxHp)
			{
				// Each missing point costs the design's RepairTime, e.g. 60 × (12 − 9) = 180, and
				// that time is then priced as a speed-up.
				var requiredRepairTime = gameManager.playerShipEntity.ship.ShipDesign.RepairTime * (maxHp - ShipCurrentHP);
				var starbuxCost = sharedManager.GetSpeedUpCostWithConstructionTime(requiredRepairTime);

				var confirmMessage = string.Format(localizationManager.GetLocalizedText("Do you wish to spend {0} {1} to fully restore the {2} of your ship?"), starbuxCost, localizationManager.GetLocalizedText("Starbux"), localizationManager.GetLocalizedText("HP"));
				ShowOptionsPanel(localizationManager.GetLocalizedText("Ship Repairs"), confirmMessage, () =>
				{
					RepairShip(starbuxCost);
				});
			}
		}

		/// <summary>
		/// Checks Credits, then asks ShipManager to rush the repair; starbuxCost is captured for
		/// the completion handler.
		/// </summary>
		public void RepairShip(int starbuxCost = 0)
		{
			if (starbuxCost > SingletonManager<UserManager>.Instance.user.Credits)
			{
				ShowInsufficientStarbuxDialogue(starbuxCost);
			}
			else
			{
				ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));
				Action<ServerMessage> repairShipCompleteDelegate = (ServerMessage error) =>
				{
					RepairShipComplete(error, starbuxCost);
				};
				SingletonManager<ShipManager>.Instance.RushShipRepair(repairShipCompleteDelegate);
			}
		}

		/// <summary>
		/// Credits and HP change locally only after the server reports success.
		/// </summary>
		public void RepairShipComplete(ServerMessage error, int starbuxCost)
		{
			CloseWaitPanel();

			if (error == null)
			{
				SingletonManager<UserManager>.Instance.user.Credits -= starbuxCost;
				// HP goes back to the design's full value, and InitialHP to the entity's MaxHp.
				gameManager.playerShipEntity.ship.Hp = gameManager.playerShipEntity.ship.ShipDesign.Hp;
				gameManager.playerShipEntity.InitialHP = gameManager.playerShipEntity.MaxHp;

                selectionBlocker.SetActive(false);

                UpdateResourcePanel();
			}
			else
			{
				ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true);
			}

		}

		#endregion

		#region Character Menus

		/// <summary>
		/// Loads MenuPrefabs/prefabName, instantiates it asynchronously under menuPanel, then opens
		/// it and clears the selection.
		/// </summary>
		public void OpenMenuPanel(string prefabName)
		{
			if (!MainSceneController.subMenuOpened)
			{
				// Set before the async work starts, so calls made while the instantiation is
				// pending are ignored.
				MainSceneController.subMenuOpened = true;
				// The prefab is loaded synchronously here, and only the instantiation runs through
				// SharedManager's async helpers.
				var thePrefab = Resources.Load("MenuPrefabs/" + prefabName) as GameObject;
				var theTransform = menuPanel.transform;
				Singleton<SharedManager>.Instance.RunActionAsync("OpenPanel", () => {
					Singleton<SharedManager>.Instance.RunInstantiateAsync(thePrefab, theTransform, true, (UnityEngine.Object obj) =>
					{
						var newMenu = obj as GameObject;
						newMenu.transform.localScale = Vector3.one;
						// Puts the panel one full height below its anchor before OpenMenu is
						// called.
						newMenu.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -newMenu.GetComponent<RectTransform>().rect.height);


						newMenu.SetActive(true);

						newMenu.GetComponent<MenuPanel>().OpenMenu();
						// Deselect and ClearMouseAttachments run only after the panel exists,
						// inside the instantiation callback.
						Deselect();
						ClearMouseAttachments();
					});
				});
			}
		}

		/// <summary>
		/// characterAI is passed through to the AI panel unchanged, along with the selected object.
		/// </summary>
		public void ShowAIMenu(bool characterAI)
		{
			if (!MainSceneController.subMenuOpened)
			{
				MainSceneController.subMenuOpened = true;

				var aiMenu = Instantiate(Resources.Load("MenuPrefabs/AIMenuPanel"), menuPanel.transform) as GameObject;
				aiMenu.SetActive(true);

				selectedCharacter = selectedObject.GetComponent<CharacterEntity>();
				aiMenu.GetComponent<AIMenuPanel>().characterAI = characterAI;
				aiMenu.GetComponent<AIMenuPanel>().selectedObject = selectedObject;
				aiMenu.GetComponent<AIMenuPanel>().OpenMenu();
				Deselect();
			}
		}

		/// <summary>
		/// Opens the council menu when the player has no alliance, and the alliance menu otherwise.
		/// </summary>
		public void ShowAllianceMenu()
		{
			if (!MainSceneController.subMenuOpened)
			{
				MainSceneController.subMenuOpened = true;

				// The static AllianceMenuPanel.alliance is written even when it is null.
				AllianceMenuPanel.alliance = SingletonManager<AllianceManager>.Instance.playerAlliance;
				if (AllianceMenuPanel.alliance == null)
				{
					// player has no alliance yet
					var allianceCouncilMenu = Instantiate(Resources.Load("MenuPrefabs/AllianceCouncilMenuPanel"), menuPanel.transform) as GameObject;
					allianceCouncilMenu.SetActive(true);

					allianceCouncilMenu.GetComponent<AllianceCouncilMenuPanel>().OpenMenu();
				}
				else
				{
					var allianceMenu = Instantiate(Resources.Load("MenuPrefabs/AllianceMenuPanel"), menuPanel.transform) as GameObject;
					allianceMenu.SetActive(true);

					allianceMenu.GetComponent<AllianceMenuPanel>().OpenMenu();
				}
				Deselect();
			}
		}

		#endregion Character Menus

		/// <summary>
		/// Rushes either a crew prestige merge that is still running or a crew training; characters
		/// that fit neither case are left alone.
		/// </summary>
		public void RushCharacterClicked()
		{
			selectedCharacter = selectedObject.GetComponent<CharacterEntity>();

			// A character that is not available is treated as still merging.
			if (!selectedCharacter.Character.IsAvailable)
			{
				// rush character merge
				var starbuxCost = sharedManager.GetSpeedUpCostWithConstructionTime((selectedCharacter.Character.AvailableDate - sharedManager.CurrentTime()).TotalSeconds);
				// A cost of zero skips the confirmation but still sends the merge speed-up
				// request, with starbuxCost at its default of 0.
				if (starbuxCost > 0) // rushable
				{
					// confirm rush
					var confirmMessage = string.Format(localizationManager.GetLocalizedText("Speed up crew prestige merge for {0} Starbux?"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));
					ShowOptionsPanel(localizationManager.GetLocalizedText("Rush"), confirmMessage, () =>
					{
						// proceed with rush
						RushCharacterMerge(starbuxCost);
					});
				}
				else
				{ // not rushable
					RushCharacterMerge();
				}
			}
			else if (selectedCharacter.CurrentRoom.room.RoomType == RoomType.Training)
			{
				// rush character training
				var starbuxCost = sharedManager.GetSpeedUpCostWithConstructionTime((selectedCharacter.Character.TrainingEndDate - sharedManager.CurrentTime()).TotalSeconds);
				if (starbuxCost > 0) // rushable
				{
					// confirm rush
					var confirmMessage = string.Format(localizationManager.GetLocalizedText("Speed up crew training for {0} Starbux?"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));
					ShowOptionsPanel(localizationManager.GetLocalizedText("Rush"), confirmMessage, () =>
					{
						// proceed with rush
						RushCharacterTraining(starbuxCost);
					});
				}
				else
				{ // not rushable
					RushCharacterTraining();
				}
			}
		}

		/// <summary>
		/// Checks Credits, then asks CharacterManager to speed up the merge; the cost is captured
		/// for RushCharacterMergeComplete.
		/// </summary>
		public void RushCharacterMerge(int starbuxCost = 0)
		{
			if (SingletonManager<UserManager>.Instance.user.Credits < starbuxCost)
			{
				ShowInsufficientStarbuxDialogue(starbuxCost);
			}
			else
			{
				ShowWaitPanel(localizationManager.GetLocalizedText("Please wait.."));
				Action<ServerMessage> rushCharacterMergeCompleteDelegate = (ServerMessage error) =>
				{
					RushCharacterMergeComplete(error, starbuxCost);
				};
				SingletonManager<CharacterManager>.Instance.SpeedUpMerge(selectedCharacter.Character.CharacterId, rushCharacterMergeCompleteDelegate);
			}
		}

		/// <summary>
		/// On success Credits are deducted and the character's merge is finished locally before the
		/// selection is cleared.
		/// </summary>
		public void RushCharacterMergeComplete(ServerMessage error, int starbuxCost)
		{
			CloseWaitPanel();
			if (error == null)
			{
				SingletonManager<UserManager>.Instance.user.Credits -= starbuxCost;
				selectedCharacter.RushMerge();
				Deselect();

				UpdateResourcePanel();
			}
			else
			{ // something is wrong
				ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true); //inform user
			}
		}

		/// <summary>
		/// Spends Credits and finishes training locally, with no server callback in this method,
		/// and then shows the results panel.
		/// </summary>
		public void RushCharacterTraining(int starbuxCost = 0)
		{
			if (SingletonManager<UserManager>.Instance.user.Credits < starbuxCost)
			{
				ShowInsufficientStarbuxDialogue(starbuxCost);
			}
			else
			{
				SingletonManager<UserManager>.Instance.user.Credits -= starbuxCost;
				selectedCharacter.RushTraining();

				// show training result after rushing
				TrainingResultsMenuPanel.rushed = true;
				OpenTrainingResultsMenu(selectedCharacter, SingletonManager<TrainingManager>.Instance.GetTrainingDesignById(selectedCharacter.Character.TrainingDesignId));

			}
		}

		#region AI Menus

		/// <summary>
		/// Passes the character and training design to the results panel through static fields, set
		/// before instantiation so they are ready when OpenMenu runs.
		/// </summary>
		public void OpenTrainingResultsMenu(CharacterEntity characterEntity, TrainingDesign trainingDesign)
		{
			TrainingResultsMenuPanel.selectedCharacterEntity = characterEntity;
			TrainingResultsMenuPanel.trainingDesign = trainingDesign;
			// The flag is set here without first checking whether a sub-menu is already open.
			MainSceneController.subMenuOpened = true;

			GameObject trainingResultsMenu = Instantiate(Resources.Load("MenuPrefabs/TrainingResultsMenuPanel"), menuPanel.transform) as GameObject;
			trainingResultsMenu.SetActive(true);
			trainingResultsMenu.GetComponent<TrainingResultsMenuPanel>().OpenMenu();
			Deselect();
			ClearMouseAttachments();
		}


		/// <summary>
		/// Opens the alliance crew request menu for the selected room while there is still space,
		/// and shows a popup otherwise.
		/// </summary>
		public void OpenAllianceRequestMenu()
		{
			RoomEntity room = selectedObject.GetComponent<RoomEntity>();
			// Counts every allied character entity on the player ship, not only those in this
			// room; with a room capacity of 2, two allies block the menu.
			var alliedCharactersInRoomCount = gameManager.playerShipEntity.AlliedCharacterEntities.Count;
			if (alliedCharactersInRoomCount < room.room.RoomDesign.Capacity)
			{
				MainSceneController.subMenuOpened = true;

				var allianceRequestMenu = Instantiate(Resources.Load("MenuPrefabs/AllianceRequestMenuPanel"), menuPanel.transform) as GameObject;
				allianceRequestMenu.SetActive(true);
				allianceRequestMenu.GetComponent<AllianceRequestMenuPanel>().allianceRoomEntity = room;
				allianceRequestMenu.GetComponent<AllianceRequestMenuPanel>().OpenMenu();
				Deselect();
			}
			else
			{
				ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You can't borrow anymore Crew from your Alliance as you have reached maximum capacity for this room!"));
			}
		}


		#endregion


		/// <summary>
		/// Turns input for the stats, top corner and inventory panels on or off, and fades them to
		/// alpha 1 or 0 over 0.5 seconds.
		/// </summary>
		public void SetNonMenuPanelUIState(bool show)
		{
			// Chained assignment gives all four CanvasGroups the same interactable value.
			statsPanel.GetComponent<CanvasGroup>().interactable =
			topLeftUIFrame.GetComponent<CanvasGroup>().interactable =
			topRightUIFrame.GetComponent<CanvasGroup>().interactable =
			inventoryPanel.GetComponent<CanvasGroup>().interactable = show;

			statsPanel.GetComponent<CanvasGroup>().blocksRaycasts =
			topLeftUIFrame.GetComponent<CanvasGroup>().blocksRaycasts =
			topRightUIFrame.GetComponent<CanvasGroup>().blocksRaycasts =
			inventoryPanel.GetComponent<CanvasGroup>().blocksRaycasts = show;

			sharedManager.FadePanel(statsPanel, show == false ? 0 : 1, 0.5f, false, 0f, false);
			sharedManager.FadePanel(topLeftUIFrame, show == false ? 0 : 1, 0.5f, false, 0f, false);
			sharedManager.FadePanel(topRightUIFrame, show == false ? 0 : 1, 0.5f, false, 0f, false);
			sharedManager.FadePanel(inventoryPanel, show == false ? 0 : 1, 0.5f, false, 0f, false);

		}

		#region Ship Color Picker
		/// <summary>
		/// Neither checks nor sets subMenuOpened, unlike the guarded openers above.
		/// </summary>
		public void OpenShipColorPickerMenu()
		{
			GameObject shipColorPickerMenu = Instantiate(Resources.Load("MenuPrefabs/ShipColorPickerPanel"), menuPanel.transform) as GameObject;
			shipColorPickerMenu.SetActive(true);
			shipColorPickerMenu.GetComponent<ShipColorPickerPanel>().OpenMenu();
			Deselect();
			ClearMouseAttachments();
		}
		#endregion

		#region Download Files
		/// <summary>
		/// Works out which asset files are missing or out of date, starts their download with a
		/// progress display, and runs endAction when finished or at once if nothing is needed.
		/// </summary>
		public void StartDownloadAssets(Stack requiredFileIDs, System.Action endAction = null, bool downloadRequiredSceneFiles = false, FileDownloadCategory requiredSceneFiles = FileDownloadCategory.None)
		{

			// Progress from any earlier run is dropped before this download starts.
			fileProgressDictionary = new Dictionary<string, int>();
			loadingText.text = "0%";

			var toBeDownloadedFiles = new Stack();

			var fileList = SingletonManager<FileManager>.Instance.fileList.ToArray();
			foreach (File f in fileList)
			{
				// Local files sit under DeviceStoragePath/AssetFiles, named by AwsFilename.
				var path = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles/" + f.AwsFilename;
				var localLastModifiedDate = SingletonManager<AssetFileManager>.Instance.GetLastModifiedDateOfFile(path);
                // A file counts only when it is missing or its local modified date is earlier than
                // the server's DateUpdated; up-to-date files are never queued.
                if (!System.IO.File.Exists(path) || localLastModifiedDate < f.DateUpdated) // file does not exist or is outdated
				{

					// add to download list if this is a required scene files
					if ((f.FileDownloadCategory == requiredSceneFiles) && (downloadRequiredSceneFiles == true))
					{
						// continue skips the ID check below, so a file is queued at most once.
						toBeDownloadedFiles.Push(f);
						continue;
					}

					if (requiredFileIDs != null)
					{
                        foreach (var id in requiredFileIDs.ToArray())
						{
							// Elements of requiredFileIDs are boxed ints, so a non-int element
							// would fail this cast.
							if (f.Id == (int)id)
							{
								// add file to download queue
								toBeDownloadedFiles.Push(f);
								// break stops a repeated ID from queueing the same file twice.
								break;
							}
						}
					}

				}

			}

			requiredDownload = toBeDownloadedFiles.Count;
			if (requiredDownload > 0)
			{
				loadingPanel.SetActive(true);
				// When files are queued, endAction is run by the coroutine after progress
				// completes, not here.
				loadingCoroutine = StartCoroutine(AnimateLoadingText(endAction));
				var assetDownloaded = new AssetFileManager.DownloadAssetsDelegate(AssetFilesDownloaded);
				SingletonManager<AssetFileManager>.Instance.downloadAssets(toBeDownloadedFiles, assetDownloaded, 10);
			}
			else if (endAction != null)
			{
				// Nothing to download, so endAction runs synchronously.
				endAction();
			}
		}

		/// <summary>
		/// Download callback: records the latest progress value for each filename, which
		/// AnimateLoadingText adds up.
		/// </summary>
		public void AssetFilesDownloaded(string filename, int fileProgress, string message, bool success, System.Action failAction = null)
		{
			if (!success)
			{
				// On failure the coroutine is stopped, so endAction is not run.
				StopCoroutine(loadingCoroutine);
				loadingPanel.SetActive(false);
				return;
			}
			if (fileProgressDictionary.ContainsKey(filename))
			{
				fileProgressDictionary[filename] = fileProgress;
			}
			else {
				fileProgressDictionary.Add(filename, fileProgress);
			}
		}

		/// <summary>
		/// Adds up per-file progress every fixed update until it reaches 100 for each queued file,
		/// then hides the panel and runs endAction.
		/// </summary>
		public IEnumerator AnimateLoadingText(System.Action endAction = null)
		{
			loadingPanel.SetActive(true);

			// update progress text
			var progress = 0;
			// Integer division: with 3 files the loop ends once the summed progress reaches 300.
			while ((progress / 100) < requiredDownload)
			{
				progress = 0;
				foreach (var download in fileProgressDictionary)
				{
					progress += download.Value;
				}
				// Shows the average per file, e.g. values of 100, 50 and 0 across 3 files show
				// 50%.
				loadingText.text = (progress / requiredDownload) + "%";
				yield return new WaitForFixedUpdate();
			}

			loadingText.text = "100%";

			// Waits one frame with 100% shown before hiding the panel.
			yield return null;
			loadingPanel.SetActive(false);

			if (endAction != null)
			{
				endAction();
			}
		}

		#endregion


		/// <summary>
		/// Checks the selected room's crew pair against the prestige rules in order, shows the
		/// first failing rule's message, and asks for confirmation only if all pass.
		/// </summary>
		public void RequestPrestigeMerge()
		{
			var room = selectedObject.GetComponent<RoomEntity>();
			if (!room.CharactersLevelsValidForPrestige)
			{
				ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Prestige"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Both crews must be level 40 in order to be merged."));
			}
			else if (!room.CharactersRarityNotSpecial)
			{
				ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Prestige"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Special crews cannot be merged!"));
			}
			else if (!room.CharactersRarityNotMaxRank)
			{
				ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Prestige"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Legendary crews cannot be merged!"));
			}
			else if (!room.CharactersRarityValidForPrestige)
			{
				ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Prestige"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Both crews must be of the same rarity in order to be merged."));
			}
			else
			{

				// The cost is captured now, so the confirmation uses the value shown in the
				// dialog.
				var prestigeCost = room.PrestigeCost;
				Action okButtonAction = () =>
				{

					AttemptPrestigeMerge(prestigeCost);
				};
				ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Prestige"), String.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Do you want to spend {0} {1} and merge both crews to create a Higher being? This action cannot be reverted."), sharedManager.ConvertNumToString(prestigeCost), localizationManager.GetLocalizedText("Minerals")), okButtonAction, 3f);
			}

		}

		/// <summary>
		/// Starts the merge with minerals, buying any shortfall with Starbux first, e.g. a cost of
		/// 1000 with 700 minerals buys 300.
		/// </summary>
		public void AttemptPrestigeMerge(int prestigeCost)
		{
			if (prestigeCost > SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals)
			{
				var leftoverCost = prestigeCost - SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals;
				var starbuxCost = sharedManager.GetStarbuxRequiredToPurchaseResources(leftoverCost);

				Action<ServerMessage> successAction = (ServerMessage error) =>
				{
					// Same shortfall check as the refill flow: a Starbux shortfall ends here,
					// while server errors reach StartPrestigeMerge.
					if (error != null && starbuxCost > SingletonManager<UserManager>.Instance.user.Credits) return; // insufficient Starbux dialogue already shown
					// Passes all the minerals on hand as the cost, so TotalMinerals is left at
					// zero.
					StartPrestigeMerge(SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals, error);
				};

				var confirmMessage = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, localizationManager.GetLocalizedText("Minerals"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));
				ShowOptionsPanel(localizationManager.GetLocalizedText("Not enough resources"), confirmMessage, () =>
				{
					ConvertStarbuxToResource(gameManager.playerShipEntity.ship.MineralItem, leftoverCost, starbuxCost, successAction);
				});
			}
			else
			{
				StartPrestigeMerge(prestigeCost);
			}
		}

		/// <summary>
		/// Deducts minerals locally, stores the two crews for the merge scene, and asks
		/// CharacterManager to merge them, with MergedCharacterDownloaded as the callback.
		/// </summary>
		public void StartPrestigeMerge(int prestigeCost, ServerMessage error = null)
		{
			if (error == null)
			{
				sharedManager.FadeImage(uiGreyScreen, 0.5f, 1);

				var room = selectedObject.GetComponent<RoomEntity>();
				SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals -= prestigeCost;

				CharacterManager.NewCharacterDelegate characterDownloaded = MergedCharacterDownloaded;
				// Needs at least two friendly characters in the room; the first two are merged.
				var character1 = room.friendlyCharactersInRoom[0].Character;
				var character2 = room.friendlyCharactersInRoom[1].Character;

				// Static fields let CrewMergeSceneController read the pair after the scene change.
				CrewMergeSceneController.mergingCharacter1 = character1;
				CrewMergeSceneController.mergingCharacter2 = character2;

				SingletonManager<CharacterManager>.Instance.MergeCharacters(character1.CharacterId, character2.CharacterId, characterDownloaded);

				Deselect();
			}
			else
			{
				ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () =>
				{
					GoToScene("LoadingScene"); // reload game
				});
			}
		}


		/// <summary>
		/// On success collects every file the merge animation needs and downloads it before moving
		/// to the merge scene; on failure clears the grey screen and shows an error.
		/// </summary>
		public void MergedCharacterDownloaded(Character mergedCharacter, string url, string message, bool success)
		{
			if (success)
			{
				// download assets required for merge animation
				Stack fileIDQueue = new Stack();
				// fileIDQueue holds sprite IDs, and downloadQueue holds file IDs that go straight
				// to StartDownloadAssets.
				Stack downloadQueue = new Stack();

				// For profile pictures and sound files, we don't require different sets of files based on the device's resolution

				// only download profile pictures
				fileIDQueue.Push(mergedCharacter.CharacterDesign.ProfileSpriteId);
				// only download sound
				downloadQueue.Push(mergedCharacter.CharacterDesign.TapSoundFileId);
				// Sound IDs are pushed directly as file IDs, with no sprite lookup.
				downloadQueue.Push(mergedCharacter.CharacterDesign.ActionSoundFileId);

				// download appropriate character part sprites depending on current device resolution
				foreach (var part in mergedCharacter.parts)
				{
					// Each part adds four sprites: action, action border, standard and standard
					// border.
					fileIDQueue.Push(part.ActionBorderSpriteId);
					fileIDQueue.Push(part.ActionSpriteId);
					fileIDQueue.Push(part.StandardBorderSpriteId);
					fileIDQueue.Push(part.StandardSpriteId);
				}

				// download combining animation sprites
				foreach (var sprite in SingletonManager<AnimationManager>.Instance.GetAnimationByKey("Character-combine-animation1").AnimationSprites.ToArray())
				{
					fileIDQueue.Push(sprite.SpriteId);
				}
				foreach (var sprite in SingletonManager<AnimationManager>.Instance.GetAnimationByKey("characters-combine-animation2").AnimationSprites.ToArray())
				{
					fileIDQueue.Push(sprite.SpriteId);
				}
				foreach (var sprite in SingletonManager<AnimationManager>.Instance.GetAnimationByKey("Fire2").AnimationSprites.ToArray())
				{
					fileIDQueue.Push(sprite.SpriteId);
				}

				// The breeding tube sprite is looked up by key and goes in with the other sprite
				// IDs.
				fileIDQueue.Push(SingletonManager<SpriteManager>.Instance.GetSpriteByKey("CharactersBreedingTube").SpriteId);


				// determine which files to download 
				foreach (int fileID in fileIDQueue.ToArray())
				{
					// Each sprite ID is turned into its image file ID, which is the ID
					// StartDownloadAssets matches on.
					var sprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(fileID);
					// convert ID to imageFileID
					downloadQueue.Push(sprite.ImageFileId);
				}

				// No scene category is passed, so only listed files that are missing or outdated
				// are downloaded.
				StartDownloadAssets(downloadQueue, () =>
				{
					MergedCharacterAssetsDownloaded(mergedCharacter);
				}
				);
			}
			else
			{
				// Undoes the grey screen that StartPrestigeMerge faded in.
				sharedManager.FadeImage(uiGreyScreen, 0.0f, 1, false);

				ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Failed to merge characters. Please try again."));
			}
		}

		/// <summary>
		/// Stores the merged character for the merge scene, then changes scene after GoToScene's
		/// delay.
		/// </summary>
		public void MergedCharacterAssetsDownloaded(Character mergedCharacter)
		{
			CrewMergeSceneController.mergedCharacter = mergedCharacter;
			GoToScene("CrewMergeScene");
		}








		#region Mail replay
		/// <summary>
		/// Shares a battle replay with the user's alliance, e.g. "Alpha VS Beta", and reports the
		/// result through ReplayShared.
		/// </summary>
		public void ShareReplay(Battle battle)
		{
			ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));
			Action<ServerMessage> shareReplayComplete = (ServerMessage error) =>
			{
				ReplayShared(error);
			};
			var message = battle.AttackingShipName + " " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("VS") + " " + battle.DefendingShipName;
			SingletonManager<MessageManager>.Instance.ShareAllianceReplay(SingletonManager<UserManager>.Instance.user.AllianceId, message, battle.BattleId, shareReplayComplete);
		}

		/// <summary>
		/// Closes the wait panel in both cases, then shows either a confirmation or the server's
		/// message.
		/// </summary>
		public void ReplayShared(ServerMessage error)
		{
			CloseWaitPanel();
			if (error == null)
			{
				ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Alliance"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You have successfully shared this battle replay with your Alliance."), false);
			}
			else
			{ // something is wrong
				ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true); //inform user
			}
		}

		#endregion

		/// <summary>
		/// Refreshes the race icon from the current user's IconSprite.
		/// </summary>
		public void UpdateUserIcon()
		{
			sharedManager.SetImageWithUnitySprite(raceIcon, SingletonManager<UserManager>.Instance.user.IconSprite);
		}
	}
}
