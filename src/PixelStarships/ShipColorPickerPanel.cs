/*
 * Runs the ship paint, skin and sticker editor as a dialog that slides in over the player's ship
 * and previews every change directly on that ship before anything is sent. Awake builds the frame
 * art and drag handlers once, for the first instance only. OpenMenu snapshots the shader hue,
 * saturation and brightness, the selected skin and the placed stickers into the panel's fields.
 * Drags on the three settings areas step the shared ship material, the skin arrows cycle a skin
 * index, and sticker clicks and drags edit a temporary list of sticker entities. Saving sends
 * paint, then skin, then stickers, each request started only from the previous one's successful
 * callback; a successful save or a cancel ends in CloseMenu, whose tween completion calls
 * CloseMenuEnd.
 */
namespace PixelStarships
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.EventSystems;
    using UnityEngine.Events;

    /// <summary>
    /// Ship color picker panel.
    /// </summary>
    public class ShipColorPickerPanel : DialogPanel
    {
        /// <summary>
        /// Singleton game object.
        /// </summary>
		public static GameObject singletonObject;

        /// <summary>
        /// Cancel button.
        /// </summary>
		public GameObject cancelButton;

        /// <summary>
        /// Save button.
        /// </summary>
        public GameObject saveButton;

        /// <summary>
        /// Hue saturation settings container.
        /// </summary>
		public GameObject hueSettings;

        /// <summary>
        /// Hue saturation settings bar frame.
        /// </summary>
		public GameObject hueSettingsBarFrame;

        /// <summary>
        /// Hue saturation settings bar container.
        /// </summary>
		public GameObject hueSettingsBarContainer;

        /// <summary>
        /// Saturation settings container.
        /// </summary>
        public GameObject saturationSettings;

        /// <summary>
        /// Saturation settings bar frame.
        /// </summary>
        public GameObject saturationSettingsBarFrame;

        /// <summary>
        /// Saturation settings bar container.
        /// </summary>
        public GameObject saturationSettingsBarContainer;

        /// <summary>
        /// Brightness settings container.
        /// </summary>
        public GameObject brightnessSettings;

        /// <summary>
        /// Brightness settings bar frame.
        /// </summary>
        public GameObject brightnessSettingsBarFrame;

        /// <summary>
        /// Brightness settings bar container.
        /// </summary>
        public GameObject brightnessSettingsBarContainer;

        /// <summary>
        /// The paint disable panel.
        /// </summary>
        public GameObject paintDisablePanel;

        /// <summary>
        /// The selected skin icon.
        /// </summary>
        public GameObject selectedSkinIcon;

        /// <summary>
        /// The sticker scroller.
        /// </summary>
        public ScrollRect stickerScroller;

        /// <summary>
        /// The sticker disable panel.
        /// </summary>
        public GameObject stickerDisablePanel;

        /// <summary>
        /// The sticker list.
        /// </summary>
        public GameObject stickerList;

        /// <summary>
        /// The sticker used text.
        /// </summary>
        public Text stickerUsedText;

        /// <summary>
        /// The hue bars.
        /// </summary>
        private List<GameObject> hueBars = new List<GameObject>();

        /// <summary>
        /// The saturation bars.
        /// </summary>
        private List<GameObject> saturationBars = new List<GameObject>();

        /// <summary>
        /// The brightness bars.
        /// </summary>
        private List<GameObject> brightnessBars = new List<GameObject>();

        /// <summary>
        /// The original drag position.
        /// </summary>
        private Vector2 originalDragPosition;

        /// <summary>
        /// The original hue.
        /// </summary>
        private float originalHue;

        /// <summary>
        /// The original saturation.
        /// </summary>
        private float originalSaturation;

        /// <summary>
        /// The original brightness.
        /// </summary>
        private float originalBrightness;

        /// <summary>
        /// The last hue.
        /// </summary>
        private float lastHue;

        /// <summary>
        /// The last saturation.
        /// </summary>
        private float lastSaturation;

        /// <summary>
        /// The last brightness.
        /// </summary>
        private float lastBrightness;

        /// <summary>
        /// List of available skins.
        /// </summary>
        private List<Item> availableSkins = new List<Item>();

        /// <summary>
        /// List of available stickers.
        /// </summary>
        private List<Item> availableStickers = new List<Item>();

        /// <summary>
        /// The blank sprite.
        /// </summary>
        private Sprite blankSprite;

        /// <summary>
        /// The index of the current skin.
        /// </summary>
        private int currentSkinIndex = -1;

        /// <summary>
        /// The generic prefab.
        /// </summary>
        private GameObject genericPrefab;

        /// <summary>
        /// The temporary sticker positions.
        /// </summary>
        private List<StickerEntity> tempStickerEntities = new List<StickerEntity>();

        /// <summary>
        /// The sticker prefab.
        /// </summary>
        private GameObject stickerPrefab;

        /// <summary>
        /// Whether the sticker should show the exterior.
        /// </summary>
        private bool showExterior = true;

        /// <summary>
        /// The amount of stickers allowed.
        /// </summary>
        private int stickerLimit = 1;

        /// <summary>
        /// Whether the sticker was moved.
        /// </summary>
        private bool movedSticker = false;

        /// <summary>
        /// Awake this instance and decorate the frame.
        /// </summary>
        protected override void Awake()
        {
            // Only the first panel instance claims the static slot and runs this setup, including
            // base.Awake. Any later instance skips everything here and then destroys itself when
            // OpenMenu runs on it.
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();

                // The Sprite returned here is not UnityEngine.Sprite: it carries an image file id
                // and a pixel rectangle, which ConvertAssetToSprite cuts into a Unity sprite that
                // can then be assigned to UI images.
                Sprite tile = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("color_statusBarBG");
                UnityEngine.Sprite slicedFrame = SingletonManager<AssetFileManager>.Instance.ConvertAssetToSprite(
                    tile.ImageFileId + ".png", tile.X, tile.Y + tile.Height, tile.Width, tile.Height, 0.5f, 0.5f,
                    true, 1, 1, 1, 1);
                // One converted frame serves all three bar frames; drawing it as Sliced lets Unity
                // stretch it to each frame's size while keeping the borders intact.
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(
                    hueSettingsBarFrame.GetComponent<Image>(), slicedFrame, false, Image.Type.Sliced);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(
                    saturationSettingsBarFrame.GetComponent<Image>(), slicedFrame, false, Image.Type.Sliced);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(
                    brightnessSettingsBarFrame.GetComponent<Image>(), slicedFrame, false, Image.Type.Sliced);

                // The same disabled sprite is passed for both states that SetImageSpriteStates
                // takes, for both the cancel and save buttons.
                Sprite buttonDisabled = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("buttonGreenDisabled");
                Singleton<SharedManager>.Instance.SetImageSpriteStates(
                    cancelButton.GetComponent<Button>(), buttonDisabled, buttonDisabled);
                Singleton<SharedManager>.Instance.SetImageSpriteStates(
                    saveButton.GetComponent<Button>(), buttonDisabled, buttonDisabled);

                // The three settings areas share the same begin and end handlers but each has its
                // own drag handler. The begin handler records where the pointer started, and the
                // end handler commits the dragged values. A drag must pass through begin, drag and
                // end in that order for ColorChange to measure from the right origin and start
                // from the right base.
                Singleton<SharedManager>.Instance.SetEventTrigger(
                    hueSettings, EventTriggerType.BeginDrag, (data) =>
                    {
                        BeginColorChange((PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    saturationSettings, EventTriggerType.BeginDrag, (data) =>
                    {
                        BeginColorChange((PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    brightnessSettings, EventTriggerType.BeginDrag, (data) =>
                    {
                        BeginColorChange((PointerEventData)data);
                    });

                // The setting type bound to each area decides which single channel ColorChange
                // moves; the other two channels are passed through unchanged from the last
                // committed values.
                Singleton<SharedManager>.Instance.SetEventTrigger(
                    hueSettings, EventTriggerType.Drag, (data) =>
                    {
                        ColorChange(ColorSettingType.Hue, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    saturationSettings, EventTriggerType.Drag, (data) =>
                    {
                        ColorChange(ColorSettingType.Saturation, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    brightnessSettings, EventTriggerType.Drag, (data) =>
                    {
                        ColorChange(ColorSettingType.Brightness, (PointerEventData)data);
                    });

                // EndColorChange reads the values back from the material, which ColorChange wrote
                // during the drag, and makes them the base for the next drag.
                Singleton<SharedManager>.Instance.SetEventTrigger(
                    hueSettings, EventTriggerType.EndDrag, (data) =>
                    {
                        EndColorChange((PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    saturationSettings, EventTriggerType.EndDrag, (data) =>
                    {
                        EndColorChange((PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    brightnessSettings, EventTriggerType.EndDrag, (data) =>
                    {
                        EndColorChange((PointerEventData)data);
                    });

                // blankSprite is what the skin icon and the exterior skin show whenever
                // currentSkinIndex is -1, meaning no skin is chosen.
                blankSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("blankPixel");
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(selectedSkinIcon, blankSprite, false, Image.Type.Simple);

                // Skin and sticker items are read once here. currentSkinIndex indexes into
                // availableSkins, and each entry of availableStickers becomes one choice button in
                // InitializeStickerDesigns.
                availableSkins = gameManager.playerShipEntity.ship.GetAllItemsBySubType(ItemSubType.Skin);
                availableStickers = gameManager.playerShipEntity.ship.GetAllItemsBySubType(ItemSubType.Sticker);

                // Each child of a bar container becomes one segment, kept in child order.
                // UpdateBars lights the first N segments of each list, so the number of children
                // sets how many steps each bar can show.
                foreach (Transform hueBarTransform in hueSettingsBarContainer.transform)
                {
                    hueBars.Add(hueBarTransform.gameObject);
                }
                foreach (Transform saturationBarTransform in saturationSettingsBarContainer.transform)
                {
                    saturationBars.Add(saturationBarTransform.gameObject);
                }
                foreach (Transform brightnessBarTransform in brightnessSettingsBarContainer.transform)
                {
                    brightnessBars.Add(brightnessBarTransform.gameObject);
                }

                // Both prefabs are loaded from Resources by name. genericPrefab is used for the
                // sticker choice buttons, and stickerPrefab for placed stickers and their shadows.
                genericPrefab = Resources.Load("GenericCenterObject") as GameObject;
                stickerPrefab = Resources.Load("StickerPrefab") as GameObject;
            }
        }

		/// <summary>
		/// Opens the menu.
		/// </summary>
		public override void OpenMenu()
		{
			// Only the instance that owns the static slot opens; a duplicate instance destroys
			// itself instead of showing.
			if (singletonObject == gameObject)
			{
                SingletonManager<SoundManager>.Instance.PlaySound ("menuOpen.wav");

				uiManager.ResetInventoryUI();

                // The panel slides up by its own height over half a second. CloseMenu slides it
                // down by the same height, so the two moves cancel out.
                iTween.MoveTo (
					gameObject, iTween.Hash (
						"y", transform.localPosition.y + GetComponent<RectTransform>().rect.height,
						"time", 0.5f,
						"islocal", true));

                // The inventory frame moves to the UI position for -50 while the panel is open;
                // CloseMenu moves it back to 0.
                iTween.MoveTo (
					uiManager.inventoryFrame, iTween.Hash (
						"y", Singleton<SharedManager>.Instance.GetUIPositionY(-50f),
						"time", 0.5f,
						"islocal", true));

                gameManager.EnvelopCanvasOverShip (1.2f);

                uiManager.SetNonMenuPanelUIState (false);

                // This is the same call as the show branch of ToggleShipExterior, so the exterior
                // starts visible, matching showExterior's initial true.
                Singleton<SharedManager>.Instance.FadePanel (gameManager.playerShipEntity.shipExterior, 1.0f, 0.5f, false, 0.0f, true);

                // The originals are kept for CancelColorChanges to write back. The last values
                // start equal to them because every drag in ColorChange is measured from the last
                // committed values.
                Material mat = SingletonManager<ShipManager>.Instance.playerShip.sharedMaterial;
                originalHue = mat.GetFloat ("_Hue");
                originalSaturation = mat.GetFloat ("_Saturation");
                originalBrightness = mat.GetFloat ("_Brightness");
                lastHue = originalHue;
                lastSaturation = originalSaturation;
                lastBrightness = originalBrightness;
                UpdateBars (originalHue, originalSaturation, originalBrightness);

                // A SkinItemDesignId of 0 skips the search. If the id is not found among
                // availableSkins, currentSkinIndex keeps its value, which is -1 on a fresh panel,
                // and the icon then shows blankSprite.
                if(gameManager.playerShipEntity.ship.SkinItemDesignId != 0)
                {
                    for(int skinIndex = 0; skinIndex < availableSkins.Count; skinIndex++)
                    {
                        if (availableSkins[skinIndex].ItemDesignId == gameManager.playerShipEntity.ship.SkinItemDesignId)
                        {
                            currentSkinIndex = skinIndex;
                            break;
                        }
                    }
                }

                // Any completed Paint research hides the paint overlay. Without such research,
                // this code leaves the overlay as it is.
                Research highestResearch = SingletonManager<ResearchManager>.Instance.GetHighestCompletedResearchOfType(
                    ResearchDesignType.Paint);
                if (highestResearch != null)
                {
                    paintDisablePanel.SetActive (false);
                }

                // Sticker editing is switched on only here. The limit comes from the argument of
                // the highest completed StickerCapacity research, floored at 0: an argument of 3
                // allows three stickers, and a negative argument allows none. Without that
                // research, stickerLimit keeps its field default of 1.
                Research highestStickerResearch = SingletonManager<ResearchManager>.Instance.GetHighestCompletedResearchOfType(
                    ResearchDesignType.StickerCapacity);
                if (highestStickerResearch != null)
                {
                    stickerDisablePanel.SetActive (false);
                    stickerUsedText.gameObject.SetActive (true);
                    stickerList.GetComponent<CanvasGroup>().interactable = true;
                    stickerList.GetComponent<CanvasGroup>().blocksRaycasts = true;
                    stickerScroller.enabled = true;
                    stickerLimit = Mathf.Max (0, highestStickerResearch.ResearchDesign.Argument);
                }

                // The icon shows the matched skin's ImageSprite, or blankSprite when
                // currentSkinIndex is -1.
                Sprite displayedIcon = currentSkinIndex != -1 ? availableSkins[currentSkinIndex].ItemDesign.ImageSprite : blankSprite;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(selectedSkinIcon, displayedIcon, false, Image.Type.Simple);

				// Existing stickers are rebuilt as editable entities before the design buttons are
				// added, so the used count shown starts from the saved stickers.
				InitializeExistingStickers();
				InitializeStickerDesigns();
            }
            else
            {
                // The duplicate is removed so only the instance held in singletonObject edits the
                // shared material and the sticker lists.
                Destroy(gameObject);
            }
		}

        /// <summary>
        /// Closes the menu.
        /// </summary>
        public override void CloseMenu()
        {
            // This runs at the end of a successful save and at the end of a cancel. The fade uses
            // the same show call as OpenMenu, so the exterior comes back visible even if
            // ToggleShipExterior hid it.
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            Singleton<SharedManager>.Instance.FadePanel (gameManager.playerShipEntity.shipExterior, 1.0f, 0.5f, false, 0.0f, true);

            // This reverses the slide from OpenMenu by subtracting the panel height.
            iTween.MoveTo (
                gameObject, iTween.Hash (
                    "y", transform.localPosition.y - GetComponent<RectTransform>().rect.height,
                    "time", 0.5f, 
                    "islocal", true));

            // The completion callback sits on the inventory tween, which starts after a 0.2 second
            // delay and lasts 0.5 seconds. CloseMenuEnd therefore runs about 0.7 seconds after
            // closing begins, after the panel's own half-second slide has also finished.
            iTween.MoveTo (
                uiManager.inventoryFrame, iTween.Hash (
                    "y", 0f,
                    "time", 0.5f,
                    "islocal", true,
                    "delay", 0.2f,
                    "oncomplete", "CloseMenuEnd",
                    "oncompletetarget", gameObject));

            uiManager.SetNonMenuPanelUIState (true);

            gameManager.EnvelopCanvasOverShip (1.2f);
        }

        /// <summary>
        /// Restart eveything.
        /// </summary>
        public void CloseMenuEnd()
        {
            // Main scene updates are allowed again before DestroyMenu runs; the drag handlers in
            // this panel make the same call whenever they clear mouseDragging.
            uiManager.AllowMainSceneUpdate ();
            DestroyMenu();
        }

        /// <summary>
        /// Cancels the color changes.
        /// </summary>
        public void CancelColorChanges()
        {
            // The skin is reverted from the ship's stored SkinItemDesignId rather than from
            // currentSkinIndex, because SwitchSkinIcon only changes the preview. The aspect ratio
            // divides the sprite's pixel Width by its Height; for example, a 200 by 100 logo gives
            // 2.
            Sprite skin = gameManager.playerShipEntity.ship.SkinItemDesignId != 0 ? gameManager.playerShipEntity.ship.SkinItemDesign.LogoSprite : SingletonManager<SpriteManager>.Instance.GetSpriteByKey("blankPixel");
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(gameManager.playerShipEntity.exteriorSkin, skin, false, Image.Type.Simple);
            gameManager.playerShipEntity.exteriorSkin.GetComponent<AspectRatioFitter>().aspectRatio = (float)skin.Width / (float)skin.Height;
            gameManager.playerShipEntity.UpdateAllRoomExteriorSkins(skin);

            // This writes the snapshot taken in OpenMenu back to the shared material, undoing
            // every drag made in this session.
            UpdateShipColor(originalHue, originalSaturation, originalBrightness);

            // The loop runs over an array copy, so it stays valid even if DestroySticker changes
            // tempStickerEntities; the list is emptied afterwards.
            foreach(StickerEntity stickerEntity in tempStickerEntities.ToArray())
            {
                stickerEntity.DestroySticker();
            }
			tempStickerEntities.Clear();

            // Saved stickers are rebuilt with temp set to false, so they get no shadow and no
            // input triggers. They go back into the ship's own list, which
            // InitializeExistingStickers emptied when the panel opened.
            foreach(Sticker sticker in gameManager.playerShipEntity.ship.UsedStickers.ToArray())
            {
				gameManager.playerShipEntity.stickerEntities.Add(CreateStickerEntity(sticker, false));
            }

            CloseMenu();
        }

        /// <summary>
        /// Confirms the color changes.
        /// </summary>
        public void ConfirmColorChanges()
        {
			// The wait panel stays up across all three requests. It is closed in
			// SaveStickersComplete, or in whichever earlier callback reports an error.
			uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));

            Action<ServerMessage> action = (error) => SaveColorComplete(error);
            Material mat = SingletonManager<ShipManager>.Instance.playerShip.sharedMaterial;

            // Values are clamped again in double before sending: brightness to -0.1..0.1,
            // saturation to -1..1, and hue to -180..180. For example, a lastBrightness of 0.13
            // would be sent as 0.1.
            double clampedBrightness = Math.Max (-0.1, Math.Min (0.1, lastBrightness));
            Debug.LogWarning ("Brightness: " + clampedBrightness);
            double clampedSaturation = Math.Max (-1, Math.Min (1, lastSaturation));
            Debug.LogWarning ("Saturation: " + clampedSaturation);
            double clampedHue = Math.Max (-180, Math.Min (180, lastHue));
            Debug.LogWarning ("Hue: " + clampedHue);

            // Only the paint is sent here. Skin and stickers follow from SaveColorComplete, so if
            // the paint request fails, neither of them is sent.
            SingletonManager<ShipManager>.Instance.UpdateShipPaint(
                gameManager.playerShipEntity.ship.ShipId, clampedBrightness, 
                clampedSaturation, clampedHue, action);
        }

        /// <summary>
        /// Saves the color complete.
        /// </summary>
        /// <param name="error">Error.</param>
        public void SaveColorComplete(ServerMessage error)
        {
            // On success the skin request is chained. The chosen design id is fixed at this point
            // and captured by the callback, with index -1 mapped to design id 0.
            if (error == null)
            {
				int confirmedItemDesignId = currentSkinIndex != -1 ? availableSkins[currentSkinIndex].ItemDesignId : 0;

				Action<ServerMessage> action = (serverError) => SaveSkinComplete(serverError, confirmedItemDesignId);
                SingletonManager<ShipManager>.Instance.UpdateShipSkin(gameManager.playerShipEntity.ship.ShipId, confirmedItemDesignId, action);
            }
            else
            {
				// On failure the wait panel closes and the server message is shown. The panel
				// stays open with its previews, so the user can save again or cancel.
				uiManager.CloseWaitPanel();
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
            }
        }

		public void SaveSkinComplete(ServerMessage error, int confirmedItemDesignId)
		{
			if (error == null)
			{
				// The ship's skin id is set locally as soon as the skin request succeeds, before
				// stickers are sent. If the sticker request then fails, CancelColorChanges
				// restores this new skin, since it reads this id.
				gameManager.playerShipEntity.ship.SkinItemDesignId = confirmedItemDesignId;

				List<Sticker> newUsedStickers = new List<Sticker>();

				// Dragging moves only the transform, so each temporary sticker's current
				// anchoredPosition is copied into its Sticker record before it is added to the
				// outgoing list.
				foreach (StickerEntity stickerEntity in tempStickerEntities.ToArray())
				{
					stickerEntity.sticker.xPos = stickerEntity.GetComponent<RectTransform> ().anchoredPosition.x;
					stickerEntity.sticker.yPos = stickerEntity.GetComponent<RectTransform> ().anchoredPosition.y;
					newUsedStickers.Add (stickerEntity.sticker);
				}

				string stickersString = string.Empty;

				foreach (Sticker sticker in newUsedStickers.ToArray ())
				{
					stickersString += (stickersString != string.Empty ? "|" : string.Empty) + 
						string.Format (CultureInfo.InvariantCulture, "{0}@{1}-{2}", sticker.itemDesignId, sticker.xPos, sticker.yPos);
				}

				// newUsedStickers is captured so that the ship's list is replaced only after the
				// server accepts the stickers.
				Action<ServerMessage> action = (serverError) => SaveStickersComplete(serverError, newUsedStickers);
				SingletonManager<ShipManager>.Instance.UpdateShipStickers(
					gameManager.playerShipEntity.ship.ShipId, string.Format("{0}", stickersString), action);
			}
			else
			{
				uiManager.CloseWaitPanel();
				uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
			}
		}

        /// <summary>
        /// Saves the stickers complete.
        /// </summary>
        /// <param name="error">Error.</param>
        /// <param name="newUsedStickers">New used stickers.</param>
		public void SaveStickersComplete(ServerMessage error, List<Sticker> newUsedStickers)
        {
			// The wait panel is closed first on both branches, because this is the last request in
			// the chain.
			uiManager.CloseWaitPanel();

			if (error == null)
			{
                // Each sticker's shadow object and EventTrigger are destroyed so it can no longer
                // be edited, and the entity moves into the ship's own list, replacing the entities
                // that InitializeExistingStickers removed.
                gameManager.playerShipEntity.ship.UsedStickers.Clear();

				foreach (StickerEntity stickerEntity in tempStickerEntities.ToArray())
				{
                    Destroy (stickerEntity.shadow);
                    Destroy (stickerEntity.GetComponent<EventTrigger>());

					gameManager.playerShipEntity.stickerEntities.Add(stickerEntity);
				}

				// The list built in SaveSkinComplete becomes the ship's saved sticker list.
				gameManager.playerShipEntity.ship.UsedStickers = newUsedStickers;

				CloseMenu();
			}
			else
			{
				// On failure the panel stays open and the temporary stickers remain editable,
				// while the ship's skin id already holds the saved skin.
				uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message);
			}
        }

        /// <summary>
        /// Begins the color change.
        /// </summary>
        /// <param name="data">Data.</param>
        public void BeginColorChange (PointerEventData data)
        {
            // This records the pointer's starting screen position. ColorChange measures every drag
            // event from this point, not from the previous event.
            uiManager.mouseDragging = true;
            originalDragPosition = data.position;
        }

        /// <summary>
        /// Changes the ship color.
        /// </summary>
        /// <param name="colorType">Color setting type.</param>
        /// <param name="data">Data.</param>
        public void ColorChange (ColorSettingType colorType, PointerEventData data)
        {
            float currentHue = lastHue;
            float currentSaturation = lastSaturation;
            float currentBrightness = lastBrightness;
            // Only vertical movement counts. The offset is turned into whole 10-pixel steps with
            // Floor. For hue, a rise of 37 gives Floor(3.7) = 3 steps, or +0.15. A drop of only 5
            // already gives Floor(-0.5) = -1 step, or -0.05.
            float deltaPercent = data.position.y - originalDragPosition.y;
            float change = 0;

            switch (colorType)
            {
                case ColorSettingType.Hue:
                    change = Mathf.Floor (deltaPercent / 10) * 0.05f;
                    // Hue is kept in 0..1, saturation in -1..1 and brightness in -0.1..0.1. The
                    // base is the value committed when the drag began, so the result follows the
                    // pointer's total offset rather than adding up per event.
                    currentHue = Mathf.Max (0, Mathf.Min (1, lastHue + change));
                    break;

                case ColorSettingType.Saturation:
                    change = Mathf.Floor (deltaPercent / 10) * 0.1f;
                    currentSaturation = Mathf.Max (-1, Mathf.Min (1, lastSaturation + change));
                    break;

                case ColorSettingType.Brightness:
                    change = Mathf.Floor (deltaPercent / 10) * 0.01f;
                    currentBrightness = Mathf.Max (-0.1f, Mathf.Min (0.1f, lastBrightness + change));
                    break;
            }

            // The last fields are not changed here. EndColorChange adopts the material values
            // afterwards, and those values already include the clamping done above.
            UpdateBars(currentHue, currentSaturation, currentBrightness);
            UpdateShipColor(currentHue, currentSaturation, currentBrightness);
        }

        /// <summary>
        /// Ends the color change.
        /// </summary>
        /// <param name="data">Data.</param>
        public void EndColorChange (PointerEventData data)
        {
            // Releasing the drag clears the flag that BeginColorChange set and allows main scene
            // updates again.
            uiManager.mouseDragging = false;
            uiManager.AllowMainSceneUpdate ();

            // The committed values are read back from the shared material, which holds the last
            // preview written by UpdateShipColor.
            Material mat = SingletonManager<ShipManager>.Instance.playerShip.sharedMaterial;
            lastHue = mat.GetFloat ("_Hue");
            lastSaturation = mat.GetFloat ("_Saturation");
            lastBrightness = mat.GetFloat ("_Brightness");
        }

        /// <summary>
        /// Updates the bars.
        /// </summary>
        public void UpdateBars (float hue, float saturation, float brightness)
        {
            // Each value is shifted to start at 0, divided by its step size and truncated to a
            // segment count. Hue 1 lights 20 segments, saturation 0 gives (0+1)/0.1 = 10, and
            // brightness 0 gives (0+0.1)/0.01 = 10.
            int hueScale = (int)(hue / 0.05f);
            int saturationScale = (int)((saturation + 1) / 0.1f);
            int brightnessScale = (int)((brightness + 0.1f) / 0.01f);
            
            // Segments at or beyond the computed count are hidden, so a negative count hides every
            // segment and a count above the number of children lights them all.
            for(int hueIndex = 0; hueIndex < hueBars.Count; hueIndex++)
            {
                hueBars [hueIndex].SetActive (hueIndex < hueScale);
            }

            for(int saturationIndex = 0; saturationIndex < saturationBars.Count; saturationIndex++)
            {
                saturationBars [saturationIndex].SetActive (saturationIndex < saturationScale);
            }

            for(int brightnessIndex = 0; brightnessIndex < brightnessBars.Count; brightnessIndex++)
            {
                brightnessBars [brightnessIndex].SetActive (brightnessIndex < brightnessScale);
            }
        }

        /// <summary>
        /// Updates the ship design.
        /// </summary>
        /// <param name="hue">Hue.</param>
        /// <param name="saturation">Saturation.</param>
        /// <param name="brightness">Brightness.</param>
        public void UpdateShipColor (float hue, float saturation, float brightness)
        {
            // The Material object is edited in place, so anything else holding that same material
            // also shows the new values.
            Material mat = SingletonManager<ShipManager>.Instance.playerShip.sharedMaterial;
            mat.SetFloat ("_Hue", hue);
            mat.SetFloat ("_Saturation", saturation);
            mat.SetFloat ("_Brightness", brightness);
            SingletonManager<ShipManager>.Instance.playerShip.sharedMaterial = mat;

            // The interior and exterior images are pointed at the shared material, so both preview
            // the colour.
            gameManager.playerShipEntity.shipInterior.GetComponent<Image> ().material = SingletonManager<ShipManager>.Instance.playerShip.sharedMaterial;
            gameManager.playerShipEntity.shipExterior.GetComponent<Image> ().material = SingletonManager<ShipManager>.Instance.playerShip.sharedMaterial;
        }

        /// <summary>
        /// Toggles the ship exterior.
        /// </summary>
        public void ToggleShipExterior()
        {
            // showExterior starts true and flips on each call, fading the exterior to 0 when
            // hiding it and to 1 when showing it.
            if (showExterior)
            {
                showExterior = false;
                Singleton<SharedManager>.Instance.FadePanel (gameManager.playerShipEntity.shipExterior, 0.0f, 0.5f, false, 0.0f, true);
            }
            else
            {
                showExterior = true;
                Singleton<SharedManager>.Instance.FadePanel (gameManager.playerShipEntity.shipExterior, 1.0f, 0.5f, false, 0.0f, true);
            }
        }

        /// <summary>
        /// Switches the skin icon.
        /// </summary>
        /// <param name="mod">Mod.</param>
        public void SwitchSkinIcon(int mod)
        {
            // With mod of 1 or -1, the index cycles through the skins and the no-skin slot -1. For
            // three skins, +1 goes -1, 0, 1, 2, then -2+1 = -1, and -1 from -1 gives 3-1 = 2.
            if(currentSkinIndex == -1 && mod < 0)
            {
                currentSkinIndex = availableSkins.Count + mod;
            }
            else if(currentSkinIndex == availableSkins.Count - 1 && mod > 0)
            {
                currentSkinIndex = -2 + mod;
            }
            else
            {
                currentSkinIndex += mod;
            }

            // The icon uses the design's ImageSprite and the ship exterior uses its LogoSprite,
            // and both fall back to blankSprite at -1. The ship's stored skin is left untouched
            // until the save.
            Sprite displayedIcon = currentSkinIndex != -1 ? availableSkins[currentSkinIndex].ItemDesign.ImageSprite : blankSprite;
            Sprite exteriorSkin = currentSkinIndex != -1 ? availableSkins[currentSkinIndex].ItemDesign.LogoSprite : blankSprite;
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(selectedSkinIcon, displayedIcon, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(gameManager.playerShipEntity.exteriorSkin, exteriorSkin, false, Image.Type.Simple);
            // As in CancelColorChanges, the aspect ratio is the sprite's Width divided by its
            // Height, and every room exterior gets the same sprite.
            gameManager.playerShipEntity.exteriorSkin.GetComponent<AspectRatioFitter>().aspectRatio = (float)exteriorSkin.Width / (float)exteriorSkin.Height;
            gameManager.playerShipEntity.UpdateAllRoomExteriorSkins(exteriorSkin);
        }

        /// <summary>
        /// Initializes the existing stickers.
        /// </summary>
		public void InitializeExistingStickers()
		{
            // The ship's display entities are removed and each saved sticker is recreated as an
            // editable temp entity. While the panel is open, the ship's list stays empty until
            // CancelColorChanges or SaveStickersComplete refills it.
            foreach(StickerEntity stickerEntity in gameManager.playerShipEntity.stickerEntities.ToArray())
            {
                stickerEntity.DestroySticker();
            }
            gameManager.playerShipEntity.stickerEntities.Clear();
			tempStickerEntities.Clear();

            foreach (Sticker sticker in gameManager.playerShipEntity.ship.UsedStickers.ToArray())
			{
                StickerEntity stickerEntity = CreateStickerEntity(sticker);
                tempStickerEntities.Add(stickerEntity);
			}

            // The localized format has two slots, the number of placed stickers and stickerLimit;
            // for example, two saved stickers with a limit of 3 show as "2/3".
            this.stickerUsedText.text = string.Format (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Stickers Used: {0}/{1}"), tempStickerEntities.Count, stickerLimit);
		}

        /// <summary>
        /// Initializes the sticker designs.
        /// </summary>
        public void InitializeStickerDesigns()
        {
			// Iterating over a copy leaves availableStickers unchanged. Each iteration has its own
			// thisItem and newStickerObject, so each click handler adds the sticker of its own
			// button.
			foreach (Item thisItem in availableStickers.ToArray())
			{
				// Buttons are added as children of stickerList, reset to unit scale and zero local
				// position, with the item's design name as the object name.
				GameObject newStickerObject = Instantiate<GameObject>(genericPrefab, stickerList.transform);
				newStickerObject.name = thisItem.ItemDesign.ItemDesignName;
				newStickerObject.transform.localScale = Vector3.one;
				newStickerObject.transform.localPosition = Vector3.zero;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite (newStickerObject, thisItem.ItemDesign.ImageSprite, true);
                Singleton<SharedManager>.Instance.SetEventTrigger (
                    newStickerObject, EventTriggerType.PointerClick, (data) =>
                    {
                        StickerDesignInputEvent(newStickerObject, thisItem, EventTriggerType.PointerClick, (PointerEventData)data);
                    });
            }
        }

        /// <summary>
        /// Stickers the scroller event.
        /// </summary>
        /// <param name="enter">If set to <c>true</c> enter.</param>
        public void StickerScrollerEvent(bool enter)
        {
            // mouseDragging follows the enter flag, staying set while the scroller is in use.
            // Leaving clears it and allows main scene updates again.
            uiManager.mouseDragging = enter;

            if (!enter)
            {
                uiManager.AllowMainSceneUpdate();
            }
        }

        /// <summary>
        /// Stickers the input event.
        /// </summary>
        /// <param name="stickerObject">Sticker object.</param>
        /// <param name="stickerItem">Sticker item.</param>
        /// <param name="type">Type.</param>
        /// <param name="data">Data.</param>
        public void StickerDesignInputEvent(GameObject stickerObject, Item stickerItem, EventTriggerType type, PointerEventData data)
        {
			// Only clicks are handled; any other event type passed in does nothing.
			if (type == EventTriggerType.PointerClick)
			{
                // The limit counts every temp entity, including stickers loaded from the ship.
                // With a limit of 2 and two stickers placed, a click shows the popup and adds
                // nothing.
                if (tempStickerEntities.Count < stickerLimit)
                {
                    // The new sticker is created at world position zero, and the count text is
                    // refreshed right after it is added.
                    tempStickerEntities.Add(CreateStickerEntity(stickerItem.ItemDesign, Vector3.zero));
                    this.stickerUsedText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Stickers Used: {0}/{1}"), tempStickerEntities.Count, stickerLimit);
                }
                else
				{
					uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Maximum Reached"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You can't place anymore Stickers as you have reached the current maximum limit."));
				}
			}
        }

		/// <summary>
		/// Creates the sticker entity.
		/// </summary>
		/// <returns>The sticker entity.</returns>
		/// <param name="sticker">Sticker.</param>
		/// <param name="temp">If set to <c>true</c> the sticker gets a shadow and can be moved.</param>
		public StickerEntity CreateStickerEntity(Sticker sticker, bool temp = true)
		{
			// Saved positions are applied as anchoredPosition, which is the same property
			// SaveSkinComplete reads when it records positions.
			GameObject stickerObject = Instantiate<GameObject>(stickerPrefab, gameManager.playerShipEntity.stickerLayer.transform);
            stickerObject.name = sticker.ItemDesign.ItemDesignName;
			stickerObject.transform.localScale = Vector3.one;
			stickerObject.GetComponent<RectTransform> ().anchoredPosition = new Vector3 (sticker.xPos, sticker.yPos, 0.0f);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(stickerObject, sticker.ItemDesign.LogoSprite, true);

			StickerEntity thisStickerEntity = stickerObject.AddComponent<StickerEntity>();
			thisStickerEntity.sticker = sticker;

			// With temp true the sticker becomes editable. A red-tinted copy goes on the shadow
			// layer at the same spot, and both the sticker and the copy forward pointer down,
			// pointer up and the three drag events to StickerInputEvent for this entity, so
			// pressing either one acts on the sticker.
			if (temp)
			{
				GameObject stickerShadowObject = Instantiate<GameObject>(stickerPrefab, gameManager.playerShipEntity.stickerShadowLayer.transform);
                stickerShadowObject.name = sticker.ItemDesign.ItemDesignName + "Shadow";
				stickerShadowObject.transform.localScale = Vector3.one;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(stickerShadowObject, sticker.ItemDesign.LogoSprite, true);
				stickerShadowObject.GetComponent<Image> ().color = Color.red;
				stickerShadowObject.GetComponent<RectTransform>().anchoredPosition = new Vector3 (sticker.xPos, sticker.yPos, 0.0f);
				thisStickerEntity.shadow = stickerShadowObject;

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerObject, EventTriggerType.PointerDown, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.PointerDown, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerObject, EventTriggerType.PointerUp, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.PointerUp, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerObject, EventTriggerType.BeginDrag, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.BeginDrag, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerObject, EventTriggerType.Drag, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.Drag, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerObject, EventTriggerType.EndDrag, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.EndDrag, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerShadowObject, EventTriggerType.PointerDown, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.PointerDown, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerShadowObject, EventTriggerType.PointerUp, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.PointerUp, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerShadowObject, EventTriggerType.BeginDrag, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.BeginDrag, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerShadowObject, EventTriggerType.Drag, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.Drag, (PointerEventData)data);
                    });

                Singleton<SharedManager>.Instance.SetEventTrigger(
                    stickerShadowObject, EventTriggerType.EndDrag, (data) =>
                    {
						StickerInputEvent (thisStickerEntity, EventTriggerType.EndDrag, (PointerEventData)data);
                    });
			}

			return thisStickerEntity;
		}

        /// <summary>
        /// Creates the sticker entity.
        /// </summary>
        /// <returns>The sticker entity.</returns>
        /// <param name="stickerItemDesign">Sticker item design.</param>
        /// <param name="position">Position.</param>
        public StickerEntity CreateStickerEntity (ItemDesign stickerItemDesign, Vector3 position)
        {
            // Unlike the other overload, this one builds a new Sticker record from the design,
            // takes its position from the placed object, and always makes the sticker editable.
            GameObject stickerObject = Instantiate<GameObject>(stickerPrefab, gameManager.playerShipEntity.stickerLayer.transform);
            stickerObject.name = stickerItemDesign.ItemDesignName;
            stickerObject.transform.localScale = Vector3.one;
            // The position is applied in world space, and then the local z is forced to 0. xPos
            // and yPos are read from the resulting local position.
            stickerObject.transform.position = new Vector3(position.x, position.y, 0);
			stickerObject.transform.localPosition = new Vector3(stickerObject.transform.localPosition.x, stickerObject.transform.localPosition.y, 0);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(stickerObject, stickerItemDesign.LogoSprite, true);
            Sticker sticker = new Sticker();
            sticker.ItemDesign = stickerItemDesign;
            sticker.xPos = stickerObject.transform.localPosition.x;
            sticker.yPos = stickerObject.transform.localPosition.y;

            StickerEntity thisStickerEntity = stickerObject.AddComponent<StickerEntity>();
            thisStickerEntity.sticker = sticker;

            // The shadow is placed at the same local position as the sticker and tinted red.
            GameObject stickerShadowObject = Instantiate<GameObject>(stickerPrefab, gameManager.playerShipEntity.stickerShadowLayer.transform);
            stickerShadowObject.name = stickerItemDesign.ItemDesignName + "Shadow";
            stickerShadowObject.transform.localScale = Vector3.one;
            stickerShadowObject.transform.localPosition = new Vector3(sticker.xPos, sticker.yPos, 0);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(stickerShadowObject, stickerItemDesign.LogoSprite, true);
            stickerShadowObject.GetComponent<Image>().color = Color.red;
            thisStickerEntity.shadow = stickerShadowObject;

            // These are the same ten handlers as in the temp branch of the other overload: five on
            // the sticker and five on the shadow, all routed to StickerInputEvent.
            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerObject, EventTriggerType.PointerDown, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.PointerDown, (PointerEventData)data);
                });

            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerObject, EventTriggerType.PointerUp, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.PointerUp, (PointerEventData)data);
                });

            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerObject, EventTriggerType.BeginDrag, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.BeginDrag, (PointerEventData)data);
                });

            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerObject, EventTriggerType.Drag, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.Drag, (PointerEventData)data);
                });

            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerObject, EventTriggerType.EndDrag, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.EndDrag, (PointerEventData)data);
                });

            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerShadowObject, EventTriggerType.PointerDown, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.PointerDown, (PointerEventData)data);
                });

            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerShadowObject, EventTriggerType.PointerUp, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.PointerUp, (PointerEventData)data);
                });

            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerShadowObject, EventTriggerType.BeginDrag, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.BeginDrag, (PointerEventData)data);
                });

            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerShadowObject, EventTriggerType.Drag, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.Drag, (PointerEventData)data);
                });

            Singleton<SharedManager>.Instance.SetEventTrigger(
                stickerShadowObject, EventTriggerType.EndDrag, (data) =>
                {
                    StickerInputEvent(thisStickerEntity, EventTriggerType.EndDrag, (PointerEventData)data);
                });

            return thisStickerEntity;
        }

        /// <summary>
        /// Checks whether the sticker is out of hull bounds or not.
        /// </summary>
        /// <returns><c>true</c>, if sticker out of bounds was checked, <c>false</c> otherwise.</returns>
        /// <param name="stickerRect">Sticker rect.</param>
        /// <param name="boundsRect">Bounds rect.</param>
        public bool CheckStickerOutOfBounds (RectTransform stickerRect, RectTransform boundsRect)
        {
            // A sticker counts as out only when its centre lies farther away than half of both
            // sizes combined. For example, with a 400-wide bounds rect and a 40-wide sticker, the
            // x limit is (400+40)/2 = 220, so local x 230 is out and 210 is not.
            float xBounds = (boundsRect.rect.width + stickerRect.rect.width) / 2;
            float yBounds = (boundsRect.rect.height + stickerRect.rect.height) / 2;

            // Positions are compared as absolute values, so the check is symmetric around the
            // bounds' local origin on both axes.
            if (Mathf.Abs (stickerRect.transform.localPosition.x) > xBounds || Mathf.Abs (stickerRect.transform.localPosition.y) > yBounds)
            {
                return true;
            }

            return false;
        }

		/// <summary>
		/// Stickers the input event.
		/// </summary>
		/// <param name="stickerEntity">Sticker entity.</param>
		/// <param name="type">Type.</param>
		/// <param name="data">Data.</param>
		public void StickerInputEvent (StickerEntity stickerEntity, EventTriggerType type, PointerEventData data)
		{
            // This stays zero for pointer down and up, which do not move the sticker.
            Vector3 mousePos = Vector3.zero;

			switch (type)
			{
			case EventTriggerType.PointerDown:
				// Pressing a sticker or its shadow sets mouseDragging, and it stays set until the
				// matching pointer up.
				uiManager.mouseDragging = true;
				break;
			case EventTriggerType.PointerUp:
				uiManager.mouseDragging = false;
				uiManager.AllowMainSceneUpdate ();

                // A release without any drag since the last release counts as a tap and removes
                // the sticker, and so does a release with the sticker outside the ship's rect. The
                // sticker leaves the temp list and the count text is refreshed. movedSticker is
                // one field shared by all stickers and is reset on every release.
                if (!movedSticker ||
                    CheckStickerOutOfBounds(stickerEntity.GetComponent<RectTransform>(), gameManager.playerShipEntity.GetComponent<RectTransform>()))
                {
                    tempStickerEntities.Remove(stickerEntity);
                    stickerEntity.DestroySticker();
                    this.stickerUsedText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Stickers Used: {0}/{1}"), tempStickerEntities.Count, stickerLimit);
                }
                
                movedSticker = false;
                break;
			case EventTriggerType.BeginDrag:
                // A drag start marks the sticker as moved and snaps the sticker object to the
                // mouse tracker's world position, keeping its own z.
                movedSticker = true;
                mousePos = gameManager.mouseTracker.transform.position;
                stickerEntity.transform.position = new Vector3(mousePos.x, mousePos.y, stickerEntity.transform.position.z);
				break;
			case EventTriggerType.Drag:
				// Each drag event sets mouseDragging and movedSticker again and moves the sticker
				// object to follow the mouse tracker.
				uiManager.mouseDragging = true;
                movedSticker = true;
                mousePos = gameManager.mouseTracker.transform.position;
				stickerEntity.transform.position = new Vector3(mousePos.x, mousePos.y, stickerEntity.transform.position.z);
				break;
			case EventTriggerType.EndDrag:
				// The end of a drag applies the tracker position one last time; the removal check
				// in the pointer-up case reads the sticker's local position.
				mousePos = gameManager.mouseTracker.transform.position;
				stickerEntity.transform.position = new Vector3(mousePos.x, mousePos.y, stickerEntity.transform.position.z);
				break;
			}
		}
    }
}
