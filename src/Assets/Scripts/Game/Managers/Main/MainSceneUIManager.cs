/*
 * Routes pointer events from rooms and crew in the main scene and opens the selection menus that
 * follow. Items still in the inventory (a room with no placed room data, or a character with
 * RoomId 0) start as scroll gestures, which are forwarded to the inventory ScrollRect until the
 * pointer moves more than 30 units vertically; after that the item is lifted out and dragged.
 * Items already on the ship are selected with a click, and a BeginDrag on the selected item picks
 * it up. Both paths share the fields beginDrag, initDragPos, selectedObject, selectionHighlight
 * and mouseAttachment, and they handle a selected or dragged object the same way: a fresh
 * MouseAttachment instance is created under selectionHighlight and the object is reparented under
 * it, centred. The selection menus take their position and final size from selectionHighlight, so
 * the highlight must be placed and sized before a menu is shown.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PixelStarships
{
    public partial class MainSceneUIManager : TempSingleton<MainSceneUIManager>
    {
        #region RoomEvents

        /// <summary>
        /// Takes the room object, the event type and its pointer data. Hover events, and every
        /// event while a submenu is open, fall through empty branches and do nothing. Otherwise a
        /// room with no placed room data is handled as an inventory item, and a placed room as a
        /// selectable ship room.
        /// </summary>
        public void RoomInputEvent(GameObject room, EventTriggerType type, PointerEventData data)
        {
            if (type == EventTriggerType.PointerEnter || type == EventTriggerType.PointerExit)
            {
            }
            else if (MainSceneController.subMenuOpened)
            {
            }
            else
            {
                // A null roomEntity.room marks an inventory room, which is why that branch reads
                // its size from inventoryRoomDesign instead of room.RoomDesign.
                RoomEntity roomEntity = room.GetComponent<RoomEntity>();

                if (roomEntity.room == null)
                {
                    // The start point comes from the mouse if one is present, otherwise from the
                    // first touch. beginDrag is set only here, so Drag and EndDrag events from a
                    // gesture that did not begin on this item are ignored. Forwarding OnBeginDrag
                    // lets the list start scrolling as usual.
                    if (type == EventTriggerType.BeginDrag)
                    {
                        initDragPos = Input.mousePresent ? Input.mousePosition : (Vector3)Input.GetTouch(0).position;
                        beginDrag = true;
                        inventoryRoomScroller.GetComponent<ScrollRect>().SendMessage("OnBeginDrag", data);
                    }
                    else if (beginDrag)
                    {
                        if (type == EventTriggerType.Drag)
                        {
                            Vector3 currentPos = Input.mousePresent ? Input.mousePosition : (Vector3)Input.GetTouch(0).position;

                            // Only vertical travel counts. For example, with a start y of 100 and
                            // a current y of 135 the delta is 35, which is over 30, so the room is
                            // lifted out. At y 120 the delta is 20, and the event goes to the
                            // scroller as OnDrag instead.
                            var deltaPos = Mathf.Abs(currentPos.y - initDragPos.y);

                            if (deltaPos > 30f)
                            {
                                // Clearing the flag first means later Drag events in the same
                                // gesture cannot reach this branch again and create a second
                                // attachment.
                                beginDrag = false;

                                SoundManager.Instance.PlaySound("RoomSelection.wav", room.transform.position);
                                HideInventory();
                                selectedObject = room;
                                // Dims the ship's inner layer to half alpha and turns on the
                                // ship's click detector for as long as the object stays selected.
                                gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 0.5f;

                                SetUILayerState(false);
                                gameManager.playerShipEntity.clickDetector.SetActive(true);

                                selectionHighlight.SetActive(true);
                                // Makes the highlight 4 units wider and taller than the room,
                                // leaving a 2-unit border on each side. A 100 by 50 room, for
                                // example, gets a 104 by 54 highlight. The fade fields are all set
                                // before Initialize is called.
                                selectionHighlight.GetComponent<RectTransform>().sizeDelta = new Vector2(room.GetComponent<RectTransform>().sizeDelta.x + 4, room.GetComponent<RectTransform>().sizeDelta.y + 4);
                                selectionHighlight.GetComponent<FadeAnimator>().minFade = 0.2f;
                                selectionHighlight.GetComponent<FadeAnimator>().animTime = 0.5f;
                                selectionHighlight.GetComponent<FadeAnimator>().b = 255.0f;
                                selectionHighlight.GetComponent<FadeAnimator>().g = 255.0f;
                                selectionHighlight.GetComponent<FadeAnimator>().r = 255.0f;
                                selectionHighlight.GetComponent<FadeAnimator>().Initialize();

                                // Places the highlight at the pointer, converted into the space of
                                // the first zoom canvas, so the lifted room appears under the
                                // finger or cursor.
                                selectionHighlight.transform.position = sharedManager.ConvertScreenToCanvasPosition(currentPos, gameManager.zoomCanvas[0]);

                                // Each selection gets a new attachment instance under the
                                // highlight. SetAsLastSibling puts it after the highlight's other
                                // children.
                                mouseAttachment = Instantiate(mouseAttachPrefab, selectionHighlight.transform);
                                mouseAttachment.transform.localScale = Vector3.one;
                                mouseAttachment.transform.localPosition = Vector3.zero;
                                mouseAttachment.transform.SetAsLastSibling();
                                mouseAttachment.name = "MouseAttachment";

                                // Passing false to SetParent keeps the room's local values rather
                                // than its world position, and zeroing the local position centres
                                // the room on the attachment.
                                room.transform.SetParent(mouseAttachment.transform, false);
                                room.transform.localPosition = Vector3.zero;

                                // Only designs larger than one cell (rows times columns over 1)
                                // have their doors and frame moved onto the room. The doors are
                                // placed from the bottom-left corner of the rect (xMin, yMin) plus
                                // the back and front offsets held by RoomManager. A 1 by 1 room
                                // skips this step.
                                if (roomEntity.inventoryRoomDesign.Rows * roomEntity.inventoryRoomDesign.Columns > 1)
                                {
                                    roomEntity.door[0].transform.SetParent(room.transform, false);
                                    roomEntity.door[0].transform.localPosition = new Vector3(room.GetComponent<RectTransform>().rect.xMin + SingletonManager<RoomManager>.Instance.doorBackOffsetX, room.GetComponent<RectTransform>().rect.yMin + SingletonManager<RoomManager>.Instance.doorBackOffsetY, 0);

                                    roomEntity.door[1].transform.SetParent(room.transform, false);
                                    roomEntity.door[1].transform.localPosition = new Vector3(room.GetComponent<RectTransform>().rect.xMin + SingletonManager<RoomManager>.Instance.doorFrontOffsetX, room.GetComponent<RectTransform>().rect.yMin + SingletonManager<RoomManager>.Instance.doorFrontOffsetY, 0);

                                    roomEntity.frame.transform.SetParent(room.transform, false);
                                    roomEntity.frame.transform.localPosition = Vector3.zero;
                                }

                                // Turning off the room's own EventTrigger stops it from receiving
                                // pointer events while DraggingRoom moves it. The second argument
                                // is false here and true when an already placed room is dragged.
                                room.GetComponent<EventTrigger>().enabled = false;
                                StartCoroutine(DraggingRoom(room, false));

                                // Ends the list's scroll gesture, because from here on the pointer
                                // moves the room instead of the list.
                                inventoryRoomScroller.GetComponent<ScrollRect>().SendMessage("OnEndDrag", data);
                            }
                            else
                            {
                                inventoryRoomScroller.GetComponent<ScrollRect>().SendMessage("OnDrag", data);
                            }
                        }

                        else if (type == EventTriggerType.EndDrag)
                        {
                            // A gesture that ended without passing the threshold was only a
                            // scroll: the scroller finishes it and the flag is reset.
                            inventoryRoomScroller.GetComponent<ScrollRect>().SendMessage("OnEndDrag", data);
                            beginDrag = false;
                        }
                    }
                }
                else
                {
                    if (selectedObject != null)
                    {
                        // When this room is already selected, BeginDrag picks it up and any other
                        // event except EndDrag clears the selection, so a second click on the
                        // selected room deselects it. EndDrag is ignored here.
                        if (selectedObject == room)
                        {
                            if (type == EventTriggerType.BeginDrag)
                            {
                                SoundManager.Instance.PlaySound("RoomSelection.wav", room.transform.position);
                                HideSelectionMenu();
                                room.GetComponent<EventTrigger>().enabled = false;
                                StartCoroutine(DraggingRoom(room, true));

                            }
                            else if (type != EventTriggerType.EndDrag)
                            {
                                Deselect();
                            }


                        }
                        else
                        {
                            // When a different object is selected, that selection is cleared and
                            // the same event is handled again for this room. For example, a click
                            // on room B while room A is selected deselects A and then goes on to
                            // select B.
                            Deselect();
                            RoomInputEvent(room, type, data);
                        }
                    }

                    else if (type == EventTriggerType.PointerClick)
                    {
                        // A click selects only a room that is not marked fake, and only while the
                        // viewport's CanvasGroup is interactable.
                        if (!roomEntity.room.fake && gameManager.viewPort.GetComponent<CanvasGroup>().interactable == true)
                        {
                            SoundManager.Instance.PlaySound("RoomSelection.wav", room.transform.position);
                            // Stops the room's resource generation and destroys its resource
                            // object. Clearing the highlight's children removes anything left
                            // under it from an earlier selection, such as an old attachment.
                            roomEntity.StopResourceGeneration();
                            Destroy(roomEntity.resourceObject);
                            sharedManager.DestroyAllChildObjects(selectionHighlight.transform);
                            selectedObject = room;
                            gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 0.5f;

                            SetUILayerState(false);
                            gameManager.playerShipEntity.clickDetector.SetActive(true);

                            selectionHighlight.SetActive(true);
                            selectionHighlight.GetComponent<RectTransform>().sizeDelta = new Vector2(room.GetComponent<RectTransform>().sizeDelta.x + 4, room.GetComponent<RectTransform>().sizeDelta.y + 4);
                            selectionHighlight.GetComponent<FadeAnimator>().minFade = 0.2f;
                            selectionHighlight.GetComponent<FadeAnimator>().animTime = 0.5f;
                            selectionHighlight.GetComponent<FadeAnimator>().b = 255.0f;
                            selectionHighlight.GetComponent<FadeAnimator>().g = 255.0f;
                            selectionHighlight.GetComponent<FadeAnimator>().r = 255.0f;
                            selectionHighlight.GetComponent<FadeAnimator>().Initialize();

                            // The highlight is first put under the ship's room layer so its local
                            // position is in the same space as the room's. Its centre is the
                            // room's local position plus the centre of the room's rect. For
                            // example, a room at (200, 80) with a rect centre of (50, 25) puts the
                            // highlight at (250, 105).
                            selectionHighlight.transform.SetParent(gameManager.playerShipEntity.roomLayer.transform);
                            selectionHighlight.transform.localScale = Vector3.one;
                            selectionHighlight.transform.localPosition = new Vector3(room.transform.localPosition.x + room.GetComponent<RectTransform>().rect.center.x, room.transform.localPosition.y + room.GetComponent<RectTransform>().rect.center.y, 0);

                            mouseAttachment = Instantiate(mouseAttachPrefab, selectionHighlight.transform);
                            mouseAttachment.transform.localScale = Vector3.one;
                            mouseAttachment.transform.localPosition = Vector3.zero;
                            mouseAttachment.transform.SetAsLastSibling();
                            mouseAttachment.name = "MouseAttachment";

                            // Not every room has an AnimationObject, so its animation is stopped
                            // only when one is present.
                            if (room.GetComponent<AnimationObject>())
                            {
                                room.GetComponent<AnimationObject>().StopAnimation();
                            }

                            // Same door and frame placement as for inventory rooms, but here the
                            // size comes from the placed room's design.
                            if (roomEntity.room.RoomDesign.Rows * roomEntity.room.RoomDesign.Columns > 1)
                            {
                                roomEntity.door[0].transform.SetParent(room.transform, false);
                                roomEntity.door[0].transform.localPosition = new Vector3(room.GetComponent<RectTransform>().rect.xMin + SingletonManager<RoomManager>.Instance.doorBackOffsetX, room.GetComponent<RectTransform>().rect.yMin + SingletonManager<RoomManager>.Instance.doorBackOffsetY, 0);

                                roomEntity.door[1].transform.SetParent(room.transform, false);
                                roomEntity.door[1].transform.localPosition = new Vector3(room.GetComponent<RectTransform>().rect.xMin + SingletonManager<RoomManager>.Instance.doorFrontOffsetX, room.GetComponent<RectTransform>().rect.yMin + SingletonManager<RoomManager>.Instance.doorFrontOffsetY, 0);

                                roomEntity.frame.transform.SetParent(room.transform, false);
                                roomEntity.frame.transform.localPosition = Vector3.zero;
                            }

                            // Each friendly character in the room stops wandering and is
                            // reparented to the room with its world position kept. The characters
                            // then keep their place on screen and move with the room. The loop
                            // runs over an array copy of the list.
                            if (roomEntity.friendlyCharactersInRoom.Count > 0)
                            {
                                foreach (CharacterEntity character in roomEntity.friendlyCharactersInRoom.ToArray())
                                {
                                    var characterPrefab = character.gameObject;

                                    character.StopWander();

                                    characterPrefab.transform.SetParent(room.transform, worldPositionStays: true); ;
                                }
                            }

                            room.transform.SetParent(mouseAttachment.transform, false);
                            room.transform.localPosition = Vector3.zero;

                            // SetParent without a second argument keeps the world position, so the
                            // highlight stays where it was on screen while moving under the
                            // selection layer, and its scale is then reset to one.
                            selectionHighlight.transform.SetParent(selectionLayer.transform);
                            selectionHighlight.transform.localScale = Vector3.one;
                            ShowRoomSelectionMenu(roomEntity);

                        }
                    }
                }
            }
        }
        #endregion
        #region CharacterEvents

        /// <summary>
        /// Follows the same pattern as RoomInputEvent, but also ignores Select, Deselect,
        /// PointerDown and PointerUp. A character with RoomId 0 is treated as an inventory item;
        /// any other character counts as placed on the ship.
        /// </summary>
        public void CrewInputEvent(GameObject crew, EventTriggerType type, PointerEventData data)
        {
            if (type == EventTriggerType.PointerEnter || type == EventTriggerType.PointerExit || type == EventTriggerType.Select || type == EventTriggerType.Deselect || type == EventTriggerType.PointerDown || type == EventTriggerType.PointerUp)
            {
            }
            else if (MainSceneController.subMenuOpened)
            {
            }
            else
            {
                var characterEntity = crew.GetComponent<CharacterEntity>();
                var character = characterEntity.Character;

                if (character.RoomId == 0)
                {
                    //  if not donated, or not donated from your ship, allow drag
                    if (!character.IsDonated || character.OwnerShipId != gameManager.playerShipEntity.ship.ShipId)
                    {
                        // Records the start point and forwards the start of the gesture to the
                        // character list's ScrollRect, in the same way as for inventory rooms.
                        if (type == EventTriggerType.BeginDrag)
                        {
                            initDragPos = Input.mousePresent ? Input.mousePosition : (Vector3)Input.GetTouch(0).position;
                            beginDrag = true;
                            inventoryCharacterScroller.GetComponent<ScrollRect>().SendMessage("OnBeginDrag", data);
                        }
                        else if (beginDrag)
                        {
                            if (type == EventTriggerType.Drag)
                            {
                                Vector3 currentPos = Input.mousePresent ? Input.mousePosition : (Vector3)Input.GetTouch(0).position;

                                var deltaPos = Mathf.Abs(currentPos.y - initDragPos.y);

                                // Uses the same 30-unit vertical threshold as for rooms. Below it,
                                // events keep scrolling the character list.
                                if (deltaPos > 30f)
                                {
                                    beginDrag = false;
                                    // For crew, the EventTrigger that is turned off is the one on
                                    // characterEntity.container, not on the crew object itself.
                                    characterEntity.container.GetComponent<EventTrigger>().enabled = false;

                                    HideInventory();
                                    selectedObject = crew;
                                    gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 0.5f;

                                    SetUILayerState(false);
                                    gameManager.playerShipEntity.clickDetector.SetActive(true);

                                    characterEntity.SetBorderState(true);
                                    characterEntity.SetBarState(true);

                                    {
                                        var selection = selectionHighlight;
                                        // Keeps the highlight's RGB but sets its alpha to 0, so
                                        // for crew the highlight is invisible. Its size matches
                                        // the crew exactly, with no border, and it is placed at
                                        // the pointer in zoom-canvas space.
                                        selection.GetComponent<Image>().color = new Color(selection.GetComponent<Image>().color.r, selection.GetComponent<Image>().color.g, selection.GetComponent<Image>().color.b, 0f);
                                        selection.SetActive(true);
                                        selection.GetComponent<RectTransform>().sizeDelta = new Vector2(crew.GetComponent<RectTransform>().sizeDelta.x, crew.GetComponent<RectTransform>().sizeDelta.y);

                                        selection.transform.position = sharedManager.ConvertScreenToCanvasPosition(currentPos, gameManager.zoomCanvas[0]);
                                    }

                                    // The crew object is centred under a new attachment, just as a
                                    // lifted room is, before DraggingCrew takes over.
                                    mouseAttachment = Instantiate(mouseAttachPrefab, selectionHighlight.transform);
                                    mouseAttachment.transform.localScale = Vector3.one;
                                    mouseAttachment.transform.localPosition = Vector3.zero;
                                    mouseAttachment.transform.SetAsLastSibling();
                                    mouseAttachment.name = "MouseAttachment";

                                    crew.transform.SetParent(mouseAttachment.transform, false);
                                    crew.transform.localPosition = Vector3.zero;

                                    StartCoroutine(DraggingCrew(crew));

                                    inventoryCharacterScroller.GetComponent<ScrollRect>().SendMessage("OnEndDrag", data);
                                }
                                else
                                {
                                    inventoryCharacterScroller.GetComponent<ScrollRect>().SendMessage("OnDrag", data);
                                }
                            }

                            else if (type == EventTriggerType.EndDrag)
                            {
                                inventoryCharacterScroller.GetComponent<ScrollRect>().SendMessage("OnEndDrag", data);
                                beginDrag = false;
                            }
                        }
                    }
                }
                else
                {
                    if (selectedObject != null)
                    {
                        // With something selected, a placed character is handled only if
                        // IsAvailable. An unavailable character does nothing here until the
                        // selection is cleared.
                        if (character.IsAvailable)
                        {
                            if (selectedObject == crew)
                            {
                                // BeginDrag on the selected crew plays that character design's tap
                                // sound, hides the menu and starts the drag. Every other event on
                                // it, including EndDrag, clears the selection.
                                if (type == EventTriggerType.BeginDrag)
                                {
                                    SoundManager.Instance.PlaySound(character.CharacterDesign.TapSoundFileId, crew.transform.position);
                                    HideSelectionMenu();
                                    characterEntity.container.GetComponent<EventTrigger>().enabled = false;
                                    StartCoroutine(DraggingCrew(crew));
                                }
                                else
                                {
                                    Deselect();
                                }
                            }
                            else
                            {
                                // For a different character, EndDrag is ignored. Any other event
                                // clears the current selection and is handled again for this
                                // character.
                                if (type != EventTriggerType.EndDrag)
                                {
                                    Deselect();
                                    CrewInputEvent(crew, type, data);
                                }
                            }
                        }
                    }

                    else if (type == EventTriggerType.PointerClick)
                    {
                        // A click acts only while the viewport's CanvasGroup is interactable, and
                        // it always plays the tap sound first.
                        if (gameManager.viewPort.GetComponent<CanvasGroup>().interactable == true)
                        {
                            SoundManager.Instance.PlaySound(character.CharacterDesign.TapSoundFileId, crew.transform.position);

                            // A character whose training has ended opens the training results menu
                            // instead of being selected. That requires the character to be in a
                            // Training room, to have a non-zero training design id and to have an
                            // end date before the current time. The rushed flag is set to false
                            // before the menu opens.
                            if (characterEntity.CurrentRoom.room.RoomType == RoomType.Training &&
                                character.TrainingDesignId != 0 &&
                                character.TrainingEndDate < sharedManager.CurrentTime())
                            {
                                TrainingResultsMenuPanel.rushed = false;
                                OpenTrainingResultsMenu(characterEntity, SingletonManager<TrainingManager>.Instance.GetTrainingDesignById(character.TrainingDesignId));
                            }
                            else
                            {
                                characterEntity.StopWander();
                                selectedObject = crew;
                                gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 0.5f;

                                SetUILayerState(false);
                                gameManager.playerShipEntity.clickDetector.SetActive(true);

                                characterEntity.SetBorderState(true);

                                var selection = selectionHighlight;
                                selection.GetComponent<Image>().color = new Color(selection.GetComponent<Image>().color.r, selection.GetComponent<Image>().color.g, selection.GetComponent<Image>().color.b, 0f);
                                selection.SetActive(true);

                                selection.GetComponent<RectTransform>().sizeDelta = new Vector2(crew.GetComponent<RectTransform>().sizeDelta.x, crew.GetComponent<RectTransform>().sizeDelta.y);

                                // Same two-step parenting as for rooms: under the character layer
                                // to compute the centre from the crew's local position and rect,
                                // then under the selection layer while keeping the world position.
                                selectionHighlight.transform.SetParent(gameManager.playerShipEntity.characterLayer.transform);
                                selectionHighlight.transform.localScale = Vector3.one;
                                selection.transform.localPosition = new Vector3(
                                    crew.transform.localPosition.x + crew.GetComponent<RectTransform>().rect.center.x,
                                    crew.transform.localPosition.y + crew.GetComponent<RectTransform>().rect.center.y, 0);

                                mouseAttachment = Instantiate(mouseAttachPrefab, selection.transform);
                                mouseAttachment.transform.localScale = Vector3.one;
                                mouseAttachment.transform.localPosition = Vector3.zero;
                                mouseAttachment.transform.SetAsLastSibling();
                                mouseAttachment.name = "MouseAttachment";

                                crew.transform.SetParent(mouseAttachment.transform, false);
                                crew.transform.localPosition = Vector3.zero;

                                selectionHighlight.transform.SetParent(selectionLayer.transform);
                                selectionHighlight.transform.localScale = Vector3.one;

                                // The highlight has its final position and size at this point,
                                // which the menu needs because it copies both.
                                ShowCrewSelectionMenu(characterEntity);

                                // After a crew selection opens, tutorial step 39 is reported as
                                // complete.
                                SingletonManager<TutorialManager>.Instance.StepComplete(39);
                            }

                        }
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Does nothing while a submenu is open. Otherwise it marks the selection menu as open and
        /// sets ignoreMouse, then stops every iTween on the module and its children. The flag true
        /// passed to iTween.Stop includes the children.
        /// </summary>
        public void ShowModuleSelectionMenu(ModuleEntity moduleEntity)
        {
            if (!MainSceneController.subMenuOpened)
            {
                MainSceneController.selectionMenuOpened = true;
                MainSceneController.ignoreMouse = true;

                iTween.Stop(moduleEntity.gameObject, true);

                // Turns on raycasts for the selection layer's image so that the layer receives
                // pointer input while the menu is open.
                selectionLayer.GetComponent<Image>().raycastTarget = true;

                var menu = selectionMenu.GetComponent<SelectionMenu>();

                // Only the module panel is shown; the room and character panels are turned off.
                menu.roomMenuPanel.SetActive(false);
                menu.characterMenuPanel.SetActive(false);
                menu.moduleMenuPanel.SetActive(true);

                menu.moduleProfileButton.SetActive(true);
                menu.moduleRemoveButton.SetActive(true);

                selectionMenu.SetActive(true);
                // The menu starts at the highlight's local position with zero size. ValueTo then
                // grows it from zero to the highlight's sizeDelta over 0.2 seconds, calling
                // SetSelectionMenuSize on this object each update.
                selectionMenu.transform.localPosition = selectionHighlight.transform.localPosition;
                selectionMenu.GetComponent<RectTransform>().sizeDelta = Vector2.zero;

                // The panel scale is reset to one before ScaleFrom, which animates from x 0 back
                // to the current scale over 0.5 seconds. If the scale were left smaller, the panel
                // would open at that smaller scale.
                menu.moduleMenuPanel.transform.localScale = Vector3.one;
                iTween.ValueTo(selectionMenu, iTween.Hash("from", Vector2.zero, "to", selectionHighlight.GetComponent<RectTransform>().sizeDelta, "time", 0.2f, "onupdate", "SetSelectionMenuSize", "onupdatetarget", gameObject));
                iTween.ScaleFrom(menu.moduleMenuPanel, iTween.Hash("x", 0f, "time", 0.5f));
            }
        }

        public void ShowCrewSelectionMenu(CharacterEntity characterEntity)
        {
            if (!MainSceneController.subMenuOpened)
            {
                MainSceneController.selectionMenuOpened = true;
                MainSceneController.ignoreMouse = true;

                selectionLayer.GetComponent<Image>().raycastTarget = true;

                characterEntity.ShowBubbleAnimation();

                var menu = selectionMenu.GetComponent<SelectionMenu>();

                menu.roomMenuPanel.SetActive(false);
                menu.moduleMenuPanel.SetActive(false);
                menu.characterMenuPanel.SetActive(true);

                menu.characterProfileButton.SetActive(true);
                menu.characterRemoveButton.SetActive(true);
                // The AI button is shown only when the player's ship has a Command room.
                menu.characterAIButton.SetActive(gameManager.playerShipEntity.ship.HasRoomOfType(RoomType.Command));

                iTween.Stop(characterEntity.gameObject, true);
                if (characterEntity.Character.IsAvailable)
                {
                    // The profile button becomes a Level Up button when the character can level up
                    // and is not donated; otherwise it shows Profile.
                    if (characterEntity.Character.CanLevelUp && !characterEntity.Character.IsDonated)
                    {
                        sharedManager.SetImageWithUnitySprite(menu.characterProfileIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonIcon_Upgrade"), true);
                        menu.characterProfileText.text = localizationManager.GetLocalizedText("Level Up");
                    }
                    else
                    {
                        sharedManager.SetImageWithUnitySprite(menu.characterProfileIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonIcon_Profile"), true);
                        menu.characterProfileText.text = localizationManager.GetLocalizedText("Profile");
                    }


                    // The train and rush buttons are used only when the current room is a Training
                    // room in Normal status and the character is not donated. In every other case
                    // both are hidden.
                    if (characterEntity.CurrentRoom.room.RoomStatus == RoomStatus.Normal &&
                        characterEntity.CurrentRoom.room.RoomType == RoomType.Training &&
                        !characterEntity.Character.IsDonated)
                    {
                        // A non-zero training design id means training is running, so Rush
                        // replaces Train and the remove button is hidden.
                        if (characterEntity.Character.TrainingDesignId != 0)
                        {
                            menu.characterTrainButton.SetActive(false);
                            menu.characterRushButton.SetActive(true);
                            menu.characterRemoveButton.SetActive(false);

                            // Remaining time is the training end date minus now, in seconds; for
                            // example, an end 120 seconds ahead gives 120. A cost above zero shows
                            // the starbux sprite raised 5 units with the cost as text. A cost of
                            // zero or less shows the rush sprite centred with a localized "Rush"
                            // label.
                            var remainingSeconds = (characterEntity.Character.TrainingEndDate - sharedManager.CurrentTime()).TotalSeconds;

                            var starbux = Singleton<SharedManager>.Instance.GetSpeedUpCostWithConstructionTime(remainingSeconds, true);

                            if (starbux > 0)
                            {
                                menu.characterRushIcon.GetComponent<RectTransform>().anchoredPosition = new Vector3(0, 5, 0);
                                sharedManager.SetImageWithUnitySprite(menu.characterRushIcon, starbuxSprite, true);
                                menu.characterRushText.text = starbux.ToString();
                            }
                            else
                            {
                                menu.characterRushIcon.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
                                sharedManager.SetImageWithUnitySprite(menu.characterRushIcon, rushSprite, true);
                                menu.characterRushText.text = localizationManager.GetLocalizedText("Rush");
                            }
                        }
                        else
                        {
                            menu.characterTrainButton.SetActive(true);
                            menu.characterRushButton.SetActive(false);
                        }
                    }
                    else
                    {
                        menu.characterTrainButton.SetActive(false);
                        menu.characterRushButton.SetActive(false);
                    }
                }
                else
                {
                    // An unavailable character gets only the Rush button. Profile, remove, train
                    // and AI are hidden.
                    menu.characterRushButton.SetActive(true);
                    menu.characterProfileButton.SetActive(false);
                    menu.characterRemoveButton.SetActive(false);
                    menu.characterTrainButton.SetActive(false);
                    menu.characterAIButton.SetActive(false);

                    {
                        // The cost is worked out the same way as for training, but from
                        // AvailableDate instead of the training end date.
                        var remainingSeconds = (characterEntity.Character.AvailableDate - sharedManager.CurrentTime()).TotalSeconds;

                        var starbux = Singleton<SharedManager>.Instance.GetSpeedUpCostWithConstructionTime(remainingSeconds, true);

                        if (starbux > 0)
                        {
                            menu.characterRushIcon.GetComponent<RectTransform>().anchoredPosition = new Vector3(0, 5, 0);
                            sharedManager.SetImageWithUnitySprite(menu.characterRushIcon, starbuxSprite, true);
                            menu.characterRushText.text = starbux.ToString();
                        }
                        else
                        {
                            menu.characterRushIcon.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
                            sharedManager.SetImageWithUnitySprite(menu.characterRushIcon, rushSprite, true);
                            menu.characterRushText.text = localizationManager.GetLocalizedText("Rush");
                        }
                    }
                }

                // Opens with the same animation as the module menu, this time on the character
                // panel.
                selectionMenu.SetActive(true);
                selectionMenu.transform.localPosition = selectionHighlight.transform.localPosition;
                selectionMenu.GetComponent<RectTransform>().sizeDelta = Vector2.zero;

                menu.characterMenuPanel.transform.localScale = Vector3.one;
                iTween.ValueTo(selectionMenu, iTween.Hash("from", Vector2.zero, "to", selectionHighlight.GetComponent<RectTransform>().sizeDelta, "time", 0.2f, "onupdate", "SetSelectionMenuSize", "onupdatetarget", gameObject));
                iTween.ScaleFrom(menu.characterMenuPanel, iTween.Hash("x", 0f, "time", 0.5f));
            }
        }

        /// <summary>
        /// Sets the scale of the whole selection menu, not only the character panel.
        /// </summary>
        public void SetSelectionCharacterMenuScale(Vector3 scale)
        {
            selectionMenu.transform.localScale = scale;
        }

        /// <summary>
        /// mouseObject must be set before the placement check, because StartCrewPlacement reads it.
        /// The highlight that the crew sits under is handed to AttachObjectToMouse. Waiting one
        /// frame lets that coroutine start before the placement check begins.
        /// </summary>
        public IEnumerator DraggingCrew(GameObject crew)
        {
            mouseObject = crew;
            StartCoroutine(AttachObjectToMouse(selectionHighlight));
            yield return null;
            StartCrewPlacement();
        }

        /// <summary>
        /// Starts the placement check on whatever mouseObject holds at the time of the call, so
        /// that field must already refer to the crew object being placed.
        /// </summary>
        public void StartCrewPlacement()
        {
            StartCoroutine(CheckCrewPlacement(mouseObject));
        }
    }
}
