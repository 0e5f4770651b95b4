/*
 * Handles room interaction on the player's ship in the main scene: finding a grid cell under a
 * point, the tap-to-open selection menu, and the remove, cancel and rush flows that follow a menu
 * choice. Each server-backed action shows a wait panel, sends a request through the RoomManager
 * singleton, and finishes in a matching *Complete callback that closes the panel and then updates
 * local ship state or shows the server's error. The methods share selectedObject, selectionMenu,
 * selectionHighlight and the static MainSceneController flags. The Deselect family restores the UI
 * and clears selectedObject, so callers read the selection before deselecting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PixelStarships
{
    public partial class MainSceneUIManager : TempSingleton<MainSceneUIManager>
    {
        /// <summary>
        /// Returns the first enabled grid cell close enough to pos, not the closest one. Cells are
        /// scanned column by column, then row by row. The search radius is half the diagonal of the
        /// grid box prefab's rect, scaled by the viewport's x scale. For example, a 100x100 rect
        /// gives about 70.7, and at scale 0.5 the radius is about 35.4. Returns null when no cell
        /// qualifies.
        /// </summary>
        public GameObject GetNearestGridAtPoint(Vector3 pos, ShipEntity shipEntity)
        {
            GameObject result = null;
            float minDistance;
            float scale = gameManager.viewPort.transform.localScale.x;
            Rect gridObject = SingletonManager<ShipManager>.Instance.gridBoxPrefab.GetComponent<RectTransform>().rect;
            // Half-diagonal of one grid box, converted to viewport scale, used as the match
            // radius.
            minDistance = Vector3.Distance(gridObject.center, new Vector3(gridObject.xMin, gridObject.yMin, 0)) * scale;

            for (int i = 0; i < shipEntity.ship.columns; i++)
            {
                for (int k = 0; k < shipEntity.ship.rows; k++)
                {
                    // Only cells whose line renderer is enabled are candidates; all other cells
                    // are skipped.
                    if (shipEntity.gridMap.grid[i, k].lineRenderer.enabled)
                    {
                        // The cell's localPosition is compared directly with pos, so pos must be
                        // in the same local space as the grid cells.
                        Vector3 p = shipEntity.gridMap.grid[i, k].gameObject.transform.localPosition;
                        if (Vector3.Distance(p, pos) <= minDistance)
                        {
                            result = shipEntity.gridMap.grid[i, k].gameObject;
                            return result;
                        }
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Wraps RoomInputEvent as the click handler and passes inventoryRoomList, so the
        /// RoomManager can build both placed rooms and inventory entries with input wired back to
        /// this manager.
        /// </summary>
        public void CreateRooms(ShipEntity playerShipEntity, Ship.ShipDelegate del)
        {
            RoomManager.RoomButtonClickDelegate handler = new RoomManager.RoomButtonClickDelegate(RoomInputEvent);
            SingletonManager<RoomManager>.Instance.CreateRooms(playerShipEntity, del, handler, inventoryRoomList);
        }

        #region Selection Method

        /// <summary>
        /// Entry point for the remove button of a selected room. It runs a chain of guards in
        /// order: storage overflow, alliance council, last reactor, bedroom space, last crew
        /// member, then missile or craft ammo. The first matching case either blocks removal with a
        /// popup or asks for confirmation; otherwise RemoveRoom is called. Does nothing when
        /// nothing is selected.
        /// </summary>
        public void StoreRoomToInventory()
        {
            if (selectedObject != null)
            {
                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

                RoomEntity roomEntity = selectedObject.GetComponent<RoomEntity>();

                // For storage rooms, itemCount is how much of the stored resource would not fit in
                // the ship's remaining capacity once this room is gone. A value of zero or less
                // means nothing is lost.
                if (roomEntity.room.RoomType == RoomType.Storage)
                {
                    int itemCount = 0;
                    // Default discard for storage types not handled below just removes the room;
                    // itemCount stays 0, so such rooms are removed without a prompt.
                    Action discardAction = () => RemoveRoom(roomEntity);
                    string itemName = localizationManager.GetLocalizedText(roomEntity.room.RoomDesign.ManufactureType.ToString());
                    switch (roomEntity.room.RoomDesign.ManufactureType)
                    {
                        case ItemType.Mineral:
                            itemName = localizationManager.GetLocalizedText("Minerals");
                            // Example: room capacity 1000, ship mineral capacity 3000, total
                            // minerals 2500. Free space is 500, so itemCount is 1000 - 500 = 500
                            // minerals that would overflow. With total 1000, free space is 2000
                            // and itemCount is -1000, so removal goes ahead directly.
                            itemCount = roomEntity.room.RoomDesign.Capacity - (gameManager.playerShipEntity.ship.MineralCapacity - gameManager.playerShipEntity.ship.TotalMinerals);
                            discardAction = () =>
                            {
                                // On confirmation the overflowing amount is subtracted from the
                                // ship total before the room is removed.
                                gameManager.playerShipEntity.ship.TotalMinerals -= itemCount;
                                RemoveRoom(roomEntity);
                            };
                            break;
                        case ItemType.Gas:
                            itemName = localizationManager.GetLocalizedText("Gas");
                            itemCount = roomEntity.room.RoomDesign.Capacity - (gameManager.playerShipEntity.ship.GasCapacity - gameManager.playerShipEntity.ship.TotalGas);
                            discardAction = () =>
                            {
                                gameManager.playerShipEntity.ship.TotalGas -= itemCount;
                                RemoveRoom(roomEntity);
                            };
                            break;
                        case ItemType.Equipment:
                            itemName = localizationManager.GetLocalizedText("Equipments");
                            // Equipment cannot be discarded through a prompt. Overflow blocks
                            // removal outright, and the return skips the shared confirmation step
                            // below.
                            itemCount = roomEntity.room.RoomDesign.Capacity - (gameManager.playerShipEntity.ship.ItemCapacity - gameManager.playerShipEntity.ship.TotalItems);
                            if (itemCount > 0)
                            {
                                ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), string.Format(localizationManager.GetLocalizedText("You can't remove this room as you will exceed your item Storage capacity by {0}."), itemCount), true);
                            }
                            else
                            {
                                RemoveRoom(roomEntity);
                            }
                            return;
                    }

                    // Ask before discarding only when something would actually overflow; the
                    // discard action chosen above runs only if the player confirms.
                    if (itemCount > 0)
                    {
                        string message = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("This room is currently holding {0} {1}. Are you sure you want to discard these {1}?"), itemCount, itemName);
                        ShowOptionsPanel(localizationManager.GetLocalizedText("Storage"), message, discardAction, 3f);
                    }
                    else
                    {
                        RemoveRoom(roomEntity);
                    }
                }
                else if (roomEntity.room.RoomType == RoomType.Council && SingletonManager<UserManager>.Instance.user.AllianceId != 0)
                {
                    ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), localizationManager.GetLocalizedText("You can't remove the Alliance Council while you are still in an alliance."),true);
                }
                else if (roomEntity.room.RoomType == RoomType.Reactor && gameManager.playerShipEntity.ship.CountPlacedRoomsOfType(roomEntity.room.RoomType) == 1)
                {
                    ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), localizationManager.GetLocalizedText("You need at least one reactor to power the ship."), true);
                }
                else if (roomEntity.room.RoomType == RoomType.Bedroom && (gameManager.playerShipEntity.ship.CountPlacedRoomsOfType(roomEntity.room.RoomType) == 1 || gameManager.playerShipEntity.ship.TotalCrewInShip - roomEntity.friendlyCharactersInRoom.Count() > gameManager.playerShipEntity.ship.CrewCapacity - roomEntity.room.RoomDesign.Capacity))
                {
                    ShowPopupPanel(localizationManager.GetLocalizedText("But where will we sleep?"), localizationManager.GetLocalizedText("There won't be enough bedroom space for the crew if we remove this!"), true);
                }
                else if (gameManager.playerShipEntity.ship.TotalCrewInShip - roomEntity.friendlyCharactersInRoom.Count < 1)
                {
                    ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You need to keep at least one crew on your ship to keep it safe and running!"), true);
                }
                else if (roomEntity.room.RoomDesign.ManufactureType == ItemType.Missile || roomEntity.room.RoomDesign.ManufactureType == ItemType.Craft)
                {
                    int ammoNumber = gameManager.playerShipEntity.CountAmmoRemoved(roomEntity);
                    if (ammoNumber > 0)
                    {
                        string ammo = roomEntity.room.RoomDesign.ManufactureType == ItemType.Missile ? localizationManager.GetLocalizedText("Missiles") : localizationManager.GetLocalizedText("Crafts");
                        Action discardAction = () => RemoveRoomAmmo(roomEntity);
                        string message = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("This room is currently holding {0} {1}. Are you sure you want to discard these {1}?"), ammoNumber, ammo);
                        ShowOptionsPanel(localizationManager.GetLocalizedText("Inventory"), message, discardAction, 3f);
                    }
                    else
                    {
                        RemoveRoom(roomEntity);
                    }
                }
                else
                {
                    RemoveRoom(roomEntity);
                }
            }
        }

        /// <summary>
        /// Confirmed path for ammo rooms. It hides the selection blocker, discards the excess ammo
        /// locally, then starts the normal server removal.
        /// </summary>
        public void RemoveRoomAmmo(RoomEntity roomEntity)
        {
            selectionBlocker.SetActive(false);
            gameManager.playerShipEntity.RemoveExcessAmmo(roomEntity);
            RemoveRoom(roomEntity);
        }

        /// <summary>
        /// Starts the server-side removal. The wait panel stays up until RemoveRoomComplete runs
        /// from the callback, which carries a null error on success.
        /// </summary>
        public void RemoveRoom(RoomEntity roomEntity)
        {
            ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));
            Action<PixelStarships.ServerMessage> del = (error) =>
            {
                RemoveRoomComplete(error, roomEntity);
            };
            SingletonManager<RoomManager>.Instance.RemoveRoom(gameManager.playerShipEntity.ship.ShipId, roomEntity.room.RoomId, del);
        }

        /// <summary>
        /// Server callback for RemoveRoom. On success it sends every friendly character in the room
        /// to the crew inventory, stores the room, and animates it into the room inventory icon.
        /// The room stays on screen until that animation finishes. On error only a popup is shown
        /// and the room stays placed.
        /// </summary>
        public void RemoveRoomComplete(ServerMessage error, RoomEntity roomEntity)
        {
            CloseWaitPanel();
            if (error == null)
            {
                SingletonManager<SoundManager>.Instance.PlaySound("Rooms_removed.wav");
                // Loops over an array snapshot, so the loop does not depend on
                // friendlyCharactersInRoom staying unchanged while characters are stored.
                foreach (CharacterEntity c in roomEntity.friendlyCharactersInRoom.ToArray())
                {
                    // worldPositionStays is false, so the character takes the inventory list's
                    // layout; the scale reset undoes any ship scaling it carried.
                    c.transform.SetParent(this.inventoryCharacterList.transform, false);
                    c.transform.localScale = Vector3.one;
                    SingletonManager<CharacterManager>.Instance.StoreCharacter(c, gameManager.playerShipEntity.ship);
                }

                SortCrewList();
                SingletonManager<RoomManager>.Instance.StoreRoom(roomEntity, gameManager.playerShipEntity);
                StartCoroutine(AnimateRoomToInventory(this.roomInventoryIcon, roomEntity, 1f, 0.1f, 1.5f));
                // Deselects without resetting the room to its grid cell, since the room is now
                // being animated to the inventory instead.
                DeselectRoom(false);
            }
            else
            {
                ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true);
            }
        }

        //Materialize that room to bits
        public IEnumerator AnimateRoomToInventory(GameObject target, RoomEntity roomEntity, float time, float minScale, float maxScale)
        {
            // The offset from the focus camera is taken before reparenting. It is then assigned as
            // the room's position under the UI canvas, and z is zeroed so the room sits flat on
            // the canvas plane.
            Vector3 startPosition = roomEntity.transform.position - gameManager.focusCamera.transform.position;
            roomEntity.transform.SetParent(gameManager.uiCanvas.transform, true);
            roomEntity.transform.localScale = Vector3.one;
            roomEntity.transform.position = startPosition;
            roomEntity.transform.localPosition = new Vector3(roomEntity.transform.localPosition.x, roomEntity.transform.localPosition.y, 0);

            // Waits one frame after reparenting before the tweens start.
            yield return null;

            iTween.ScaleTo(roomEntity.gameObject, iTween.Hash("scale", new Vector3(minScale, minScale, 1f), "easeType", iTween.EaseType.easeInOutBack, "time", time));
            // Shrinks the room to minScale while moving it to the centre of the target's rect in
            // world space. When the move ends, iTween calls AnimateRoomComplete on this object
            // with roomEntity as the argument. maxScale is not used here.
            iTween.MoveTo(roomEntity.gameObject, iTween.Hash("position", target.transform.TransformPoint(target.GetComponent<RectTransform>().rect.center), "time", time, "easeType", iTween.EaseType.easeInOutCirc, "oncomplete", "AnimateRoomComplete", "oncompleteparams", roomEntity, "oncompletetarget", gameObject));
        }

        /// <summary>
        /// Final step of a removal: drops the entity from the ship's room list, creates its
        /// inventory entry with the same click handler used by CreateRooms, destroys the animated
        /// object and refreshes all resource panels.
        /// </summary>
        public void AnimateRoomComplete(RoomEntity roomEntity)
        {
            gameManager.playerShipEntity.roomEntities.Remove(roomEntity);
            RoomManager.RoomButtonClickDelegate handler = new RoomManager.RoomButtonClickDelegate(RoomInputEvent);
            SingletonManager<RoomManager>.Instance.CreateRoomInInventory(gameManager.playerShipEntity, roomEntity.room, roomEntity.room.RoomDesign, handler, inventoryRoomList);
            Destroy(roomEntity.gameObject);
            UpdateAllResourcePanels();
        }

        #region Room Selection

        /// <summary>
        /// Builds and opens the selection menu for a room, unless a sub-menu is already open. Every
        /// button is hidden first, then re-enabled for the room's state, so no button from a
        /// previous selection can stay visible. The menu then grows from zero size to the selection
        /// highlight's size over 0.2 seconds.
        /// </summary>
        public void ShowRoomSelectionMenu(RoomEntity roomEntity)
        {
            if (!MainSceneController.subMenuOpened)
            {
                MainSceneController.selectionMenuOpened = true;
                MainSceneController.ignoreMouse = true;
                // Making the selection layer a raycast target lets taps outside the menu reach it
                // while the menu is open.
                selectionLayer.GetComponent<Image>().raycastTarget = true;

                Room room = roomEntity.room;
                SelectionMenu menu = selectionMenu.GetComponent<SelectionMenu>();
                menu.roomMenuPanel.SetActive(true);
                menu.characterMenuPanel.SetActive(false);
                menu.moduleMenuPanel.SetActive(false);
                menu.roomRemoveButton.SetActive(false);
                menu.roomUpgradeButton.SetActive(false);
                menu.roomAIButton.SetActive(false);
                menu.roomAllianceButton.SetActive(false);
                menu.roomBuildButton.SetActive(false);
                menu.roomCancelButton.SetActive(false);
                menu.roomRefillButton.SetActive(false);
                menu.roomRushButton.SetActive(false);
                menu.roomResearchButton.SetActive(false);
                menu.roomRequestButton.SetActive(false);
                menu.roomPrestigeButton.SetActive(false);

                // Stops any running tweens on the room, including those on its children, before
                // the menu is shown.
                iTween.Stop(roomEntity.gameObject, true);

                // Rooms under construction or upgrade only offer cancel and rush. The rush button
                // shows the Starbux cost when it is positive; otherwise it shows a free Rush label
                // with the rush sprite.
                if (room.RoomStatus == RoomStatus.Building || room.RoomStatus == RoomStatus.Upgrading)
                {
                    menu.roomCancelButton.SetActive(true);
                    menu.roomRushButton.SetActive(true);
                    int starbuxCost = Singleton<SharedManager>.Instance.GetSpeedUpCostWithConstructionTime(room.ConstructionTimeRemaining, true);
                    if (starbuxCost > 0)
                    {
                        // The icon is nudged up 5 units when a cost number is shown beneath it,
                        // and centred when it is not.
                        menu.roomRushIcon.GetComponent<RectTransform>().anchoredPosition = new Vector3(0, 5, 0);
                        sharedManager.SetImageWithUnitySprite(menu.roomRushIcon, starbuxSprite);
                        menu.roomRushText.text = starbuxCost.ToString();
                    }
                    else
                    {
                        menu.roomRushIcon.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
                        sharedManager.SetImageWithUnitySprite(menu.roomRushIcon, rushSprite);
                        menu.roomRushText.text = localizationManager.GetLocalizedText("Rush");
                    }
                }
                else
                {
                    menu.roomRemoveButton.SetActive(true);
                    menu.roomUpgradeButton.SetActive(true);
                    // The AI button needs a Command room on the ship and a non-reactor room that
                    // generates power or uses system power.
                    menu.roomAIButton.SetActive(gameManager.playerShipEntity.ship.HasRoomOfType(RoomType.Command) && room.RoomType != RoomType.Reactor && (room.RoomDesign.MaxPowerGenerated > 0 || room.RoomDesign.MaxSystemPower > 0));
                    if (room.RoomType == RoomType.Council)
                    {
                        menu.roomAllianceButton.SetActive(true);
                        menu.roomRequestButton.SetActive(SingletonManager<UserManager>.Instance.user.AllianceId != 0);
                    }
                    // The build button is offered only for rooms that manufacture androids,
                    // missiles or crafts.
                    menu.roomBuildButton.SetActive(room.RoomDesign.ManufactureType == ItemType.Android || room.RoomDesign.ManufactureType == ItemType.Missile || room.RoomDesign.ManufactureType == ItemType.Craft);

                    if (room.RoomDesign.RefillUnitCost > 0)
                    {
                        menu.roomRefillButton.SetActive(true);
                        // Refill cost is the unit cost times the free capacity. Example: unit cost
                        // 5, capacity 10, used 4 gives 5 * 6 = 30 gas. The cost text turns red
                        // when the ship holds less gas than that, but the button stays
                        // interactable.
                        if (room.CapacityUsed < room.RoomDesign.Capacity)
                        {
                            menu.roomRefillButton.GetComponent<Button>().interactable = true;
                            menu.roomRefillCostIcon.SetActive(true);
                            menu.roomRefillIcon.GetComponent<Image>().color = Color.white;
                            int gasCost = room.RoomDesign.RefillUnitCost * (room.RoomDesign.Capacity - room.CapacityUsed);
                            
                            if (gameManager.playerShipEntity.ship.TotalGas < gasCost)
                            {
                                menu.roomRefillCostText.GetComponent<Text>().color = Color.red;
                            }
                            else
                            {
                                menu.roomRefillCostText.GetComponent<Text>().color = Color.white;
                            }
                            menu.roomRefillCostText.text = gasCost.ToString();
                        }
                        else
                        {
                            // A full room shows a disabled, half-transparent refill button
                            // labelled FULL, with no cost icon.
                            menu.roomRefillButton.GetComponent<Button>().interactable = false;
                            menu.roomRefillCostIcon.SetActive(false);
                            menu.roomRefillCostText.text = localizationManager.GetLocalizedText("FULL");
                            Color color = Color.white;
                            color.a = 0.5f;
                            menu.roomRefillIcon.GetComponent<Image>().color = color;
                            menu.roomRefillCostText.color = color;
                        }
                    }
                    else
                    {
                        menu.roomRefillButton.SetActive(false);
                    }

                    menu.roomResearchButton.SetActive(room.RoomType == RoomType.Research && SingletonManager<ResearchManager>.Instance.HasAvailableResearch(room.Level));
                    // Prestige is offered only in a bedroom holding exactly two friendly
                    // characters.
                    menu.roomPrestigeButton.SetActive(room.RoomType == RoomType.Bedroom && roomEntity.friendlyCharactersInRoom.Count == 2);
                }


                // At max level the upgrade button is relabelled as Profile, with the profile icon.
                if (SingletonManager<RoomManager>.Instance.RoomIsMaxLevel(room.RoomDesign))
                {
                    sharedManager.SetImageWithUnitySprite(menu.roomUpgradeIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonIcon_Profile"));
                    menu.roomUpgradeText.text = localizationManager.GetLocalizedText("Profile");
                }
                else
                {
                    sharedManager.SetImageWithUnitySprite(menu.roomUpgradeIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonIcon_Upgrade"));
                    menu.roomUpgradeText.text = localizationManager.GetLocalizedText("Upgrade");
                }

                selectionMenu.SetActive(true);
                // The menu is placed on the highlight and starts at zero size; the ValueTo tween
                // below drives SetSelectionMenuSize each frame until it reaches the highlight's
                // size.
                selectionMenu.transform.localPosition = selectionHighlight.transform.localPosition;
                selectionMenu.GetComponent<RectTransform>().sizeDelta = Vector2.zero;
                SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
                iTween.ValueTo(selectionMenu, iTween.Hash("from", Vector2.zero, "to", selectionHighlight.GetComponent<RectTransform>().sizeDelta, "time", 0.2f, "onupdate", "SetSelectionMenuSize", "onupdatetarget", this.gameObject));
            }
        }

        /// <summary>
        /// Closes the menu only when it is open, playing a click and running the full Deselect for
        /// whatever is selected.
        /// </summary>
        public void CloseSelectionMenu()
        {
            if (MainSceneController.selectionMenuOpened)
            {
                selectionLayer.GetComponent<Image>().raycastTarget = false;
                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
                Deselect();
            }
        }

        /// <summary>
        /// Hides the menu and resets the shared input flags. ignoreMouse is set to true here, not
        /// false, so input is still ignored after the menu closes.
        /// </summary>
        public void HideSelectionMenu()
        {
            selectionLayer.GetComponent<Image>().raycastTarget = false;
            selectionMenu.SetActive(false);
            MainSceneController.selectionMenuOpened = false;
            MainSceneController.ignoreMouse = true;
            MainSceneController.mouseDragging = false;
        }

        /// <summary>
        /// onupdate target of the menu-opening tween in ShowRoomSelectionMenu.
        /// </summary>
        public void SetSelectionMenuSize(Vector2 size)
        {
            selectionMenu.GetComponent<RectTransform>().sizeDelta = size;
        }

        #region Cancel Construction

        /// <summary>
        /// The selected object is captured before DeselectRoom, because DeselectRoom sets
        /// selectedObject to null. The confirmation action then cancels construction on the
        /// captured room.
        /// </summary>
        public void SelectionMenuCancel()
        {
            GameObject tRoomObject = selectedObject;
            DeselectRoom();
            Action cancelAction = () => CancelRoomConstruction(tRoomObject);
            string message = localizationManager.GetLocalizedText("Are you sure you want to cancel the construction of this room? Only half of the construction costs will be refunded.");
            ShowOptionsPanel(localizationManager.GetLocalizedText("Cancel Construction"), message, cancelAction, 3f);
        }

        /// <summary>
        /// Chooses the completion callback from the room's status: Building and Upgrading each have
        /// their own. For any other status it closes the wait panel, clears the blocker and returns
        /// without a server call.
        /// </summary>
        public void CancelRoomConstruction(GameObject roomObject)
        {
            RoomEntity roomEntity = roomObject.GetComponent<RoomEntity>();
            Room room = roomEntity.room;
            ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));
            Action<PixelStarships.ServerMessage> del = null;
            switch (room.RoomStatus)
            {
                case RoomStatus.Building:
                    del = (error) =>
                    {
                        CancelRoomBuildingComplete(error, roomEntity);
                    };
                    break;
                case RoomStatus.Upgrading:
                    del = (error) =>
                    {
                        CancelRoomUpgradeComplete(error, roomEntity);
                    };
                    break;
                default:
                    CloseWaitPanel();
                    selectionBlocker.SetActive(false);
                    return;
            }
            SingletonManager<RoomManager>.Instance.CancelRoomConstruction(room.RoomId, del);
            selectionBlocker.SetActive(false);
        }

        /// <summary>
        /// Success path for cancelling a new build. Half of the target design's mineral and gas
        /// cost is refunded with integer division, capped at ship capacity. The room is then taken
        /// out of the ship entirely. Example: MineralCost 1001 refunds 500; with 9800 of 10000
        /// minerals the total becomes 10000, not 10300.
        /// </summary>
        public void CancelRoomBuildingComplete(ServerMessage error, RoomEntity roomEntity)
        {
            CloseWaitPanel();
            if (error == null)
            {
                Room room = roomEntity.room;
                gameManager.playerShipEntity.ship.TotalMinerals = Mathf.Min(gameManager.playerShipEntity.ship.TotalMinerals + room.upgradeToRoomDesign.MineralCost / 2, gameManager.playerShipEntity.ship.MineralCapacity);
                gameManager.playerShipEntity.ship.TotalGas = Mathf.Min(gameManager.playerShipEntity.ship.TotalGas + room.upgradeToRoomDesign.GasCost / 2, gameManager.playerShipEntity.ship.GasCapacity);
                gameManager.playerShipEntity.roomEntities.Remove(roomEntity);
                gameManager.playerShipEntity.ship.Rooms.Remove(room);
                // DestroyAll is called before the GameObject itself is destroyed.
                roomEntity.DestroyAll();
                Destroy(roomEntity.gameObject);
                UpdateResourcePanel();
            }
            else
            {
                ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true);
            }
        }

        /// <summary>
        /// Success path for cancelling an upgrade. The room returns to Normal status and gets the
        /// same half-cost refund, capped at capacity. ConstructionFinished(true) then updates the
        /// entity, which stays on the ship.
        /// </summary>
        public void CancelRoomUpgradeComplete(ServerMessage error, RoomEntity roomEntity)
        {
            CloseWaitPanel();
            if (error == null)
            {
                Room room = roomEntity.room;
                room.RoomStatus = RoomStatus.Normal;
                gameManager.playerShipEntity.ship.TotalMinerals = Mathf.Min(gameManager.playerShipEntity.ship.TotalMinerals + room.upgradeToRoomDesign.MineralCost / 2, gameManager.playerShipEntity.ship.MineralCapacity);
                gameManager.playerShipEntity.ship.TotalGas = Mathf.Min(gameManager.playerShipEntity.ship.TotalGas + room.upgradeToRoomDesign.GasCost / 2, gameManager.playerShipEntity.ship.GasCapacity);
                roomEntity.ConstructionFinished(true);
                UpdateResourcePanel();
            }
            else
            {
                ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true);
            }
        }

        #endregion Cancel Construction

        #region Rush Construction

        /// <summary>
        /// The cost and entity are read before DeselectRoom clears selectedObject. A positive cost
        /// asks for confirmation with no countdown (0f); a zero cost rushes at once with the
        /// default cost of 0.
        /// </summary>
        public void SelectionMenuRush()
        {
            RoomEntity roomEntity = selectedObject.GetComponent<RoomEntity>();
            int rushCost = sharedManager.GetSpeedUpCostWithConstructionTime(roomEntity.room.ConstructionTimeRemaining, true);
            string message = string.Format(localizationManager.GetLocalizedText("Speed up room construction for {0} {1}?"), rushCost, localizationManager.GetLocalizedText("Starbux"));
            DeselectRoom();
            if (rushCost > 0)
            {
                ShowOptionsPanel(localizationManager.GetLocalizedText("Rush Room Construction"),message, () => RushRoomConstruction(roomEntity, rushCost), 0f);
            }
            else
            {
                RushRoomConstruction(roomEntity);
            }
        }

        /// <summary>
        /// Returns early with the insufficient Starbux dialogue when the cost exceeds the user's
        /// credits. Otherwise it sends a rush request only for Building or Upgrading rooms; any
        /// other status does nothing.
        /// </summary>
        public void RushRoomConstruction(RoomEntity roomEntity, int starbuxCost = 0)
        {
            Room room = roomEntity.room;
            if (starbuxCost > SingletonManager<UserManager>.Instance.user.Credits)
            {
                ShowInsufficientStarbuxDialogue(starbuxCost);
                return;
            }
            else if (room.RoomStatus == RoomStatus.Building || room.RoomStatus == RoomStatus.Upgrading)
            {
                ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));

                Action<PixelStarships.ServerMessage> del = (error) =>
                {
                    RushRoomConstructionComplete(error, roomEntity, starbuxCost);
                };

                SingletonManager<RoomManager>.Instance.RushRoomConstruction(room.RoomId, del);
            }
        }

        /// <summary>
        /// Credits are deducted locally only after the server confirms, so an error leaves the
        /// balance untouched. The construction timer is stopped before the entity is marked
        /// finished.
        /// </summary>
        public void RushRoomConstructionComplete(ServerMessage error, RoomEntity roomEntity, int starbuxCost)
        {
            selectionBlocker.SetActive(false);

            CloseWaitPanel();
            if (error == null)
            {
                SingletonManager<UserManager>.Instance.user.Credits -= starbuxCost;
                roomEntity.StopRoomConstructionTimer();
                roomEntity.ConstructionFinished(false);
                UpdateResourcePanel();
            }
            else
            {
                ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true);
            }
        }

        #endregion Rush Construction

        #endregion Room Selection

        #endregion Selection Method

        #region Object Mouse Event Handling

        /// <summary>
        /// Coroutine started when a placed or inventory room is picked up. An inventory entity has
        /// no room, so its inventoryRoomDesign supplies the footprint. When setGrid is true, the
        /// cells of the room's current footprint are released so placement checks do not collide
        /// with the room itself.
        /// </summary>
        public IEnumerator DraggingRoom(GameObject room, bool setGrid = true)
        {
            mouseObject = room;
            RoomEntity roomEntity = room.GetComponent<RoomEntity>();
            RoomDesign roomDesign = (roomEntity.room == null ? roomEntity.inventoryRoomDesign : roomEntity.room.RoomDesign);
            if (setGrid && roomEntity.room != null)
            {
                int maxRow = roomEntity.room.Row + roomDesign.Rows;
                int maxColumn = roomEntity.room.Column + roomDesign.Columns;
                // Cells are cleared only when the whole footprint lies inside the ship's rows and
                // columns, which keeps the grid indexing in range.
                if (maxRow <= gameManager.playerShipEntity.ship.rows && maxColumn <= gameManager.playerShipEntity.ship.columns)
                {
                    for (int j = roomEntity.room.Column; j < maxColumn; j++)
                    {
                        for (int k = roomEntity.room.Row; k < maxRow; k++)
                        {
                            gameManager.playerShipEntity.gridMap.grid[j, k].room = null;
                        }
                    }
                }
            }
            // The highlight follows the mouse first; placement starts one frame later.
            StartCoroutine(AttachObjectToMouse(this.selectionHighlight));

            yield return null;

            StartRoomPlacement(roomDesign, this.selectionHighlight, true);
        }

        #endregion

        /// <summary>
        /// Disables or enables interaction and raycasts on the UI layer, and dims the inventory
        /// frame to half opacity while disabled.
        /// </summary>
        public void SetUILayerState(bool state)
        {
            uiLayer.GetComponent<CanvasGroup>().interactable = state;
            uiLayer.GetComponent<CanvasGroup>().blocksRaycasts = state;
            inventoryFrame.GetComponent<CanvasGroup>().alpha = state ? 1f : 0.5f;
        }

        /// <summary>
        /// Routes deselection on the selected object's ButtonData type. With nothing selected it
        /// restores the UI, hides the highlight and turns off the ship's click detector directly.
        /// The ship's inner layer is re-enabled in both cases.
        /// </summary>
        public void Deselect()
        {
            gameManager.playerShipEntity.SetInnerLayerState(true);
            if (selectedObject != null)
            {
                switch (selectedObject.GetComponent<ButtonData>().buttonType)
                {
                    case ButtonType.Room:
                        // A room goes back to its grid cell unless the purchase is being made with
                        // touch input.
                        DeselectRoom(!purchasingRoomWithTouchInput);
                        break;
                    case ButtonType.Character:
                        DeselectCrew(true);
                        break;
                    case ButtonType.Module:
                        DeselectModule(true);
                        break;
                    case ButtonType.Item:
                        DeselectItem(true);
                        break;
                }
            }
            else
            {
                SetUILayerState(true);
                if (selectionHighlight != null)
                {
                    selectionHighlight.SetActive(false);
                }
                gameManager.playerShipEntity.clickDetector.SetActive(false);
            }
        }

        /// <summary>
        /// Clears a room selection and optionally puts the room back at its stored Column and Row
        /// cell. this != null uses Unity's null check, which is false for a destroyed component, so
        /// a call on a destroyed manager does nothing. Any exception while moving the room is
        /// logged and reported to Crashlytics; the rest of the cleanup still runs.
        /// </summary>
        public void DeselectRoom(bool resetRoomPos = true)
        {
            if (this != null)
            {
                if (gameManager != null && gameManager.playerShipEntity != null)
                {
                    gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 1;
                    if (resetRoomPos)
                    {
                        if (selectedObject != null)
                        {
                            Room room = selectedObject.GetComponent<RoomEntity>().room;
                            try
                            {
                                SingletonManager<RoomManager>.Instance.MoveRoomToGrid(selectedObject, gameManager.playerShipEntity.gridMap.grid[room.Column, room.Row].gameObject, gameManager.playerShipEntity);
                            }
                            catch (Exception e)
                            {
                                Debug.LogError("DeselectRoom error. \n" + e.StackTrace);
                                Fabric.Crashlytics.Crashlytics.RecordCustomException("DeselectRoomError", "DeselectRoom error", e.StackTrace);
                            }
                        }

                    }

                    gameManager.playerShipEntity.clickDetector.SetActive(false);
                }

                if (selectedObject != null)
                {
                    // Notifications are re-checked before selectedObject is cleared, because the
                    // entity is only reachable through it.
                    selectedObject.GetComponent<RoomEntity>().CheckNotifications();
                    selectedObject = null;
                }
                SetUILayerState(true);
                if (selectionHighlight != null)
                {
                    selectionHighlight.SetActive(false);
                }
                HideSelectionMenu();

                // Removes any object still attached to the cursor from a drag.
                Destroy(mouseAttachment);
            }
        }

        /// <summary>
        /// Clears a crew selection: hides the border and speech bubble, and optionally returns the
        /// character to its position. The idle animation restarts only for characters assigned to a
        /// room (nonzero RoomId). selectedObject is cleared only when the ship entity exists.
        /// </summary>
        public void DeselectCrew(bool resetCrewPos = true)
        {
            if (this != null)
            {
                if (gameManager != null && gameManager.playerShipEntity != null)
                {
                    gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 1;
                    if (selectedObject != null)
                    {
                        CharacterEntity characterEntity = selectedObject.GetComponent<CharacterEntity>();
                        if (characterEntity != null)
                        {
                            characterEntity.SetBorderState(false);
                            characterEntity.HideBubbleAnimation();
                            if (resetCrewPos)
                            {
                                SingletonManager<CharacterManager>.Instance.ResetCrewPosition(characterEntity, gameManager.playerShipEntity);
                            }

                            if (characterEntity.Character != null && characterEntity.Character.RoomId != 0)
                            {
                                characterEntity.InitializeAnimation();
                            }
                        }
                        
                        selectedObject = null;
                    }

                    gameManager.playerShipEntity.clickDetector.SetActive(false);
                }
                SetUILayerState(true);
                if (selectionHighlight != null)
                {
                    selectionHighlight.SetActive(false);
                }
                HideSelectionMenu();

                Destroy(mouseAttachment);
            }
        }

        /// <summary>
        /// Clears a module selection by resetting its border to black and, when requested,
        /// reparenting it to its room's module container. The rest of the cleanup matches
        /// DeselectCrew.
        /// </summary>
        public void DeselectModule(bool resetModulePos = true)
        {
            if (this != null)
            {
                if (gameManager != null && gameManager.playerShipEntity != null)
                {
                    gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 1;
                    if (selectedObject != null)
                    {
                        ModuleEntity moduleEntity = selectedObject.GetComponent<ModuleEntity>();
                        if (moduleEntity != null)
                        {
                            moduleEntity.border.GetComponent<Image>().color = Color.black;
                            if (resetModulePos)
                            {
                                moduleEntity.transform.SetParent(moduleEntity.roomEntity.moduleContainer.transform);
                            }
                        }
                        
                        selectedObject = null;
                    }

                    gameManager.playerShipEntity.clickDetector.SetActive(false);
                }
                SetUILayerState(true);
                if (selectionHighlight != null)
                {
                    selectionHighlight.SetActive(false);
                }
                HideSelectionMenu();

                Destroy(mouseAttachment);
            }
        }
    }
}
