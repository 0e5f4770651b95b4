/*
 * Drives the main scene's ship HUD and room placement. UpdateStatusPanel rebuilds the energy,
 * shield and HP bars as one segment object per unit, and UpdateStatus then shows, hides and fades
 * those segments as HP changes. The resource and info panels and the three inventory tabs are
 * refreshed or toggled from ship, user and alliance data. Buying a room runs as coroutines:
 * BuyRoomWait builds a highlight with a copy of the room, AttachObjectToMouse drags it while
 * mouseAttached is true, and CheckRoomPlacement snaps it to the grid each frame. On release,
 * CheckRoomPlacement moves, unpacks or builds the room, and AllowMainSceneUpdate resets the shared
 * controller flags.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using PixelStarships;

namespace PixelStarships
{
    public partial class MainSceneUIManager : TempSingleton<MainSceneUIManager>
    {

        /// <summary>
        /// Throws away every existing bar segment and creates new ones sized to fit their frames.
        /// It must run again whenever the maximums change, because UpdateStatus only toggles and
        /// tints the segments in hpBars and never creates them.
        /// </summary>
        public void UpdateStatusPanel()
        {
            Sprite energyBarSprite = spriteManager.GetSpriteByKey("statusBarShieldProgress");
            Sprite hpBarSprite = spriteManager.GetSpriteByKey("statusBarHP");
            Sprite shieldBarSprite = spriteManager.GetSpriteByKey("statusBarShield");

            // One HP segment per 100 max HP, truncated. For example, 1250 gives 12 segments.
            // Shield keeps the raw value here and is turned into segments further down; energy
            // uses MaxPower directly, one segment per point.
            int hpNum = (int)(gameManager.playerShipEntity.MaxHp / 100d);
            int shieldNum = (int)gameManager.playerShipEntity.MaxShield;
            int energyNum = gameManager.playerShipEntity.MaxPower;

            // Iterates over array copies of the lists. Unity's Destroy only takes effect at the
            // end of the frame, so the lists are cleared afterwards to drop the stale references
            // before new segments are added.
            foreach (GameObject curBar in energyBars.ToArray())
            {
                Destroy(curBar);
            }

            foreach (GameObject curBar in shieldBars.ToArray())
            {
                Destroy(curBar);
            }

            foreach (GameObject curBar in hpBars.ToArray())
            {
                Destroy(curBar);
            }

            energyBars.Clear();
            shieldBars.Clear();
            hpBars.Clear();

            float singleBarWidth;

            Rect energyFrameRect = energyBarFrame.GetComponent<RectTransform>().rect;
            // Divides the frame's inner width, after 2 pixels of border and one pixel for each gap
            // between segments, evenly among the segments. For example, a 102-pixel frame with 10
            // segments gives (100 - 9) / 10 = 9.1 pixels each. With a count of zero the result is
            // not finite, but the loop below then creates nothing, so the value is never used.
            singleBarWidth = ((energyFrameRect.width - 2) - (energyNum - 1)) / energyNum;

            for (int i = 0; i < energyNum; i++)
            {
                GameObject bar = GameObject.Instantiate(prefab, energyBarContainer.transform);
                bar.transform.localScale = Vector3.one;
                bar.transform.localPosition = Vector3.zero;
                bar.name = "EnergyBar" + i;
                sharedManager.SetImageWithUnitySprite(bar.GetComponent<Image>(), energyBarSprite);
                // The width goes on a LayoutElement rather than the RectTransform, so the
                // container's layout decides where each segment sits, and the zero local position
                // set above is only a start value.
                bar.AddComponent<LayoutElement>();
                bar.GetComponent<LayoutElement>().preferredWidth = singleBarWidth;
                energyBars.Add(bar);
            }

            energyText.text = localizationManager.GetLocalizedText("ENERGY") + ": " + energyNum;

            // Shield segments round up per 100 points, so 250 shield gives 3 segments and 1 to 100
            // gives one. The shield label shows this segment count, not the raw shield value, and
            // it shows 0 when the panel is hidden.
            int shieldBarNum = Mathf.CeilToInt(shieldNum / 100f);

            // With no shield the whole panel is hidden and no segments are made. This guard also
            // keeps the width division from running with a zero count.
            if (shieldNum > 0)
            {
                shieldPanel.SetActive(true);

                Rect shieldFrameRect = shieldBarFrame.GetComponent<RectTransform>().rect;
                singleBarWidth = ((shieldFrameRect.width - 2) - (shieldBarNum - 1)) / shieldBarNum;

                for (int i = 0; i < shieldBarNum; i++)
                {
                    GameObject bar = GameObject.Instantiate(prefab, shieldBarContainer.transform);
                    bar.transform.localScale = Vector3.one;
                    bar.transform.localPosition = Vector3.zero;
                    bar.name = "ShieldBar" + i;
                    sharedManager.SetImageWithUnitySprite(bar.GetComponent<Image>(), shieldBarSprite);
                    bar.AddComponent<LayoutElement>();
                    bar.GetComponent<LayoutElement>().preferredWidth = singleBarWidth;
                    shieldBars.Add(bar);
                }
            }
            else
            {
                shieldPanel.SetActive(false);
            }
            shieldText.text = localizationManager.GetLocalizedText("SHIELD") + ": " + shieldBarNum;

            Rect hpFrameRect = hpBarFrame.GetComponent<RectTransform>().rect;
            singleBarWidth = ((hpFrameRect.width - 2) - (hpNum - 1)) / hpNum;

            for (int i = 0; i < hpNum; i++)
            {
                GameObject bar = GameObject.Instantiate(prefab, hpBarContainer.transform);
                bar.transform.localScale = Vector3.one;
                bar.transform.localPosition = Vector3.zero;
                bar.name = "HPBar" + i;
                sharedManager.SetImageWithUnitySprite(bar.GetComponent<Image>(), hpBarSprite);
                bar.AddComponent<LayoutElement>();
                bar.GetComponent<LayoutElement>().preferredWidth = singleBarWidth;
                hpBars.Add(bar);
            }
        }

        /// <summary>
        /// Treats ShipCurrentHP as a count of segments, on the same scale as hpBars, which
        /// UpdateStatusPanel builds one per 100 max HP.
        /// </summary>
        public void UpdateStatus()
        {
            // Despite its name, this holds the index of the last segment that stays visible. For
            // example, HP 3.4 gives ceil 4 minus 1 = 3, so segments 0 to 3 are shown. HP 3.0 gives
            // index 2, and HP 0 gives -1, which hides every segment.
            int numEmptyHpBars = (int)Math.Ceiling(ShipCurrentHP) - 1;

            for (int i = 0; i < hpBars.Count; i++)
            {
                if (i <= numEmptyHpBars)
                {
                    hpBars[i].SetActive(true);
                }
                else
                {
                    hpBars[i].SetActive(false);
                }

                // Only the last visible segment is faded, to the fractional part of HP; 3.4 sets
                // segment 3 to alpha 0.4, and a whole value such as 3.0 leaves it at alpha 1.
                // Every other segment is reset to white so that a segment faded on an earlier call
                // does not stay dim after HP changes.
                if (i == numEmptyHpBars)
                {
                    Color color = hpBars[i].GetComponent<Image>().color;
                    color.a = (float)(ShipCurrentHP - numEmptyHpBars);
                    hpBars[i].GetComponent<Image>().color = color;
                }
                else
                {
                    hpBars[i].GetComponent<Image>().color = Color.white;
                }
            }
            // The label rounds to one decimal place and never shows a value below zero, even when
            // ShipCurrentHP goes negative.
            hpText.text = localizationManager.GetLocalizedText("HP") + ": " + Math.Max(0d, Math.Round(ShipCurrentHP, 1));
        }

        /// <summary>
        /// Refreshes credits, crew and the mineral, gas and storage panels from the player ship,
        /// and advances every room's animation frame on each call.
        /// </summary>
        public void UpdateResourcePanel()
        {
            int mineralCapacity = gameManager.playerShipEntity.ship.MineralCapacity;
            int gasCapacity = gameManager.playerShipEntity.ship.GasCapacity;
            int crewCapacity = gameManager.playerShipEntity.ship.CrewCapacity;
            int itemCapacity = gameManager.playerShipEntity.ship.ItemCapacity;

            // Minerals and gas are capped at capacity, so both the number shown and the bar fill
            // stop at full. Crew and item storage are not capped.
            int mineralCapped = Mathf.Min((int)(gameManager.playerShipEntity.ship.TotalMinerals), mineralCapacity);
            int gasCapped = Mathf.Min((int)(gameManager.playerShipEntity.ship.TotalGas), gasCapacity);
            int crewCount =(int)(gameManager.playerShipEntity.ship.TotalCrewInShip);
            int storageUsage = (int)(gameManager.playerShipEntity.ship.TotalItems);

            foreach (RoomEntity roomEntity in gameManager.playerShipEntity.roomEntities.ToArray())
            {
                roomEntity.SetRoomAnimationFrame();
            }

            starbuxText.text = sharedManager.ConvertNumToString(SingletonManager<UserManager>.Instance.user.Credits);
            crewText.text = (crewCount) + "/" + crewCapacity;

            // During a station login the mineral and gas panels are always hidden, whatever the
            // ship's capacities are.
            if (!UserManager.stationLogin)
            {
                // A panel is shown only when its capacity is above zero. The same check keeps the
                // fill division from dividing by zero.
                if (mineralCapacity > 0)
                {
                    mineralPanel.SetActive(true);
                    mineralText.text = sharedManager.ConvertNumToString(mineralCapped);
                    mineralBar.GetComponent<Image>().fillAmount = ((float)mineralCapped / (float)mineralCapacity);
                }
                else
                {
                    mineralPanel.SetActive(false);
                }

                if (gasCapacity > 0)
                {
                    gasPanel.SetActive(true);
                    gasText.text = sharedManager.ConvertNumToString(gasCapped);
                    gasBar.GetComponent<Image>().fillAmount = ((float)gasCapped / (float)gasCapacity);
                }
                else
                {
                    gasPanel.SetActive(false);
                }
            }
            else
            {
                mineralPanel.SetActive(false);
                gasPanel.SetActive(false);
            }
            if (itemCapacity > 0)
            {
                itemStoragePanel.SetActive(true);
                itemStorageText.text = sharedManager.ConvertNumToString(storageUsage);
                // Storage usage is not capped, but Unity's Image clamps fillAmount to the 0 to 1
                // range, so an overfull store shows as a full bar while the text shows the real
                // count.
                itemStorageBar.GetComponent<Image>().fillAmount = ((float)storageUsage / (float)itemCapacity);
            }
            else
            {
                itemStoragePanel.SetActive(false);
            }
        }

        public void UpdateInfoPanel()
        {
            DateTime originDate = SingletonManager<Configuration>.Instance.OriginDate;
            DateTime currentDate = Singleton<SharedManager>.Instance.CurrentTime();
            var difference = currentDate.Subtract(originDate);
            // The stardate is the number of whole days between the configured origin date and the
            // current time from SharedManager. TimeSpan.Days drops any partial day.
            int starDate = (int)difference.Days;

            // The format string itself is the localization key, and its translation must keep the
            // {0} level and {1} name placeholders.
            playerNameText.text = string.Format(localizationManager.GetLocalizedText("Lv.{0} {1}"), gameManager.playerShipEntity.ship.ShipDesign.ShipLevel, SingletonManager<UserManager>.Instance.user.Name);
            starDateText.text = localizationManager.GetLocalizedText("Stardate") + " #" + starDate.ToString();
            trophyText.text = SingletonManager<UserManager>.Instance.user.Trophy.ToString();

            // The alliance button appears only when the player belongs to an alliance and the
            // configuration is not set to hide English. In that case its icon is loaded from the
            // alliance's sprite id.
            if (SingletonManager<AllianceManager>.Instance.playerAlliance != null && !SingletonManager<Configuration>.Instance.ShouldHideEnglish)
            {
                allianceButton.SetActive(true);
                sharedManager.SetImageWithUnitySprite(allianceIcon.GetComponent<UnityEngine.UI.Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteById(SingletonManager<AllianceManager>.Instance.playerAlliance.AllianceSpriteId), true);
            }
            else
            {
                allianceButton.SetActive(false);
            }

        }

        /// <summary>
        /// Each of the three Show*Inventory methods works as a toggle for its own tab. Pressing the
        /// tab that is already open slides the drawer shut, and pressing any other tab opens the
        /// drawer on that tab. Any current selection and dragged object are cleared first.
        /// </summary>
        public void ShowCharacterInventory()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            Deselect();
            ClearMouseAttachments();

            // The scrollers are switched before the open-or-close check, so closing also leaves
            // this tab's scroller active behind the closed drawer.
            characterSortButton.SetActive(true);
            inventoryCharacterScroller.SetActive(true);
            inventoryEquipmentScroller.SetActive(false);
            inventoryRoomScroller.SetActive(false);

            if (inventoryCharacterOpened)
            {
                HideInventory();
            }
            else
            {
                ShowInventory();
                // At most one of the three opened flags is true at a time; setting one clears the
                // other two. ResetInventoryUI clears all three when the drawer closes.
                inventoryCharacterOpened = true;
                inventoryRoomOpened = false;
                inventoryEquipmentOpened = false;
            }
        }

        public void ShowRoomInventory()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            Deselect();
            ClearMouseAttachments();

            characterSortButton.SetActive(false);
            inventoryCharacterScroller.SetActive(false);
            inventoryEquipmentScroller.SetActive(false);
            inventoryRoomScroller.SetActive(true);

            if (inventoryRoomOpened)
            {
                HideInventory();
            }
            else
            {
                ShowInventory();
                inventoryRoomOpened = true;
                inventoryCharacterOpened = false;
                inventoryEquipmentOpened = false;
            }
        }

        public void ShowEquipmentInventory()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            Deselect();
            ClearMouseAttachments();

            characterSortButton.SetActive(false);
            inventoryCharacterScroller.SetActive(false);
            inventoryRoomScroller.SetActive(false);
            inventoryEquipmentScroller.SetActive(true);

            if (inventoryEquipmentOpened)
            {
                HideInventory();
            }
            else
            {
                ShowInventory();
                inventoryEquipmentOpened = true;
                inventoryRoomOpened = false;
                inventoryCharacterOpened = false;
            }
        }

        public void ShowInventory()
        {
            // Tweens the drawer's local y to its own height over half a second, which raises it by
            // exactly one frame height. Calling this again while the drawer is already open, such
            // as when switching tabs, targets the same y, so nothing moves.
            iTween.MoveTo(inventoryFrame, iTween.Hash("y", inventoryFrame.GetComponent<RectTransform>().rect.height, "time", 0.5f, "islocal", true));
        }

        public void HideInventory()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            // Slides the drawer back to local y 0, its closed position, and clears the tab flags
            // straight away, without waiting for the tween to finish.
            iTween.MoveTo(inventoryFrame, iTween.Hash("y", 0f, "time", 0.5f, "islocal", true));
            ResetInventoryUI();
        }

        public void ResetInventoryUI()
        {
            characterSortButton.SetActive(false);
            inventoryCharacterOpened = false;
            inventoryRoomOpened = false;
            inventoryEquipmentOpened = false;
        }

        /// <summary>
        /// Destroys the menu, gives control back to the main scene, and only then runs the optional
        /// callback, so that callback sees the scene flags already reset.
        /// </summary>
        public void DestroyMenu(GameObject menuObject, Action endAction)
        {
            Destroy(menuObject);
            AllowMainSceneUpdate();

            if (endAction != null)
            {
                endAction();
            }
        }

        /// <summary>
        /// Restores the main scene after a menu, drag or placement has ended. It clears the
        /// controller's drag and menu flags, hides the invisible screen and the selection blocker,
        /// fades out the grey screen if it is showing, turns the ship's inner layer back on, and
        /// refreshes notifications on the selected room.
        /// </summary>
        public void AllowMainSceneUpdate()
        {
            // This sets ignoreMouse to true, not false, alongside clearing the other flags.
            MainSceneController.ignoreMouse = true;
            MainSceneController.mouseDragging = false;
            MainSceneController.subMenuOpened = false;
            MainSceneController.selectionMenuOpened = false;
            mouseDragging = false;

            uiInvisibleScreen.SetActive(false);
            selectionBlocker.SetActive(false);

            if (uiGreyScreen.activeInHierarchy)
            {
                sharedManager.FadeImage(uiGreyScreen, 0f, 0.5f, false);
            }

            gameManager.playerShipEntity.SetInnerLayerState(true);
            if (selectedRoom != null)
            {
                selectedRoom.CheckNotifications();
            }
        }

        public void UpdateCompletedAchievements()
        {
            // The badge count is always written, but the icon is hidden when the count is zero.
            int count = SingletonManager<AchievementManager>.Instance.GetNumberOfCollectableAchievements();
            var isAvailable = count > 0;
            availableAchievementsIcon.SetActive(isAvailable);
            availableAchievementsText.text = count.ToString();
        }

        public void UpdateShopAvailablePurchases()
        {
            var myRoomManager = SingletonManager<RoomManager>.Instance;
            var myShip = SingletonManager<ShipManager>.Instance.playerShip;

            // The shop badge adds up purchasable rooms in four categories: weapon, defence,
            // support and resources.
            int count = myRoomManager.GetNumberOfRoomsAvailableToPurchase(CategoryType.Weapon, myShip) +
                        myRoomManager.GetNumberOfRoomsAvailableToPurchase(CategoryType.Defence, myShip) +
                        myRoomManager.GetNumberOfRoomsAvailableToPurchase(CategoryType.Support, myShip) +
                        myRoomManager.GetNumberOfRoomsAvailableToPurchase(CategoryType.Resources, myShip);

            var isAvailable = count > 0;
            shopAvailablePurchasesIcon.SetActive(isAvailable);
            shopAvailablePurchasesText.text = count.ToString();
        }

        /// <summary>
        /// Entry point for a shop purchase. The actual setup runs in BuyRoomWait as a coroutine so
        /// that it can wait for the input release.
        /// </summary>
        public void BuyRoom(RoomDesign roomDesign)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            StartCoroutine(BuyRoomWait(roomDesign));
        }

        public IEnumerator BuyRoomWait(RoomDesign roomDesign)
        {
            // Holds the setup until a left-button or touch release is seen, and only then builds
            // the preview and starts the drag.
            yield return new WaitUntil(() => Input.GetMouseButtonUp(0));
            RoomPrefab thisRoomPrefab = SingletonManager<RoomManager>.Instance.CreateRoomPrefab(roomDesign, SingletonManager<ShipManager>.Instance.playerShip);

            gameManager.playerShipEntity.innerLayer.GetComponent<CanvasGroup>().alpha = 0.5f;
            selectionHighlight.SetActive(true);
            // The highlight is 4 pixels larger than the room in each dimension, 2 on each side.
            // CheckRoomPlacement takes those 4 pixels back off when it works out the room's
            // corner.
            selectionHighlight.GetComponent<RectTransform>().sizeDelta = new Vector2(thisRoomPrefab.room.GetComponent<RectTransform>().sizeDelta.x + 4, thisRoomPrefab.room.GetComponent<RectTransform>().sizeDelta.y + 4);
            // Sets the highlight to a white pulse. CheckRoomPlacement later changes these colour
            // fields each frame to show whether the spot is valid.
            selectionHighlight.GetComponent<FadeAnimator>().minFade = 0.2f;
            selectionHighlight.GetComponent<FadeAnimator>().animTime = 0.5f;
            selectionHighlight.GetComponent<FadeAnimator>().b = 255f;
            selectionHighlight.GetComponent<FadeAnimator>().g = 255f;
            selectionHighlight.GetComponent<FadeAnimator>().r = 255f;
            selectionHighlight.GetComponent<FadeAnimator>().Initialize();


            // The preview is placed under selectionHighlight, so ClearMouseAttachments, which
            // destroys that object's children, removes the preview as well. mouseObject is also
            // the object StartRoomPlacement hands to the placement check.
            mouseObject = Instantiate(mouseAttachPrefab, selectionHighlight.transform);
            mouseObject.transform.localScale = Vector3.one;
            mouseObject.transform.localPosition = Vector3.zero;
            mouseObject.transform.SetAsLastSibling();
            mouseObject.name = "MouseAttachment";
            GameObject newContainer = Instantiate(thisRoomPrefab.container, mouseObject.transform);
            TutorialObject tutorialObject = newContainer.AddComponent<TutorialObject>();
            tutorialObject.tutorialIds = new List<int>(new int[] { 4 });
            tutorialObject.des1 = new List<string>(new string[] { "DRAG the room onto an empty space on your ship to build it" });
            tutorialObject.types = new List<TutorialType>(new TutorialType[] { TutorialType.Tap });

            newContainer.transform.localScale = Vector3.one;
            newContainer.transform.localPosition = Vector3.zero;

            // Stored in a field because on touch devices the placement starts later, from
            // SelectionHighlightClicked, which has no design argument.
            purchasingRoomDesign = roomDesign;

            // With a mouse the drag begins at once. Without one, the highlight is centred and made
            // clickable, the ship's inner layer is turned off, and nothing more happens until the
            // player taps the highlight.
            if (Input.mousePresent)
            {
                StartCoroutine(BeginRoomAttachment(purchasingRoomDesign, selectionHighlight));
            }
            else
            {
                purchasingRoomWithTouchInput = true;
                selectionHighlight.transform.localPosition = Vector3.zero;
                selectionHighlight.GetComponent<Image>().raycastTarget = true;
                gameManager.playerShipEntity.SetInnerLayerState(false);               
            }

        }

        /// <summary>
        /// Has an effect only while a touch purchase is waiting to be tapped. Clearing the flag and
        /// the raycast target makes a second tap do nothing, so only one placement coroutine
        /// starts.
        /// </summary>
        public void SelectionHighlightClicked()
        {
            if (purchasingRoomWithTouchInput)
            {
                selectionHighlight.GetComponent<Image>().raycastTarget = false;
                purchasingRoomWithTouchInput = false;
                StartCoroutine(BeginRoomAttachment(purchasingRoomDesign, selectionHighlight));
            }
        }

        /// <summary>
        /// Starts the follow coroutine first, which sets mouseAttached before its first yield. The
        /// placement check starts one frame later and loops only while mouseAttached stays true.
        /// </summary>
        public IEnumerator BeginRoomAttachment(RoomDesign roomDesign, GameObject roomHighlight)
        {
            StartCoroutine(AttachObjectToMouse(roomHighlight));
            yield return null;
            StartRoomPlacement(roomDesign, roomHighlight, false);
        }

        /// <summary>
        /// Always checks mouseObject, the current attachment, as the room being placed. The moving
        /// flag selects the relocate-or-unpack path instead of the purchase path.
        /// </summary>
        public void StartRoomPlacement(RoomDesign roomDesign, GameObject roomHighlight, bool moving)
        {
            StartCoroutine(CheckRoomPlacement(mouseObject, roomDesign, roomHighlight, moving));
        }

        public IEnumerator CheckRoomPlacement(GameObject room, RoomDesign roomDesign, GameObject roomHighlight, bool moving)
        {
            bool occupied = false;

            selectedGrid = null;
            Grid grid = null;

            FadeAnimator animator = roomHighlight.GetComponent<FadeAnimator>();
            // roomEntity is read only on moving paths, and each of those reads sits behind a check
            // of the moving flag.
            RoomEntity roomEntity = room.GetComponent<RoomEntity>();

            while (mouseAttached)
            {
                Rect selectionHighlightRect = roomHighlight.GetComponent<RectTransform>().rect;
                // These are half the room's size, without the highlight's 4-pixel margin. They
                // convert between the highlight's centre and the top-left corner of the room it
                // surrounds.
                float highlightXorigin = (selectionHighlightRect.width - 4) / 2;
                float highlightYorigin = (roomHighlight.GetComponent<RectTransform>().rect.height - 4) / 2;

                // The highlight is moved into the grid layer for each frame's calculation, so its
                // local position is in grid coordinates. It is moved back to the selection layer
                // at the end of the loop body.
                roomHighlight.transform.SetParent(gameManager.playerShipEntity.gridLayer.transform);
                roomHighlight.transform.localScale = Vector3.one;

                // Looks up the grid cell nearest the room's top-left corner, that is, the centre
                // moved left by half the width and up by half the height.
                selectedGrid = GetNearestGridAtPoint(new Vector3(roomHighlight.transform.localPosition.x - highlightXorigin, roomHighlight.transform.localPosition.y + highlightYorigin, 0), gameManager.playerShipEntity);

                if (selectedGrid != null)
                {
                    // Snaps the highlight so that the room's top-left corner sits exactly on the
                    // chosen cell.
                    roomHighlight.transform.localPosition = new Vector3(selectedGrid.transform.localPosition.x + highlightXorigin, selectedGrid.transform.localPosition.y - highlightYorigin, 0);
                    grid = selectedGrid.GetComponent<Grid>();

                    occupied = SingletonManager<RoomManager>.Instance.GridAreaIsOccupied(grid, roomDesign, gameManager.playerShipEntity);

                    // Moving a room back onto its own current cell turns the highlight yellow.
                    // Otherwise it is green when the area is free and red when it is occupied or
                    // when no cell is under the pointer.
                    if (moving && roomEntity.room != null && selectedGrid == gameManager.playerShipEntity.gridMap.grid[roomEntity.room.Column, roomEntity.room.Row].gameObject)
                    {
                        animator.r = 255f;
                        animator.g = 255f;
                        animator.b = 2f;
                    }
                    else
                    {
                        if (!occupied)
                        {
                            animator.r = 0f;
                            animator.g = 255f;
                            animator.b = 0f;
                        }
                        else
                        {
                            animator.r = 255f;
                            animator.g = 0f;
                            animator.b = 0f;
                        }
                    }
                }                
                else
                {
                    animator.r = 255f;
                    animator.g = 0f;
                    animator.b = 0f;
                }
                roomHighlight.transform.SetParent(selectionLayer.transform);
                roomHighlight.transform.localScale = Vector3.one;
                yield return null;                
            }

            // The values of selectedGrid and occupied come from the last frame before release, so
            // the drop is judged at the spot where the highlight was last shown.
            if (selectedGrid != null && !occupied)
            {
                if (moving)
                {
                    var selectedGridScript = selectedGrid.GetComponent<Grid>();
                    if (roomEntity.room != null)
                    {
                        // The room is moved on the client first, and the server is told
                        // afterwards. A server error then takes the player to the loading scene
                        // through MoveRoomComplete.
                        MoveRoom(roomEntity, selectedGrid);

                        System.Action<ServerMessage> callback = (error) => { MoveRoomComplete(error); };

                        SingletonManager<RoomManager>.Instance.MoveRoom(roomEntity.room, selectedGridScript.row, selectedGridScript.column, callback);
                    }
                    else
                    {
                        // A room with no placed data comes from inventory. The first ship room
                        // with the same design that is still in inventory status is marked as
                        // normal, given the drop cell, and sent to the server.
                        foreach (var room_ in SingletonManager<ShipManager>.Instance.playerShip.Rooms.ToArray())
                        {
                            if(room_.RoomDesignId == roomEntity.inventoryRoomDesign.RoomDesignId && room_.RoomStatus == RoomStatus.Inventory)
                            {
                                room_.RoomStatus = RoomStatus.Normal;
                                room_.Row = selectedGridScript.row;
                                room_.Column = selectedGridScript.column;
                                MoveRoomFromInventory(roomEntity, selectedGrid, room_);

                                System.Action<ServerMessage> callback = (error) => { MoveRoomFromInventoryComplete(error); };

                                SingletonManager<RoomManager>.Instance.MoveRoom(room_, selectedGridScript.row, selectedGridScript.column, callback);

                                break;
                            }
                        }
                    }
                    // Leaves the coroutine before the shared cleanup at its end, because MoveRoom
                    // and MoveRoomFromInventory already deselect, clear the attachment, update the
                    // panels and restore the scene.
                    yield break;
                }
                else
                {
                    RoomManager.RoomButtonClickDelegate buttonDel = new RoomManager.RoomButtonClickDelegate(RoomInputEvent);

                    // Minerals are checked before gas, so if both are short, only the mineral
                    // shortfall is offered for conversion. For example, a 500-mineral room with
                    // 320 in stock gives a shortfall of 180, and the Starbux price is worked out
                    // from that.
                    if (roomDesign.MineralCost > gameManager.playerShipEntity.ship.TotalMinerals)
                    {
                        int leftoverCost = roomDesign.MineralCost - (int)gameManager.playerShipEntity.ship.TotalMinerals;
                        int starbuxCost = sharedManager.GetStarbuxRequiredToPurchaseResources(leftoverCost);


                        System.Action<ServerMessage> successAction = (error) => {
                            if (error != null && starbuxCost > SingletonManager<UserManager>.Instance.user.Credits) return; // insufficient Starbux dialogue already shown
                            // The mineral amount to charge is read when the callback runs, after
                            // the conversion, so it includes the minerals just bought. No Starbux
                            // are charged here, since the conversion already spent them.
                            BuildNewRoom(gameManager.playerShipEntity, 
                            roomDesign.RoomDesignId, grid.row, grid.column, buttonDel, (int)
                            gameManager.playerShipEntity.ship.TotalMinerals,
                            0, 0, error); };

                        string message = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, localizationManager.GetLocalizedText("Minerals"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));

                        ShowOptionsPanel(localizationManager.GetLocalizedText("Not enough resources"), message,
                            () => { ConvertStarbuxToResource(gameManager.playerShipEntity.ship.MineralItem, (int)leftoverCost, starbuxCost, successAction); });

                    }
                    else if (roomDesign.GasCost > gameManager.playerShipEntity.ship.TotalGas)
                    {
                        int leftoverCost = roomDesign.GasCost - (int)gameManager.playerShipEntity.ship.TotalGas;
                        int starbuxCost = sharedManager.GetStarbuxRequiredToPurchaseResources(leftoverCost);

                        System.Action<ServerMessage> successAction = (error) => {
                            if (error != null && starbuxCost > SingletonManager<UserManager>.Instance.user.Credits) return; // insufficient Starbux dialogue already shown
                            BuildNewRoom(gameManager.playerShipEntity,
                            roomDesign.RoomDesignId, grid.row, grid.column, buttonDel, 0,
                            (int)gameManager.playerShipEntity.ship.TotalGas, 0, error);
                        };

                        string message = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, localizationManager.GetLocalizedText("Gas"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));

                        ShowOptionsPanel(localizationManager.GetLocalizedText("Not enough resources"), message,
                            () => { ConvertStarbuxToResource(gameManager.playerShipEntity.ship.GasItem, (int)leftoverCost, starbuxCost, successAction); });
                    }
                    else
                    {
                        // When the ship has enough of both resources, the design's mineral, gas
                        // and Starbux costs are passed straight through, and BuildNewRoom does the
                        // remaining checks and deductions.
                        BuildNewRoom(gameManager.playerShipEntity, roomDesign.RoomDesignId, grid.row, grid.column, buttonDel, (int)roomDesign.MineralCost, (int)roomDesign.GasCost, (int)roomDesign.StarbuxCost);
                    }
                }
            }
            else if (moving)
            {
                // A drop that is invalid while moving puts a placed room back on its recorded
                // cell, or returns an inventory room to the inventory list with its event trigger
                // turned on again.
                if (roomEntity.room != null)
                {
                    SingletonManager<RoomManager>.Instance.MoveRoomToGrid(room, gameManager.playerShipEntity.gridMap.grid[roomEntity.room.Column, roomEntity.room.Row].gameObject, gameManager.playerShipEntity);
                }
                else
                {
                    room.transform.SetParent(inventoryRoomList.transform, false);
                    room.GetComponent<EventTrigger>().enabled = true;
                }
            }
            else
            {
                // A purchase dropped on an invalid spot is reported to the tutorial as a drop on
                // the mining-room placement step.
                SingletonManager<TutorialManager>.Instance.tutorialDrop(TutorialStep.PlaceMiningRoom);
            }

            DeselectRoom(false);
            ClearMouseAttachments();
            // Waits one frame after the attachments are destroyed. Unity removes destroyed objects
            // at the end of the frame, so they are gone before the panels update.
            yield return null;

            UpdateAllResourcePanels();
            AllowMainSceneUpdate();
        }

        public void MoveRoom(RoomEntity roomEntity, GameObject grid)
        {

            // Plays the construction sound at the room's position, moves the room on the client,
            // and runs the same cleanup the placement coroutine skips on this path.
            SingletonManager<SoundManager>.Instance.PlaySound("construction.wav", roomEntity.transform.position);
            SingletonManager<RoomManager>.Instance.MoveRoomToGrid(roomEntity.gameObject, grid, gameManager.playerShipEntity);
            DeselectRoom(false);
            ClearMouseAttachments();
            UpdateAllResourcePanels();
            AllowMainSceneUpdate();
        }

        public void MoveRoomComplete(ServerMessage error)
        {
            if (error != null)
            {
                ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () => { GoToScene("LoadingScene"); });
            }
        }

        public void MoveRoomFromInventory(RoomEntity roomEntity, GameObject grid, Room thisRoom)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("construction.wav", roomEntity.transform.position);

            // The room's manufacture start time is set to one minute after the current time.
            thisRoom.ManufactureStartDate = sharedManager.CurrentTime().AddMinutes(1);



            RoomManager.RoomButtonClickDelegate buttonDel = new RoomManager.RoomButtonClickDelegate(RoomInputEvent);
            // Builds the placed room on the ship from the room's data and design. The dragged
            // inventory entry is then returned to the inventory list with its trigger turned on
            // again.
            SingletonManager<RoomManager>.Instance.CreateRoom(gameManager.playerShipEntity, thisRoom, roomEntity.inventoryRoomDesign, buttonDel);
            roomEntity.transform.SetParent(inventoryRoomList.transform, false);
            roomEntity.GetComponent<EventTrigger>().enabled = true;
            DeselectRoom(false);
            ClearMouseAttachments();
            UpdateAllResourcePanels();
            AllowMainSceneUpdate();
        }

        public void MoveRoomFromInventoryComplete(ServerMessage error)
        {
            if (error != null)
            {
                ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () => { GoToScene("LoadingScene"); });
            }
        }

        /// <summary>
        /// A non-null error means an earlier step, such as a resource conversion, failed. It is
        /// shown as a popup that leads to the loading scene, and no build is attempted.
        /// </summary>
        public void BuildNewRoom(ShipEntity shipEntity, int roomDesignID, int row, int column, RoomManager.RoomButtonClickDelegate buttonDel, int mineralCost, int gasCost, int starbuxCost, ServerMessage error = null)
        {
            if (error == null)
            {
                // The Starbux check comes before the construction limit check, so a player who is
                // short of Starbux sees that dialogue even if the limit is also reached.
                if (starbuxCost > SingletonManager<UserManager>.Instance.user.Credits)
                {
                    ShowInsufficientStarbuxDialogue(starbuxCost);
                }
                else if (gameManager.playerShipEntity.ship.TotalRoomsUnderConstruction < SingletonManager<ResearchManager>.Instance.GetMaxConstructionLimit())
                {
                    // Resources and credits are deducted on the client before the server call. A
                    // server error later shows a popup and leads to the loading scene, where
                    // nothing is refunded.
                    gameManager.playerShipEntity.ship.TotalMinerals -= mineralCost;
                    gameManager.playerShipEntity.ship.TotalGas -= gasCost;
                    SingletonManager<UserManager>.Instance.user.Credits -= starbuxCost;

                    SingletonManager<RoomManager>.Instance.BuildNewRoom(shipEntity, roomDesignID, row, column, buttonDel, (serverError) => { BuildNewRoomComplete(serverError); });

                    UpdateShopAvailablePurchases();
                    UpdateResourcePanel();
                    selectionBlocker.SetActive(false);
                    SingletonManager<SoundManager>.Instance.PlaySound("constructionComplete.wav", shipEntity.gridMap.grid[column, row].transform.position);
                }
                else
                {
                    // At the construction limit, the player is offered a rush of the room closest
                    // to completion. The rush price comes from that room's remaining construction
                    // time. Confirming rushes it and then calls BuildNewRoom again with the same
                    // arguments.
                    RoomEntity speedUpRoom = shipEntity.GetRoomWithShortestConstructionTime();
                    int rushCost = sharedManager.GetSpeedUpCostWithConstructionTime(speedUpRoom.room.ConstructionTimeRemaining);

                    System.Action starbuxAction = delegate
                    {
                        RushRoomConstructionClosestToCompletion(speedUpRoom, rushCost,
                            () => BuildNewRoom(shipEntity, roomDesignID, row, column, buttonDel, mineralCost, gasCost, starbuxCost));
                    };

                    string message = string.Format("You have reached the maximum number of concurrent constructions allowed. Do you wish to spend {0} to complete the construction of {1}?", rushCost, speedUpRoom.room.RoomName);
                    ShowOptionsPanel(localizationManager.GetLocalizedText("Construction Limit Reached"), message, starbuxAction);
                }
            }
            else
            {
                ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () => { GoToScene("LoadingScene"); });
            }
        }

        public void BuildNewRoomComplete(ServerMessage error)
        {
            if (error != null)
            {
                ShowPopupPanel(localizationManager.GetLocalizedText("Oops"), error.Message, true, () => { GoToScene("LoadingScene"); });
            }
        }

        /// <summary>
        /// Charges the player and finishes the room at once, but only if the room is under
        /// construction or upgrading. For any other status, neither the charge nor completeAction
        /// happens, so a retry passed in by BuildNewRoom does not run.
        /// </summary>
        public void RushRoomConstructionClosestToCompletion(RoomEntity roomEntity, int starbuxCost, Action completeAction)
        {
            Room thisRoom = roomEntity.room;

            if (starbuxCost > SingletonManager<UserManager>.Instance.user.Credits)
            {
                ShowInsufficientStarbuxDialogue(starbuxCost);
            }
            else
            {
                selectionBlocker.SetActive(false);

                if (thisRoom.RoomStatus == RoomStatus.UnderConstruction ||
            thisRoom.RoomStatus == RoomStatus.Upgrading)
                {
                    SingletonManager<UserManager>.Instance.user.Credits -= starbuxCost;

                    SingletonManager<RoomManager>.Instance.RushRoomConstruction(thisRoom.RoomId);
                    // The local timer is stopped and the room is marked finished right after the
                    // server rush call, without waiting for any reply.
                    roomEntity.StopRoomConstructionTimer();
                    roomEntity.ConstructionFinished(false);
                    UpdateResourcePanel();
                    completeAction();
                }
            }
        }

        public void ClearMouseAttachments()
        {
            // Destroys every child of the selection highlight, including the mouse attachment that
            // BuyRoomWait placed under it.
            sharedManager.DestroyAllChildObjects(selectionHighlight.transform);
        }

        /// <summary>
        /// Moves the object to the mouse tracker's position each frame while keeping its own z
        /// value. It stops on the frame the left button or touch is released. Clearing
        /// mouseAttached then ends the loop in CheckRoomPlacement.
        /// </summary>
        public IEnumerator AttachObjectToMouse(GameObject mouseObj)
        {
            if (Input.mousePresent)
            {
                MainSceneController.mouseDragging = false;
            }
            mouseAttached = true;
            // Fades the ship's exterior to zero over half a second for as long as the object is
            // being dragged.
            sharedManager.FadePanel(gameManager.playerShipEntity.shipExterior, 0f, 0.5f, false);
            while (!Input.GetMouseButtonUp(0))
            {
                Vector3 mousePos = gameManager.mouseTracker.transform.position;
                mouseObj.transform.position = new Vector3(mousePos.x, mousePos.y, mouseObj.transform.position.z);
                yield return null;
            }
            mouseAttached = false;
        }
    }
}
