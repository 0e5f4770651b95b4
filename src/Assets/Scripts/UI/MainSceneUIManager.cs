/*
 * Handles crew and room actions on the main ship screen: dropping a dragged crew member onto a
 * room, donating crew, firing crew or storing it in the inventory list, sorting that list, and
 * upgrading crew and rooms. Most actions check local state first and show a popup on failure. They
 * then send a request through a manager singleton with a callback, and apply local changes such as
 * resource deductions and reparenting only when the callback reports no error. The upgrade methods
 * read the shared fields selectedObject, selectedCharacter and selectedRoom instead of taking
 * arguments, so the menu openers must set them first. Many paths end by moving entities under
 * inventoryCharacterList and calling SortCrewList, which rebuilds the inventory order.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Linq;

namespace PixelStarships
{
    public partial class MainSceneUIManager : TempSingleton<MainSceneUIManager>
    {



        /// <summary>
        /// CheckCrewPlacement waits until this is false before it reads where the crew landed, so
        /// whatever ends the drag must clear it or the coroutine never continues.
        /// </summary>
        public bool mouseAttached = false;


        /// <summary>
        /// Runs after a drag ends and tests the crew's position against each room. The first room
        /// that strictly contains the point is the target. A valid target results in a server move,
        /// a donation prompt or a capacity popup; anything else sends the crew back to its previous
        /// room or to the inventory. Every path finishes with the same four cleanup calls.
        /// </summary>
        public IEnumerator CheckCrewPlacement(GameObject crew)
        {
            // Stays null when the drop point lies inside no room, which sends control to the final
            // else branch.
            RoomEntity newRoom = null;

            yield return new WaitUntil(() => !mouseAttached);

            if (crew != null)
            {
                // The crew is placed under the room layer so that its anchoredPosition is read
                // there and then compared with each room's offsetMin and offsetMax.
                crew.transform.SetParent(gameManager.playerShipEntity.roomLayer.transform);
                crew.transform.localScale = Vector3.one;

                RectTransform crewRect = crew.GetComponent<RectTransform>();
                Vector3 crewPoint = new Vector3(crewRect.anchoredPosition.x, crewRect.anchoredPosition.y, 0);

                // The bounds checks are strict. For a room with offsetMin (0,0) and offsetMax
                // (100,50), a crew at (100,20) fails x < 100 and matches no room, so a point on an
                // edge is treated as outside.
                foreach (RoomEntity roomEntity in gameManager.playerShipEntity.roomEntities.ToArray())
                {
                    // Skips entries whose room data or GameObject is missing, so stale list
                    // entries cannot be chosen as a target.
                    if (roomEntity != null && roomEntity.room != null && roomEntity.gameObject != null)
                    {
                        RectTransform roomRect = roomEntity.GetComponent<RectTransform>();

                        if (crewPoint.x > roomRect.offsetMin.x)
                        {
                            if (crewPoint.x < roomRect.offsetMax.x)
                            {
                                if (crewPoint.y > roomRect.offsetMin.y)
                                {
                                    if (crewPoint.y < roomRect.offsetMax.y)
                                    {
                                        newRoom = roomEntity;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // The dragged object must carry a CharacterEntity; every branch below dereferences
                // it.
                var characterEntity = crew.GetComponent<CharacterEntity>();

                // A move is attempted only if a room was hit, it differs from the crew's current
                // room, it has more than one tile (Rows * Columns > 1, so a 1x1 room is refused)
                // and its status is not Inventory.
                if (newRoom != null && newRoom != characterEntity.CurrentRoom && newRoom.room.RoomDesign.Rows * newRoom.room.RoomDesign.Columns > 1 && newRoom.room.RoomStatus != RoomStatus.Inventory)
                {
                    // On failure CheckCrewValidPlacement has already shown its own popup, so the
                    // else branch below only puts the crew back.
                    if (CheckCrewValidPlacement(characterEntity, newRoom))
                    {
                        // A Council drop does not move the crew. It asks for confirmation,
                        // donation happens only through yesAction, and meanwhile the crew is
                        // returned to where it came from.
                        if (newRoom.room.RoomDesign.RoomType == RoomType.Council && !characterEntity.Character.IsDonated)
                        {
                            Action yesAction = () => DonateCrewToAlliance(characterEntity);
                            this.ShowOptionsPanel(localizationManager.GetLocalizedText("Expedition"), localizationManager.GetLocalizedText("Send this crew on an expedition? Other alliance members can use this crew for 24 hours."), yesAction);

                            // RoomId 0 marks a crew that is in no room, meaning it sits in the
                            // inventory list. Crew with a room go back through ResetCrewPosition;
                            // inventory crew are re-added to the list.
                            if (characterEntity.Character.RoomId != 0)
                                SingletonManager<CharacterManager>.Instance.ResetCrewPosition(characterEntity, gameManager.playerShipEntity);
                            else
                            {
                                characterEntity.transform.SetParent(inventoryCharacterList.transform, false);
                                characterEntity.container.GetComponent<EventTrigger>().enabled = true;

                                SortCrewList();
                            }
                        }
                        else if (characterEntity.Character.RoomId == 0 && gameManager.playerShipEntity.ship.TotalCrewInShip >= gameManager.playerShipEntity.ship.CrewCapacity)
                        {
                            // Reached only for crew coming from the inventory (RoomId 0) when
                            // TotalCrewInShip is already at or above CrewCapacity, for example 10
                            // of 10. Crew already in a room are not checked here.
                            characterEntity.transform.SetParent(inventoryCharacterList.transform, false);
                            characterEntity.container.GetComponent<EventTrigger>().enabled = true;

                            SortCrewList();

                            this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), localizationManager.GetLocalizedText("You don't have enough living space to accommodate this crew member. Build or Upgrade a bedroom to increase space."), true);
                        }
                        else
                        {
                            // The server request is sent, but the local move below happens at once
                            // without waiting. MoveCharacterToRoomComplete deals only with a
                            // reported error.
                            Action<ServerMessage> callback = (error) => this.MoveCharacterToRoomComplete(error, characterEntity, newRoom);
                            SingletonManager<CharacterManager>.Instance.MoveCharacterToRoom(characterEntity.Character.CharacterId, newRoom.room.RoomId, callback);

                            SingletonManager<SoundManager>.Instance.PlaySound(characterEntity.Character.CharacterDesign.ActionSoundFileId, characterEntity.transform.position);

                            // Applies the move locally right away, so the crew appears in the new
                            // room before the server answers.
                            SingletonManager<CharacterManager>.Instance.MoveCrewToRoom(characterEntity, newRoom, gameManager.playerShipEntity);

                            if (newRoom.room.RoomDesign.RoomType == RoomType.Laser)
                            {
                                SingletonManager<TutorialManager>.Instance.StepComplete(40);
                            }

                            // Runs the cleanup here and then uses yield break, so the identical
                            // cleanup at the end of the coroutine does not run a second time.
                            DeselectCrew();
                            ClearMouseAttachments();
                            UpdateAllResourcePanels();
                            AllowMainSceneUpdate();
                            yield break;
                        }
                    }
                    else
                    {
                        // Placement was refused by CheckCrewValidPlacement. The crew goes back to
                        // its room, or to the inventory list if it had none.
                        Debug.LogWarning("Test");
                        if (characterEntity.Character.RoomId != 0)
                        {
                            SingletonManager<CharacterManager>.Instance.ResetCrewPosition(characterEntity, gameManager.playerShipEntity);
                        }
                        else
                        {
                            characterEntity.transform.SetParent(inventoryCharacterList.transform, false);
                            characterEntity.container.GetComponent<EventTrigger>().enabled = true;

                            SortCrewList();
                        }
                    }
                }
                else
                {
                    // Covers a drop outside every room, onto the crew's own room, onto a
                    // single-tile room or onto a room with Inventory status.
                    if (characterEntity.Character.RoomId != 0)
                    {
                        SingletonManager<CharacterManager>.Instance.ResetCrewPosition(characterEntity, gameManager.playerShipEntity);
                    }
                    else
                    {
                        characterEntity.transform.SetParent(inventoryCharacterList.transform, false);
                        characterEntity.container.GetComponent<EventTrigger>().enabled = true;

                        SortCrewList();
                    }

                    //fire the crew
                    if (characterEntity.Character.CharacterDesignId > 6)
                    {
                        // The crew is already back in place at this point, so declining the prompt
                        // leaves it there. This branch also runs when the crew is dropped back
                        // onto its current room.
                        this.AskToFireCrew(characterEntity);
                    }
                }
            }

            // Runs even when crew is null, so selection and mouse attachments are always cleared
            // after a drag.
            DeselectCrew();
            ClearMouseAttachments();
            UpdateAllResourcePanels();
            AllowMainSceneUpdate();
        }

        /// <summary>
        /// Only the error case needs handling, because CheckCrewPlacement applied the move locally
        /// before the request finished. On error the popup's close action loads LoadingScene, which
        /// reloads the scene after the local and server state have diverged.
        /// </summary>
        public void MoveCharacterToRoomComplete(ServerMessage error, CharacterEntity characterEntity, RoomEntity roomEntity)
        {
            if (error != null)
            {
                DeselectCrew(true);
                ClearMouseAttachments();

                this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () => this.GoToScene("LoadingScene"));
            }
        }

        /// <summary>
        /// Applies the donation locally. DonateCharacter is called without a callback, so the local
        /// changes below take effect whatever the server's answer turns out to be.
        /// </summary>
        public void DonateCrewToAlliance(CharacterEntity donatedCrew)
        {
            SingletonManager<SoundManager>.Instance.PlaySound(donatedCrew.Character.CharacterDesign.ActionSoundFileId, donatedCrew.transform.position);

            SingletonManager<AllianceManager>.Instance.DonateCharacter(donatedCrew.Character.CharacterId);
            donatedCrew.GetComponent<CharacterEntity>().StopWander();

            // Only a crew that is in a room has a room list entry to remove. This branch expects
            // CurrentRoom to be set whenever RoomId is non-zero.
            if (donatedCrew.Character.RoomId != 0)
            {
                donatedCrew.Character.RoomId = 0;
                donatedCrew.CurrentRoom.friendlyCharactersInRoom.Remove(donatedCrew);
            }

            donatedCrew.CurrentRoom = null;
            donatedCrew.TargetRoom = null;

            // Moves the crew into the inventory list with scale reset, so the donated crew shows
            // there while its donation timer runs.
            donatedCrew.transform.SetParent(inventoryCharacterList.transform, false);
            donatedCrew.container.GetComponent<EventTrigger>().enabled = true;
            donatedCrew.transform.localScale = Vector3.one;

            donatedCrew.Character.DeploymentDate = sharedManager.CurrentTime();
            donatedCrew.StartDonationTimer();

            SortCrewList();
            UpdateStatusPanel();
            UpdateResourcePanel();
        }

        /// <summary>
        /// Returns false after showing a popup that explains the refusal. The capacity check uses
        /// Columns only: a room 2 rows by 3 columns already holding 3 friendly crew refuses a
        /// fourth, whatever its row count.
        /// </summary>
        public bool CheckCrewValidPlacement(CharacterEntity characterEntity, RoomEntity roomEntity)
        {
            if (roomEntity.friendlyCharactersInRoom.Count >= roomEntity.room.RoomDesign.Columns)
            {
                this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You can only put {0} characters in this room!"), roomEntity.room.RoomDesign.Columns), true);
                return false;
            }
            switch (roomEntity.room.RoomDesign.RoomType)
            {
                case RoomType.Council:
                    {
                        // Crew borrowed from another player cannot be passed on through the
                        // Council.
                        if (characterEntity.Character.IsDonated)
                        {
                            this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You can't donate this Crew as it belongs to another player."), true);
                            return false;
                        }
                        // With exactly one crew on the ship, that crew cannot be sent away, which
                        // keeps at least one aboard.
                        if (gameManager.playerShipEntity.ship.TotalCrewInShip == 1)
                        {
                            this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), localizationManager.GetLocalizedText("You need to keep at least one crew on your ship to keep it safe and running!"), true);
                            return false;
                        }
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Refuses crew owned by another ship. Otherwise it picks a refund from the numeric value
        /// of the design's Rarity: below 3 gives 100 Mineral, 3 to 5 gives 25 Starbux, and 6 or
        /// more gives 100 Starbux. For example, a rarity value of 4 offers 25 Starbux. Firing
        /// happens only if the player confirms the prompt.
        /// </summary>
        public void AskToFireCrew(CharacterEntity characterEntity)
        {
            if (characterEntity.Character.OwnerShipId != gameManager.playerShipEntity.ship.ShipId)
            {
                this.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You can't fire this crew as it belongs to another player."), true);
                return;
            }

            int refund = 100;
            var refundType = CurrencyType.Starbux;
            int crewCost = (int)characterEntity.Character.CharacterDesign.Rarity;

            if (crewCost < 3)
            {
                refundType = CurrencyType.Mineral;
            }
            else if (crewCost < 6)
            {
                refund = 25;
            }

            // The action is kept in optionsPanelYesAction and also handed to ShowOptionsPanel, so
            // confirming calls FireCrew with the refund computed here.
            this.optionsPanelYesAction = () => this.FireCrew(characterEntity, refund, refundType);

            var optionsPanelDescription = string.Format(localizationManager.GetLocalizedText("Would you like to fire \"{0}\" and get {1} {2} back?"), characterEntity.Character.CharacterName, refund, localizationManager.GetLocalizedText(refundType.ToString()));
            ShowOptionsPanel(localizationManager.GetLocalizedText("Fire Crew"), optionsPanelDescription, this.optionsPanelYesAction, 3f);
        }

        /// <summary>
        /// Pays the refund first. Mineral refunds are capped at MineralCapacity (950 held, capacity
        /// 1000 and refund 100 gives 1000), while Starbux refunds are added with no cap. It then
        /// deletes the character on the server, removes it from the ship lists and the global list,
        /// and destroys its GameObject.
        /// </summary>
        public void FireCrew(CharacterEntity characterEntity, int refund = 0, CurrencyType resourceType = CurrencyType.Mineral)
        {
            if (resourceType == CurrencyType.Starbux)
            {
                SingletonManager<UserManager>.Instance.user.Credits += refund;
            }
            else
            {
                gameManager.playerShipEntity.ship.TotalMinerals = Mathf.Min(gameManager.playerShipEntity.ship.TotalMinerals + refund, gameManager.playerShipEntity.ship.MineralCapacity);
            }

            SingletonManager<CharacterManager>.Instance.DeleteCharacter(characterEntity.Character.CharacterId);
            gameManager.playerShipEntity.ship.Characters.Remove(characterEntity.Character);
            gameManager.playerShipEntity.characterEntities.Remove(characterEntity);

            // Matches by CharacterId rather than by reference and removes only the first match.
            // Looping over a copy lets Remove run during the loop.
            foreach (Character character in SingletonManager<CharacterManager>.Instance.allCharacters.ToArray())
            {
                if (character.CharacterId == characterEntity.Character.CharacterId)
                {
                    SingletonManager<CharacterManager>.Instance.allCharacters.Remove(character);
                    break;
                }
            }

            Destroy(characterEntity.gameObject);
            UpdateAllResourcePanels();
            selectionBlocker.SetActive(false);
        }

        /// <summary>
        /// Acts on selectedObject, which must be a crew. It refuses crew owned by another player
        /// and refuses to remove the ship's last crew. Otherwise it shows a wait panel and asks the
        /// server to move the crew to room 0, which is the inventory. Local changes wait for
        /// MoveCharacterComplete.
        /// </summary>
        public void StoreCharacterToInventory()
        {
            var characterEntity = selectedObject.GetComponent<CharacterEntity>();

            if (characterEntity.Character.OwnerShipId != gameManager.playerShipEntity.ship.ShipId)
            {
                this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), localizationManager.GetLocalizedText("You can't remove this crew as it belongs to another player."), true);
                return;
            }

            if (gameManager.playerShipEntity.ship.TotalCrewInShip == 1)
            {
                this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), localizationManager.GetLocalizedText("You need to keep at least one crew on your ship to keep it safe and running!"), true);
                return;
            }

            this.ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));

            Action<ServerMessage> callback = (error) => this.MoveCharacterComplete(error, characterEntity);
            SingletonManager<CharacterManager>.Instance.MoveCharacterToRoom(characterEntity.Character.CharacterId, 0, callback);
        }

        public void MoveCharacterComplete(ServerMessage error, CharacterEntity characterEntity)
        {
            // The wait panel is closed before checking the result, so it never stays open on
            // either outcome.
            this.CloseWaitPanel();

            if (error == null)
            {
                SingletonManager<SoundManager>.Instance.PlaySound("Rooms_removed.wav");

                characterEntity.StopWander();
                // StoreCharacter updates the data before the animation starts. The entity is
                // placed under the inventory list only when the tween finishes, in
                // AnimateCrewComplete.
                SingletonManager<CharacterManager>.Instance.StoreCharacter(characterEntity, gameManager.playerShipEntity.ship);
                StartCoroutine(AnimateCrewToInventory(characterInventoryIcon, characterEntity, 1f, 0.1f, 1.5f));

                UpdateStatusPanel();
                UpdateResourcePanel();
            }
            else
            {
                this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true);
            }
        }

        /// <summary>
        /// Moves the crew onto the UI canvas at an on-screen position found by subtracting the
        /// focus camera position, with local z forced to 0. After one frame it starts a scale tween
        /// and a move tween of equal duration toward the centre of target. Only the move tween has
        /// an oncomplete, which calls AnimateCrewComplete on this manager's GameObject with the
        /// entity as parameter.
        /// </summary>
        public IEnumerator AnimateCrewToInventory(GameObject target, CharacterEntity characterEntity, float time, float minScale, float maxScale)
        {
            Vector3 startPosition = characterEntity.transform.position - gameManager.focusCamera.transform.position;

            characterEntity.transform.SetParent(gameManager.uiCanvas.transform, true);
            characterEntity.transform.localScale = Vector3.one;
            characterEntity.transform.position = startPosition;
            characterEntity.transform.localPosition = new Vector3(characterEntity.transform.localPosition.x, characterEntity.transform.localPosition.y, 0);

            DeselectCrew();

            // Waits one frame after reparenting before starting the tweens.
            yield return null;

            iTween.ScaleTo(characterEntity.gameObject, iTween.Hash(
              "scale", new Vector3(minScale, minScale, 1f),
              "easeType", "easeInOutBack",
              "time", time
            ));

            iTween.MoveTo(characterEntity.gameObject, iTween.Hash(
              "position", target.transform.TransformPoint(target.GetComponent<RectTransform>().rect.center),
              "time", time,
              "easeType", "easeInOutCirc",
              "oncomplete", "AnimateCrewComplete",
              "oncompleteparams", characterEntity,
              "oncompletetarget", gameObject
            ));
        }

        /// <summary>
        /// iTween calls this by the name given in the oncomplete string, so renaming it without
        /// changing that string stops crew from reaching the inventory list.
        /// </summary>
        public void AnimateCrewComplete(CharacterEntity characterEntity)
        {
            characterEntity.transform.SetParent(inventoryCharacterList.transform, false);
            characterEntity.transform.localScale = Vector3.one;

            SortCrewList();
            UpdateInventories();
        }

        /// <summary>
        /// The increment moves to the next SortType, and the enum name doubles as the localization
        /// key for the label. Nothing here wraps CurrentSort back to the first value.
        /// </summary>
        public void NextSortCrew()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            CurrentSort++;
            characterSortText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CurrentSort.ToString());
            SortCrewList();
        }

        /// <summary>
        /// Collects crew that are in no room and owned by this ship, so borrowed crew are left out.
        /// It detaches each to CharacterManager's transform, sorts the list ascending by the
        /// current key, then re-adds them to inventoryCharacterList in that order. The child order
        /// then matches the sorted order: levels 5, 2 and 9 end up as 2, 5, 9.
        /// </summary>
        public void SortCrewList()
        {
            var unassignedList = new List<CharacterEntity>();

            foreach (CharacterEntity characterEntity in gameManager.playerShipEntity.characterEntities.ToArray())
            {
                if (characterEntity.Character.RoomId == 0 && characterEntity.Character.OwnerShipId == gameManager.playerShipEntity.ship.ShipId)
                {
                    unassignedList.Add(characterEntity);

                    characterEntity.transform.SetParent(SingletonManager<CharacterManager>.Instance.transform, false);
                }
            }

            // Lists of zero or one entry skip sorting. List.Sort is not stable, so crew with equal
            // values may change places between calls.
            if (unassignedList.Count > 1)
            {
                switch (CurrentSort)
                {
                    case SortType.LVL:
                        unassignedList.Sort((x, y) => x.Character.Level.CompareTo(y.Character.Level));
                        Debug.LogWarning("Sorting by LVL");
                        break;
                    case SortType.HP:
                        unassignedList.Sort((x, y) => x.Character.currentStats.HP.CompareTo(y.Character.currentStats.HP));
                        break;
                    case SortType.ATK:
                        unassignedList.Sort((x, y) => x.Character.currentStats.ATK.CompareTo(y.Character.currentStats.ATK));
                        break;
                    case SortType.RPR:
                        unassignedList.Sort((x, y) => x.Character.currentStats.RPR.CompareTo(y.Character.currentStats.RPR));
                        break;
                    case SortType.ABL:
                        unassignedList.Sort((x, y) => x.Character.currentStats.ABL.CompareTo(y.Character.currentStats.ABL));
                        break;
                    case SortType.STA:
                        unassignedList.Sort((x, y) => x.Character.currentStats.STA.CompareTo(y.Character.currentStats.STA));
                        break;
                    case SortType.PLT:
                        unassignedList.Sort((x, y) => x.Character.currentStats.PLT.CompareTo(y.Character.currentStats.PLT));
                        break;
                    case SortType.SHL:
                        unassignedList.Sort((x, y) => x.Character.currentStats.SHL.CompareTo(y.Character.currentStats.SHL));
                        break;
                    case SortType.ENG:
                        unassignedList.Sort((x, y) => x.Character.currentStats.ENG.CompareTo(y.Character.currentStats.ENG));
                        break;
                    case SortType.WPN:
                        unassignedList.Sort((x, y) => x.Character.currentStats.WPN.CompareTo(y.Character.currentStats.WPN));
                        break;
                }
            }

            // Appending each entity to the end of inventoryCharacterList places them in sorted
            // order, because all were detached above.
            foreach (CharacterEntity characterEntity in unassignedList)
            {
                var crew = characterEntity.gameObject;
                crew.transform.SetParent(inventoryCharacterList.transform, false);

                characterEntity.sortType = CurrentSort;
                characterEntity.SwitchFacing(false);
                characterEntity.UpdateUI();
            }
        }

        /// <summary>
        /// Opens the crew profile menu from a prefab loaded from Resources under menuPanel.
        /// selectedCharacter is taken from selectedObject before DeselectCrew runs, and
        /// UpgradeCharacter later reads it.
        /// </summary>
        public void OpenCharacterProfileMenu()
        {
            MainSceneController.subMenuOpened = true;
            var menuGO = Instantiate(Resources.Load("MenuPrefabs/CharacterMenuPanel"), menuPanel.transform) as GameObject;

            menuGO.SetActive(true);

            selectedCharacter = selectedObject.GetComponent<CharacterEntity>();

            menuGO.GetComponent<CharacterMenuPanel>().selectedCrew = selectedObject;
            menuGO.GetComponent<CharacterMenuPanel>().OpenMenu();
            DeselectCrew(true);
        }

        /// <summary>
        /// Same steps as OpenCharacterProfileMenu, but with the gym prefab. It also sets
        /// selectedCharacter before deselecting.
        /// </summary>
        public void OpenGymMenu()
        {
            MainSceneController.subMenuOpened = true;
            var menuGO = Instantiate(Resources.Load("MenuPrefabs/GymMenuPanel"), menuPanel.transform) as GameObject;

            menuGO.SetActive(true);

            selectedCharacter = selectedObject.GetComponent<CharacterEntity>();

            menuGO.GetComponent<GymMenuPanel>().selectedCrew = selectedObject;
            menuGO.GetComponent<GymMenuPanel>().OpenMenu();
            DeselectCrew(true);
        }

        /// <summary>
        /// Gets the gas cost by using selectedCharacter's Level as an index into the enum values,
        /// which Enum.GetValues returns in value order; legendary crew use their own table. A
        /// CrewLevelUpCost research lowers it by Argument percent: 1000 with Argument 20 gives 800.
        /// Station logins pay in supplies from Credits. Otherwise a shortfall offers to buy the
        /// missing gas, for example 300 when 800 is needed and 500 is held.
        /// </summary>
        public void UpgradeCharacter(Action closeAction)
        {
            // Level must be a valid index into the chosen enum table.
            var gasCost = selectedCharacter.Character.CharacterDesign.Rarity != Rarity.Legendary ? (int)((CharacterLevelUpGasCost[])Enum.GetValues(typeof(CharacterLevelUpGasCost)))[selectedCharacter.Character.Level] : (int)((LegendaryCharacterLevelUpGasCost[])Enum.GetValues(typeof(LegendaryCharacterLevelUpGasCost)))[selectedCharacter.Character.Level];

            var highestResearch = SingletonManager<ResearchManager>.Instance.GetHighestCompletedResearchOfType(ResearchDesignType.CrewLevelUpCost);
            if (highestResearch != null)
            {
                // The multiplication and division are integer operations done before the cast, so
                // the result is already truncated when Math.Floor sees it.
                gasCost = (int)Math.Floor((double)(gasCost * (100 - highestResearch.ResearchDesign.Argument) / 100));
            }

            if (UserManager.stationLogin)
            {
                // With a station login the gas cost is converted to a supply cost, and the checks
                // below compare it with Credits instead of gas.
                gasCost = Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost(gasCost);
            }

            if (!UserManager.stationLogin && gasCost > gameManager.playerShipEntity.ship.TotalGas)
            {
                int leftoverCost = gasCost - gameManager.playerShipEntity.ship.TotalGas;
                int starbuxCost = sharedManager.GetStarbuxRequiredToPurchaseResources(leftoverCost);
                // The lambda reads TotalGas only when it is invoked, after the conversion, so the
                // cost deducted later is whatever gas is held at that moment.
                Action<ServerMessage> successAction = (error) => this.StartCharacterUpgrade(closeAction, gameManager.playerShipEntity.ship.TotalGas, error);
                var optionsPanelDescription = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, localizationManager.GetLocalizedText("Gas"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));
                ShowOptionsPanel(localizationManager.GetLocalizedText("Not enough resources"), optionsPanelDescription, () => ConvertStarbuxToResource(gameManager.playerShipEntity.ship.GasItem, leftoverCost, starbuxCost, successAction));
            }
            else if (UserManager.stationLogin && gasCost > SingletonManager<UserManager>.Instance.user.Credits)
            {
                this.ShowPopupPanel(localizationManager.GetLocalizedText("Not enough resources"), localizationManager.GetLocalizedText("You don't have enough Supplies to make this purchase."), true);
            }
            else
            {
                // Reports tutorial step 21 only when the upgrade starts directly, not after a
                // purchase through ConvertStarbuxToResource.
                StartCharacterUpgrade(closeAction, gasCost);
                SingletonManager<TutorialManager>.Instance.StepComplete(21);
            }

        }

        /// <summary>
        /// Here error comes from an earlier resource conversion. If it is null the upgrade request
        /// is sent and gasCost is passed on to CharacterUpgradeComplete.
        /// </summary>
        public void StartCharacterUpgrade(Action closeAction, int gasCost = 0, ServerMessage error = null)
        {
            if (error == null)
            {
                SingletonManager<CharacterManager>.Instance.UpgradeCharacter(selectedCharacter, (serverError) => CharacterUpgradeComplete(serverError, gasCost, closeAction));
            }
            else
            {
                this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, closeAction);
            }
        }

        /// <summary>
        /// Resources are deducted only after the server confirms: Credits for station logins,
        /// TotalGas otherwise. On error nothing is deducted and endAction runs when the popup
        /// closes.
        /// </summary>
        public void CharacterUpgradeComplete(ServerMessage error, int gasCost, Action endAction)
        {
            if (error == null)
            {
                if (UserManager.stationLogin)
                    SingletonManager<UserManager>.Instance.user.Credits -= gasCost;
                else
                    gameManager.playerShipEntity.ship.TotalGas -= gasCost;
                selectedCharacter.SetLevelUpIconState(false);
                PlayCharacterLevelUpAnimation(selectedCharacter);
                UpdateResourcePanel();

                endAction();
                selectionBlocker.SetActive(false);
            }
            else
            {
                this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, endAction);
            }
        }

        /// <summary>
        /// Zooms the camera onto the crew only outside the tutorial. The level-up effect, bounce
        /// and sound always play.
        /// </summary>
        public void PlayCharacterLevelUpAnimation(CharacterEntity characterEntity)
        {
            if (!TutorialManager.tutorialing)
            {
                gameManager.SetFocusTarget(characterEntity.gameObject, false, 2f, 0f, "linear", false);

                // iTween sends SetCurrentScale and RefocusOnShip by name to gameManager's
                // GameObject, so those methods must exist there under those names.
                iTween.ValueTo(gameManager.gameObject, iTween.Hash(
                    "from", gameManager.currentScale,
                    "to", gameManager.zoomMin,
                    "time", 1f,
                    "onupdate", "SetCurrentScale",
                    "onupdatetarget", gameManager.gameObject,
                    "oncomplete", "RefocusOnShip",
                    "oncompletetarget", gameManager.gameObject
                ));
            }

            characterEntity.RunLevelUpEffect();
            characterEntity.PlayBounceAnimation();
            SingletonManager<SoundManager>.Instance.PlaySound("levelUp.wav", characterEntity.gameObject.transform.position);
        }

        /// <summary>
        /// Unlike the crew menus, this one checks subMenuOpened first, so a second room menu cannot
        /// open on top of an open one.
        /// </summary>
        public void OpenRoomProfileMenu()
        {
            if (!MainSceneController.subMenuOpened)
            {
                MainSceneController.subMenuOpened = true;
                var menuGO = Instantiate(Resources.Load("MenuPrefabs/RoomMenuPanel"), menuPanel.transform) as GameObject;

                menuGO.SetActive(true);

                selectedRoom = selectedObject.GetComponent<RoomEntity>();

                menuGO.GetComponent<RoomMenuPanel>().selectedRoom = selectedObject;
                menuGO.GetComponent<RoomMenuPanel>().OpenMenu();
                DeselectRoom(true);
            }
        }

        /// <summary>
        /// Does nothing beyond the click sound when the room has no upgraded design. Station logins
        /// pay one supply cost, converted from the first positive cost among mineral, gas and
        /// starbux in that order. Other logins check minerals, then gas, then starbux, and only the
        /// first shortfall found is offered for purchase.
        /// </summary>
        public void UpgradeRoom(Action closeAction)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            RoomDesign upgradedRoomDesign = selectedRoom.room.RoomDesign.UpgradedRoomDesign;

            if (upgradedRoomDesign != null)
            {
                SingletonManager<TutorialManager>.Instance.StepComplete(28);

                if (UserManager.stationLogin)
                {
                    // Stays 0 when all three costs are zero, which lets the upgrade start without
                    // spending supplies.
                    int supplyCost = 0;

                    if (upgradedRoomDesign.MineralCost > 0)
                    {
                        supplyCost = Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost(upgradedRoomDesign.MineralCost);
                    }
                    else if (upgradedRoomDesign.GasCost > 0)
                    {
                        supplyCost = Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost(upgradedRoomDesign.GasCost);
                    }
                    else if (upgradedRoomDesign.StarbuxCost > 0)
                    {
                        supplyCost = Singleton<SharedManager>.Instance.ConvertStarbuxToSupplyCost(upgradedRoomDesign.StarbuxCost);
                    }

                    if (supplyCost > SingletonManager<UserManager>.Instance.user.Credits)
                    {
                        this.ShowPopupPanel(localizationManager.GetLocalizedText("Not enough resources"), localizationManager.GetLocalizedText("You don't have enough Supplies to make this purchase."), true);
                    }
                    else
                    {
                        StartRoomUpgradeWithSupply(closeAction, supplyCost);
                    }
                }
                else if (upgradedRoomDesign.MineralCost > gameManager.playerShipEntity.ship.TotalMinerals)
                {
                    int leftoverCost = upgradedRoomDesign.MineralCost - gameManager.playerShipEntity.ship.TotalMinerals;
                    int starbuxCost = sharedManager.GetStarbuxRequiredToPurchaseResources(leftoverCost);
                    // After the purchase succeeds, the mineral cost passed on is the TotalMinerals
                    // held at that time, and gas and starbux are passed as 0. Any gas or starbux
                    // cost of the design is not charged on this path.
                    Action<ServerMessage> successAction = (error) => this.StartRoomUpgrade(closeAction, gameManager.playerShipEntity.ship.TotalMinerals, 0, 0, error);
                    var optionsPanelDescription = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, localizationManager.GetLocalizedText("Minerals"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));
                    ShowOptionsPanel(localizationManager.GetLocalizedText("Not enough resources"), optionsPanelDescription, () => ConvertStarbuxToResource(gameManager.playerShipEntity.ship.MineralItem, leftoverCost, starbuxCost, successAction));
                }
                else if (upgradedRoomDesign.GasCost > gameManager.playerShipEntity.ship.TotalGas)
                {
                    int leftoverCost = upgradedRoomDesign.GasCost - gameManager.playerShipEntity.ship.TotalGas;
                    int starbuxCost = sharedManager.GetStarbuxRequiredToPurchaseResources(leftoverCost);
                    // Mirrors the mineral path: TotalGas read after the purchase becomes the gas
                    // cost, and the other costs are 0.
                    Action<ServerMessage> successAction = (error) => this.StartRoomUpgrade(closeAction, 0, gameManager.playerShipEntity.ship.TotalGas, 0, error);
                    var optionsPanelDescription = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, localizationManager.GetLocalizedText("Gas"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));
                    ShowOptionsPanel(localizationManager.GetLocalizedText("Not enough resources"), optionsPanelDescription, () => ConvertStarbuxToResource(gameManager.playerShipEntity.ship.GasItem, leftoverCost, starbuxCost, successAction));
                }
                else if (upgradedRoomDesign.StarbuxCost > SingletonManager<UserManager>.Instance.user.Credits)
                {
                    ShowInsufficientStarbuxDialogue(upgradedRoomDesign.StarbuxCost);
                }
                else
                {
                    StartRoomUpgrade(closeAction, upgradedRoomDesign.MineralCost, upgradedRoomDesign.GasCost, upgradedRoomDesign.StarbuxCost);
                }
            }
        }

        /// <summary>
        /// Supplies are taken from Credits before the request. StartRoomUpgrade then gets zero
        /// costs, so RoomUpgradeComplete deducts nothing more.
        /// </summary>
        public void StartRoomUpgradeWithSupply(Action closeAction, int supplyCost)
        {
            SingletonManager<UserManager>.Instance.user.Credits -= supplyCost;
            StartRoomUpgrade(closeAction);
        }

        /// <summary>
        /// closeAction runs first on both paths. On success the room's resources are collected and
        /// the upgrade request sent, and the costs are kept for the callback. An error here comes
        /// from a resource conversion and reloads LoadingScene once the popup closes.
        /// </summary>
        public void StartRoomUpgrade(Action closeAction, int mineralCost = 0, int gasCost = 0, int starbuxCost = 0, ServerMessage error = null)
        {
            closeAction();
            if (error == null)
            {
                ShowWaitPanel(localizationManager.GetLocalizedText("Please wait..."));

                selectedRoom.CollectResources(false, false);
                UpdateResourcePanel();

                Action<ServerMessage> callback = (error2) => RoomUpgradeComplete(error2, mineralCost, gasCost, starbuxCost);
                SingletonManager<RoomManager>.Instance.UpgradeRoom(selectedRoom.room.RoomId, selectedRoom.room.RoomDesign.UpgradedRoomDesign.RoomDesignId, callback);
            }
            else
            {
                this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () =>
                GoToScene("LoadingScene"));
            }
        }

        /// <summary>
        /// Deducts the costs captured in StartRoomUpgrade only when the server reports success. It
        /// marks the room Upgrading, swaps it to its upgraded design through ReplaceRoom, then
        /// sends a simulated pointer click for the room through RoomInputEvent.
        /// </summary>
        public void RoomUpgradeComplete(ServerMessage error, int mineralCost = 0, int gasCost = 0, int starbuxCost = 0)
        {
            CloseWaitPanel();

            if (error == null)
            {
                // The sound plays at selectedRoom's position before ReplaceRoom runs on that same
                // entity.
                SingletonManager<SoundManager>.Instance.PlaySound("constructionComplete.wav", selectedRoom.transform.position);

                gameManager.playerShipEntity.ship.TotalMinerals -= mineralCost;
                gameManager.playerShipEntity.ship.TotalGas -= gasCost;
                SingletonManager<UserManager>.Instance.user.Credits -= starbuxCost;
                selectedRoom.room.RoomStatus = RoomStatus.Upgrading;
                SingletonManager<RoomManager>.Instance.ReplaceRoom(gameManager.playerShipEntity.ship, selectedRoom, selectedRoom.room.RoomDesign.UpgradedRoomDesign, true);

                this.RoomInputEvent(selectedRoom.gameObject, EventTriggerType.PointerClick, null);

                selectionBlocker.SetActive(false);
                selectedRoom.CreateBuildSmokeParticles();
                UpdateResourcePanel();
            }
            else
            {
                this.ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true);
            }
        }
    }
}
