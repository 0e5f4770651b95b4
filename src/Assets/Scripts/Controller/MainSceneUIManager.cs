/*
 * Handles selecting, dragging and dropping ship modules and inventory equipment in the main scene
 * UI. A click on a module selects it, dims the ship's inner layer and parents it under a new mouse
 * attachment inside the selection highlight. A later drag hands the module to DraggingModule,
 * which starts AttachObjectToMouse and then CheckModulePlacement. An equipment row is lifted out
 * of the inventory list only after a vertical drag of more than 30 units, and then takes the same
 * path into CheckEquipmentPlacement. Both placement coroutines wait until mouseAttached is false,
 * hit-test the drop point against room or character rectangles, update rooms, characters and
 * managers, and clear the selection. The state they share is selectedObject, mouseObject,
 * mouseAttachment, selectionHighlight and beginDrag, and while MainSceneController.subMenuOpened
 * is set, both input handlers ignore every event.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;

namespace PixelStarships
{
    public partial class MainSceneUIManager : TempSingleton<MainSceneUIManager>
    {
        /// <summary>
        /// Undoes a selection made by ModuleInputEvent or EquipmentInputEvent. It restores full
        /// alpha on the ship's inner layer, re-enables the EventTrigger that dragging disabled,
        /// clears selectedObject, and turns off the click detector and highlight. It also hides the
        /// selection menu and destroys the mouse attachment. With resetItemPos false, the selected
        /// object stays under whatever parent it has at that point.
        /// </summary>
        public void DeselectItem(bool resetItemPos = true)
        {
            // Unity's overloaded comparison makes this false once the manager's object has been
            // destroyed, so a late call during teardown does nothing.
            if (this != null)
            {
                if (gameManager != null && gameManager.playerShipEntity != null)
                {
                    gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 1.0f;

                    if (selectedObject != null)
                    {
                        selectedObject.GetComponent<EventTrigger>().enabled = true;

                        // Moving the object back to the inventory list before mouseAttachment is
                        // destroyed below matters whenever it is still a child of the attachment,
                        // because Destroy on a GameObject also destroys its children.
                        // SetAsFirstSibling puts it at the top of the list, and unit scale with
                        // zero local position reset what it picked up while dragged.
                        if (resetItemPos)
                        {
                            selectedObject.transform.SetParent(inventoryEquipmentList.transform);
                            selectedObject.transform.localScale = Vector3.one;
                            selectedObject.transform.localPosition = Vector3.zero;
                            selectedObject.transform.SetAsFirstSibling();
                        }
                    }

                    // ModuleInputEvent branches on this being null, so clearing it here makes the
                    // next click start a new selection.
                    selectedObject = null;

                    gameManager.playerShipEntity.clickDetector.SetActive(false);
                }

                // Reverses the SetUILayerState(false) made when the object was selected.
                SetUILayerState(true);

                if (selectionHighlight != null)
                {
                    selectionHighlight.SetActive(false);
                }

                HideSelectionMenu();
                Destroy(mouseAttachment);
            }
        }

        public void InventoryScrollerEvent(bool enter)
        {
            mouseDragging = enter;

            if (!enter)
            {
                AllowMainSceneUpdate();
            }
        }

        /// <summary>
        /// Uses mouseObject, which DraggingModule sets just before calling this, so a module must
        /// already be stored there.
        /// </summary>
        public void StartModulePlacement()
        {
            StartCoroutine(CheckModulePlacement(mouseObject));
        }

        /// <summary>
        /// Completes a module drag. Once mouseAttached turns false, it finds the room under the
        /// module and moves the module there if that room differs from its current one and has
        /// spare capacity; otherwise it explains why with a popup. The selection, mouse attachments
        /// and resource panels are cleared on every path, including a drop outside any room.
        /// </summary>
        public IEnumerator CheckModulePlacement(GameObject module)
        {
            ModuleEntity moduleEntity = module.GetComponent<ModuleEntity>();

            // Nothing below runs until mouseAttached is false; if it already is, the wait ends at
            // its first check.
            yield return new WaitUntil(() => !mouseAttached);

            RoomEntity toRoom = null;

            // Reparenting to the room layer before reading offsetMin makes the drop point be
            // measured relative to that layer, which the comparison with each room's offsets below
            // relies on.
            module.transform.SetParent(gameManager.playerShipEntity.roomLayer.transform);
            module.transform.localScale = Vector3.one;

            // The drop point is offsetMin minus rect.center on each axis; for example, offsetMin
            // (120, 60) and rect.center (16, 16) give (104, 44).
            Vector3 equipmentPos = new Vector3(module.GetComponent<RectTransform>().offsetMin.x - module.GetComponent<RectTransform>().rect.center.x, module.GetComponent<RectTransform>().offsetMin.y - module.GetComponent<RectTransform>().rect.center.y, 0.0f);

            // ToArray iterates a snapshot. Rooms without room data are skipped, and the first room
            // whose offsets strictly enclose the point wins, so a point exactly on an edge matches
            // no room. With offsetMin (100, 40) and offsetMax (220, 120), the point (104, 44) is
            // inside.
            foreach (var roomEntity in gameManager.playerShipEntity.roomEntities.ToArray())
            {
                if (roomEntity.room != null)
                {
                    RectTransform recTrans = roomEntity.GetComponent<RectTransform>();
                    if (equipmentPos.x > recTrans.offsetMin.x && equipmentPos.x < recTrans.offsetMax.x && equipmentPos.y > recTrans.offsetMin.y && equipmentPos.y < recTrans.offsetMax.y)
                    {
                        toRoom = roomEntity;
                        break;
                    }
                }
            }

            // Dropping on the module's own room, or outside every room, skips straight to the
            // cleanup at the end.
            if (toRoom != null && toRoom != moduleEntity.roomEntity)
            {
                int maxModuleNum = toRoom.ModuleCapacity;

                // A room with ModuleCapacity 0 never passes this test, so it always reaches the
                // popups below.
                if (toRoom.modules.Count < maxModuleNum)
                {
                    RoomEntity fromRoom = moduleEntity.roomEntity;

                    // The manager is told about the move first. Both rooms' item lists are then
                    // read, changed and written back through the ModuleItems setter, and each room
                    // re-arranges its modules before the dragged object is destroyed.
                    SingletonManager<RoomManager>.Instance.MoveItemToRoom(fromRoom.room.RoomId,
                                                                          toRoom.room.RoomId,
                                                                          moduleEntity.item.ItemId);
                    var toItems = toRoom.room.ModuleItems;
                    toItems.Add(moduleEntity.item);
                    toRoom.room.ModuleItems = toItems;
                    toRoom.ArrangeModules();

                    var fromItems = fromRoom.room.ModuleItems;
                    fromItems.Remove(moduleEntity.item);
                    fromRoom.room.ModuleItems = fromItems;
                    fromRoom.ArrangeModules();

                    Destroy(moduleEntity.gameObject);
                }
                else
                {
                    // In this branch modules.Count is already at or above capacity, so the middle
                    // test in effect checks only that capacity is positive. No completed
                    // ModuleCapacity research gives the research-required message naming the
                    // research design with id 97. A positive capacity gives the room-full message,
                    // and zero or less gives the unsupported-room message.
                    Research researchInfo = SingletonManager<ResearchManager>.Instance.GetHighestCompletedResearchOfType(ResearchDesignType.ModuleCapacity);

                    if (researchInfo == null)
                    {
                        string researchName = SingletonManager<ResearchManager>.Instance.GetResearchDesignById(97).ResearchName;
                        ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Module"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You must research {0} before you can use this module."), researchName), true, null, null);
                    }
                    else if (toRoom.modules.Count >= maxModuleNum && maxModuleNum > 0)
                    {
                        ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Module"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("This room has reached maximum Module capacity."), true, null, null);
                    }
                    else
                    {
                        ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Module"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("This room doesn't support Modules."), true, null, null);
                    }
                }
            }

            // Runs on every outcome, so a failed or ignored drop still releases the selection.
            DeselectModule(true);
            ClearMouseAttachments();
            UpdateAllResourcePanels();
        }

        public void StartEquipmentPlacement()
        {
            StartCoroutine(CheckEquipmentPlacement(mouseObject));
        }

        /// <summary>
        /// Completes a drag out of the inventory. Items of the Module subtype are dropped onto
        /// rooms and go through the same capacity checks as CheckModulePlacement; any other item is
        /// dropped onto a crew member. A drop that hits no target, or hits a character that can't
        /// take the item, opens the ejection menu, while a full or unsupported room only shows a
        /// popup.
        /// </summary>
        public IEnumerator CheckEquipmentPlacement(GameObject equipment)
        {
            EquipmentInventoryItem equipmentItem = equipment.GetComponent<EquipmentInventoryItem>();

            yield return new WaitUntil(() => !mouseAttached);

            if (equipmentItem.item.ItemDesign.ItemSubType == ItemSubType.Module)
            {
                RoomEntity toRoom = null;

                equipment.transform.SetParent(gameManager.playerShipEntity.roomLayer.transform);
                equipment.transform.localScale = Vector3.one;

                Vector3 equipmentPos = new Vector3(equipment.GetComponent<RectTransform>().offsetMin.x - equipment.GetComponent<RectTransform>().rect.center.x, equipment.GetComponent<RectTransform>().offsetMin.y - equipment.GetComponent<RectTransform>().rect.center.y, 0.0f);
                foreach (var roomEntity in gameManager.playerShipEntity.roomEntities.ToArray())
                {
                    if (roomEntity.room != null)
                    {
                        RectTransform recTrans = roomEntity.GetComponent<RectTransform>();
                        if (equipmentPos.x > recTrans.offsetMin.x && equipmentPos.x < recTrans.offsetMax.x && equipmentPos.y > recTrans.offsetMin.y && equipmentPos.y < recTrans.offsetMax.y)
                        {
                            toRoom = roomEntity;
                            break;
                        }
                    }
                }

                // Unlike a move between rooms, there is no same-room check here, because the item
                // comes from the inventory.
                if (toRoom != null)
                {
                    int maxModuleNum = toRoom.ModuleCapacity;

                    if (toRoom.modules.Count < maxModuleNum)
                    {
                        // The item is added to the room's list before ModuleItemIdsString is read
                        // for UpdateItemsForRoom, so the manager receives an id string that
                        // already includes it.
                        var toItems = toRoom.room.ModuleItems;
                        toItems.Add(equipmentItem.item);
                        toRoom.room.ModuleItems = toItems;

                        toRoom.ArrangeModules();

                        SingletonManager<RoomManager>.Instance.UpdateItemsForRoom(toRoom.room.RoomId, toRoom.room.ModuleItemIdsString);
                    }
                    else
                    {
                        Research researchInfo = SingletonManager<ResearchManager>.Instance.GetHighestCompletedResearchOfType(ResearchDesignType.ModuleCapacity);

                        if (researchInfo == null)
                        {
                            string researchName = SingletonManager<ResearchManager>.Instance.GetResearchDesignById(97).ResearchName;
                            ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Module"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You must research {0} before you can use this module."), researchName), true, null, null);
                        }
                        else if (toRoom.modules.Count >= maxModuleNum && maxModuleNum > 0)
                        {
                            ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Module"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("This room has reached maximum Module capacity."), true, null, null);
                        }
                        else
                        {
                            ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Module"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("This room doesn't support Modules."), true, null, null);
                        }
                    }
                }
                else
                {
                    AskToEjectEquipment(equipmentItem);
                }
            }
            else
            {
                CharacterEntity toCharacter = null;

                equipment.transform.SetParent(gameManager.playerShipEntity.characterLayer.transform);
                equipment.transform.localScale = Vector3.one;

                // Characters are hit-tested with the item's local x and its local y plus
                // rect.center.y, not with offsetMin as rooms are; for example, local position (50,
                // 20) and rect.center.y 12 give (50, 32).
                Vector3 equipmentPos = new Vector3(equipment.transform.localPosition.x, equipment.transform.localPosition.y + equipment.GetComponent<RectTransform>().rect.center.y, 0.0f);

                foreach (var characterEntity in gameManager.playerShipEntity.characterEntities.ToArray())
                {
                    // Characters whose RoomId is 0 are skipped and can't receive items by drag.
                    if (characterEntity.Character.RoomId != 0)
                    {
                        RectTransform recTrans = characterEntity.GetComponent<RectTransform>();
                        if (equipmentPos.x > recTrans.offsetMin.x && equipmentPos.x < recTrans.offsetMax.x && equipmentPos.y > recTrans.offsetMin.y && equipmentPos.y < recTrans.offsetMax.y)
                        {
                            toCharacter = characterEntity;
                            break;
                        }
                    }
                }

                // All four must hold: a character was hit, the item can be worn, the character
                // doesn't already have this item equipped, and the character design's
                // EquipmentMask shares a bit with the item subtype. For example, a mask of 6
                // (binary 110) accepts subtype value 4 and rejects subtype value 1.
                if (toCharacter != null && equipmentItem.item.CanBeWorn && !toCharacter.Character.EquippedItems.Contains(equipmentItem.item) && (toCharacter.Character.CharacterDesign.EquipmentMask & (int)equipmentItem.item.ItemDesign.ItemSubType) > 0)
                {
                    SingletonManager<SoundManager>.Instance.PlaySound("Arm.wav", default(Vector3));

                    // The manager call is made before the local EquippedItems list and the drawn
                    // gear are updated.
                    SingletonManager<CharacterManager>.Instance.WearItem(toCharacter.Character.CharacterId, equipmentItem.item.ItemId, null);
                    toCharacter.Character.EquippedItems.Add(equipmentItem.item);
                    toCharacter.ShowGears();
                }
                else
                {
                    AskToEjectEquipment(equipmentItem);
                }
            }

            // Updates the row's quantity text, or removes the row if the quantity has reached
            // zero, before DeselectItem moves it back to the top of the list.
            RefreshEquipmentInInventory(equipmentItem);
            DeselectItem();
            ClearMouseAttachments();
            UpdateAllResourcePanels();
        }

        /// <summary>
        /// The chosen row reaches the ejection panel through the static
        /// EjectionMenuPanel.selectedEquipmentItem, which has to be set before OpenEjectionMenu
        /// instantiates the panel and calls OpenMenu.
        /// </summary>
        public void AskToEjectEquipment(EquipmentInventoryItem equipment)
        {
            EjectionMenuPanel.selectedEquipmentItem = equipment;
            OpenEjectionMenu();
        }

        /// <summary>
        /// Setting subMenuOpened first makes ModuleInputEvent and EquipmentInputEvent ignore all
        /// input while the panel is open. The panel prefab is loaded from Resources and placed
        /// under menuPanel, and any current selection and mouse attachments are cleared.
        /// </summary>
        public void OpenEjectionMenu()
        {
            MainSceneController.subMenuOpened = true;

            var ejectionPanel = (GameObject)Instantiate(Resources.Load("MenuPrefabs/EjectionMenuPanel"), menuPanel.transform);
            ejectionPanel.SetActive(true);

            ejectionPanel.GetComponent<EjectionMenuPanel>().OpenMenu();

            Deselect();
            ClearMouseAttachments();
        }

        /// <summary>
        /// Finds the inventory row by ItemId, comparing ids rather than references, and refreshes
        /// only the first match; if no row holds the item, nothing changes.
        /// </summary>
        public void RefreshEquipmentInInventory(Item item)
        {
            foreach (Transform child in inventoryEquipmentList.transform)
            {
                var equipmentItem = child.GetComponent<EquipmentInventoryItem>();
                if (equipmentItem.item != null && equipmentItem.item.ItemId == item.ItemId)
                {
                    RefreshEquipmentInInventory(equipmentItem);
                    break;
                }
            }
        }

        /// <summary>
        /// A quantity of zero or less removes the item from the player's ship item list and
        /// destroys its row. Wearable and module items show available and total counts, so
        /// QuantityAvailable 2 and Quantity 5 display as 2(5); other items show only the total.
        /// Resource panels are refreshed only when the row has an item.
        /// </summary>
        public void RefreshEquipmentInInventory(EquipmentInventoryItem equipment)
        {
            if (equipment.item != null)
            {
                if (equipment.item.Quantity <= 0)
                {
                    SingletonManager<ShipManager>.Instance.playerShip.itemList.Remove(equipment.item);
                    Destroy(equipment.gameObject);
                }
                else
                {
                    if (equipment.item.CanBeWorn || equipment.item.ItemDesign.ItemSubType == ItemSubType.Module)
                    {
                        equipment.equipmentText.text = string.Format("{0}({1})", equipment.item.QuantityAvailable, equipment.item.Quantity);
                    }
                    else
                    {
                        equipment.equipmentText.text = equipment.item.Quantity.ToString();
                    }
                }

                UpdateAllResourcePanels();
            }
        }

        /// <summary>
        /// Plays the menu-open sound and activates selectionBlocker; no panel is created here.
        /// </summary>
        public void ShowEjectionPanel()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav", default(Vector3));

            selectionBlocker.SetActive(true);
        }

        /// <summary>
        /// Uses the same handoff as AskToEjectEquipment and OpenEjectionMenu: the static
        /// ItemOptionsMenuPanel.selectedEquipmentItem is set and subMenuOpened raised before the
        /// prefab is created and opened.
        /// </summary>
        public void OpenItemOptionsMenu(EquipmentInventoryItem equipment)
        {
            ItemOptionsMenuPanel.selectedEquipmentItem = equipment;
            MainSceneController.subMenuOpened = true;

            var itemOptionsMenuPanel = (GameObject)Instantiate(Resources.Load("MenuPrefabs/ItemOptionsMenuPanel"), menuPanel.transform);
            itemOptionsMenuPanel.SetActive(true);

            itemOptionsMenuPanel.GetComponent<ItemOptionsMenuPanel>().OpenMenu();

            Deselect();
            ClearMouseAttachments();
        }

        /// <summary>
        /// Reads the design from selectedObject, so a module carrying a ModuleEntity must be
        /// selected when this is called.
        /// </summary>
        public void ShowModuleInfo()
        {
            var itemDesign = selectedObject.GetComponent<ModuleEntity>().item.ItemDesign;

            ShowPopupPanel(itemDesign.ItemDesignName, itemDesign.ItemDesignDescription, false, null, null);

            Deselect();
            ClearMouseAttachments();
        }

        /// <summary>
        /// Removes the selected module from its room's item list and sends the new id string to
        /// RoomManager at once. It then deselects with false and flies the module object to the
        /// inventory icon. Re-arranging the room and refreshing the inventory row wait for the
        /// animation's completion callback.
        /// </summary>
        public void StoreModuleToInventory()
        {
            ModuleEntity moduleEntity = selectedObject.GetComponent<ModuleEntity>();

            SingletonManager<SoundManager>.Instance.PlaySound("Rooms_removed.wav", default(Vector3));

            RoomEntity fromRoom = moduleEntity.roomEntity;

            var fromItems = fromRoom.room.ModuleItems;
            fromItems.Remove(moduleEntity.item);
            fromRoom.room.ModuleItems = fromItems;

            SingletonManager<RoomManager>.Instance.UpdateItemsForRoom(fromRoom.room.RoomId, fromRoom.room.ModuleItemIdsString);

            DeselectModule(false);
            StartCoroutine(AnimateModuleToInventory(equipmentInventoryIcon, moduleEntity, 1.0f, 0.1f, 1.5f));
        }

        public IEnumerator AnimateModuleToInventory(GameObject target, ModuleEntity moduleEntity, float time, float minScale, float maxScale)
        {
            // This is the module's offset from the focus camera; a module at (5, 3, 0) with the
            // camera at (2, 1, -10) gives (3, 2, 10). It is assigned as the world position after
            // the move to the UI canvas, and the local z is then zeroed.
            Vector3 startPosition = moduleEntity.transform.position - gameManager.focusCamera.transform.position;

            moduleEntity.transform.SetParent(gameManager.uiCanvas.transform, true);

            moduleEntity.transform.localScale = Vector3.one;

            moduleEntity.transform.position = startPosition;
            moduleEntity.transform.localPosition = new Vector3(moduleEntity.transform.localPosition.x, moduleEntity.transform.localPosition.y, 0.0f);
            // Waits one frame after reparenting before the tweens start.
            yield return null;

            // Over time seconds the module shrinks to minScale and moves to the world-space centre
            // of the target's rect. When the move ends, iTween calls AnimateModuleComplete on this
            // manager's GameObject with the module as its argument.
            iTween.ScaleTo(moduleEntity.gameObject, iTween.Hash("scale", new Vector3(minScale, minScale, 1.0f), "easeType", "easeInOutBack", "time", time));
            iTween.MoveTo(moduleEntity.gameObject, iTween.Hash("position", target.transform.TransformPoint(target.GetComponent<RectTransform>().rect.center), "time", time, "easeType", "easeInOutCirc", "oncomplete", "AnimateModuleComplete", "oncompleteparams", moduleEntity, "oncompletetarget", this.gameObject));
        }

        /// <summary>
        /// Called from the move tween's oncomplete. moduleEntity.roomEntity still points at the
        /// room the module left, whose item list StoreModuleToInventory already updated, so that
        /// room is re-arranged. The inventory row for the item is refreshed, and the flying object
        /// is destroyed.
        /// </summary>
        public void AnimateModuleComplete(ModuleEntity moduleEntity)
        {
            RefreshEquipmentInInventory(moduleEntity.item);
            moduleEntity.roomEntity.ArrangeModules();

            Destroy(moduleEntity.gameObject);
        }

        /// <summary>
        /// Handles pointer events on a placed module. Enter, exit, down and up are ignored, as is
        /// everything while a submenu is open. With no selection, a click selects the module; a
        /// drag on the selected module starts moving it; any other handled event on it deselects
        /// it. An event on a different module, except EndDrag, deselects first and then
        /// re-dispatches the event to this method.
        /// </summary>
        public void ModuleInputEvent(GameObject module, EventTriggerType type, PointerEventData data)
        {
            if (type == EventTriggerType.PointerEnter ||
                type == EventTriggerType.PointerExit ||
                type == EventTriggerType.PointerDown ||
                type == EventTriggerType.PointerUp ||
                MainSceneController.subMenuOpened)
            {
                return;
            }

            ModuleEntity moduleEntity = module.GetComponent<ModuleEntity>();
            if (selectedObject != null)
            {
                if (selectedObject == module)
                {
                    if (type == EventTriggerType.BeginDrag)
                    {
                        SingletonManager<SoundManager>.Instance.PlaySound("Click.wav", module.transform.position);

                        HideSelectionMenu();

                        // Disabling the module's EventTrigger stops it receiving further events
                        // while it follows the pointer.
                        module.GetComponent<EventTrigger>().enabled = false;
                        StartCoroutine(DraggingModule(module));
                    }
                    else
                    {
                        Deselect();
                    }
                }
                else
                {
                    // Returning on EndDrag leaves the current selection untouched when a drag ends
                    // over another module.
                    if (type == EventTriggerType.EndDrag)
                    {
                        return;
                    }

                    Deselect();
                    ModuleInputEvent(module, type, data);
                    return;
                }
            }
            else
            {
                if (type == EventTriggerType.PointerClick)
                {
                    // Selection only happens while the viewport's CanvasGroup is interactable.
                    if (gameManager.viewPort.GetComponent<CanvasGroup>().interactable)
                    {
                        SingletonManager<SoundManager>.Instance.PlaySound("RoomSelection.wav", module.transform.position);

                        selectedObject = module;
                        gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 0.5f;
                        SetUILayerState(false);

                        gameManager.playerShipEntity.clickDetector.SetActive(true);

                        moduleEntity.border.GetComponent<Image>().color = Color.white;

                        // The highlight keeps its colour but is made fully transparent, sized to
                        // the module, and positioned while under the character layer. SetParent
                        // keeps world position by default, so after the later move to the
                        // selection layer it stays over the module, and its local scale is reset
                        // to one there.
                        GameObject highlight = selectionHighlight;
                        highlight.GetComponent<Image>().color = new Color(highlight.GetComponent<Image>().color.r, highlight.GetComponent<Image>().color.g, highlight.GetComponent<Image>().color.b, 0.0f);

                        highlight.SetActive(true);

                        highlight.GetComponent<RectTransform>().sizeDelta = new Vector2(module.GetComponent<RectTransform>().sizeDelta.x, module.GetComponent<RectTransform>().sizeDelta.y);

                        selectionHighlight.transform.SetParent(gameManager.playerShipEntity.characterLayer.transform);
                        selectionHighlight.transform.localScale = Vector3.one;
                        highlight.transform.position = module.transform.position;

                        // The mouse attachment is created inside the highlight, and the module is
                        // moved into it with worldPositionStays false and zero local position, so
                        // it sits at the highlight's origin and moves with it.
                        mouseAttachment = Instantiate(mouseAttachPrefab, highlight.transform);
                        mouseAttachment.transform.localScale = Vector3.one;
                        mouseAttachment.transform.localPosition = Vector3.zero;
                        mouseAttachment.transform.SetAsLastSibling();
                        mouseAttachment.name = "MouseAttachment";

                        module.transform.SetParent(mouseAttachment.transform, false);
                        module.transform.localPosition = Vector3.zero;

                        selectionHighlight.transform.SetParent(selectionLayer.transform);
                        selectionHighlight.transform.localScale = Vector3.one;

                        ShowModuleSelectionMenu(moduleEntity);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the module in mouseObject for StartModulePlacement, starts AttachObjectToMouse on
        /// the highlight that now carries the module, and waits one frame before starting
        /// placement.
        /// </summary>
        public IEnumerator DraggingModule(GameObject module)
        {
            mouseObject = module;
            StartCoroutine(AttachObjectToMouse(selectionHighlight));

            yield return null;

            StartModulePlacement();
        }

        /// <summary>
        /// Handles pointer events on an inventory row, ignoring the same event types and submenu
        /// state as ModuleInputEvent. A click opens the item options menu. Drag events are
        /// forwarded to the inventory ScrollRect through SendMessage, so the list still scrolls,
        /// until the pointer has moved far enough vertically to lift the item out.
        /// </summary>
        public void EquipmentInputEvent(GameObject equipment, EventTriggerType type, PointerEventData data)
        {
            if (type == EventTriggerType.PointerEnter ||
                type == EventTriggerType.PointerExit ||
                type == EventTriggerType.PointerDown ||
                type == EventTriggerType.PointerUp ||
                MainSceneController.subMenuOpened)
            {
                return;
            }

            if (type == EventTriggerType.PointerClick)
            {
                OpenItemOptionsMenu(equipment.GetComponent<EquipmentInventoryItem>());
                return;
            }
            if (type == EventTriggerType.BeginDrag)
            {
                // The start point comes from the mouse when one is present, otherwise from the
                // first touch; beginDrag marks that the following Drag and EndDrag events belong
                // to this gesture.
                initDragPos = Input.mousePresent ? Input.mousePosition : (Vector3)Input.GetTouch(0).position;
                beginDrag = true;
                inventoryEquipmentScroller.GetComponent<ScrollRect>().SendMessage("OnBeginDrag", data);
                return;
            }
            else if (beginDrag)
            {
                if (EventTriggerType.Drag == type)
                {
                    Vector3 vec = Input.mousePresent ? Input.mousePosition : (Vector3)Input.GetTouch(0).position;
                    // Only vertical distance counts. With a start y of 400, a pointer at 435 gives
                    // 35 and lifts the item, while a pointer at 420 gives 20 and scrolls the list.
                    float delta = Mathf.Abs(vec.y - initDragPos.y);
                    if (delta > 30.0f)
                    {
                        beginDrag = false;
                        // Once lifted, the row's EventTrigger is disabled and beginDrag cleared,
                        // so this gesture sends no further events here.
                        equipment.GetComponent<EventTrigger>().enabled = false;

                        HideInventory();

                        selectedObject = equipment;
                        gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 0.5f;
                        SetUILayerState(false);

                        gameManager.playerShipEntity.clickDetector.SetActive(true);

                        GameObject highlight = selectionHighlight;
                        highlight.GetComponent<Image>().color = new Color(highlight.GetComponent<Image>().color.r, highlight.GetComponent<Image>().color.g, highlight.GetComponent<Image>().color.b, 0.0f);

                        highlight.SetActive(true);

                        highlight.GetComponent<RectTransform>().sizeDelta = new Vector2(equipment.GetComponent<RectTransform>().sizeDelta.x, equipment.GetComponent<RectTransform>().sizeDelta.y);
                        // The highlight is placed at the pointer by converting the screen position
                        // into the first zoom canvas.
                        highlight.transform.position = sharedManager.ConvertScreenToCanvasPosition(vec, gameManager.zoomCanvas[0]);

                        mouseAttachment = Instantiate(mouseAttachPrefab, selectionHighlight.transform);
                        mouseAttachment.transform.localScale = Vector3.one;
                        mouseAttachment.transform.localPosition = Vector3.zero;
                        mouseAttachment.transform.SetAsLastSibling();
                        mouseAttachment.name = "MouseAttachment";

                        equipment.transform.SetParent(mouseAttachment.transform, false);
                        equipment.transform.localPosition = Vector3.zero;

                        StartCoroutine(DraggingEquipment(equipment));
                        // The scroller is sent OnEndDrag so its own drag ends when the item is
                        // lifted.
                        inventoryEquipmentScroller.GetComponent<ScrollRect>().SendMessage("OnEndDrag", data);
                    }
                    else
                    {
                        inventoryEquipmentScroller.GetComponent<ScrollRect>().SendMessage("OnDrag", data);
                    }

                    return;
                }
                else if (type == EventTriggerType.EndDrag)
                {
                    // Ends the scroller's drag when the pointer is released before the lift
                    // threshold is reached.
                    inventoryEquipmentScroller.GetComponent<ScrollRect>().SendMessage("OnEndDrag", data);
                    beginDrag = false;
                    return;
                }
            }
            return;
        }

        /// <summary>
        /// Works like DraggingModule but for an inventory row, and ends in CheckEquipmentPlacement.
        /// </summary>
        public IEnumerator DraggingEquipment(GameObject equipment)
        {
            mouseObject = equipment;
            StartCoroutine(AttachObjectToMouse(selectionHighlight));

            yield return null;

            StartEquipmentPlacement();
        }
    }
}
