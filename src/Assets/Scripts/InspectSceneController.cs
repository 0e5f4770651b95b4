/*
 * Shows another user's ship for inspection. Start returns to the main scene after 1.5 s when no
 * user id is set. Otherwise it runs a callback chain: settings, login, the inspected ship, then
 * items, rooms and characters read from the ship XML. After that it waits for the scene, downloads
 * missing asset files and builds the ship, grids, rooms and crew. It then shows the ship and
 * starts InputHandler, which each frame turns scroll or pinch into zoom and pointer drags into
 * camera pans. Zooming and panning share currentScale, focusTarget and maxViewPortPos. Zoom
 * rescales canvases through their reference resolution.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PixelStarships {
    public class InspectSceneController : TempSingleton<InspectSceneController> {
        /// <summary>
        /// Read by Start: zero means there is no user to inspect. Any other value is passed to
        /// ShipManager.InspectShip once login succeeds.
        /// </summary>
        public static int inspectedUserId;

        public GameObject eventSystem;
        /// <summary>
        /// Element 0 gives defaultRes in Awake and later gets the damped background scale in
        /// UpdateCanvasScale.
        /// </summary>
        public GameObject[] canvas;
        /// <summary>
        /// Replaced in CheckSceneActive by every object tagged ZoomCanvas. Their reference
        /// resolution tracks currentScale directly.
        /// </summary>
        public GameObject[] zoomCanvas;
        public GameObject focusCamera;
        public InspectSceneUIManager uiManager;

        public GameObject background;
        public GameObject[] backgroundLayers = new GameObject[3];
        public GameObject backLayer;
        public GameObject shipLayer;
        public GameObject frontLayer;

        public GameObject shipPrefab;
        public GameObject genericSpritePrefab;

        public GameObject viewPort;
        /// <summary>
        /// Its world position follows the pointer each frame. Its local position is the drag anchor
        /// and drag delta.
        /// </summary>
        public GameObject mouseTracker;

        public User targetUser;
        public Ship targetShip;
        public ShipEntity targetShipEntity;
        public string targetShipXML;

        public bool mouseDragging = false;
        /// <summary>
        /// Makes the next non-zoom frame skip drag start and release handling, so a zoom or view
        /// change is not read as a drag. It is cleared at the end of each non-zoom frame.
        /// </summary>
        public bool ignoreMouse = false;
        /// <summary>
        /// While null, InputHandler ignores all input. Pan bounds are computed around it.
        /// </summary>
        public GameObject focusTarget;
        /// <summary>
        /// Per-second speed passed to MoveTowards. minDrag is its floor, so the camera still moves
        /// when drag shrinks toward zero.
        /// </summary>
        private float drag;
        private float minDrag;
        public float zoomDefault = 0.85f;
        public float zoomSpeed = 0.05f;
        public float zoomMin = 0.2f;
        public float zoomMax = 4f;
        /// <summary>
        /// Used only during battle to fade the ship exterior in or out as currentScale changes.
        /// </summary>
        public float zoomExteriorDisplayThreshold = 0.8f;
        public float maxDragDistanceX = 10f;
        public float maxDragDistanceY = 10f;
        public float distanceReturnMultiplierX = 1.2f;
        public float distanceReturnMultiplierY = 1.2f;
        private Vector3 initialMousePos;
        private Vector3 initialViewPortPos;
        /// <summary>
        /// Clamped position the camera glides toward when not dragging. It is reset whenever the
        /// view is snapped.
        /// </summary>
        private Vector3 maxViewPortPos;
        public float minDragSpeed = 100f;
        public float dragSlowdownMultiplier = 0.01f;
        /// <summary>
        /// Multiplies defaultRes for the zoom canvases. Scroll and pinch keep it in [zoomMin,
        /// zoomMax]; the tween in EnvelopCanvasOverShip does not.
        /// </summary>
        public float currentScale = 1f;
        public float backgroundScaleMultiplier = 0.05f;
        private Vector2 defaultRes;
        /// <summary>
        /// Loop condition of InputHandler. The loop sets it true when it starts.
        /// </summary>
        private bool inputHandlerActive;
        private bool dragSlowing;
        /// <summary>
        /// True while SetFocusTarget's camera move runs. InputHandler ignores input until
        /// ViewChangeDone clears it.
        /// </summary>
        private bool changingView = false;

        public float pinchSensitivity = 0.5f;
        public float scrollSensitivity = 1.5f;
        private Touch currentTouch;
        private Touch secondTouch;

        private SceneViewManager backgroundManager;
        private SpriteManager spriteManager;
        private ShipManager shipManager;
        private UserManager userManager;
        private ItemManager itemManager;
        private RoomManager roomManager;
        private CharacterManager characterManager;
        private AnimationManager animationManager;
        private BattleManager battleManager;
        private AIManager aiManager;
        private SoundManager soundManager;
        private FileManager fileManager;

        /// <summary>
        /// Caches the manager singletons. defaultRes is read here, before any zoom has touched the
        /// first canvas, so it holds the unzoomed reference resolution.
        /// </summary>
        void Awake() {
            fileManager = FileManager.Instance;
            soundManager = SoundManager.Instance;
            spriteManager = SpriteManager.Instance;
            backgroundManager = SceneViewManager.Instance;
            itemManager = ItemManager.Instance;
            roomManager = RoomManager.Instance;
            characterManager = CharacterManager.Instance;
            userManager = UserManager.Instance;
            shipManager = ShipManager.Instance;
            defaultRes = canvas[0].GetComponent<CanvasScaler>().referenceResolution;
        }

        void Start() {
            currentScale = zoomDefault;
            maxViewPortPos = viewPort.transform.position;
            // A zero id has nothing to inspect, so the scene only waits and then leaves via
            // LoadMainScene.
            if (inspectedUserId == 0)
                Invoke("LoadMainScene", 1.5f);
            else if (SystemManager.Instance.downloaded == false) {
                // Settings are fetched once. When SystemManager already reports them downloaded,
                // the callback is called directly with success.
                SimpleManager.DownloadDelegate action = SettingsDownloaded;
                SystemManager.Instance.DownloadSettings(action);
            } else
                SettingsDownloaded(string.Empty, "Settings Already Completed", true);
        }


        /// <summary>
        /// Runs one pass per frame through yield return null until inputHandlerActive is false. A
        /// frame either applies zoom, with the scaling flag set, or handles panning, never both.
        /// </summary>
        public IEnumerator InputHandler() {
            inputHandlerActive = true;
            while (inputHandlerActive) {
                var scaling = false;
                // Input is ignored while the UI manager drags or holds an attached object, before
                // a focus target exists, and during an animated view change.
                if (!uiManager.mouseDragging && !uiManager.mouseAttached && focusTarget != null && changingView == false) {
                    // A present mouse takes priority, so touches are not read on devices that
                    // report a mouse.
                    if (Input.mousePresent) {
                        mouseTracker.transform.position = focusCamera.GetComponent<Camera>().ScreenToWorldPoint(Input.mousePosition);
                        var scroll = Input.GetAxis("Mouse ScrollWheel");
                        if (scroll != 0f) {
                            var scale = 0f;
                            // Positive scroll lowers the scale. Example with the defaults: 1 +
                            // 0.05 × -0.1 × 1.5 = 0.9925, then clamped to [0.2, 4].
                            scale = Mathf.Clamp(currentScale + zoomSpeed * -scroll * scrollSensitivity, zoomMin, zoomMax);
                            currentScale = scale;
                            scaling = true;
                        }
                    } else if (Input.touchCount > 0) {
                        currentTouch = Input.GetTouch(0);
                        // Two touches are a pinch. One touch only moves the tracker and may drag
                        // below.
                        if (Input.touchCount == 2) {
                            secondTouch = Input.GetTouch(1);

                            // Find the position in the previous frame of each touch.
                            var touchZeroPrevPos = currentTouch.position - currentTouch.deltaPosition;
                            var touchOnePrevPos = secondTouch.position - secondTouch.deltaPosition;

                            // Find the magnitude of the vector (the distance) between the touches in each frame.
                            var prevTouchDeltaMag = (touchZeroPrevPos - touchOnePrevPos).magnitude;
                            var touchDeltaMag = (currentTouch.position - secondTouch.position).magnitude;

                            // Find the difference in the distances between each frame.
                            var deltaMagnitudeDiff = prevTouchDeltaMag - touchDeltaMag;
                            if (deltaMagnitudeDiff != 0f) {
                                var scale = 0f;
                                // Example: fingers 20 px closer at scale 1 gives 1 + 0.05 × 20 ×
                                // 0.5 = 1.5.
                                scale = Mathf.Clamp(currentScale + zoomSpeed * deltaMagnitudeDiff * pinchSensitivity, zoomMin, zoomMax);
                                currentScale = scale;
                            }
                            // Set even when the distance did not change, so no panning happens
                            // while two fingers are down.
                            scaling = true;
                        }
                        else {
                            mouseTracker.transform.position = focusCamera.GetComponent<Camera>().ScreenToWorldPoint(currentTouch.position);
                        }
                    }
                    if (scaling) {
                        var preventInput = 0f;
                        if (SingletonManager<BattleManager>.Instance.battleRunning) {
                            // Exterior alpha is (0.8 − 1/scale) × 5, clamped to [0, 1]. At scale
                            // 1.25 it is 0. At 1.5 it is about 0.67. From about 1.67 upward it is
                            // 1.
                            preventInput = Mathf.Max(0f, Mathf.Min(1f, (zoomExteriorDisplayThreshold - 1f / currentScale) * 5f));
                            var exterior = focusTarget.GetComponent<ShipEntity>().shipExterior;
                            exterior.GetComponent<CanvasGroup>().alpha = preventInput;
                            // The exterior blocks raycasts only once it is mostly visible, above
                            // alpha 0.4.
                            if (preventInput > 0.4f)
                                exterior.GetComponent<CanvasGroup>().blocksRaycasts = true;
                            else
                                exterior.GetComponent<CanvasGroup>().blocksRaycasts = false;
                        }
                        scaling = false;
                        // Ending any drag here makes the next drag re-anchor, rather than use an
                        // anchor taken at the old scale.
                        ignoreMouse = true;
                        mouseDragging = false;

                        UpdateCanvasScale();
                    } else {
                        var maxX = maxDragDistanceX * currentScale;
                        var maxY = maxDragDistanceY * currentScale;
                        // Always at least 1, and equal for reciprocal scales: scale 0.5 and scale
                        // 2 both give 2.
                        var cameraSpeed = Mathf.Max(1f / currentScale, currentScale);
                        // The bounds are the focus target's local position plus offsets that
                        // SharedManager derives from ±(50 + max) and the target's rect. They are
                        // recomputed every frame, so they follow zoom.
                        var bottomLeftBound = new Vector3(focusTarget.transform.localPosition.x + Singleton<SharedManager>.Instance.GetRectPositionX(-50f - maxX, focusTarget.GetComponent<RectTransform>().rect), focusTarget.transform.localPosition.y + Singleton<SharedManager>.Instance.GetRectPositionY(-50f - maxY, focusTarget.GetComponent<RectTransform>().rect), 0f);
                        var topRightBound = new Vector3(focusTarget.transform.localPosition.x + Singleton<SharedManager>.Instance.GetRectPositionX(50f + maxX, focusTarget.GetComponent<RectTransform>().rect), focusTarget.transform.localPosition.y + Singleton<SharedManager>.Instance.GetRectPositionY(50f + maxY, focusTarget.GetComponent<RectTransform>().rect), 0f);
                        // && binds tighter than ||, so the condition is the left button held, or
                        // exactly one touch in the Moved phase.
                        if (Input.GetMouseButton(0) || Input.touchCount == 1 && currentTouch.phase == TouchPhase.Moved) {
                            if (!ignoreMouse) {
                                if (mouseDragging) {
                                    maxX = maxX + (maxDragDistanceX * (distanceReturnMultiplierX / currentScale));
                                    maxY = maxY + (maxDragDistanceY * (distanceReturnMultiplierY / currentScale));
                                    var mouseDelta = (mouseTracker.transform.localPosition - initialMousePos);
                                    // The target moves opposite to the pointer delta, so the
                                    // content follows the pointer.
                                    var targetPos = initialViewPortPos - mouseDelta;
                                    maxViewPortPos = new Vector3(Mathf.Min(Mathf.Max(targetPos.x, bottomLeftBound.x), topRightBound.x), Mathf.Min(Mathf.Max(targetPos.y, bottomLeftBound.y), topRightBound.y), focusCamera.transform.localPosition.z);
                                    // Speed grows with the distance left, scaled by cameraSpeed,
                                    // so the camera eases in as it nears the target.
                                    drag = Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * cameraSpeed;
                                    var preMove = focusCamera.transform.localPosition;
                                    focusCamera.transform.localPosition = Vector3.MoveTowards(focusCamera.transform.localPosition, maxViewPortPos, Mathf.Max(drag, minDrag) * Time.deltaTime);
                                    var camDiff = (focusCamera.transform.localPosition - preMove);
                                    targetPos = (initialMousePos + camDiff);
                                    // Moves the anchor by the camera's step, under the same speed
                                    // cap. The next frame's pointer delta is then measured from a
                                    // point that moved with the camera.
                                    initialMousePos = Vector3.MoveTowards(initialMousePos, targetPos, Mathf.Max(drag, minDrag) * Time.deltaTime);
                                    // Updated after it was used, so a drag's first moving frame
                                    // uses the minDrag left from earlier.
                                    minDrag = minDragSpeed * cameraSpeed;
                                } else {
                                    // The first held frame only records anchors, and the camera
                                    // does not move yet.
                                    mouseDragging = true;
                                    initialMousePos = mouseTracker.transform.localPosition;
                                    initialViewPortPos = focusCamera.transform.localPosition;
                                }
                            }
                        }
                        // On release, the final clamped target is computed and dragSlowing starts
                        // a glide with a decaying speed.
                        if (Input.GetMouseButtonUp(0) || Input.touchCount == 1 && currentTouch.phase == TouchPhase.Ended) {
                            if (!ignoreMouse) {
                                mouseDragging = false;
                                var targetPos = initialViewPortPos - (mouseTracker.transform.localPosition - initialMousePos);
                                maxViewPortPos = new Vector3(Mathf.Min(Mathf.Max(targetPos.x, bottomLeftBound.x), topRightBound.x), Mathf.Min(Mathf.Max(targetPos.y, bottomLeftBound.y), topRightBound.y), focusCamera.transform.localPosition.z);
                                drag = Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * cameraSpeed;
                                dragSlowing = true;
                            }
                        }
                        if (!mouseDragging) {
                            if (maxViewPortPos != focusCamera.transform.localPosition) {
                                focusCamera.transform.localPosition = Vector3.MoveTowards(focusCamera.transform.localPosition, maxViewPortPos, Mathf.Max(drag, minDrag) * Time.deltaTime);
                                if (dragSlowing) {
                                    // Each frame the speed drops by the remaining distance × 0.01
                                    // × cameraSpeed. The floor falls to 1% of its base, which is 1
                                    // unit/s at the defaults with cameraSpeed 1.
                                    drag = drag - (Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * dragSlowdownMultiplier * cameraSpeed);
                                    minDrag = minDragSpeed * cameraSpeed * dragSlowdownMultiplier;
                                }
                            }
                            else {
                                if (dragSlowing) {
                                    // When a glide arrives, the target is re-clamped to the
                                    // current bounds and the full floor is restored. If the camera
                                    // ended outside the bounds, later frames glide it back.
                                    maxViewPortPos = new Vector3(Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.x, bottomLeftBound.x), topRightBound.x), Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.y, bottomLeftBound.y), topRightBound.y), focusCamera.transform.localPosition.z);
                                    drag = Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * cameraSpeed;
                                    minDrag = minDragSpeed * cameraSpeed;
                                    dragSlowing = false;
                                }
                                else {
                                    // When idle and on target, the camera is snapped into the
                                    // bounds directly, e.g. after bounds changed.
                                    focusCamera.transform.localPosition = new Vector3(Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.x, bottomLeftBound.x), topRightBound.x), Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.y, bottomLeftBound.y), topRightBound.y), focusCamera.transform.localPosition.z);
                                    maxViewPortPos = focusCamera.transform.localPosition;
                                }
                            }
                        }
                        // Cleared only in the non-zoom branch, so a zoom in every frame keeps
                        // drags suppressed.
                        ignoreMouse = false;
                    }
                }
                yield return null;
            }
        }

        /// <summary>
        /// With no logged-in user id, the login is downloaded first. Otherwise LoginSuccess runs at
        /// once. Failure returns to MainScene.
        /// </summary>
        public void SettingsDownloaded(string url, string message, bool success, Action failAction = null) {
            if (success) {
                if (userManager.userLogin.UserId == 0) {
                    SimpleManager.DownloadDelegate action = LoginSuccess;
                    userManager.DownloadUserLogin(action);
                } else
                    LoginSuccess(string.Empty, "Login Already Completed", true);
            } else
                SceneManager.LoadScene("MainScene");
        }

        /// <summary>
        /// Applies the logged-in user's language key when it is not empty, then requests the
        /// inspected user and ship.
        /// </summary>
        public void LoginSuccess(string url, string message, bool success, Action failAction = null) {
            if (success) {
                if (SingletonManager<UserManager>.Instance.user.LanguageKey != string.Empty)
                    SingletonManager<LocalizationManager>.Instance.ChangeLanguage(SingletonManager<UserManager>.Instance.user.LanguageKey);
                ShipManager.InspectShipDelegate action = InspectSuccess;
                shipManager.InspectShip(inspectedUserId, action);
            } else
                SceneManager.LoadScene("MainScene");
        }

        /// <summary>
        /// The inspected user is stored before CreateBackground and InitializeUI. The ship and its
        /// XML are stored just before the items are read from that XML's Item data.
        /// </summary>
        public void InspectSuccess(User inspectedUser, Ship inspectedShip, string shipXML, string url, string message, bool success) {
            if (success) {
                targetUser = inspectedUser;
                animationManager = SingletonManager<AnimationManager>.Instance;
                CreateBackground();
                uiManager.InitializeUI();
                targetShip = inspectedShip;
                targetShipXML = shipXML;
                SimpleManager.DownloadListDelegate<Item> action = ItemsLoaded;
                itemManager.ReadItems(string.Empty, action, targetShipXML, "Item");
            } else
                SceneManager.LoadScene("MainScene");
        }

        /// <summary>
        /// Instantiate gives the background its own copy of the BackgroundScroller material, so the
        /// loaded asset itself is not changed. The image is then faded through SharedManager.
        /// </summary>
        public void CreateBackground() {
            var bgSprite = spriteManager.GetSpriteByKey("Space_Background_1");
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(background.GetComponent<Image>(), bgSprite, true);
            background.GetComponent<Image>().material = Instantiate(Resources.Load("BackgroundScroller")) as Material;
            Singleton<SharedManager>.Instance.FadeMaterial(background, 1f, 0.5f, true);
        }

        /// <summary>
        /// On failure nothing more runs, so the ship is never built.
        /// </summary>
        public void ItemsLoaded(List<Item> itemList, string url, string message, bool success, Action failAction = null) {
            if (success) {
                targetShip.itemList = itemList;
                SimpleManager.DownloadStackDelegate action = RoomsLoaded;
                Debug.LogWarning("Reading Rooms");
                roomManager.ReadRooms(string.Empty, action, targetShipXML, "Rooms");
            }
        }

        /// <summary>
        /// Rooms from the sorted stack replace the ship's list. Each gets its ship reference before
        /// ArrangeRoomActions runs on the full list.
        /// </summary>
        public void RoomsLoaded(Stack roomStack, string url, string message, bool success, Action failAction = null) {
            if (success) {
                var newStack = roomManager.SortRoomsByID(roomStack);
                targetShip.Rooms.Clear();
                foreach (Room room in newStack.ToArray()) {
                    room.ship = targetShip;
                    targetShip.Rooms.Add(room);
                }
                targetShip.ArrangeRoomActions();
                     SimpleManager.DownloadStackDelegate action2 = CharactersLoaded;
                characterManager.ReadCharacters(string.Empty, action2, targetShipXML, "Characters");
            }
        }

        /// <summary>
        /// Stack.ToArray yields items in pop order, so characters are added top of stack first. The
        /// ship reference is set on each before the scene check starts.
        /// </summary>
        public void CharactersLoaded(Stack characterStack, string url, string message, bool success, Action failAction = null) {
            if (success) {
                targetShip.Characters.Clear();
                foreach (Character character in characterStack.ToArray()) {
                    character.ship = targetShip;
                    targetShip.Characters.Add(character);
                }
                StartCoroutine(CheckSceneActive());
            }
        }

        /// <summary>
        /// Polls once per frame until the active scene is InspectScene. Only then does it collect
        /// the zoom canvases, enable the event system and start asset downloads.
        /// </summary>
        public IEnumerator CheckSceneActive() {
            while (SceneManager.GetActiveScene().name != "InspectScene")
                yield return null;
            zoomCanvas = GameObject.FindGameObjectsWithTag("ZoomCanvas");
            eventSystem.SetActive(true);
            StartDownloadAssets();
        }

        /// <summary>
        /// Collects every sprite id the ship needs into spriteStack and sound file ids into
        /// soundStack. It then adds each sprite's image file id to soundStack, so that stack holds
        /// all needed file ids. Listed files that are not on disk and whose id appears there are
        /// queued for download. Duplicate ids may appear, but the inner break queues each file at
        /// most once.
        /// </summary>
        public void StartDownloadAssets() {
            var spriteStack = new Stack();
            var soundStack = new Stack();
            var fileStack = new Stack();
            spriteStack.Push(targetShip.ShipDesign.DoorFrameLeftSprite.SpriteId);
            spriteStack.Push(targetShip.ShipDesign.DoorFrameRightSprite.SpriteId);
            spriteStack.Push(targetShip.ShipDesign.ExteriorSprite.SpriteId);
            spriteStack.Push(targetShip.ShipDesign.InteriorSprite.SpriteId);
            spriteStack.Push(targetShip.ShipDesign.LiftSprite.SpriteId);
            spriteStack.Push(targetShip.ShipDesign.LogoSprite.SpriteId);
            spriteStack.Push(targetShip.ShipDesign.RoomFrameSprite.SpriteId);
            spriteStack.Push(targetShip.ShipDesign.ThrustParticleSprite.SpriteId);
            // The alliance logo is needed only when the user is in an alliance and that alliance
            // has a sprite.
            if (targetUser.AllianceId != 0 && targetUser.AllianceSpriteId != 0)
                spriteStack.Push(targetUser.AllianceSpriteId);
            foreach (Room room in targetShip.Rooms.ToArray()) {
                // Linear search of the loaded room designs. Only the first design with a matching
                // id adds sprites.
                foreach (RoomDesign roomDesign in roomManager.roomDesignStack.ToArray()) {
                    if (room.RoomDesignId == roomDesign.RoomDesignId) {
                        spriteStack.Push(roomDesign.ImageSpriteId);
                        spriteStack.Push(roomDesign.LogoSpriteId);
                        spriteStack.Push(roomDesign.ConstructionSpriteId);
                        break;
                    }
                }
            }
            foreach (Character character in targetShip.Characters.ToArray()) {
                spriteStack.Push(character.CharacterDesign.ProfileSpriteId);
                soundStack.Push(character.CharacterDesign.TapSoundFileId);
                soundStack.Push(character.CharacterDesign.ActionSoundFileId);
                foreach (CharacterPart part in character.parts) {
                    spriteStack.Push(part.ActionBorderSpriteId);
                    spriteStack.Push(part.ActionSpriteId);
                    spriteStack.Push(part.StandardBorderSpriteId);
                    spriteStack.Push(part.StandardSpriteId);
                }
            }
            // Sprite ids become image file ids in the same stack as the sound ids, so one pass
            // over the file list handles both.
            foreach (int spriteId in spriteStack.ToArray())
                soundStack.Push(spriteManager.GetSpriteById(spriteId).ImageFileId);
            foreach (File file in fileManager.fileList.ToArray()) {
                // A file counts as present when its AwsFilename exists under
                // DeviceStoragePath/AssetFiles.
                if (!System.IO.File.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles/" + file.AwsFilename)) {
                    foreach (int sound_Id in soundStack.ToArray()) {
                        if (file.Id == sound_Id) {
                            fileStack.Push(file);
                            break;
                        }
                    }
                }
            }
            SimpleManager.GenericDelegate action = AssetsLoaded;
            uiManager.DownloadAssetFiles(fileStack, action);
        }

        /// <summary>
        /// Called by the UI manager once the queued files are handled. The ship is built on
        /// shipLayer.
        /// </summary>
        public void AssetsLoaded() {
            uiManager.UpdateUI();
            ShipManager.ShipCreationDelegate action = ShipCreated;
            shipManager.CreateShip(targetShip, shipLayer, null, action);
        }

        public void ShipCreated(ShipEntity shipEntity) {
            targetShipEntity = shipEntity;
            // The interior stays invisible while grids, rooms and crew are built. ShowShip sets it
            // back to 1.
            targetShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha = 0f;
            Ship.ShipDelegate action = GridCreated;
            shipEntity.CreateGrids(action);
        }

        public void GridCreated(ShipEntity shipEntity) {
            StartCoroutine(CreateRooms(shipEntity));
        }

        /// <summary>
        /// Waits one fixed update before the UI manager builds the rooms.
        /// </summary>
        public IEnumerator CreateRooms(ShipEntity shipEntity) {
            yield return new WaitForFixedUpdate();
            Ship.ShipDelegate del = RoomsCreated;
            uiManager.CreateRooms(shipEntity, del);
        }

        public void RoomsCreated(ShipEntity shipEntity) {
            var roomEntities = new List<RoomEntity>();
            foreach (RoomEntity room in shipEntity.roomEntities.ToArray())
                roomEntities.Add(room);
            // The grid map and lift are set up before crew initialization, which receives the UI
            // crew click handler and CrewInitialized as its completion callback.
            shipEntity.gridMap.Initialize(shipEntity);
            shipEntity.BuildLift();
                CharacterManager.CrewButtonClickDelegate buttonAction = uiManager.CrewMouseEvent;
                PSObject.GenericDelegate crewAction = CrewInitialized;
                shipEntity.InitializeCrew(buttonAction, null, crewAction);
                shipEntity.CreateThrusters();
        }

        public void CrewInitialized() {
            // Setting focusTarget is what lets InputHandler start reading input. ShowShip follows
            // 0.5 s later through Invoke by name.
            focusTarget = targetShipEntity.gameObject;
            Invoke("ShowShip", 0.5f);
        }

        public void ShowShip() {
            // Only characters placed in a room start their animation.
            foreach (CharacterEntity characterEntity in targetShipEntity.characterEntities.ToArray()) {
                if (characterEntity.CurrentRoom != null)
                    characterEntity.InitializeAnimation();
            }
            // Stats are hidden only when the viewer is in the inspected user's alliance with a
            // membership ranked above Soldier.
            var showStats = !(targetUser.AllianceId == SingletonManager<UserManager>.Instance.user.AllianceId && SingletonManager<UserManager>.Instance.user.AllianceMembership > AllianceMemberships.Soldier);
            targetShipEntity.ShowShip(showStats, true, 2f);
            targetShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha = 1f;
            EnvelopCanvasOverShip(targetShipEntity);
            // Clears the flag and starts a fresh InputHandler, which sets it true again on its
            // first pass.
            inputHandlerActive = false;
            StopCoroutine("InputHandler");
            StartCoroutine(InputHandler());
        }

        public void EnvelopCanvasOverShip(ShipEntity shipEntity, float scaleMod = 1.2f) {
            SetFocusTarget(shipEntity.gameObject, true, 0.5f);
            // Tweens currentScale over 0.5 s so the ship width times scaleMod fills the default
            // width. Example: width 1600, scaleMod 1.2, defaultRes.x 1920 gives 1.0. The result is
            // not clamped to zoomMin or zoomMax.
            iTween.ValueTo(gameObject, iTween.Hash("from", currentScale, "to", (shipEntity.GetComponent<RectTransform>().rect.width * scaleMod / defaultRes.x), "time", 0.5f, "onupdate", "SetCurrentScale", "onupdatetarget", gameObject));
        }

        public void SetFocusTarget(GameObject target, bool animate = false, float animTime = 1F) {
            // changingView stays true until ViewChangeDone. The animated move targets world
            // positions, and its completion calls ViewChangeDone by name.
            changingView = true;
            focusTarget = target;
            if (animate) iTween.MoveTo(focusCamera, iTween.Hash("x", focusTarget.transform.position.x, "y", focusTarget.transform.position.y, "z", focusCamera.transform.position.z, "time", animTime, "oncomplete", "ViewChangeDone", "oncompletetarget", gameObject));
            else ViewChangeDone();
        }

        public void ViewChangeDone() {
            // Unity's equality treats destroyed objects as null, so a tween completing after this
            // object or the camera is destroyed does nothing.
            if (this != null) {
                if (focusCamera != null) {
                    // The camera is snapped to the target's local position, and the glide target
                    // is reset to it so no leftover glide continues.
                    if (focusTarget != null) focusCamera.transform.localPosition = new Vector3(focusTarget.transform.localPosition.x, focusTarget.transform.localPosition.y, focusCamera.transform.localPosition.z);
                    maxViewPortPos = focusCamera.transform.localPosition;
                }
                changingView = false;
                ignoreMouse = true;
                mouseDragging = false;
            }
        }

        /// <summary>
        /// Called by the iTween value tween each update, so the canvases rescale as the tween runs.
        /// </summary>
        public void SetCurrentScale(float value) {
            currentScale = value;
            UpdateCanvasScale();
        }

        public void UpdateCanvasScale() {
            foreach (var targetCanvas in zoomCanvas)
                targetCanvas.GetComponent<CanvasScaler>().referenceResolution = defaultRes * currentScale;
            // The background canvas moves only 5% as far from 1 as the zoom scale. Example: scale
            // 2 gives 1 + 1 × 0.05 = 1.05.
            var bgScale = 1 + ((currentScale - 1) * backgroundScaleMultiplier);
            var bgRes = defaultRes * bgScale;
            canvas[0].GetComponent<CanvasScaler>().referenceResolution = bgRes;
        }
    }
}
