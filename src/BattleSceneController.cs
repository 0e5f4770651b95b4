/*
 * Runs a battle scene from startup to exit. After settings and login are confirmed, it finds an
 * opponent, loads a replay or opens a challenge battle. It then steps through completion callbacks
 * that load both ships and their items, fetch missing or outdated asset files, build each ship's
 * grids, rooms and crew, place the ships and start the battle. A per-frame coroutine turns scroll,
 * pinch and drag into zoom and a bounded, easing pan of the focus camera around the current focus
 * target. Battle and ship state is shared through BattleManager, and after a battle a retrying
 * callback chain reloads the player's ship data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Most public methods are completion callbacks handed to managers, so setup advances only as
    /// each step reports back. Setup callbacks mostly stop quietly on failure. A failed settings
    /// check returns to LoadingScene, matchmaking retries a few times, and the post-battle reload
    /// retries without limit.
    /// </summary>
    public class BattleSceneController : TempSingleton<BattleSceneController>
    {
        public GameObject[] backgroundLayers = new GameObject[3];

        /// <summary>
        /// Value that currentScale is set to in Start and tweened back to in InitializeBattle and
        /// PreBattleStart.
        /// </summary>
        public float zoomDefault = 0.85f;
        /// <summary>
        /// Base zoom step per unit of input, multiplied further by the matching sensitivity and by
        /// screenRatio.
        /// </summary>
        public float zoomSpeed = 0.05f;
        /// <summary>
        /// Clamp bounds for currentScale under scroll and pinch only; values set through
        /// SetCurrentScale by tweens are not clamped.
        /// </summary>
        public float zoomMin = 0.2f;
        public float zoomMax = 4f;
        /// <summary>
        /// Compared against 1/currentScale to decide how visible ship exteriors are while zooming;
        /// see the alpha formula in InputHandler.
        /// </summary>
        public float zoomExteriorDisplayThreshold = 0.8f;

        /// <summary>
        /// Base pan margins around the focus target, multiplied by currentScale each frame, so
        /// larger scales allow more panning room.
        /// </summary>
        public float maxDragDistanceX = 10f;
        public float maxDragDistanceY = 10f;
        public float distanceReturnMultiplierX = 1.2f;
        public float distanceReturnMultiplierY = 1.2f;

        public GameObject eventSystem;
        /// <summary>
        /// canvas[0] supplies defaultRes in Awake and is also resized as a background canvas by
        /// UpdateCanvasScale.
        /// </summary>
        public GameObject[] canvas;
        /// <summary>
        /// Overwritten in CheckSceneActive with every object tagged ZoomCanvas; each gets
        /// defaultRes times currentScale as its reference resolution.
        /// </summary>
        public GameObject[] zoomCanvas;
        public GameObject gameCanvas;
        public GameObject backCanvas;
        public GameObject mainCamera;
        /// <summary>
        /// The camera that zoom and pan move; the pointer tracker's position is computed through
        /// it.
        /// </summary>
        public GameObject focusCamera;
        public GameObject backCamera;
        public BattleSceneUIManager uiManager;
        public GameObject battleBackground;
        public GameObject matchmakingBackground;
        public GameObject stationLayer;
        public GameObject backLayer;
        public GameObject shipLayer;
        public GameObject frontLayer;
        public GameObject shipPrefab;
        public GameObject genericSpritePrefab;
        public GameObject viewPort;
        /// <summary>
        /// Placed each frame at the pointer's world position under focusCamera, so its local
        /// position supplies the pointer travel used for dragging.
        /// </summary>
        public GameObject mouseTracker;

        public List<Room> battleRooms = new List<Room>();

        /// <summary>
        /// Set by PlayerShipCreated and EnemyShipCreated; the zoom code and pre-battle steps assume
        /// both exist once the battle is running.
        /// </summary>
        public ShipEntity attackingShipEntity;
        public ShipEntity defendingShipEntity;
        public StationEntity supportStationShipEntity;

        /// <summary>
        /// mouseDragging is true from the first moving frame of a press until release. ignoreMouse
        /// makes InputHandler skip drag handling for one frame after a zoom or view change.
        /// </summary>
        public bool mouseDragging = false;
        public bool ignoreMouse = false;
        /// <summary>
        /// InputHandler does nothing while this is null; pan bounds are measured around its local
        /// position.
        /// </summary>
        public GameObject focusTarget;

        /// <summary>
        /// Consecutive matchmaking failures. MatchFound retries while this is below 3 and resets it
        /// when a battle is found.
        /// </summary>
        int downloadFails = 0;

        /// <summary>
        /// Current zoom factor, multiplied into canvas reference resolutions. Written by
        /// InputHandler and SetCurrentScale.
        /// </summary>
        public float currentScale = 1;
        /// <summary>
        /// drag is the camera's current move speed, usually the remaining distance times dragBonus.
        /// minDrag is its floor, and it is lowered during the glide after a release.
        /// </summary>
        float drag = 0;
        float minDrag = 0;
        /// <summary>
        /// Pointer and camera positions captured when a drag starts. The pointer anchor is shifted
        /// along with the camera while dragging.
        /// </summary>
        Vector3 initialMousePos;
        Vector3 initialViewPortPos;
        /// <summary>
        /// Position the focus camera is moving toward; it is kept clamped to the pan bounds.
        /// </summary>
        Vector3 maxViewPortPos;
        /// <summary>
        /// Reference resolution of canvas[0] read in Awake; it is the unscaled base for every
        /// canvas resize.
        /// </summary>
        Vector2 defaultRes;
        /// <summary>
        /// Keeps AnimateMatchmakingBackground looping; cleared in ShowEnemyShip.
        /// </summary>
        bool searchingForEnemyPlayer = false;
        /// <summary>
        /// True from the release of a drag until the glide reaches its target, which enables the
        /// speed decay.
        /// </summary>
        bool dragSlowing = false;
        /// <summary>
        /// Set by SetFocusTarget and cleared in ViewChangeDone; zoom and pan are blocked in
        /// between.
        /// </summary>
        bool changingView = false;
        bool inputHandlerActive = false;
        /// <summary>
        /// Guard so GoToScene starts at most one transition.
        /// </summary>
        bool changingScenes = false;
        /// <summary>
        /// Gate for all zoom and pan. It is false until the enemy is shown or the battle starts,
        /// and it is cleared again in InitializeBattle.
        /// </summary>
        bool allowInput = false;
        /// <summary>
        /// Screen width over the reference width, set in Awake, so zoom steps scale with the
        /// screen. For example, a 1920-pixel screen with a 960 reference gives 2.
        /// </summary>
        float screenRatio = 1;

        /// <summary>
        /// Manager references cached in Awake. animationManager and battleManager are only filled
        /// in LoginSuccess, so anything that uses battleManager must run after login completes.
        /// </summary>
        SceneViewManager backgroundManager;
        SpriteManager spriteManager;
        ShipManager shipManager;
        UserManager userManager;
        ItemManager itemManager;
        RoomManager roomManager;
        CharacterManager characterManager;
        AnimationManager animationManager;
        BattleManager battleManager;
        AIManager aiManager;
        SoundManager soundManager;
        FileManager fileManager;

        /// <summary>
        /// Floor on camera speed, multiplied by dragBonus. During a glide it is also multiplied by
        /// dragSlowdownMultiplier, for example 100 * 1 * 0.01 = 1 at scale 1.
        /// </summary>
        public float minDragSpeed = 100;
        public float dragSlowdownMultiplier = 0.01f;

        /// <summary>
        /// Caches manager singletons, starts the searching music and computes screenRatio before
        /// Start runs; battleManager is not fetched here.
        /// </summary>
        private void Awake()
        {
            fileManager = SingletonManager<FileManager>.Instance;
            soundManager = SingletonManager<SoundManager>.Instance;
            soundManager.PlayMusic("Searching");
            spriteManager = SingletonManager<SpriteManager>.Instance;
            backgroundManager = SingletonManager<SceneViewManager>.Instance;
            itemManager = SingletonManager<ItemManager>.Instance;
            roomManager = SingletonManager<RoomManager>.Instance;
            characterManager = SingletonManager<CharacterManager>.Instance;
            userManager = SingletonManager<UserManager>.Instance;
            shipManager = SingletonManager<ShipManager>.Instance;
            aiManager = SingletonManager<AIManager>.Instance;
            // Only canvas[0]'s reference resolution is read, so every later canvas resize is
            // relative to this one value.
            defaultRes = canvas[0].GetComponent<CanvasScaler>().referenceResolution;
            screenRatio = Screen.width / defaultRes.x;
        }

        /// <summary>
        /// Resets zoom and the pan target, then begins the settings, login and scene chain. When
        /// settings are already downloaded it calls SettingsDownloaded directly, so both paths join
        /// there.
        /// </summary>
        private void Start()
        {
            currentScale = zoomDefault;
            maxViewPortPos = viewPort.transform.position;
            if (!SingletonManager<SystemManager>.Instance.downloaded)
            {
                SimpleManager.DownloadDelegate completeAction = SettingsDownloaded;
                SingletonManager<SystemManager>.Instance.DownloadSettings(completeAction);
            }
            else
            {
                SettingsDownloaded(string.Empty, "Settings Already Completed", true);
            }
        }

        /// <summary>
        /// Applies currentScale in full to every zoom canvas and in damped form to the two
        /// background canvases.
        /// </summary>
        public void UpdateCanvasScale()
        {
            foreach(GameObject canvas in zoomCanvas)
            {
                canvas.GetComponent<CanvasScaler>().referenceResolution = defaultRes * currentScale;
            }   

            // backgroundScale moves away from 1 by only backgroundScaleMultiplier of the zoom
            // change. With the default 0.05 and currentScale 2 it is 1 + 1 * 0.05 = 1.05, so the
            // backgrounds resize far less than the game canvases.
            float backgroundScale = 1 + ((currentScale - 1) * backgroundScaleMultiplier);
            Vector2 backResolution = defaultRes * backgroundScale;

            canvas[0].GetComponent<CanvasScaler>().referenceResolution = backResolution;
            backCanvas.GetComponent<CanvasScaler>().referenceResolution = backResolution;
        }

        /// <summary>
        /// backgroundScaleMultiplier damps background resizing, the two sensitivities scale pinch
        /// and scroll input, and defaultStationScale is the local scale given to a new support
        /// station.
        /// </summary>
        public float backgroundScaleMultiplier = 0.05f;
        public float pinchSensitivity = 0.5f;
        public float scrollSensitivity = 1.5f;
        public float defaultStationScale = 0.1f;
        /// <summary>
        /// Touches are kept in fields between frames; secondTouch is only read while two touches
        /// are down.
        /// </summary>
        Touch currentTouch = new Touch();
        Touch secondTouch = new Touch();
        /// <summary>
        /// Loops one frame at a time while inputHandlerActive is true. Each frame it updates the
        /// pointer tracker, then applies either zoom or pan, never both in the same frame.
        /// </summary>
        public IEnumerator InputHandler()
        {
            inputHandlerActive = true;
            while (inputHandlerActive)
            {
                bool scaling = false;

                // The tracker follows the mouse, or the first touch when it is the only one. With
                // two touches it stays put, so a pinch does not also move it.
                if (Input.mousePresent)
                    mouseTracker.transform.position = focusCamera.GetComponent<Camera>().ScreenToWorldPoint(Input.mousePosition);
                else if (Input.touchCount > 0)
                {
                    currentTouch = Input.GetTouch(0);
                    if (Input.touchCount == 1)
                        mouseTracker.transform.position = focusCamera.GetComponent<Camera>().ScreenToWorldPoint(currentTouch.position);
                }

                // Zoom and pan need input allowed, no UI drag or attached item, a focus target,
                // and no view transition in progress.
                if (allowInput && !uiManager.mouseDragging && !uiManager.mouseAttached && focusTarget != null && !changingView)
                {
                    // While the tutorial runs, input is blocked only when its blocker object is
                    // active.
                    if (!TutorialManager.tutorialing || !SingletonManager<TutorialManager>.Instance.blockerbhv.gameObject.activeInHierarchy)
                    {
                        if (Input.mousePresent)
                        {
                            float scroll = Input.GetAxis("Mouse ScrollWheel");
                            if (scroll != 0)
                            {
                                float updatedScale = 0;
                                // Scrolling up (a positive axis value) lowers currentScale.
                                // Example: scroll 0.1, zoomSpeed 0.05, sensitivity 1.5 and
                                // screenRatio 1 give a change of -0.0075, so 0.85 becomes 0.8425
                                // before the clamp to [zoomMin, zoomMax].
                                updatedScale = Mathf.Clamp(currentScale + (zoomSpeed * -scroll * scrollSensitivity * screenRatio), zoomMin, zoomMax);
                                currentScale = updatedScale;
                                scaling = true;
                            }
                        }
                        else if (Input.touchCount == 2)
                        {
                            secondTouch = Input.GetTouch(1);

                            // Last frame's positions are rebuilt from this frame's deltas, so the
                            // pinch needs no stored state.
                            Vector2 touch0LastPos = currentTouch.position - currentTouch.deltaPosition;
                            Vector2 touch1LastPos = secondTouch.position - secondTouch.deltaPosition;

                            float lastTouchDistance = (touch0LastPos - touch1LastPos).magnitude;
                            float currentTouchDistance = (currentTouch.position - secondTouch.position).magnitude;

                            // Positive when the fingers move together, which raises currentScale;
                            // spreading them lowers it. A 40-pixel pinch-in with zoomSpeed 0.05,
                            // sensitivity 0.5 and ratio 1 adds 1.0.
                            float deltaMagnitudeDiff = lastTouchDistance - currentTouchDistance;

                            if (deltaMagnitudeDiff != 0)
                            {
                                float updatedScale = 0;
                                updatedScale = Mathf.Clamp(currentScale + (zoomSpeed * deltaMagnitudeDiff * pinchSensitivity * screenRatio), zoomMin, zoomMax);
                                currentScale = updatedScale;
                            }
                            // Set even when the distance did not change, so any two-touch frame
                            // skips panning.
                            scaling = true;
                        }

                        if (scaling)
                        {
                            float exteriorAlpha = 0;
                            if (focusTarget != null)
                            {
                                // Alpha is (threshold - 1/currentScale) * 5, clamped to [0,1].
                                // With threshold 0.8, scale 1.25 gives 0, scale 1.5 gives about
                                // 0.67 and scale 2 gives 1, so exteriors fade in as the scale
                                // grows past 1.25.
                                exteriorAlpha = Mathf.Max(0, Mathf.Min(1, (zoomExteriorDisplayThreshold - (1 / currentScale)) * 5));
                                // Exterior alpha is only changed while the battle runs, when both
                                // ship entities exist.
                                if (SingletonManager<BattleManager>.Instance.battleRunning)
                                {
                                    attackingShipEntity.shipExterior.GetComponent<CanvasGroup>().alpha = exteriorAlpha;
                                    // A cloaking defender keeps exterior alpha 1 at every zoom
                                    // level unless debug mode is on.
                                    if(defendingShipEntity.Cloaking && !BattleManager.debugMode)
                                    {
                                        defendingShipEntity.shipExterior.GetComponent<CanvasGroup>().alpha = 1;
                                    }
                                    else
                                    {
                                        defendingShipEntity.shipExterior.GetComponent<CanvasGroup>().alpha = exteriorAlpha;
                                    }
                                    // Exteriors intercept pointer raycasts only when mostly
                                    // visible. An alpha of 0.4 corresponds to a currentScale of
                                    // about 1.39.
                                    if (exteriorAlpha > 0.4f)
                                    {
                                        attackingShipEntity.shipExterior.GetComponent<CanvasGroup>().blocksRaycasts = true;
                                        defendingShipEntity.shipExterior.GetComponent<CanvasGroup>().blocksRaycasts = true;
                                    }
                                    else
                                    {
                                        attackingShipEntity.shipExterior.GetComponent<CanvasGroup>().blocksRaycasts = false;
                                        defendingShipEntity.shipExterior.GetComponent<CanvasGroup>().blocksRaycasts = false;
                                    }
                                }
                            }

                            scaling = false;
                            // After a zoom frame the next frame ignores the pointer and any drag
                            // is dropped, so a pinch that ends with one finger does not jump into
                            // a pan.
                            ignoreMouse = true;
                            mouseDragging = false;

                            UpdateCanvasScale();                            
                        }
                        else
                        {
                            // Pan margins grow with scale. dragBonus is at least 1 and is the
                            // scale or its inverse, whichever is larger: 0.5 and 2 both give 2,
                            // which speeds the camera when the scale is far from 1.
                            float newDragDistanceX = maxDragDistanceX * currentScale;
                            float newDragDistanceY = maxDragDistanceY * currentScale;

                            float dragBonus = Mathf.Max(1/currentScale, currentScale);

                            // Pan bounds are the focus target's local position offset by
                            // SharedManager's rect conversions of -(50 + margin) and +(50 +
                            // margin) on each axis.
                            Vector3 minPosition = new Vector3(focusTarget.transform.localPosition.x + Singleton<SharedManager>.Instance.GetRectPositionX(-50 - newDragDistanceX, focusTarget.GetComponent<RectTransform>().rect), focusTarget.transform.localPosition.y + Singleton<SharedManager>.Instance.GetRectPositionY(-50 - newDragDistanceY, focusTarget.GetComponent<RectTransform>().rect), 0);
                            Vector3 maxPosition = new Vector3(focusTarget.transform.localPosition.x + Singleton<SharedManager>.Instance.GetRectPositionX(50 + newDragDistanceX, focusTarget.GetComponent<RectTransform>().rect), focusTarget.transform.localPosition.y + Singleton<SharedManager>.Instance.GetRectPositionY(50 + newDragDistanceY, focusTarget.GetComponent<RectTransform>().rect), 0);

                            // Pan runs while the left button is held or a single touch is moving;
                            // a stationary single touch does neither.
                            if (Input.GetMouseButton(0) || (Input.touchCount == 1 && currentTouch.phase == TouchPhase.Moved))
                            {
                                if (!ignoreMouse)
                                {
                                    // After the first frame, the target is the anchor camera
                                    // position minus the pointer's travel, clamped to the bounds,
                                    // so the view moves opposite to the pointer.
                                    if (mouseDragging)
                                    {                                        
                                        newDragDistanceX = newDragDistanceX + (maxDragDistanceX * (distanceReturnMultiplierX / currentScale));
                                        newDragDistanceY = newDragDistanceY + (maxDragDistanceY * (distanceReturnMultiplierY / currentScale));
                                        Vector3 dragUpdatedTarget = initialViewPortPos - (mouseTracker.transform.localPosition - initialMousePos);                                       
                                        
                                        maxViewPortPos = new Vector3(
                                            Mathf.Min(Mathf.Max(dragUpdatedTarget.x, minPosition.x), maxPosition.x), 
                                            Mathf.Min(Mathf.Max(dragUpdatedTarget.y, minPosition.y), maxPosition.y), 
                                            focusCamera.transform.localPosition.z
                                            );

                                        // Speed is the remaining distance times dragBonus, floored
                                        // at minDrag. For example, 3 units away at dragBonus 2
                                        // gives 6 units per second before the floor applies.
                                        drag = Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * dragBonus;

                                        Vector3 oldPos = focusCamera.transform.localPosition;
                                        focusCamera.transform.localPosition = Vector3.MoveTowards(focusCamera.transform.localPosition, maxViewPortPos, Mathf.Max(drag, minDrag) * Time.deltaTime);

                                        // The pointer anchor is moved by the camera's own step
                                        // because the tracker is placed through the same camera
                                        // and shifts with it. This keeps the measured travel down
                                        // to the pointer's own motion.
                                        dragUpdatedTarget = initialMousePos + (focusCamera.transform.localPosition - oldPos);
                                        initialMousePos = Vector3.MoveTowards(initialMousePos, dragUpdatedTarget, Mathf.Max(drag, minDrag) * Time.deltaTime);

                                        // minDrag is only raised after the first drag frame, so
                                        // the camera's first step uses the previous floor.
                                        minDrag = minDragSpeed * dragBonus;
                                    }
                                    else
                                    {
                                        // The first moving frame only records the anchors; the
                                        // camera starts following on the next frame.
                                        mouseDragging = true;
                                        initialMousePos = mouseTracker.transform.localPosition;
                                        initialViewPortPos = focusCamera.transform.localPosition;
                                    }
                                }
                            }

                            // Release computes the final clamped target and the starting glide
                            // speed, then hands over to the glide below through dragSlowing.
                            if (Input.GetMouseButtonUp(0) || (Input.touchCount == 1 && currentTouch.phase == TouchPhase.Ended))
                            {
                                if (mouseDragging && !ignoreMouse)
                                {
                                    mouseDragging = false;

                                    Vector3 dragUpdatedTarget = initialViewPortPos - (mouseTracker.transform.localPosition - initialMousePos);
                                    maxViewPortPos = new Vector3(Mathf.Min(Mathf.Max(dragUpdatedTarget.x, minPosition.x), maxPosition.x), Mathf.Min(Mathf.Max(dragUpdatedTarget.y, minPosition.y), maxPosition.y), focusCamera.transform.localPosition.z);

                                    drag = Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * dragBonus;
                                    dragSlowing = true;
                                }
                            }

                            // With no drag active, the camera glides toward maxViewPortPos and
                            // re-clamps once on arrival. When idle it is pinned inside the bounds,
                            // which can shrink after zooming.
                            if (!mouseDragging)
                            {
                                if (maxViewPortPos != focusCamera.transform.localPosition)
                                {
                                    focusCamera.transform.localPosition = Vector3.MoveTowards(focusCamera.transform.localPosition, maxViewPortPos, Mathf.Max(drag, minDrag) * Time.deltaTime);
                                    if (dragSlowing)
                                    {
                                        // Each glide frame cuts drag by the remaining distance
                                        // times 0.01 times dragBonus. The floor drops to
                                        // minDragSpeed * dragBonus * 0.01, which is 1 at scale 1,
                                        // so the camera eases in.
                                        drag = drag - (Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * dragSlowdownMultiplier * dragBonus);
                                        minDrag = minDragSpeed * dragBonus * dragSlowdownMultiplier;
                                    }
                                }
                                else if (dragSlowing)
                                {
                                    // On arrival the target is re-clamped against the current
                                    // bounds and the normal speeds are restored.
                                    maxViewPortPos = new Vector3(
                                        Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.x, minPosition.x), maxPosition.x), 
                                        Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.y, minPosition.y), maxPosition.y), 
                                        focusCamera.transform.localPosition.z
                                        );

                                    drag = Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * dragBonus;
                                    minDrag = minDragSpeed * dragBonus;
                                    dragSlowing = false;
                                }
                                else
                                {
                                    // Idle clamp: keeps the camera inside bounds that change with
                                    // zoom or with the focus target's position, and keeps the
                                    // target equal to the camera.
                                    focusCamera.transform.localPosition = new Vector3(Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.x, minPosition.x), maxPosition.x), Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.y, minPosition.y), maxPosition.y), focusCamera.transform.localPosition.z);
                                    maxViewPortPos = focusCamera.transform.localPosition;
                                }
                            }

                            // Cleared only on non-zoom frames, so the skip set by zooming or by
                            // ViewChangeDone lasts until one pan frame has passed.
                            ignoreMouse = false;
                        }
                    }
                }
                
                yield return null;
            }
        }
        
        /// <summary>
        /// Continues only if the download succeeded and the locally stored ServerSettingVersion
        /// equals the server's; a missing key reads as 0. Otherwise it loads LoadingScene. It logs
        /// in unless a user id is already set, and both cases join at LoginSuccess.
        /// </summary>
        public void SettingsDownloaded(string url, string message, bool success, Action failAction = null)
        {
            if (success && PlayerPrefs.GetFloat("ServerSettingVersion") == SingletonManager<SystemManager>.Instance.settings.ServerSettingVersion)
            {
                Debug.LogWarning(message);
                if (userManager.userLogin.UserId == 0)
                {
                    SimpleManager.DownloadDelegate completeAction = LoginSuccess;
                    userManager.DownloadUserLogin(completeAction);
                }
                else
                {
                    LoginSuccess(string.Empty, "Login Already Completed", true);
                }                
            }
            else
            {
                Debug.LogWarning("Server version outdated. Returning to LoadingScene...");
                SceneManager.LoadScene("LoadingScene");
            }
        }

        /// <summary>
        /// On success it fetches the battle and animation managers, applies the user's language if
        /// one is set, wires this controller and the UI into BattleManager, and waits for the scene
        /// to become active. On failure nothing further happens.
        /// </summary>
        public void LoginSuccess(string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                Debug.LogWarning(message);

                animationManager = SingletonManager<AnimationManager>.Instance;
                battleManager = SingletonManager<BattleManager>.Instance;

                if (SingletonManager<UserManager>.Instance.user.LanguageKey != string.Empty)
                {
                    SingletonManager<LocalizationManager>.Instance.ChangeLanguage(SingletonManager<UserManager>.Instance.user.LanguageKey);
                }

                battleManager.gameManager = this;
                battleManager.uiManager = uiManager;

                // The matchmaking background is prepared unless there is a current battle with a
                // challenge design that is not a replay.
                if (battleManager.currentBattle == null || battleManager.currentBattle.ChallengeDesign == null || battleManager.currentBattle.isReplay)
                {
                    CreateMatchmakingBackground();
                }
                uiManager.InitializeUI();
                StartCoroutine(CheckSceneActive());
            }
        }

        /// <summary>
        /// Callback for the player's ship download before matchmaking. It links each character and
        /// room back to the ship, stores the ship as ShipManager's player ship and starts the enemy
        /// search.
        /// </summary>
        public void ShipLoaded(Ship ship, string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                foreach (Character character in ship.Characters.ToArray())
                {
                    character.InitializeCharacter();
                    character.ship = ship;
                }
                foreach (Room room in ship.Rooms.ToArray())
                {
                    room.ship = ship;
                }
                SingletonManager<ShipManager>.Instance.playerShip = ship;
                StartEnemySearch();
            }
        }

        /// <summary>
        /// Polls each frame until the active scene is named BattleScene, then collects the zoom
        /// canvases by tag and enables the event system, so input only begins after activation.
        /// </summary>
        public IEnumerator CheckSceneActive()
        {
            while (SceneManager.GetActiveScene().name != "BattleScene")
                yield return null;

            zoomCanvas = GameObject.FindGameObjectsWithTag("ZoomCanvas");
            eventSystem.SetActive(true);
            
            // When a current battle is already set, the start is delayed half a second; otherwise
            // it runs at once.
            if (battleManager.currentBattle != null)
                Invoke("StartBattleScene", 0.5f);
            else
                StartBattleScene();
        }

        /// <summary>
        /// Chooses among three paths. A replay id loads that battle and continues at MatchFound.
        /// With no challenge battle, it makes sure the player's ship is loaded and then searches.
        /// With a challenge, it skips the downloads and creates the defending ship right away.
        /// </summary>
        public void StartBattleScene()
        {
            if (BattleManager.replayId != 0)
            {
                Debug.LogWarning("Replay Detected: " + BattleManager.replayId);
                searchingForEnemyPlayer = true;
                uiManager.ShowMatchmakingUI();
                uiManager.matchmakingMiddleScreenText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("LOADING REPLAY");

                uiManager.matchmakingStartBattleButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("GO!");
                uiManager.matchmakingCancelButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Cancel");

                uiManager.matchmakingScanButton.SetActive(false);
                uiManager.matchmakingKeepLookingButton.SetActive(false);
                // The debug button is only shown when running in the editor.
                uiManager.matchmakingDebugButton.SetActive(Application.isEditor);

                StartCoroutine(AnimateMatchmakingBackground());
                SimpleManager.DownloadDelegate completeAction = MatchFound;
                battleManager.GetBattle(BattleManager.replayId, completeAction);
            }
            else
            {
                Debug.LogWarning("No Replays detected. Running battle...");
                if (battleManager.currentBattle == null || battleManager.currentBattle.ChallengeDesign == null)
                {
                    uiManager.ShowMatchmakingUI();
                    uiManager.matchmakingMiddleScreenText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SEARCHING");
                    // The ship is downloaded again when none is cached or the cached one belongs
                    // to a different user.
                    if (shipManager.playerShip == null || shipManager.playerShip.UserId != userManager.userLogin.UserId)
                    {
                        ShipManager.DownloadShipDelegate completeAction = ShipLoaded;
                        shipManager.DownloadShip(completeAction, userManager.userLogin.UserId);
                    }
                    else
                    {
                        ShipLoaded(shipManager.playerShip, string.Empty, "Ship Already Loaded", true);
                    }
                }
                else
                {
                    // Challenge path: the debug and replay-pause flags are reset here, as
                    // AssetsLoaded does on the matchmaking path, before the defending ship from
                    // BattleManager is created.
                    BattleManager.debugMode = false;
                    BattleManager.replayPause = false;
                    ShipManager.ShipCreationDelegate del = EnemyShipCreated;
                    SingletonManager<ShipManager>.Instance.CreateShip(SingletonManager<BattleManager>.Instance.defendingShip, shipLayer, null, del);
                }
            }
        }

        /// <summary>
        /// Sets the space background image and gives it a new instance of the BackgroundScroller
        /// material, so changes to it leave the loaded asset untouched, then calls FadeMaterial
        /// with 1 and 0.5.
        /// </summary>
        public void CreateMatchmakingBackground()
        {
            Sprite spriteTemp = spriteManager.GetSpriteByKey("Space_Background_1");
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(matchmakingBackground.GetComponent<Image>(), spriteTemp, true);
            matchmakingBackground.GetComponent<Image>().material = Instantiate(Resources.Load("BackgroundScroller")) as Material;            
            Singleton<SharedManager>.Instance.FadeMaterial(matchmakingBackground, 1, 0.5f);            
        }
        
        /// <summary>
        /// Starts the background animation and obtains a battle. A mission battle already in
        /// BattleManager goes straight to MatchFound; otherwise a revenge battle is requested if
        /// one is set, or a new battle is created.
        /// </summary>
        public void StartEnemySearch()
        {
            searchingForEnemyPlayer = true;
            StartCoroutine(AnimateMatchmakingBackground());
            if (battleManager.currentBattle != null && battleManager.currentBattle.MissionDesignId != 0)
            {
                Debug.LogWarning("Mission Battle Found");
                MatchFound(string.Empty, "Mission Battle Found", true);
            }
            else
            {
                SimpleManager.DownloadDelegate completeAction = MatchFound;
                if (BattleManager.revengeBattle != null)
                {
                    battleManager.RevengeBattle(BattleManager.revengeBattle.BattleId, completeAction);
                }
                else
                {
                    battleManager.CreateBattle(completeAction);
                }                
            }
        }

        /// <summary>
        /// Bounds come from SharedManager's UI positions for 100 and 0, converted into canvas[0]
        /// space. After a half-second wait, it tweens the background to a random point inside them
        /// over two seconds, every 2 to 5 seconds, until searchingForEnemyPlayer is cleared.
        /// </summary>
        public IEnumerator AnimateMatchmakingBackground()
        {
            Rect area = matchmakingBackground.GetComponent<RectTransform>().rect;
            Vector3 minVector = Singleton<SharedManager>.Instance.ConvertScreenToCanvasPosition(new Vector3(Singleton<SharedManager>.Instance.GetUIPositionX(100, false), Singleton<SharedManager>.Instance.GetUIPositionY(100), 0), canvas[0]);
            Vector3 maxVector = Singleton<SharedManager>.Instance.ConvertScreenToCanvasPosition(new Vector3(Singleton<SharedManager>.Instance.GetUIPositionX(0, false), Singleton<SharedManager>.Instance.GetUIPositionY(0), 0), canvas[0]);

            yield return new WaitForSeconds(0.5f);
            while (searchingForEnemyPlayer)
            {
                iTween.MoveTo(matchmakingBackground,
                    iTween.Hash("x", UnityEngine.Random.Range(minVector.x, maxVector.x),
                    "y", UnityEngine.Random.Range(minVector.y, maxVector.y),
                    "time", 2.0f
                ));
                yield return new WaitForSeconds(UnityEngine.Random.Range(2f, 5f));
            }
        }

        /// <summary>
        /// A success with no battle shows an error and returns to MainScene. A failure retries the
        /// same kind of request while downloadFails is below 3: failures at counts 0, 1 and 2
        /// retry, and the fourth consecutive failure shows the error panel. The counter rises after
        /// the check and resets only when a battle is found.
        /// </summary>
        public void MatchFound(string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                if (battleManager.currentBattle != null)
                {
                    downloadFails = 0;
                    PlayerShipLoaded(battleManager.currentBattle.AttackingShip);
                }
                else
                {
                    uiManager.ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), "Failed to find a match. Please try again later.", ()=>                     
                        GoToScene("MainScene")                    
                    );
                }
            }
            else
            {
                Debug.LogWarning("Matchmaking Failed: " + message);
                if (downloadFails < 3)
                {
                    SimpleManager.DownloadDelegate completeAction = MatchFound;
                    if (BattleManager.revengeBattle != null)
                    {
                        battleManager.RevengeBattle(BattleManager.revengeBattle.BattleId, completeAction);
                    }
                    else
                    {
                        battleManager.CreateBattle(completeAction);
                    }
                }
                else
                {
                    uiManager.ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), message, () => 
                        GoToScene("MainScene")                    
                    );
                }
                downloadFails++;
            }
        }

        /// <summary>
        /// Prepares the attacking ship from the current battle. Rooms are linked before
        /// ArrangeRoomActions and the crew is initialized; the ship is stored in BattleManager,
        /// then items are parsed from the battle's attacking-ship XML and the flow continues at
        /// PlayerItemsLoaded.
        /// </summary>
        public void PlayerShipLoaded(Ship ship)
        {
            foreach (Room room in ship.Rooms.ToArray())
            {
                room.ship = ship;
            }

            ship.ArrangeRoomActions();

            foreach (Character character in ship.Characters.ToArray())
            {
                character.InitializeCharacter();
            }
            SingletonManager<BattleManager>.Instance.attackingShip = ship;

            SimpleManager.DownloadListDelegate<Item> del = PlayerItemsLoaded;
            itemManager.ReadItems(string.Empty, del, battleManager.currentBattle.AttackingShipXml, "Item", null);
        }

        /// <summary>
        /// Same preparation for the defending ship, whose items are parsed from the defending-ship
        /// XML before the flow continues at EnemyItemsLoaded.
        /// </summary>
        public void EnemyShipLoaded(Ship ship)
        {
            foreach (Room room in ship.Rooms.ToArray())
            {
                room.ship = ship;
            }

            ship.ArrangeRoomActions();

            foreach (Character character in ship.Characters.ToArray())
            {
                character.InitializeCharacter();
            }

            SingletonManager<BattleManager>.Instance.defendingShip = ship;

            SimpleManager.DownloadListDelegate<Item> del = EnemyItemsLoaded;
            itemManager.ReadItems(string.Empty, del, battleManager.currentBattle.DefendingShipXml, "Item", null);
        }

        /// <summary>
        /// Merges the parsed items into the attacking ship's list by ItemId: a match only takes the
        /// new Quantity, and anything else is appended. For example, existing {7: 2} with parsed
        /// {7: 5, 9: 1} becomes {7: 5, 9: 1}. A null list merges nothing but still moves on to the
        /// enemy ship.
        /// </summary>
        public void PlayerItemsLoaded(List<Item> itemList, string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                bool found = false;
                if (itemList != null)
                {
                    foreach (Item newItem in itemList.ToArray())
                    {
                        found = false;
                        foreach (Item item in SingletonManager<BattleManager>.Instance.attackingShip.itemList.ToArray())
                        {
                            if (item.ItemId == newItem.ItemId)
                            {
                                item.Quantity = newItem.Quantity;
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            SingletonManager<BattleManager>.Instance.attackingShip.itemList.Add(newItem);
                        }
                    }
                }
                EnemyShipLoaded(battleManager.currentBattle.DefendingShip);
            }
        }

        /// <summary>
        /// Replaces the defending ship's items outright. It then gathers every file id that both
        /// ships and an optional station need, and queues only files that are missing locally or
        /// older than their DateUpdated.
        /// </summary>
        public void EnemyItemsLoaded(List<Item> itemList, string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                Ship[] ships = new Ship[2];
                ships[0] = SingletonManager<BattleManager>.Instance.attackingShip;
                ships[1] = SingletonManager<BattleManager>.Instance.defendingShip;
                ships[1].itemList = itemList;
                // Sprite ids are collected separately and turned into file ids later through
                // SpriteManager; raw file ids go in directly.
                Stack backgroundSpriteIDStack = new Stack();
                Stack rawAssetFileIDStack = new Stack();
                Stack fileStack = new Stack();

                foreach (Ship ship in ships)
                {
                    rawAssetFileIDStack.Push(ship.ShipDesign.DoorFrameLeftSprite.ImageFileId);
                    rawAssetFileIDStack.Push(ship.ShipDesign.DoorFrameRightSprite.ImageFileId);
                    rawAssetFileIDStack.Push(ship.ShipDesign.ExteriorSprite.ImageFileId);
                    rawAssetFileIDStack.Push(ship.ShipDesign.InteriorSprite.ImageFileId);
                    rawAssetFileIDStack.Push(ship.ShipDesign.LiftSprite.ImageFileId);
                    rawAssetFileIDStack.Push(ship.ShipDesign.LogoSprite.ImageFileId);
                    rawAssetFileIDStack.Push(ship.ShipDesign.RoomFrameSprite.ImageFileId);
                    rawAssetFileIDStack.Push(ship.ShipDesign.ThrustParticleSprite.ImageFileId);
                    // The alliance sprite is only collected when the ship has a nonzero
                    // AllianceId.
                    if (ship.AllianceId != 0)
                    {
                        backgroundSpriteIDStack.Push(ship.AllianceSpriteId);
                    }
                    foreach (Room room in ship.Rooms.ToArray())
                    {
                        RoomDesign roomDesignTemp = SingletonManager<RoomManager>.Instance.GetRoomDesignByID(room.RoomDesignId);
                        // Room graphics are added only when the design lookup returned a design
                        // with the same id.
                        if (room.RoomDesignId == roomDesignTemp.RoomDesignId)
                        {
                            //Push Room Graphics
                            foreach (int fileID in SingletonManager<RoomManager>.Instance.GetRequiredFileIDStackForRoomDesign(roomDesignTemp))
                            {
                                rawAssetFileIDStack.Push(fileID);
                            }
                        }
                    }
                    foreach (Character character in ship.Characters.ToArray())
                    {
                        // Each crew member adds its profile sprite, two sound files and four
                        // sprite files per body part.
                        backgroundSpriteIDStack.Push(character.CharacterDesign.ProfileSpriteId);
                        rawAssetFileIDStack.Push(character.CharacterDesign.TapSoundFileId);
                        rawAssetFileIDStack.Push(character.CharacterDesign.ActionSoundFileId);
                        foreach (CharacterPart part in character.parts)
                        {
                            rawAssetFileIDStack.Push(part.ActionBorderSprite.ImageFileId);
                            rawAssetFileIDStack.Push(part.ActionSprite.ImageFileId);
                            rawAssetFileIDStack.Push(part.StandardBorderSprite.ImageFileId);
                            rawAssetFileIDStack.Push(part.StandardSprite.ImageFileId);
                        }
                    }
                }

                // The station exterior is only needed when the battle names a station design.
                if (SingletonManager<BattleManager>.Instance.currentBattle.StationShipDesignId != 0)
                {
                    ShipDesign stationShipDesign = SingletonManager<ShipManager>.Instance.GetShipDesignById(SingletonManager<BattleManager>.Instance.currentBattle.StationShipDesignId);
                    rawAssetFileIDStack.Push(stationShipDesign.ExteriorSprite.ImageFileId);
                }

                foreach (int backgroundSpriteID in backgroundSpriteIDStack.ToArray())
                {
                    rawAssetFileIDStack.Push(SingletonManager<SpriteManager>.Instance.GetSpriteById(backgroundSpriteID).ImageFileId);
                }

                // Every known file is checked. Missing or stale files in the BattleScene category
                // are queued whatever their id; others are queued only when one of the collected
                // ids matches, and up-to-date files are skipped.
                foreach (File file in SingletonManager<FileManager>.Instance.fileList.ToArray())
                {
                    string assetPath = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles/" + file.AwsFilename;
                    DateTime lastModifiedLastWrite = SingletonManager<AssetFileManager>.Instance.GetLastModifiedDateOfFile(assetPath);
                    // A file counts as stale when its local write time is earlier than the
                    // server's DateUpdated.
                    if (!System.IO.File.Exists(assetPath) || lastModifiedLastWrite < file.DateUpdated)
                    {
                        if (file.FileDownloadCategory == FileDownloadCategory.BattleScene)
                        {
                            fileStack.Push(file);
                        }
                        else
                        {
                            foreach (int fileID in rawAssetFileIDStack.ToArray())
                            {
                                if (file.Id == fileID)
                                {
                                    fileStack.Push(file);
                                    break;
                                }
                            }
                        }
                    }
                }

                SimpleManager.GenericDelegate del = AssetsLoaded;
                // The UI manager downloads the queued files and is given AssetsLoaded as its
                // completion callback.
                uiManager.DownloadAssetFiles(fileStack, del);
            }
        }

        /// <summary>
        /// Proceeds only while BattleScene is still active, so a download that finishes after
        /// leaving the scene is ignored. It resets debug and replay pause, switches the UI to the
        /// found-match state and creates the defending ship entity.
        /// </summary>
        public void AssetsLoaded()
        {
            if (SceneManager.GetActiveScene().name == "BattleScene")
            {
                Debug.LogWarning("Assets Loaded");
                BattleManager.debugMode = false;
                BattleManager.replayPause = false;

                uiManager.MatchFound();
                ShipManager.ShipCreationDelegate del = EnemyShipCreated;
                SingletonManager<ShipManager>.Instance.CreateShip(SingletonManager<BattleManager>.Instance.defendingShip, shipLayer, null, del);
            }
        }

        /// <summary>
        /// Stores the defender entity with its interior hidden and adds the support station for
        /// non-challenge battles that name one. It then builds grids, which leads through
        /// GridCreated, CreateRooms and RoomsCreated to EnemyCrewInitialized.
        /// </summary>
        public void EnemyShipCreated(ShipEntity shipEntity)
        {
            defendingShipEntity = shipEntity;
            defendingShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha = 0;

            ShipDesign stationShipDesign;
            if (SingletonManager<BattleManager>.Instance.currentBattle.ChallengeDesign == null && SingletonManager<BattleManager>.Instance.currentBattle.StationShipDesignId != 0)
            {
                stationShipDesign = SingletonManager<ShipManager>.Instance.GetShipDesignById(SingletonManager<BattleManager>.Instance.currentBattle.StationShipDesignId);
                CreateSupportStation(stationShipDesign, defendingShipEntity,
                    SingletonManager<BattleManager>.Instance.currentBattle.StationRoomDesigns);
            }

            Ship.ShipDelegate del = GridCreated;
            shipEntity.CreateGrids(del);
        }

        /// <summary>
        /// Spawns a station object on the station layer, named from the ship name, ship id and
        /// design name, and attaches a StationEntity tied to the allied ship. It gets the design's
        /// exterior sprite, starts transparent at defaultStationScale, and is placed by
        /// SharedManager's rect positions 20 and 40 within the layer.
        /// </summary>
        public void CreateSupportStation(ShipDesign stationShipDesign, ShipEntity alliedShipEntity, List<RoomDesign> stationRoomDesigns)
        {
            GameObject stationObj = Instantiate(Resources.Load("GenericCenterObject"), stationLayer.transform) as GameObject;
            stationObj.name = alliedShipEntity.ship.ShipName + alliedShipEntity.ship.ShipId + "-" + stationShipDesign.ShipDesignName;

            StationEntity stationEntity = stationObj.AddComponent<StationEntity>();
            stationEntity.shipEntity = alliedShipEntity;
            stationEntity.stationShipDesign = stationShipDesign;
            stationEntity.stationRoomDesigns = stationRoomDesigns;

            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(stationObj, stationShipDesign.ExteriorSprite, true);

            stationObj.AddComponent<CanvasGroup>().alpha = 0;
            stationObj.transform.localScale = new Vector3(defaultStationScale, defaultStationScale, 1);
            stationObj.transform.localPosition = new Vector3(Singleton<SharedManager>.Instance.GetRectPositionX(20, stationLayer.GetComponent<RectTransform>().rect), Singleton<SharedManager>.Instance.GetRectPositionY(40, stationLayer.GetComponent<RectTransform>().rect), 0);

            supportStationShipEntity = stationEntity;
            stationEntity.InitializeRooms();
        }

        /// <summary>
        /// Adds to the station layer's position the focus camera's local position, scaled by the
        /// two cameras' orthographic size ratio and by the back-to-game reference resolution ratio
        /// on each axis. Example: camera x 100, sizes 5 and 10 (ratio 0.5), resolutions 1050 and
        /// 1000 give 100 * 0.5 * 1.05 = 52.5.
        /// </summary>
        public void UpdateSupportStationPosition()
        {
            if (supportStationShipEntity != null)
            {
                Camera focusCam = focusCamera.GetComponent<Camera>();
                Camera backCam = backCamera.GetComponent<Camera>();

                CanvasScaler backCS = backCanvas.GetComponent<CanvasScaler>();
                CanvasScaler gameCS = gameCanvas.GetComponent<CanvasScaler>();

                Vector3 originalLocalPos = stationLayer.transform.localPosition;
                float scaleMod = (focusCam.orthographicSize /backCam.orthographicSize);
                stationLayer.transform.localPosition = new Vector3(
                    focusCamera.transform.localPosition.x * scaleMod * (backCS.referenceResolution.x / gameCS.referenceResolution.x) + originalLocalPos.x,
                    focusCamera.transform.localPosition.y * scaleMod * (backCS.referenceResolution.y / gameCS.referenceResolution.y) + originalLocalPos.y,
                    0);
            }
        }

        /// <summary>
        /// Shared by both ships: grid creation continues into room building as a coroutine.
        /// </summary>
        public void GridCreated(ShipEntity shipEntity)
        {
            StartCoroutine(CreateRooms(shipEntity));
        }

        /// <summary>
        /// Waits one frame at a time until the grid layer's GridLayerCheckActive reports sorted, or
        /// goes on at once if that component is absent. It then asks the UI to build rooms,
        /// continuing at RoomsCreated; the null check covers an entity destroyed during the wait.
        /// </summary>
        public IEnumerator CreateRooms(ShipEntity shipEntity)
        {
            GridLayerCheckActive gridChecker = shipEntity.gridLayer.GetComponent<GridLayerCheckActive>();
            while (gridChecker != null && !gridChecker.sorted)
            {
                yield return new WaitForEndOfFrame();
            }

            if (shipEntity != null)
            {
                Ship.ShipDelegate del = RoomsCreated;
                uiManager.CreateRooms(shipEntity, del);
            }
        }

        /// <summary>
        /// Initializes the grid map and lift, then starts crew setup. The completion is chosen by
        /// whether this entity's ship is BattleManager's defending ship, which routes the two ships
        /// down different paths. Room exteriors get the skin's logo sprite, or a blank pixel when
        /// there is no skin.
        /// </summary>
        public void RoomsCreated(ShipEntity shipEntity)
        {
            List<RoomEntity> roomEntityList = new List<RoomEntity>();
            foreach (RoomEntity roomEntity in shipEntity.roomEntities.ToArray())
            {
                roomEntityList.Add(roomEntity);
            }
            shipEntity.gridMap.Initialize(shipEntity);
            shipEntity.BuildLift();

            CharacterManager.CrewButtonClickDelegate charClickDel = uiManager.CrewMouseEvent;
            if (SingletonManager<BattleManager>.Instance.defendingShip == shipEntity.ship)
            {
                PSObject.GenericDelegate completeAction = EnemyCrewInitialized;
                shipEntity.InitializeCrew(charClickDel, null, completeAction);
            }
            else
            {
                PSObject.GenericDelegate completeAction = PlayerCrewInitialized;
                shipEntity.InitializeCrew(charClickDel, null, completeAction);
            }
            shipEntity.UpdateAllRoomExteriorSkins(shipEntity.ship.SkinItemDesignId != 0 ? shipEntity.ship.SkinItemDesign.LogoSprite : spriteManager.GetSpriteByKey("blankPixel"));
        }

        public void EnemyCrewInitialized()
        {
            Ship playerShip = SingletonManager<BattleManager>.Instance.attackingShip;
            Ship enemyShip = SingletonManager<BattleManager>.Instance.defendingShip;
            // Field size adds both ships' columns and rows. x uses integer division: with 22 total
            // columns and a grid width cast of 20, 22 * 20 * 5 / 2 = 1100. y is rows * width * 2 /
            // 2f, so 14 rows give 280.
            SingletonManager<BattleManager>.Instance.fieldSize = new Vector2((playerShip.ShipDesign.Columns + enemyShip.ShipDesign.Columns) * (int)Grid.GRID_WIDTH * 5 / 2, (playerShip.ShipDesign.Rows + enemyShip.ShipDesign.Rows) * (int)Grid.GRID_WIDTH * 2 / 2f);

            // Outside a live challenge the camera first snaps to the enemy and reveals it half a
            // second later; a live challenge reveals it immediately.
            if (battleManager.currentBattle.isReplay || battleManager.currentBattle.ChallengeDesign == null)
            {
                SetFocusTarget(defendingShipEntity.gameObject, false, 1);
                Invoke("ShowEnemyShip", 0.5f);
            }
            else
            {
                ShowEnemyShip();
            }
        }

        /// <summary>
        /// Ends the matchmaking background loop, starts animations for crew already in a room and
        /// calls FlipShip on the defender.
        /// </summary>
        public void ShowEnemyShip()
        {
            searchingForEnemyPlayer = false;
            foreach (CharacterEntity characterEntity in defendingShipEntity.characterEntities.ToArray())
            {
                if (characterEntity.CurrentRoom != null)
                {
                    characterEntity.InitializeAnimation();
                }
            }
            defendingShipEntity.FlipShip();

            if (battleManager.currentBattle.isReplay || battleManager.currentBattle.ChallengeDesign == null)
            {
                StopCoroutine(AnimateMatchmakingBackground());
                // Outside a live challenge the defender is shown and the canvas is zoomed to fit
                // it.
                defendingShipEntity.ShowShip(true, true, 2);
                EnvelopCanvasOverShip(defendingShipEntity);
            }

            if (supportStationShipEntity != null)
            {
                supportStationShipEntity.ShowShip(true, 2);
            }

            StopCoroutine("InputHandler");
            StartCoroutine(InputHandler());

            // A live challenge goes straight into InitializeBattle with escape and replay options
            // disabled. Otherwise input is enabled and the battle is not started from this method.
            if (!battleManager.currentBattle.isReplay && battleManager.currentBattle.ChallengeDesign != null)
            {
                uiManager.replayOptionsPanel.SetActive(false);
                uiManager.escapeButton.GetComponent<Button>().interactable = false;
                uiManager.escapeChanceText.gameObject.SetActive(false);
                InitializeBattle();
            }
            else
            {
                allowInput = true;
            }
        }

        /// <summary>
        /// Moves the camera to the ship over half a second and tweens currentScale so the scaled
        /// width is scaleMod times the ship's rect width. For example, a 1200-wide ship with
        /// scaleMod 1.2 and a reference width of 1000 targets 1.44. SetCurrentScale applies each
        /// tweened value.
        /// </summary>
        public void EnvelopCanvasOverShip(ShipEntity targetShipEntity, float scaleMod = 1.2f)
        {
            SetFocusTarget(targetShipEntity.gameObject, true, 0.5f);
            iTween.ValueTo(gameObject, iTween.Hash(
            "from", currentScale,
            "to", (targetShipEntity.GetComponent<RectTransform>().rect.width*scaleMod) / defaultRes.x,
            "time", 0.5f,
            "onupdate", "SetCurrentScale",
            "onupdatetarget", this.gameObject
        ));
        }

        /// <summary>
        /// iTween update target: stores the value and resizes the canvases without clamping to
        /// zoomMin and zoomMax.
        /// </summary>
        public void SetCurrentScale(float value)
        {
            currentScale = value;
            UpdateCanvasScale();
        }

        /// <summary>
        /// Locks input, zooms the canvases back to zoomDefault and fades the defender's exterior
        /// in. It then creates the attacking ship, whose grid, room and crew chain ends at
        /// PlayerCrewInitialized.
        /// </summary>
        public void InitializeBattle()
        {
            allowInput = false;

            foreach (GameObject canvas in zoomCanvas)
            {
                Singleton<SharedManager>.Instance.ZoomCanvas(canvas, defaultRes, currentScale, zoomDefault, 0.5f);
            }

            Singleton<SharedManager>.Instance.FadePanel(defendingShipEntity.shipExterior, 1, 0.5f, false, 0, true);

            //Add the player ship's inventory rooms and unassigned crew to the attacking ship
            if (!battleManager.currentBattle.isReplay && SingletonManager<ShipManager>.Instance.playerShip != null && SingletonManager<ShipManager>.Instance.playerShip.ShipId == SingletonManager<BattleManager>.Instance.attackingShip.ShipId)
            {
                // Contains is used so rooms and characters already on the attacking ship are not
                // added twice.
                foreach (Room battleship in SingletonManager<ShipManager>.Instance.playerShip.Rooms.ToArray())
                {
                    if (battleship.RoomStatus == RoomStatus.Inventory && !SingletonManager<BattleManager>.Instance.attackingShip.Rooms.Contains(battleship))
                    {
                        SingletonManager<BattleManager>.Instance.attackingShip.Rooms.Add(battleship);
                    }
                }
                foreach (Character character in SingletonManager<ShipManager>.Instance.playerShip.Characters.ToArray())
                {
                    if (character.RoomId == 0 && !SingletonManager<BattleManager>.Instance.attackingShip.Characters.Contains(character))
                    {
                        SingletonManager<BattleManager>.Instance.attackingShip.Characters.Add(character);
                    }
                }
                // Afterwards ShipManager's player ship is the attacking ship object itself, so
                // later changes through either reference affect the same data.
                SingletonManager<ShipManager>.Instance.playerShip = SingletonManager<BattleManager>.Instance.attackingShip;
            }

            ShipManager.ShipCreationDelegate del = PlayerShipCreated;
            SingletonManager<ShipManager>.Instance.CreateShip(SingletonManager<BattleManager>.Instance.attackingShip, shipLayer, null, del);
        }

        /// <summary>
        /// Stores the attacker entity and runs the same grid, room and crew chain as the defender;
        /// RoomsCreated routes it to PlayerCrewInitialized.
        /// </summary>
        public void PlayerShipCreated(ShipEntity shipEntity)
        {
            attackingShipEntity = shipEntity;

            Ship.ShipDelegate del = GridCreated;
            shipEntity.CreateGrids(del);
        }

        /// <summary>
        /// Picks a main background through SceneViewManager using the battle's time of day in
        /// seconds, and shows it with a new BackgroundScroller material. The matchmaking background
        /// is faded out if it is showing, and PreBattleStart is scheduled half a second later.
        /// </summary>
        public void PlayerCrewInitialized()
        {
            backgroundManager.SetRandomBackground(BackgroundType.Main, battleManager.currentBattle.BattleDate.TimeOfDay.TotalSeconds);
            Sprite spriteTemp = spriteManager.GetSpriteById(backgroundManager.currentBackground.BackgroundSpriteId);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(battleBackground.GetComponent<Image>(), spriteTemp, false);
            battleBackground.GetComponent<Image>().material = Instantiate(Resources.Load("BackgroundScroller")) as Material;            
            Singleton<SharedManager>.Instance.FadeMaterial(battleBackground, 1, 1, true);
            if (matchmakingBackground.activeInHierarchy)
            {
                Singleton<SharedManager>.Instance.FadeMaterial(matchmakingBackground, 0, 0.5f, false);
            }
            Invoke("PreBattleStart", 0.5f);
        }

        /// <summary>
        /// Places the attacker at 10% and the defender at 90% of the field width, both at half
        /// height, so a field 1100 wide puts them at x 110 and 990. The defender is mirrored
        /// through a negative x scale, both ships are shown and get full generated power before
        /// PrepareForBattle, and StartBattle follows three seconds later.
        /// </summary>
        public void PreBattleStart()
        {
            Debug.LogWarning("FieldSize = " + SingletonManager<BattleManager>.Instance.fieldSize.x + "," + SingletonManager<BattleManager>.Instance.fieldSize.y);
            attackingShipEntity.transform.localPosition = new Vector3(SingletonManager<BattleManager>.Instance.fieldSize.x * 0.1f, SingletonManager<BattleManager>.Instance.fieldSize.y / 2, attackingShipEntity.gameObject.transform.localPosition.z);
            attackingShipEntity.transform.localScale = Vector3.one;

            defendingShipEntity.transform.localScale = new Vector3(-1, 1, 1);

            attackingShipEntity.ShowShip(false, true, 2);
            defendingShipEntity.ShowShip(false, true, 2);

            defendingShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha = 1;
            defendingShipEntity.transform.localPosition = new Vector3(SingletonManager<BattleManager>.Instance.fieldSize.x * 0.9f, SingletonManager<BattleManager>.Instance.fieldSize.y / 2, defendingShipEntity.gameObject.transform.localPosition.z);

            // The same condition is checked again in StartBattle, which re-applies this focus
            // without animation.
            if (battleManager.currentBattle.ChallengeDesign != null && shipManager.playerShip != null && shipManager.playerShip.ShipId == battleManager.currentBattle.DefendingShipId)
            {
                uiManager.viewingPlayerShip = true;
                SetFocusTarget(attackingShipEntity.gameObject, true, 0.5f);
            }
            else
            {
                uiManager.viewingPlayerShip = false;
                SetFocusTarget(defendingShipEntity.gameObject, true, 0.5f);
            }

            // The zoom back to zoomDefault runs alongside the half-second camera move.
            iTween.ValueTo(gameObject, iTween.Hash(
                "from", currentScale,
                "to", zoomDefault,
                "time", 0.5f,
                "onupdate", "SetCurrentScale",
                "onupdatetarget", this.gameObject
            ));

            UpdateSupportStationPosition();
            Singleton<SharedManager>.Instance.FadePanel(viewPort, 1, 0.5f, false, 0, true);
            attackingShipEntity.TotalAvailablePower = attackingShipEntity.TotalPowerGenerated;
            defendingShipEntity.TotalAvailablePower = defendingShipEntity.TotalPowerGenerated;
            attackingShipEntity.PrepareForBattle();
            defendingShipEntity.PrepareForBattle();
            uiManager.ShowBattleUI();
            Invoke("StartBattle", 3);
        }

        /// <summary>
        /// Fades both exteriors out, hands control to BattleManager.StartBattle and re-applies
        /// focus instantly. Chat opens only for live realtime challenges; battle buttons and input
        /// are enabled last.
        /// </summary>
        public void StartBattle()
        {
            Debug.LogWarning("Battle Started");
            Singleton<SharedManager>.Instance.FadePanel(attackingShipEntity.shipExterior, 0, 0.5f, false, 0, false);
            Singleton<SharedManager>.Instance.FadePanel(defendingShipEntity.shipExterior, 0, 0.5f, false, 0, false);
            battleManager.StartBattle();
            Singleton<SharedManager>.Instance.FadePanel(viewPort, 1, 0.5f, false, 0, true);

            if (battleManager.currentBattle.ChallengeDesign != null && shipManager.playerShip != null && shipManager.playerShip.ShipId == battleManager.currentBattle.DefendingShipId)
            {
                uiManager.viewingPlayerShip = true;
                SetFocusTarget(attackingShipEntity.gameObject);
            }
            else
            {
                uiManager.viewingPlayerShip = false;
                SetFocusTarget(defendingShipEntity.gameObject);
            }
            if (!battleManager.currentBattle.isReplay && battleManager.currentBattle.ChallengeDesign != null && battleManager.currentBattle.ChallengeDesign.IsRealtime)
            {
                uiManager.SetChatUIState(true);
            }

            uiManager.SetBattleButtonsState(true);
            allowInput = true;
        }

        /// <summary>
        /// Blocks input through changingView and hides both view buttons until ViewChangeDone runs.
        /// An animated move tweens the camera's world position to the target's and calls
        /// ViewChangeDone on completion; otherwise ViewChangeDone runs at once.
        /// </summary>
        public void SetFocusTarget(GameObject target, bool animate = false, float animTime = 1)
        {
            changingView = true;
            focusTarget = target;
            uiManager.viewPlayerShipButton.SetActive(false);
            uiManager.viewEnemyShipButton.SetActive(false);
            if (animate)
            {
                iTween.MoveTo(focusCamera,
                    iTween.Hash("x", focusTarget.transform.position.x, "y", focusTarget.transform.position.y, "z", focusCamera.transform.position.z, "time", animTime, "oncomplete", "ViewChangeDone", "oncompletetarget", gameObject));
            }
            else
            {
                ViewChangeDone();
            }
        }

        /// <summary>
        /// this != null uses Unity's destroyed-object check, so a tween completion that arrives
        /// after the controller is destroyed does nothing. The camera snaps to the target's local x
        /// and y, and maxViewPortPos is matched so the pan glide has nothing left to move toward.
        /// </summary>
        public void ViewChangeDone()
        {
            if (this != null)
            {
                if (focusCamera != null)
                {
                    if (focusTarget != null)
                    {
                        focusCamera.transform.localPosition = new Vector3(focusTarget.transform.localPosition.x, focusTarget.transform.localPosition.y, focusCamera.transform.localPosition.z);
                    }
                    maxViewPortPos = focusCamera.transform.localPosition;
                }
                changingView = false;
                // The next input frame ignores the pointer, and any drag in progress is dropped.
                ignoreMouse = true;
                mouseDragging = false;
                if (uiManager != null)
                {
                    uiManager.UpdateViewButtons();
                }
            }
        }

        /// <summary>
        /// Runs at most once per controller because of changingScenes. It hides the defender's
        /// interior and clears battle data unless a replay id is set; the id is read here before
        /// GoToSceneCoroutine resets it.
        /// </summary>
        public void GoToScene(string scene)
        {
            if (!changingScenes)
            {
                changingScenes = true;
                if (defendingShipEntity != null)
                {
                    defendingShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha = 0;
                }
                if (BattleManager.replayId == 0)
                {
                    SingletonManager<BattleManager>.Instance.ClearBattleData();
                }
                StartCoroutine(GoToSceneCoroutine(scene));
            }
        }

        /// <summary>
        /// Fades the viewport, the UI layers and whichever backgrounds are active to zero over half
        /// a second.
        /// </summary>
        public void FadeAll()
        {
            Singleton<SharedManager>.Instance.FadePanel(viewPort, 0, 0.5f, false, 0, true);
            uiManager.FadeUILayers(0.5f);
            if (matchmakingBackground.activeInHierarchy)
                Singleton<SharedManager>.Instance.FadeImage(matchmakingBackground, 0, 0.5f, false, 0, true, null);
            if (battleBackground.activeInHierarchy)
                Singleton<SharedManager>.Instance.FadeImage(battleBackground, 0, 0.5f, false, 0, true, null);
        }

        /// <summary>
        /// Resets replay and revenge state, loads the target scene additively with activation held
        /// back, fades everything, waits one second, then passes the pending load to
        /// SharedManager.ChangeScene.
        /// </summary>
        public IEnumerator GoToSceneCoroutine(string scene)
        {
            Configuration.sceneTransitioning = true;
            EasyTTSUtil.StopSpeech();
            BattleManager.replayId = 0;
            BattleManager.revengeBattle = null;
            AsyncOperation operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
            operation.allowSceneActivation = false;
            FadeAll();
            yield return new WaitForSeconds(1);
            Singleton<SharedManager>.Instance.ChangeScene(scene, operation);
        }

        /// <summary>
        /// Starts the post-battle refresh. Battles, research and achievements are requested without
        /// callbacks, while the player's ship starts a chain that reloads items, rooms, room
        /// actions, characters and character actions in that order before the game-over button is
        /// enabled.
        /// </summary>
        public void EndBattleRedownloadUserData()
        {
            battleManager.DownloadBattles(null);

            SingletonManager<ResearchManager>.Instance.DownloadResearches(null);
            SingletonManager<AchievementManager>.Instance.DownloadAchievements(null);

            ShipManager.DownloadShipDelegate shipDel = ShipReloaded;
            shipManager.DownloadShip(shipDel, userManager.userLogin.UserId);
        }

        /// <summary>
        /// Each reload callback repeats its own request on failure, with no limit or delay, so the
        /// chain advances only on success.
        /// </summary>
        public void ShipReloaded(Ship ship, string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                // Character initialization and the character and room links to the new ship are
                // passed to SharedManager.RunActionAsync under the name ShipLoaded.
                Singleton<SharedManager>.Instance.RunActionAsync("ShipLoaded", () =>
                {
                    foreach (Character character in ship.Characters.ToArray())
                    {
                        character.InitializeCharacter();
                        character.ship = ship;
                    }
                    foreach (Room room in ship.Rooms.ToArray())
                    {
                        room.ship = ship;
                    }
                }, false);
                SingletonManager<ShipManager>.Instance.playerShip = ship;
            
                SimpleManager.DownloadListDelegate<Item> itemDel = ItemsReloaded;
                itemManager.DownloadItems(itemDel);
            }
            else
            {
                ShipManager.DownloadShipDelegate shipDel = ShipReloaded;
                shipManager.DownloadShip(shipDel, userManager.userLogin.UserId);
            }
        }

        /// <summary>
        /// Links items whose ShipId matches the player ship, then stores the whole downloaded list
        /// as the ship's items, including entries that did not match.
        /// </summary>
        public void ItemsReloaded(List<Item> itemList, string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                Ship ship = SingletonManager<ShipManager>.Instance.playerShip;
                foreach (Item item in itemList.ToArray())
                {
                    if (item.ShipId == ship.ShipId)
                    {
                        item.ship = ship;
                    }
                }
                ship.itemList = itemList;

                SimpleManager.DownloadStackDelegate roomDel = RoomsReloaded;
                roomManager.DownloadRooms(roomDel);
            }
            else
            {
                SimpleManager.DownloadListDelegate<Item> itemDel = ItemsReloaded;
                itemManager.DownloadItems(itemDel);
            }
        }

        /// <summary>
        /// Points each downloaded room at the ship and adds it if no room with that RoomId is
        /// present, then re-sorts the list by id. A null stack still continues to room actions.
        /// </summary>
        public void RoomsReloaded(Stack roomStack, string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                Ship ship = SingletonManager<ShipManager>.Instance.playerShip;
                if (roomStack != null)
                {
                    foreach (Room room in roomStack.ToArray())
                    {
                        room.ship = ship;
                        if (!ship.HasRoom(room.RoomId))
                        {
                            ship.Rooms.Add(room);
                        }
                    }
                }
               
                ship.Rooms = roomManager.SortRoomsByID(ship.Rooms);

                SimpleManager.DownloadDelegate charDel = RoomActionsReloaded;
                roomManager.DownloadRoomActions(charDel, ship.ShipId);
            }
            else
            {
                SimpleManager.DownloadStackDelegate roomDel = RoomsReloaded;
                roomManager.DownloadRooms(roomDel);
            }
        }

        /// <summary>
        /// Arranges room actions on the player ship, then reloads characters.
        /// </summary>
        public void RoomActionsReloaded(string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                SingletonManager<ShipManager>.Instance.playerShip.ArrangeRoomActions();

                SimpleManager.DownloadStackDelegate charDel = CharactersReloaded;
                characterManager.DownloadCharacters(charDel);
            }
            else
            {
                SimpleManager.DownloadDelegate charDel = RoomActionsReloaded;
                roomManager.DownloadRoomActions(charDel, SingletonManager<ShipManager>.Instance.playerShip.ShipId);
            }
        }

        /// <summary>
        /// Points each downloaded character at the ship and adds it if no character with that
        /// CharacterId is present, then reloads character actions.
        /// </summary>
        public void CharactersReloaded(Stack characterStack, string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                Ship ship = SingletonManager<ShipManager>.Instance.playerShip;
                if (characterStack != null)
                {
                    foreach (Character character in characterStack.ToArray())
                    {
                        character.ship = ship;
                        if (!ship.HasCharacter(character.CharacterId))
                        {
                            ship.Characters.Add(character);
                        }
                    }
                }

                SimpleManager.DownloadDelegate charActionDel = CharacterActionsReloaded;
                characterManager.DownloadCharacterActions(charActionDel, ship.ShipId);
            }
            else
            {
                SimpleManager.DownloadStackDelegate charDel = CharactersReloaded;
                characterManager.DownloadCharacters(charDel);
            }
        }

        /// <summary>
        /// Last link of the reload chain: the game-over button is enabled only after every earlier
        /// reload step has succeeded.
        /// </summary>
        public void CharacterActionsReloaded(string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                uiManager.EnableGameOverButton();
            }
            else
            {
                SimpleManager.DownloadDelegate charDel = CharacterActionsReloaded;
                characterManager.DownloadCharacterActions(charDel, SingletonManager<ShipManager>.Instance.playerShip.ShipId);
            }
        }
    }
}
