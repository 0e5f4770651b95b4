/*
 * Runs the main game scene from startup to scene exit. Startup is a chain of download callbacks:
 * settings, login, ship, items, rooms, room actions, characters and character actions. Each stage
 * calls the next one directly when its data is already cached, so the cached and downloaded paths
 * run the same code. After that it builds the background, ship, grids, rooms and crew, and plays
 * the warp-in animation. ActivateGameScene then sets gameReady, turns on raycasts and starts the
 * spawners. InitializeTutorial starts the per-frame InputHandler, which handles zoom and
 * drag-panning of focusCamera. Static flags and the singleton instance let other code block input
 * and pass in chat messages.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;

namespace PixelStarships
{
	/// <summary>
	/// Reached through TempSingleton&lt;MainSceneController&gt;.Instance. PusherMessageReceived
	/// looks the scene up that way and does nothing while it is null.
	/// </summary>
	public class MainSceneController : TempSingleton<MainSceneController>
	{
        /// <summary>
        /// Cached from SingletonManager in StartMainScene. animationManager and battleManager are
        /// only filled in later, in LoginSuccess.
        /// </summary>
        private SceneViewManager backgroundManager;
        private SpriteManager spriteManager;
		private ShipManager shipManager;
        private UserManager userManager;
        private ItemManager itemManager;
        private RoomManager roomManager;
        private CharacterManager characterManager;
        private AnimationManager animationManager;
        private SoundManager soundManager;
        private FileManager fileManager;
        private ResearchManager researchManager;
        private BattleManager battleManager;
        private LeagueManager leagueManager;
        private MissionManager missionManager;
        private AchievementManager achievementManager;
        private PusherManager pusherManager;
        private FacebookManager facebookManager;
        private MarketManager marketManager;

        /// <summary>
        /// Shared with other code. subMenuOpened and selectionMenuOpened, when true, stop
        /// InputHandler from zooming or panning. InputHandler writes mouseDragging and ignoreMouse
        /// itself. This static mouseDragging is separate from uiManager.mouseDragging, which is
        /// also checked.
        /// </summary>
        public static bool subMenuOpened;
        public static bool mouseDragging;
        public static bool ignoreMouse;
        public static bool selectionMenuOpened;
        /// <summary>
        /// When true, CreateBackground skips the warp visuals, and InitializeMainScene shows the
        /// ship directly instead of running the warp-in. ActivateGameScene sets it back to false,
        /// so it only affects one entry into the scene.
        /// </summary>
        public static bool noWarpAnimation = false;

        public GameObject eventSystem;
        /// <summary>
        /// canvas[0] must carry a CanvasScaler. Its reference resolution is read once as
        /// defaultRes, then rewritten with a damped zoom ratio in UpdateCanvasScales. zoomCanvas is
        /// replaced by a tag search in CheckLoadingSceneDeactivated.
        /// </summary>
        public GameObject[] canvas;
        public GameObject[] zoomCanvas;
        public GameObject backgroundCanvas;
        public GameObject mainCanvas;
        public GameObject uiCanvas;
        public GameObject foreCanvas;
        public GameObject tutorialCanvas;
        public GameObject notificationCanvas;

        public GameObject focusCamera;
		public GameObject foreCamera;
		public GameObject mainCamera;

        public MainSceneUIManager uiManager;

        public GameObject background;
        public GameObject backgroundObjectLayer;
        public GameObject warpBackground;
        public GameObject warpEffect;
        public GameObject backLayer;
        public GameObject shipLayer;
        public GameObject frontLayer;
        public GameObject viewPort;
        public GameObject zoomEffect;

        public GameObject mouseTracker;

        public GameObject dropShip;
        public GameObject adShip;
        public GameObject starbuxShooter;

        public GameObject tutorialManager;

        /// <summary>
        /// Parents for spawned background objects and ships, indexed by layer. The index is cast to
        /// BackgroundLayer to choose sprites, timings and placement.
        /// </summary>
        public GameObject[] backgroundLayers = new GameObject[3];
        public float[] backgroundMinSpawnTimes = new float[] { 5f, 15f, 30f };
        public float[] backgroundMaxSpawnTimes = new float[] { 15f, 45f, 90f };
        public float[] backgroundMinMoveSpeed = new float[] { 0.1f, 0.5f, 3f };
        public float[] backgroundMaxMoveSpeed = new float[] { 0.3f, 1.5f, 5f };
        public int[] backgroundMaxSpawnAmount = new int[] { 3, 2, 1 };

        /// <summary>
        /// currentScale multiplies the reference resolution of the zoom canvases, so larger values
        /// make content smaller (zoomed out). Input clamps it to zoomMin..zoomMax. Scrolling the
        /// wheel forward gives a positive axis value, which lowers the scale and zooms in.
        /// </summary>
        public float zoomDefault = 1.1f;
        public float zoomSpeed = 0.05f;
        public float zoomMin = 0.7f;
        public float zoomMax = 3f;
        /// <summary>
        /// UpdateShipZoom uses this to fade in the exterior. Exterior alpha is (threshold −
        /// 1/scale) × 5, clamped to 0..1. At scale 2: (0.8 − 0.5) × 5 = 1.5, clamped to 1, fully
        /// shown. At scale 1.1, 1/1.1 ≈ 0.91 exceeds 0.8, so alpha is 0.
        /// </summary>
        public float zoomExteriorDisplayThreshold = 0.8f;
        /// <summary>
        /// Extra room, multiplied by currentScale, that the camera may pan beyond the focus
        /// target's rect. The bound arguments become ±(50 + this × currentScale). At scale 2 with
        /// 10, that gives −70 and 70.
        /// </summary>
        public float maxDragDistanceX = 10f;
        public float maxDragDistanceY = 10f;
        public float distanceReturnMultiplierX = 1.2f;
        public float distanceReturnMultiplierY = 1.2f;
        /// <summary>
        /// Floor on the camera glide speed, in units per second, scaled by cameraSpeed. While
        /// coasting after a release it is cut by dragSlowdownMultiplier.
        /// </summary>
        public float minDragSpeed = 100f;
        public float dragSlowdownMultiplier = 0.01f;
        /// <summary>
        /// Damps how strongly zoom affects the background canvas. At currentScale 3: zoomRatio = 1
        /// + (3 − 1) × 0.2 = 1.4. canvas[0] then gets 1.4 × defaultRes, and the background is
        /// scaled to 1 − 0.4/3 ≈ 0.87.
        /// </summary>
        public float backgroundScaleMultiplier = 0.2f;

        /// <summary>
        /// Sensitivities multiply each zoom step, together with zoomSpeed and screenRatio. For a
        /// wheel value of 0.1 with screenRatio 2: 0.05 × −0.1 × 1.5 × 2 = −0.015 added to
        /// currentScale.
        /// </summary>
        public float pinchSensitivity = 0.5f;
        public float scrollSensitivity = 1.5f;
        public float currentScale = 1f;
        /// <summary>
        /// Current glide speed and its floor, in units per second, passed to MoveTowards. They keep
        /// their values across frames, so a release can coast and slow down.
        /// </summary>
        float drag;
		float minDrag;
        public ShipEntity playerShipEntity;
		/// <summary>
		/// Pointer and camera positions captured when a drag starts. maxViewPortPos is the point
		/// the camera is currently moving toward. It is also the resting position used when nothing
		/// is dragged.
		/// </summary>
		Vector3 initialMousePos;
		Vector3 initialViewPortPos;
		Vector3 maxViewPortPos;
		bool dragSlowing;

		public GameObject focusTarget;

		Vector2 defaultRes;

		public bool gameReady;

		/// <summary>
		/// Kept across frames so single-touch pan checks and pinch math read the same touch that
		/// was sampled at the top of the frame.
		/// </summary>
		Touch currentTouch = new Touch();
		Touch secondTouch = new Touch();
        /// <summary>
        /// Screen width divided by the reference width, so zoom steps grow on wider screens. A
        /// 2272-pixel screen with a 1136 reference gives 2.
        /// </summary>
        float screenRatio = 1f;

        /// <summary>
        /// Loop condition for InputHandler. It is set true when the coroutine starts.
        /// panningDisabled and zoomingDisabled are set by GoToScene to freeze the view while
        /// leaving.
        /// </summary>
        bool inputHandlerActive;
        bool panningDisabled;
        bool zoomingDisabled;

        /// <summary>
        /// Cap on background ships, counting both collections together. Only the random spawner
        /// checks it. Ships created for chat messages are added regardless.
        /// </summary>
        const int MAX_BACKGROUND_SHIPS = 5;
        List<BackgroundShip> backgroundShips = new List<BackgroundShip>();
        /// <summary>
        /// Keyed by user id, so another chat message from the same user updates that ship's text
        /// instead of spawning a second ship.
        /// </summary>
        Dictionary<int, BackgroundShip> userBackgroundShips = new Dictionary<int, BackgroundShip>();
        /// <summary>
        /// Set when StartMainScene begins. Each loading stage logs the seconds elapsed since then.
        /// </summary>
        System.DateTime lastTimeCheck;

        /// <summary>
        /// In the loading scene the controller waits for the data download flag before starting. In
        /// any other scene it starts at once. Only the main scene clears
        /// Configuration.sceneTransitioning here.
        /// </summary>
        void Awake()
		{
            Scene activeScene = SceneManager.GetActiveScene();
            if (activeScene.name == "LoadingScene")
            {
                StartCoroutine(CheckLoadingSceneDownloadComplete());
            }
            else
            {
                if (SceneManager.GetActiveScene().name == "MainScene")
                {
                    Configuration.sceneTransitioning = false;
                }
                StartMainScene();
            }
		}

        /// <summary>
        /// Polls once per frame until DownloadSceneController.dataDownloadComplete becomes true,
        /// then starts the load chain.
        /// </summary>
        public IEnumerator CheckLoadingSceneDownloadComplete()
        {
            while (DownloadSceneController.dataDownloadComplete == false)
            {
                yield return null;
            }

            StartMainScene();
        }

        /// <summary>
        /// Caches the manager singletons and measures the screen. It blocks clicks on the viewport
        /// and UI layer until ActivateGameScene turns them back on, then enters the callback chain
        /// through SettingsDownloaded.
        /// </summary>
        public void StartMainScene()
        {
            lastTimeCheck = System.DateTime.Now;

            fileManager = SingletonManager<FileManager>.Instance;
            soundManager = SingletonManager<SoundManager>.Instance;
            spriteManager = SingletonManager<SpriteManager>.Instance;
            backgroundManager = SingletonManager<SceneViewManager>.Instance;
            itemManager = SingletonManager<ItemManager>.Instance;
            roomManager = SingletonManager<RoomManager>.Instance;
            characterManager = SingletonManager<CharacterManager>.Instance;
            userManager = SingletonManager<UserManager>.Instance;
            shipManager = SingletonManager<ShipManager>.Instance;
            missionManager = SingletonManager<MissionManager>.Instance;
            researchManager = SingletonManager<ResearchManager>.Instance;
            leagueManager = SingletonManager<LeagueManager>.Instance;
            achievementManager = SingletonManager<AchievementManager>.Instance;
            pusherManager = SingletonManager<PusherManager>.Instance;
            facebookManager = SingletonManager<FacebookManager>.Instance;
            marketManager = SingletonManager<MarketManager>.Instance;

            SPINACH.iSCentralDispatch.iSCentralDispatch.InitDispatchRuntime();

            // Read before any UpdateCanvasScales call. Later calls rewrite this same reference
            // resolution, so reading it afterwards would give a scaled value.
            defaultRes = canvas[0].GetComponent<CanvasScaler>().referenceResolution;
            screenRatio = (float)Screen.width / defaultRes.x;

            viewPort.GetComponent<CanvasGroup>().interactable = false;
            viewPort.GetComponent<CanvasGroup>().blocksRaycasts = false;
            uiManager.uiLayer.GetComponent<CanvasGroup>().interactable = false;
            uiManager.uiLayer.GetComponent<CanvasGroup>().blocksRaycasts = false;

            // When settings are already downloaded, the callback is invoked directly with success
            // true, so the rest of the chain runs the same way.
            if (SingletonManager<SystemManager>.Instance.downloaded == false)
            {
                SimpleManager.DownloadDelegate sDel = SettingsDownloaded;
                SingletonManager<SystemManager>.Instance.DownloadSettings(sDel);
            }
            else
            {
                SettingsDownloaded(string.Empty, "Settings Already Completed", true);
            }
        }

        /// <summary>
        /// Starts at the default zoom. maxViewPortPos starts at the camera's own position, so
        /// InputHandler has nothing to glide toward.
        /// </summary>
        void Start () {
            currentScale = zoomDefault;
            maxViewPortPos = focusCamera.transform.localPosition;
        }

        /// <summary>
        /// Runs once per frame from InitializeTutorial until inputHandlerActive is false. Each
        /// frame it moves mouseTracker to the pointer. When no menu, UI drag or tutorial lock is
        /// active, it either applies a zoom step or runs the pan logic, never both in one frame.
        /// </summary>
        public IEnumerator InputHandler()
        {
            inputHandlerActive = true;
            float reenableUITimer = 0f;
            bool uiReenabled = true;

            while (inputHandlerActive)
            {
                var scaling = false;
                // Reset every frame. It marks whether this frame changed the zoom, which
                // suppresses panning for the frame.
                var canvasRect = mainCanvas.GetComponent<RectTransform>().rect;

                // The tracker is clamped to the world positions of the 0 and 100 UI positions on
                // each axis, so it cannot leave that screen area.
                var minScreenX = SharedManager.Instance.GetUIPositionX(0f);
                var minScreenY = SharedManager.Instance.GetUIPositionY(0f);
                var maxScreenX = SharedManager.Instance.GetUIPositionX(100f);
                var maxScreenY = SharedManager.Instance.GetUIPositionY(100f);

                var minScreenPos = focusCamera.GetComponent<Camera>().ScreenToWorldPoint(new Vector3(minScreenX, minScreenY));
                var maxScreenPos = focusCamera.GetComponent<Camera>().ScreenToWorldPoint(new Vector3(maxScreenX, maxScreenY));

                // A mouse takes precedence over touch. With touch, the tracker follows only a
                // single finger, so it stays put during a two-finger pinch.
                if (Input.mousePresent == true)
                {
                    mouseTracker.transform.position = focusCamera.GetComponent<Camera>().ScreenToWorldPoint(Input.mousePosition);
                }
                else if (Input.touchCount > 0)
                {
                    currentTouch = Input.GetTouch(0);
                    if (Input.touchCount == 1)
                    {
                        mouseTracker.transform.position = focusCamera.GetComponent<Camera>().ScreenToWorldPoint(currentTouch.position);
                    }
                }

                mouseTracker.transform.position = new Vector3(Mathf.Clamp(mouseTracker.transform.position.x, minScreenPos.x, maxScreenPos.x),
                    Mathf.Clamp(mouseTracker.transform.position.y, minScreenPos.y, maxScreenPos.y), 0f);

                // All of these must hold before zoom or pan runs. The UI re-enable timer below
                // also only advances while they hold.
                if (subMenuOpened == false && selectionMenuOpened == false && uiManager.mouseDragging == false && uiManager.mouseAttached == false && gameReady == true && focusTarget != null && SingletonManager<TutorialManager>.Instance.ScreenLock == false)
                {
                    if (zoomingDisabled == false)
                    {
                        if (Input.mousePresent == true)
                        {
                            var scrollWheel = Input.GetAxis("Mouse ScrollWheel");
                            if (scrollWheel != 0f)
                            {
                                var newScale = 0f;
                                newScale = Mathf.Clamp(currentScale + zoomSpeed * -scrollWheel * scrollSensitivity * screenRatio, zoomMin, zoomMax);

                                // Only a real change counts as scaling. Scrolling at a zoom limit
                                // therefore does not cancel panning for that frame.
                                if (currentScale != newScale)
                                {
                                    currentScale = newScale;

                                    scaling = true;
                                }
                            }
                        }
                        else if (Input.touchCount == 2)
                        {
                            // Pinch zoom compares the finger distance now with last frame's
                            // distance. Fingers moving closer give a positive difference, raising
                            // the scale (zoom out). From 300 to 250 pixels with screenRatio 1:
                            // 0.05 × 50 × 0.5 = +1.25, then clamped.
                            secondTouch = Input.GetTouch(1);

                            var touch0Prev = currentTouch.position - currentTouch.deltaPosition;
                            var touch1Prev = secondTouch.position - secondTouch.deltaPosition;
                            var prevTouchDeltaMag = (touch0Prev - touch1Prev).magnitude;
                            var touchDeltaMag = (currentTouch.position - secondTouch.position).magnitude;
                            var deltaMagDiff = prevTouchDeltaMag - touchDeltaMag;

                            if (deltaMagDiff != 0f)
                            {
                                var newScale = 0f;
                                newScale = Mathf.Clamp(currentScale + zoomSpeed * deltaMagDiff * pinchSensitivity * screenRatio, zoomMin, zoomMax);
                                currentScale = newScale;                             
                            }

                            // Any two-finger frame counts as scaling, even with no distance
                            // change. It hides the UI layer for the duration of the pinch.
                            scaling = true;
                            uiManager.SetUILayerState(false);
                            reenableUITimer = 0.5f;
                        }
                    }
                    // Turns the UI layer back on 0.5 seconds after the last pinch frame.
                    // uiReenabled makes sure SetUILayerState(true) is called only once per pinch.
                    if (reenableUITimer > 0f)
                    {
                        reenableUITimer -= Time.deltaTime;
                        uiReenabled = false;
                    }
                    else if (uiReenabled == false)
                    {
                        uiManager.SetUILayerState(true);
                        uiReenabled = true;
                    }

                    if (scaling == true)
                    {
                        // The exterior fade is not updated while a ShipColorPickerPanel instance
                        // exists. Canvas scales are still updated.
                        if (ShipColorPickerPanel.singletonObject == null)
                        {
                            UpdateShipZoom();
                        }

                        scaling = false;
                        // ignoreMouse makes the next non-zoom frame skip drag start and release
                        // once, then reset. A drag therefore never starts from a pointer position
                        // captured mid-zoom.
                        ignoreMouse = true;
                        mouseDragging = false;
                        UpdateCanvasScales();                        
                    }
                    else if(panningDisabled == false)
                    {
                        // Pan bounds are built around the focus target's local position.
                        // cameraSpeed is at least 1 and grows at both zoom extremes: 1.43 at scale
                        // 0.7 and 3 at scale 3.
                        var focusBounds = focusTarget.GetComponent<RectTransform>().rect;
                        var maxDragDistanceX = this.maxDragDistanceX * currentScale;
                        var maxDragDistanceY = this.maxDragDistanceY * currentScale;
                        var cameraSpeed = Mathf.Max(1 / currentScale, currentScale);

                        var bottomLeftBound = new Vector3(focusTarget.transform.localPosition.x + SharedManager.Instance.GetRectPositionX(-50 - maxDragDistanceX, focusBounds), focusTarget.transform.localPosition.y + SharedManager.Instance.GetRectPositionY(-50 - maxDragDistanceY, focusBounds), 0f);
                        var topRightBound = new Vector3(focusTarget.transform.localPosition.x + SharedManager.Instance.GetRectPositionX(50 + maxDragDistanceX, focusBounds), focusTarget.transform.localPosition.y + SharedManager.Instance.GetRectPositionY(50 + maxDragDistanceY, focusBounds), 0f);

                        // Held mouse button or a moving single touch. The first frame only records
                        // the starting pointer and camera. Later frames steer the camera.
                        if ((Input.GetMouseButton(0) == true) || (Input.touchCount == 1 && currentTouch.phase == TouchPhase.Moved))
                        {
                            if (ignoreMouse == false)
                            {
                                if (mouseDragging == true)
                                {
                                    maxDragDistanceX += this.maxDragDistanceX * (distanceReturnMultiplierX / currentScale);
                                    maxDragDistanceY += this.maxDragDistanceY * (distanceReturnMultiplierY / currentScale);

                                    // The camera target moves opposite to the pointer, so content
                                    // follows the finger. If the camera started at x 0 and the
                                    // pointer moved +100, the target is −100 before clamping to
                                    // the bounds.
                                    Vector3 dragVector = initialViewPortPos - (mouseTracker.transform.localPosition - initialMousePos);

                                    maxViewPortPos = new Vector3(Mathf.Min(Mathf.Max(dragVector.x, bottomLeftBound.x), topRightBound.x), Mathf.Min(Mathf.Max(dragVector.y, bottomLeftBound.y), topRightBound.y), focusCamera.transform.localPosition.z);
                                    // Speed is proportional to the remaining distance, giving an
                                    // ease-out, with minDrag as a floor so it never stalls.
                                    drag = Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * cameraSpeed;
                                    var oldPos = focusCamera.transform.localPosition;
                                    focusCamera.transform.localPosition = Vector3.MoveTowards(focusCamera.transform.localPosition, maxViewPortPos, Mathf.Max(drag, minDrag) * Time.deltaTime);
                                    // Shifts the drag origin by the camera's own step. The tracker
                                    // is re-derived from the moving camera every frame, so without
                                    // this shift the camera movement would count as pointer
                                    // movement.
                                    dragVector = initialMousePos + (focusCamera.transform.localPosition - oldPos);
                                    initialMousePos = Vector3.MoveTowards(initialMousePos, dragVector, Mathf.Max(drag, minDrag) * Time.deltaTime);

                                    // Updated after this frame's move, so the first steering frame
                                    // uses whatever floor was left from before.
                                    minDrag = minDragSpeed * cameraSpeed;

                                    // After more than 10 units of camera travel, viewport contents
                                    // stop being interactive, so the end of a drag is not taken as
                                    // a press on them. Release turns them back on.
                                    if (Vector3.Distance(focusCamera.transform.localPosition, initialViewPortPos) > 10f)
                                    {
                                        viewPort.GetComponent<CanvasGroup>().interactable = false;
                                    }
                                }
                                else
                                {
                                    mouseDragging = true;
                                    initialMousePos = mouseTracker.transform.localPosition;
                                    initialViewPortPos = focusCamera.transform.localPosition;
                                }
                            }
                        }
                        // On release, the last drag target becomes the coast target. dragSlowing
                        // starts the decelerating glide below.
                        if ((Input.GetMouseButtonUp(0) == true) || (Input.touchCount == 1 && currentTouch.phase == TouchPhase.Ended))
                        {
                            if (mouseDragging == true && ignoreMouse == false)
                            {
                                mouseDragging = false;
                                Vector3 dragVector = initialViewPortPos - (mouseTracker.transform.localPosition - initialMousePos);
                                maxViewPortPos = new Vector3(Mathf.Min(Mathf.Max(dragVector.x, bottomLeftBound.x), topRightBound.x), Mathf.Min(Mathf.Max(dragVector.y, bottomLeftBound.y), topRightBound.y), focusCamera.transform.localPosition.z);
                                drag = Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * cameraSpeed;
                                dragSlowing = true;
                                
                                viewPort.GetComponent<CanvasGroup>().interactable = true;
                            }
                        }

                        if (mouseDragging == false)
                        {
                            // Glides toward the target. While coasting, speed drops each frame by
                            // 1% of the remaining distance × cameraSpeed. The floor is cut to 1%
                            // of its drag value, so the glide slows as it arrives.
                            if (maxViewPortPos != focusCamera.transform.localPosition)
                            {
                                focusCamera.transform.localPosition = (Vector3.MoveTowards(focusCamera.transform.localPosition, maxViewPortPos, Mathf.Max(drag, minDrag) * Time.deltaTime));
                                if (dragSlowing == true)
                                {
                                    drag -= Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * dragSlowdownMultiplier * cameraSpeed;
                                    minDrag = minDragSpeed * cameraSpeed * dragSlowdownMultiplier;
                                }
                            }
                            else if (dragSlowing == true)
                            {
                                // When a coast ends, the target is re-clamped to the current
                                // bounds. Bounds may have changed while gliding, so the camera may
                                // make one more normal-speed move.
                                maxViewPortPos = new Vector3(Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.x, bottomLeftBound.x), topRightBound.x), Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.y, bottomLeftBound.y), topRightBound.y), focusCamera.transform.localPosition.z);
                                drag = Vector3.Distance(focusCamera.transform.localPosition, maxViewPortPos) * cameraSpeed;
                                minDrag = minDragSpeed * cameraSpeed;
                                dragSlowing = false;
                            }
                            else
                            {
                                // At rest, the camera is snapped inside the bounds every frame. If
                                // zooming in shrinks topRightBound.x to 500 while the camera sits
                                // at 520, it jumps to 500.
                                focusCamera.transform.localPosition = new Vector3(Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.x, bottomLeftBound.x), topRightBound.x), Mathf.Min(Mathf.Max(focusCamera.transform.localPosition.y, bottomLeftBound.y), topRightBound.y), focusCamera.transform.localPosition.z);
                                
                                maxViewPortPos = focusCamera.transform.localPosition;
                            }
                        }

                        // Clears the one-frame suppression set by a zoom step.
                        ignoreMouse = false;
                    }
                }

                yield return null;
            }
        }

        /// <summary>
        /// Continues only on success, and only when the locally stored ServerSettingVersion (0 if
        /// never stored) equals the server's. In the loading scene the version check is skipped.
        /// Any other case, including failure, reloads the loading scene.
        /// </summary>
        public void SettingsDownloaded(string url, string message, bool success, System.Action failAction = null)
        {
            if (success == true && (PlayerPrefs.GetFloat("ServerSettingVersion", 0f) == SingletonManager<SystemManager>.Instance.settings.ServerSettingVersion || SceneManager.GetActiveScene().name == "LoadingScene"))
            {
                Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);

                // A tutorial manager that already exists wins: this scene's copy is destroyed.
                // Otherwise the scene's own is switched on. The tutorial canvas is handled the
                // same way, and its slot in canvas is repointed at the surviving object.
                if (TutorialManager.tutorialManagerExist == true)
                {
                    Destroy(this.tutorialManager);
                }
                else
                {
                    tutorialManager.SetActive(true);
                }
                
                if (TutorialCanvasSingleton.tutorialCanvasExist == true)
                {
                    var canvasIndex = 0;
                    for (int i = 0; i < canvas.Length; i++)
                    {
                        if (canvas[i] == this.tutorialCanvas)
                        {
                            canvasIndex = i;
                        }
                    }
                    Destroy(this.tutorialCanvas);
                    var newCanvas = GameObject.Find("TutorialCanvas");
                    this.tutorialCanvas = newCanvas;
                    this.canvas[canvasIndex] = newCanvas;
                }
                else
                {
                    tutorialCanvas.SetActive(true);
                    var tutorial = SingletonManager<TutorialCanvasSingleton>.Instance; 
                }

                // A UserId of 0 means no login has happened yet, so one is downloaded. Otherwise
                // the chain continues with the existing login.
                if (userManager.userLogin.UserId == 0)
                {
                    SimpleManager.DownloadDelegate uSuccess = LoginSuccess;
                    userManager.DownloadUserLogin(uSuccess);
                }
                else
                {
                    LoginSuccess(string.Empty, "Login Already Completed", true);
                }
            }
            else
            {
                Debug.LogWarning("Version outdated. Reloading from Loading Scene.");
                SceneManager.LoadScene("LoadingScene");
            }
        }

        /// <summary>
        /// On success this picks the language and starts the ship stage, which continues the main
        /// chain through ShipLoaded. It also starts leaderboard, achievement, battle and research
        /// loads that the chain does not wait for. On failure nothing further runs.
        /// </summary>
        public void LoginSuccess(string url, string message, bool success, System.Action failAction = null)
        {
            if (success == true)
            {
                Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);
                animationManager = SingletonManager<AnimationManager>.Instance;
                battleManager = SingletonManager<BattleManager>.Instance;

                // When ShouldHideEnglish is set, the device language is used. Otherwise the user's
                // stored LanguageKey is used, unless it is empty.
                if (SingletonManager<Configuration>.Instance.ShouldHideEnglish == true)
                {
                    SingletonManager<LocalizationManager>.Instance.ChangeLanguage(SingletonManager<LocalizationManager>.Instance.ConvertLanguageStringToServerLanguageKey(Application.systemLanguage.ToString()));
                }
                else
                {
                    var lang = SingletonManager<UserManager>.Instance.user.LanguageKey;
                    if (lang != string.Empty)
                    {
                        SingletonManager<LocalizationManager>.Instance.ChangeLanguage(lang);
                    }
                }

                // The ship is downloaded again when none is cached or when the cached one has a
                // different UserId than the current login.
                if (shipManager.playerShip == null || shipManager.playerShip.UserId != userManager.userLogin.UserId)
                {

                    ShipManager.DownloadShipDelegate sDel = ShipLoaded;
                    shipManager.DownloadShip(sDel, userManager.userLogin.UserId);
                }
                else
                {
                    ShipLoaded(shipManager.playerShip, string.Empty, "Ship Already Loaded", true);
                }

                SingletonManager<PusherManager>.Instance.SetupPusher();
                userManager.DownloadPlayerLeaderboards(0, 100);
                SingletonManager<AllianceManager>.Instance.DownloadAllianceLeaderboards(0, 100);

                if (achievementManager.achievementsDownloaded == false)
                {
                    achievementManager.DownloadAchievements();
                }
                else
                {
                    achievementManager.LoadAchievements();
                }

                // Battles are downloaded, or only loaded if downloaded but not yet loaded. Nothing
                // happens when both are already done.
                if (battleManager.battlesDownloaded == false)
                {
                    battleManager.DownloadBattles();
                }
                else if (battleManager.battlesLoaded == false)
                {
                    battleManager.LoadBattles();
                }

                var rDel = new SimpleManager.DownloadDelegate(ResearchLoaded);
                if (researchManager.researchDownloaded == false)
                {
                    researchManager.DownloadResearches(rDel);
                }
                else
                {
                    researchManager.LoadResearches(rDel);
                }

            }
        }

        public void ResearchLoaded(string url, string message, bool success, System.Action failAction = null)
        {
            if (success == true)
            {
            }
        }

		/// <summary>
		/// Links crew and rooms back to the ship through SharedManager.RunActionAsync, iterating
		/// array snapshots of the lists. The ship is stored as playerShip right away, so later
		/// stages read it from ShipManager.
		/// </summary>
		public void ShipLoaded(Ship ship, string url, string message, bool success, System.Action failAction = null)
		{
			if (success == true)
			{
                Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);
                Singleton<SharedManager>.Instance.RunActionAsync("ShipLoaded", delegate
                {
                    foreach (var crew in ship.Characters.ToArray())
                    {
                        crew.InitializeCharacter();
                        crew.ship = ship;
                    }

                    foreach (var room in ship.Rooms.ToArray())
                    {
                        room.ship = ship;
                    }
                });

				SingletonManager<ShipManager>.Instance.playerShip = ship;
                
                // When items are already downloaded, the ship's existing itemList is passed back
                // in, and ItemsLoaded re-links and reassigns it.
                if (itemManager.downloaded == false)
                {
                    SimpleManager.DownloadListDelegate<Item> iDel = ItemsLoaded;
                    itemManager.DownloadItems(iDel);
                }
                else
                {
                    ItemsLoaded(ship.itemList, string.Empty, "Items Already Loaded", true);
                }
			}
		}

        /// <summary>
        /// Sets the ship reference only on items whose ShipId matches the player ship, but keeps
        /// the whole list as the ship's itemList. CreateEquipmentInventory filters by ShipId again.
        /// Failure is only logged, and the chain stops.
        /// </summary>
        public void ItemsLoaded(List<Item> itemList, string url, string message, bool success, System.Action failAction = null)
        {
            if (success == true)
            {
                Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);
                var ship = SingletonManager<ShipManager>.Instance.playerShip;
                foreach (var item in itemList.ToArray())
                {
                    if (item.ShipId == ship.ShipId)
                    {
                        item.ship = ship;
                    }
                }

                ship.itemList = itemList;

                if (roomManager.downloaded == false)
                {
                    Debug.LogWarning("Downloading Rooms");
                    SimpleManager.DownloadStackDelegate rDel = RoomsLoaded;
                    roomManager.DownloadRooms(rDel);
                }
                else
                {
                    RoomsLoaded(null, string.Empty, "Rooms Already Loaded", true);
                }
            }
            else
            {
                Debug.LogWarning("LoadItems Failed: " + message);
            }
        }

		/// <summary>
		/// Adds downloaded rooms whose RoomId the ship does not already have, so repeated downloads
		/// do not duplicate rooms. The full room list is re-sorted by ID even when the stack is
		/// null, which happens on the cached path.
		/// </summary>
		public void RoomsLoaded(Stack roomStack, string url, string message, bool success, System.Action failAction = null)
		{
			if (success == true)
			{
                Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);
                var ship = SingletonManager<ShipManager>.Instance.playerShip;
                if (roomStack != null)
                {
                    foreach (Room room in roomStack.ToArray())
                    {
                        room.ship = ship;
                        if (ship.HasRoom(room.RoomId) == false)
                        {
                            ship.Rooms.Add(room);
                        }
                    }
                }
                ship.Rooms = roomManager.SortRoomsByID(ship.Rooms);

                // Room actions are fetched only while roomManager.downloaded is false, the same
                // flag checked before the rooms download.
                if (roomManager.downloaded == false)
                {
                    Debug.LogWarning("Downloading Room Actions");
                    SimpleManager.DownloadDelegate rDel = RoomActionsLoaded;
                    roomManager.DownloadRoomActions(rDel, ship.ShipId);
                }
				else
				{
                    RoomActionsLoaded(string.Empty, "Room Actions Already Loaded", true);
				}
			}
		}

        /// <summary>
        /// Runs without checking success. It arranges room actions on the player ship, then
        /// continues to characters.
        /// </summary>
        public void RoomActionsLoaded(string url, string message, bool success, System.Action failAction = null)
        {
            SingletonManager<ShipManager>.Instance.playerShip.ArrangeRoomActions();

            if (characterManager.downloaded == false)
            {
                SimpleManager.DownloadStackDelegate cDel = CharactersLoaded;
                characterManager.DownloadCharacters(cDel);
            }
            else
            {
                CharactersLoaded(null, string.Empty, "Characters Already Loaded", true);
            }
        }

        /// <summary>
        /// Adds characters whose CharacterId is not already on the ship and points each one at the
        /// player ship. A null stack, on the cached path, leaves the list as it is.
        /// </summary>
        public void CharactersLoaded(Stack characterStack, string url, string message, bool success, System.Action failAction = null)
        {
            if (success == true)
            {
                Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);
                var ship = SingletonManager<ShipManager>.Instance.playerShip;
                if (characterStack != null)
                {
                    foreach (Character character in characterStack.ToArray())
                    {
                        character.ship = ship;
                        if (ship.HasCharacter(character.CharacterId) == false)
                        {
                            ship.Characters.Add(character);
                        }
                    }
                }

                if (characterManager.downloaded == false)
                {
                    Debug.LogWarning("Downloading Character Actions");
                    SimpleManager.DownloadDelegate cDel = CharacterActionsLoaded;
                    characterManager.DownloadCharacterActions(cDel, ship.ShipId);
                }
                else
                {
                    CharacterActionsLoaded(string.Empty, "Character Actions Already Loaded", true);
                }
            }
        }

        /// <summary>
        /// The success flag is not checked. In the loading scene, building waits for the asset
        /// download. Elsewhere it starts immediately.
        /// </summary>
        public void CharacterActionsLoaded(string url, string message, bool success, System.Action failAction = null)
        {
            if (SceneManager.GetActiveScene().name == "LoadingScene")
            {
                StartCoroutine(CheckLoadingSceneAssetDownloadComplete());
            }
            else
            {
                LoadingSceneAssetDownloadComplete();
            }
            
        }

        /// <summary>
        /// Skips one frame, then polls each frame until
        /// DownloadSceneController.assetDownloadComplete is true.
        /// </summary>
        public IEnumerator CheckLoadingSceneAssetDownloadComplete()
        {
            yield return null;
            while (DownloadSceneController.assetDownloadComplete == false)
            {
                yield return null;
            }
            LoadingSceneAssetDownloadComplete();
        }

        /// <summary>
        /// Order matters: CreateShip's callbacks build grids, rooms and crew, and UI initialization
        /// follows.
        /// </summary>
        public void LoadingSceneAssetDownloadComplete()
		{
            CreateBackground();
            CreateShip();

            uiManager.InitializeUI();
        }
        
		/// <summary>
		/// Passes the seconds into the day of the user's last login to SetRandomBackground. Both
		/// backgrounds get their own instantiated copy of the BackgroundScroller material, so fades
		/// and scroll speed do not change the shared asset.
		/// </summary>
		public void CreateBackground()
		{
            backgroundManager.SetRandomBackground(BackgroundType.Main, userManager.user.LastLoginDate.TimeOfDay.TotalSeconds);

            var sprite = spriteManager.GetSpriteById(backgroundManager.currentBackground.BackgroundSpriteId);
            SharedManager.Instance.SetImageWithUnitySprite(background.GetComponent<Image>(), sprite);

            background.GetComponent<Image>().material = Instantiate(Resources.Load("BackgroundScroller")) as Material;

            SharedManager.Instance.FadeMaterial(background, 1f, 1f, true);

            warpBackground.GetComponent<Image>().material = Instantiate(Resources.Load("BackgroundScroller")) as Material;

            // Unless the warp is skipped, the warp visuals fade in and both scrollers start at
            // speed 3. InitialAnimationComplete later slows them to 0.01.
            if (noWarpAnimation == false)
            {
                SharedManager.Instance.FadeMaterial(warpBackground, 0.75f, 1f, true);

                SharedManager.Instance.FadeImage(warpEffect, 1f, 1f, true, 0f);

                SetWarpAnimationSpeed(3f);
            }
        }
        
        /// <summary>
        /// Builds the player ship under shipLayer. Deselect is passed as the deselect callback, and
        /// ShipCreated is called with the finished entity.
        /// </summary>
        public void CreateShip()
		{
            Debug.LogWarning("All Server Data Loaded");
			//Create Ship
			var dEle = new SimpleManager.GenericDelegate(uiManager.Deselect);
			var sDel = new ShipManager.ShipCreationDelegate(ShipCreated);
			SingletonManager<ShipManager>.Instance.CreateShip(SingletonManager<ShipManager>.Instance.playerShip, shipLayer, dEle, sDel);
		}

		/// <summary>
		/// UpdateCanvasScales reads playerShipEntity, so it can only run once the entity is stored.
		/// </summary>
		public void ShipCreated(ShipEntity shipEntity)
		{
            Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);
            playerShipEntity = shipEntity;

            var grDel = new Ship.ShipDelegate(GridCreated);
            shipEntity.CreateGrids(grDel);

            UpdateCanvasScales();
        }

        public void GridCreated(ShipEntity shipEntity)
        {
            Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);
            SharedManager.Instance.SetImageWithUnitySprite(zoomEffect.GetComponent<Image>(), spriteManager.GetSpriteByKey("zoomInMaskLayer"));
            StartCoroutine(CreateRooms(shipEntity));
        }

        /// <summary>
        /// Waits, checking at the end of each frame, until the grid layer reports sorted. Then room
        /// creation goes through uiManager, with RoomsCreated as its callback.
        /// </summary>
        public IEnumerator CreateRooms(ShipEntity shipEntity)
        {
            Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);
            while (shipEntity.gridLayer.GetComponent<GridLayerCheckActive>().sorted == false)
            {
                yield return new WaitForEndOfFrame();
            }
            //Create Rooms
            var sDel = new Ship.ShipDelegate(RoomsCreated);
            uiManager.CreateRooms(shipEntity, sDel);
        }

        /// <summary>
        /// Initializes the grid map, builds the lift and crew, fills the equipment inventory and
        /// adds thrusters. It applies the skin logo when SkinItemDesignId is nonzero, otherwise the
        /// blankPixel sprite. Outside the loading scene it sets sceneComplete itself, so the
        /// coroutine below does not wait for it.
        /// </summary>
        public void RoomsCreated(ShipEntity shipEntity)
		{
            Debug.LogWarning("Time Elapsed: " + (System.DateTime.Now - lastTimeCheck).TotalSeconds);
            shipEntity.gridMap.Initialize(shipEntity);

            shipEntity.BuildLift();

            var cDel = new CharacterManager.CrewButtonClickDelegate(uiManager.CrewInputEvent);
            var gen = new PSObject.GenericDelegate(CrewInitialized);
            shipEntity.InitializeCrew(cDel, uiManager.inventoryCharacterList, gen);
			CreateEquipmentInventory();

            shipEntity.CreateThrusters();

            shipEntity.UpdateAllRoomExteriorSkins(shipEntity.ship.SkinItemDesignId != 0 ? shipEntity.ship.SkinItemDesign.LogoSprite : spriteManager.GetSpriteByKey("blankPixel"));

            if (SceneManager.GetActiveScene().name != "LoadingScene")
            {
                DownloadSceneController.sceneComplete = true;
            }

            StartCoroutine(CheckLoadingSceneDeactivated());
		}

		/// <summary>
		/// Creates one inventory entry for an item and resets its local scale and position after
		/// parenting. Wearable items and modules show available(total): 2 of 5 available shows
		/// "2(5)". Others show only Quantity. All eight pointer and drag events go to
		/// uiManager.EquipmentInputEvent with this object.
		/// </summary>
		public void CreateEquipment(Item thisItem)
		{
			//Create inventory Equipment
			var newEquipment = Instantiate(Resources.Load("EquipmentPrefab"), uiManager.inventoryEquipmentList.transform) as GameObject;
			newEquipment.transform.localScale = Vector3.one;
			newEquipment.transform.localPosition = Vector3.zero;

			var equip = newEquipment.GetComponent<EquipmentInventoryItem>();
			equip.item = thisItem;

            if (thisItem.CanBeWorn == true || thisItem.ItemDesign.ItemSubType == ItemSubType.Module)
            {
                equip.equipmentText.text = string.Format("{0}({1})", thisItem.QuantityAvailable, thisItem.Quantity);
            }
            else
            {
                equip.equipmentText.text = thisItem.Quantity.ToString();
            }
			SharedManager.Instance.SetImageWithUnitySprite(equip.equipmentImage.GetComponent<Image>(), thisItem.ItemDesign.ImageSprite, true);
            SharedManager.Instance.SetEventTrigger(newEquipment, EventTriggerType.BeginDrag, delegate (BaseEventData data) { uiManager.EquipmentInputEvent(newEquipment, EventTriggerType.BeginDrag, (PointerEventData)data); });
			SharedManager.Instance.SetEventTrigger(newEquipment, EventTriggerType.PointerEnter, delegate(BaseEventData data){ uiManager.EquipmentInputEvent(newEquipment, EventTriggerType.PointerEnter, (PointerEventData)data); });
			SharedManager.Instance.SetEventTrigger(newEquipment, EventTriggerType.PointerExit, delegate(BaseEventData data){ uiManager.EquipmentInputEvent(newEquipment, EventTriggerType.PointerExit, (PointerEventData)data); });
			SharedManager.Instance.SetEventTrigger(newEquipment, EventTriggerType.Drag, delegate(BaseEventData data){ uiManager.EquipmentInputEvent(newEquipment, EventTriggerType.Drag, (PointerEventData)data); });
            SharedManager.Instance.SetEventTrigger(newEquipment, EventTriggerType.EndDrag, delegate (BaseEventData data) { uiManager.EquipmentInputEvent(newEquipment, EventTriggerType.EndDrag, (PointerEventData)data); });
            SharedManager.Instance.SetEventTrigger(newEquipment, EventTriggerType.PointerDown, delegate(BaseEventData data){ uiManager.EquipmentInputEvent(newEquipment, EventTriggerType.PointerDown, (PointerEventData)data); });
			SharedManager.Instance.SetEventTrigger(newEquipment, EventTriggerType.PointerUp, delegate(BaseEventData data){ uiManager.EquipmentInputEvent(newEquipment, EventTriggerType.PointerUp, (PointerEventData)data); });
			SharedManager.Instance.SetEventTrigger(newEquipment, EventTriggerType.PointerClick, delegate(BaseEventData data){ uiManager.EquipmentInputEvent(newEquipment, EventTriggerType.PointerClick, (PointerEventData)data); });
		}

		/// <summary>
		/// Only equipment items of this ship with Quantity above zero get an entry. The list is
		/// iterated as a snapshot.
		/// </summary>
		public void CreateEquipmentInventory()
		{
			foreach (var item in playerShipEntity.ship.itemList.ToArray())
			{
                if (item.ItemDesign.ItemType == ItemType.Equipment && item.ShipId == playerShipEntity.ship.ShipId && item.Quantity > 0)
                {
                    CreateEquipment(item);
                }
            }
		}

		/// <summary>
		/// Places the camera at the ship's height and at x = defaultRes.x × currentScale, the
		/// starting point for the warp-in camera move. A 1000 reference at scale 1.1 gives x 1100.
		/// </summary>
		public void CrewInitialized()
		{
            focusCamera.transform.localPosition = new Vector3(defaultRes.x * currentScale, playerShipEntity.transform.localPosition.y,
                focusCamera.transform.localPosition.z);
        }

        /// <summary>
        /// With animate, iTween moves the camera to the target's world x/y, keeping its z, and then
        /// calls ViewChangeDone with refocusOnShip. Without it, the snap happens at once.
        /// </summary>
        public void SetFocusTarget(GameObject target, bool animate = false, float animTime = 2f, float delay = 0f, string easeType = "linear", bool refocusOnShip = false)
		{
			focusTarget = target;
            if (animate == true)
            {
                iTween.MoveTo(focusCamera, iTween.Hash("x", focusTarget.transform.position.x, "y", focusTarget.transform.position.y, "z", focusCamera.transform.position.z, "time", animTime, "delay", delay, "easetype", easeType, "oncomplete", "ViewChangeDone", "oncompleteparams", refocusOnShip, "oncompletetarget", gameObject));
            }
            else
            {
                ViewChangeDone(refocusOnShip);
            }
        }

        /// <summary>
        /// Makes the ship the focus target but keeps the camera where it is. Setting maxViewPortPos
        /// to the current position stops InputHandler from gliding away.
        /// </summary>
        public void RefocusOnShip()
        {
			this.focusTarget = playerShipEntity.gameObject;
			this.maxViewPortPos = focusCamera.transform.localPosition;
        }

        /// <summary>
        /// Snaps the camera's local x/y to the target's local position. Clearing mouseDragging
        /// stops a drag that was running during the animation from pulling the camera back.
        /// </summary>
        public void ViewChangeDone(bool refocusOnShip = false)
		{
			focusCamera.transform.localPosition = new Vector3(focusTarget.transform.localPosition.x, focusTarget.transform.localPosition.y, focusCamera.transform.localPosition.z);
            if (refocusOnShip == true)
            {
                RefocusOnShip();
            }
            else
            {
                maxViewPortPos = focusCamera.transform.localPosition;
            }

            mouseDragging = false;
		}

        /// <summary>
        /// After one frame, waits until sceneComplete is true and no transition is in progress. It
        /// then collects every active object tagged ZoomCanvas. The event system is switched on
        /// last, so UI input stays off during setup.
        /// </summary>
        public IEnumerator CheckLoadingSceneDeactivated()
        {
            yield return null;
            while (DownloadSceneController.sceneComplete == false || Configuration.sceneTransitioning == true)
            {
                yield return null;
            }

            zoomCanvas = GameObject.FindGameObjectsWithTag("ZoomCanvas");

            InitializeMainScene();

            eventSystem.SetActive(true);
        }

        /// <summary>
        /// The warp path plays sound and starts the warp-in animations after 0.5 seconds. The
        /// no-warp path shows the ship, zooms to frame it and activates the scene after 2 seconds.
        /// Crew are initialized in both cases.
        /// </summary>
        public void InitializeMainScene()
        {
            playerShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha = 1f;
            if (noWarpAnimation == false)
            {
                soundManager.PlaySound("warp_travel.ogg", Vector3.zero);

                Singleton<SharedManager>.Instance.DelayAction(delegate
                {
                    StartGameObjectAnimations();
                }, 0.5f);
            }
            else
            {
                playerShipEntity.ShowShip(false, true, 2f);
                EnvelopCanvasOverShip();
                Singleton<SharedManager>.Instance.DelayAction(delegate
                {
                    ActivateGameScene();
                }, 2f);
            }

            InitializeCrews();
        }

        /// <summary>
        /// The ship grows from zero to 0.2 scale over one second while the camera moves to the −10
        /// x position of the main canvas rect. InitialAnimationComplete is called when the camera
        /// move ends.
        /// </summary>
        public void StartGameObjectAnimations()
        {
            //Start Scene animations
            soundManager.PlaySound("warp_transition.ogg", Vector3.zero);

			playerShipEntity.ShowShip(true, false, 2f);
			playerShipEntity.transform.localScale = Vector3.one * 0.2f;
			iTween.ScaleFrom(playerShipEntity.gameObject, iTween.Hash("scale", Vector3.zero, "time", 1f, "easeType", "linear"));
			iTween.MoveTo(focusCamera, iTween.Hash("x", SharedManager.Instance.GetRectPositionX(-10f, this.mainCanvas.GetComponent<RectTransform>().rect), "y", playerShipEntity.transform.position.y, "z", playerShipEntity.transform.position.z, "time", 1f, "easetype", "easeInOutCirc", "oncomplete", "InitialAnimationComplete", "oncompletetarget", gameObject));
        }

		/// <summary>
		/// Activates interior and exterior and applies the ship design sprites. Skin and sticker
		/// layers also get the exterior sprite. The exterior blocks raycasts only above alpha 0.4,
		/// the same threshold UpdateShipZoom uses.
		/// </summary>
		public void CheckShipSprites()
		{
            playerShipEntity.shipInterior.SetActive(true);
            SharedManager.Instance.SetImageWithUnitySprite(playerShipEntity.shipInterior.GetComponent<Image>(), playerShipEntity.ship.ShipDesign.InteriorSprite, true);
            playerShipEntity.shipExterior.SetActive(true);
            SharedManager.Instance.SetImageWithUnitySprite(playerShipEntity.shipExterior.GetComponent<Image>(), playerShipEntity.ship.ShipDesign.ExteriorSprite, true);
            SharedManager.Instance.SetImageWithUnitySprite(playerShipEntity.skinLayer.GetComponent<Image>(), playerShipEntity.ship.ShipDesign.ExteriorSprite);
            SharedManager.Instance.SetImageWithUnitySprite(playerShipEntity.stickerLayer.GetComponent<Image>(), playerShipEntity.ship.ShipDesign.ExteriorSprite);
            
            if (playerShipEntity.shipExterior.GetComponent<CanvasGroup>().alpha > 0.4f)
            {
                playerShipEntity.shipExterior.GetComponent<CanvasGroup>().blocksRaycasts = true;
            }
            else
            {
                playerShipEntity.shipExterior.GetComponent<CanvasGroup>().blocksRaycasts = false;
            }
        }

        /// <summary>
        /// Over the next two seconds the exterior fades out and the camera eases onto the ship.
        /// Warp scroll speed falls from 3 to 0.01, and the ship scales to 1 after a one-second
        /// delay. That scale ends by calling ActivateGameScene. The warp visuals fade out after one
        /// second.
        /// </summary>
        public void InitialAnimationComplete()
		{
            SingletonManager<SoundManager>.Instance.PlaySound("warp_cooldown.ogg", Vector3.zero);

            CheckShipSprites();

            Singleton<SharedManager>.Instance.FadePanel(playerShipEntity.shipExterior, 0f, 1f, false, 1f, false);

            SetFocusTarget(playerShipEntity.gameObject, true, 2f, 0f, "easeInQuart");

            iTween.ValueTo(gameObject, iTween.Hash("from", 3f, "to", 0.01f, "time", 2f, "easeType", "easeInQuart", "onupdate", "SetWarpAnimationSpeed", "onupdatetarget", gameObject));
            iTween.ScaleTo(playerShipEntity.gameObject, iTween.Hash("scale", Vector3.one, "time", 1f, "delay", 1f, "easeType", "easeInExpo", "oncomplete", "ActivateGameScene", "oncompletetarget", gameObject));
            
            Singleton<SharedManager>.Instance.DelayAction(delegate
            {
                if (warpBackground.activeInHierarchy == true)
                {
                    Singleton<SharedManager>.Instance.FadeMaterial(warpBackground, 0f, 1f);
                }
                Singleton<SharedManager>.Instance.FadeImage(warpEffect, 0f, 1f, false, 0f);
            }, 1f);
		}

        /// <summary>
        /// Linear ramp that yields before each step. From 0 to 3 over 1.5 seconds, speed is 2 per
        /// second, about 0.033 per frame at 60 fps. The final call sets the exact end value,
        /// absorbing frame-timing drift.
        /// </summary>
        public IEnumerator AnimateWarpSpeed(float start, float end, float time)
        {
            var speed = (end - start) / time;
            var current = start;
            for (float timeElapsed = 0f; timeElapsed < time; timeElapsed += Time.deltaTime)
            {
                yield return null;
                current += speed * Time.deltaTime;
                SetWarpAnimationSpeed(current);
            }
            SetWarpAnimationSpeed(end);
        }

        /// <summary>
        /// Also the onupdate target of iTween value tweens. Both scrollers always get the same
        /// speed.
        /// </summary>
        public void SetWarpAnimationSpeed(float speed)
        {
            background.GetComponent<BackgroundScroller>().scrollSpeed = speed;
            warpBackground.GetComponent<BackgroundScroller>().scrollSpeed = speed;
        }

        /// <summary>
        /// Available crew in a room get animations. Those in a training room with a nonzero
        /// TrainingDesignId also start training. Unavailable crew start their merge timer.
        /// Available crew without a room get nothing.
        /// </summary>
        public void InitializeCrews()
        {
            foreach (var crew in playerShipEntity.characterEntities.ToArray())
            {
                if (crew.Character.IsAvailable == true)
                {
                    if (crew.CurrentRoom != null)
                    {
                        crew.InitializeAnimation();
                        if (crew.CurrentRoom.room.RoomType == RoomType.Training && crew.Character.TrainingDesignId != 0)
                        {
                            //move character to training room
                            crew.StartTraining();
                        }
                    }
                }
                else
                {
                    crew.StartMergeTimer();
                }
            }
        }

        /// <summary>
        /// Subscribes to chat messages; GoToSceneCoroutine removes the subscription. Starts one
        /// object spawner per layer, each after a 1–3 second delay, and a ship spawner. Sets
        /// gameReady, which InputHandler requires, and turns raycasts back on. Runs
        /// CheckShipSprites again so the raycast state matches the current exterior alpha.
        /// </summary>
        public void ActivateGameScene()
		{
            SingletonManager<SoundManager>.Instance.PlayMusic("MainScene");
            MessageManager.newMessageDelegate += PusherMessageReceived;

            for (var i = 0; i < backgroundLayers.Length; i++)
            {
                StartCoroutine(BackgroundObjectSpawner(i, Random.Range(1f, 3f)));
            }

            StartCoroutine(BackgroundShipSpawner(5f, 10f, 15f));

            gameReady = true;
			viewPort.GetComponent<CanvasGroup>().interactable = true;
			viewPort.GetComponent<CanvasGroup>().blocksRaycasts = true;
			uiManager.uiLayer.GetComponent<CanvasGroup>().interactable = true;
			uiManager.uiLayer.GetComponent<CanvasGroup>().blocksRaycasts = true;
            uiManager.CheckUIReady();

            Singleton<SharedManager>.Instance.DelayAction(delegate
            {
                InitializeTutorial();
            }, 1f);

            noWarpAnimation = false;

            CheckShipSprites();
		}

        /// <summary>
        /// InputHandler starts here, one second after activation, so the player cannot pan or zoom
        /// before the tutorial state is initialized. The ship upgrade timer is shown only when
        /// UpgradeShipDesignId is nonzero.
        /// </summary>
        public void InitializeTutorial()
        {
            //Init tutorial state
            SingletonManager<TutorialManager>.Instance.initTutorialStatus();

            //Remove Unused Assets From Memory
            Resources.UnloadUnusedAssets();

            if (playerShipEntity.ship.UpgradeShipDesignId != 0)
            {
                uiManager.DisplayShipUpgradeTimer();
                playerShipEntity.StartShipUpgradeTimer();
            }

            uiManager.ShowAnnouncementsMenuPanel();
            StartCoroutine(InputHandler());

            InitSpecialShips();
        }

        /// <summary>
        /// Special ships stay hidden on a station login. The ad ship is also hidden when
        /// ShouldHideEnglish is set.
        /// </summary>
        public void InitSpecialShips()
        {
            if (UserManager.stationLogin == false)
            {
                dropShip.SetActive(true);
                adShip.SetActive(!SingletonManager<Configuration>.Instance.ShouldHideEnglish);
                starbuxShooter.SetActive(true);
            }
        }

        /// <summary>
        /// Picks the sprite list, spawn interval and move speed for the layer. Nebula backgrounds
        /// use their own far and close timings, and scale is always 0.5–1.5. With sprites it spawns
        /// forever at random intervals. An empty list or an out-of-range layer ends the coroutine.
        /// </summary>
        public IEnumerator BackgroundObjectSpawner(int layer, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (layer < 3 && layer >= 0)
            {
                var sprites = new List<Sprite>();
                var minInterval = 5f;
                var maxInterval = 15f;
                var minScale = 0.5f;
                var maxScale = 1.5f;
                var minSpeed = 1f;
                var maxSpeed = 1f;
                switch ((BackgroundLayer)layer)
                {
                    case BackgroundLayer.Far:
                        sprites = backgroundManager.farSprites;
                        if (backgroundManager.currentBackground.BackgroundEffectType == BackgroundEffectType.Nebula)
                        {
                            minInterval = 40f;
                            maxInterval = 100f;
                            minSpeed = 60f;
                            maxSpeed = 80f;
                        }
                        else
                        {
                            minInterval = 20f;
                            maxInterval = 60f;
                            minSpeed = 20f;
                            maxSpeed = 50f;
                        }
                        break;
                    case BackgroundLayer.Medium:
                        sprites = backgroundManager.mediumSprites;
                        minInterval = 5f;
                        maxInterval = 15f;
                        minSpeed = 20f;
                        maxSpeed = 60f;
                        break;
                    case BackgroundLayer.Close:
                        sprites = backgroundManager.closeSprites;
                        if (backgroundManager.currentBackground.BackgroundEffectType == BackgroundEffectType.Nebula)
                        {
                            minInterval = 15f;
                            maxInterval = 55f;
                            minSpeed = 20f;
                            maxSpeed = 50f;
                        }
                        else
                        {
                            minInterval = 10f;
                            maxInterval = 30f;
                            minSpeed = 20f;
                            maxSpeed = 40f;
                        }
                        break;
                }
                if (sprites.Count > 0)
                {
                    while (true)
                    {
                        yield return new WaitForSeconds(Random.Range(minInterval, maxInterval));
                        CreateBackgroundObject(layer, sprites[Random.Range(0, sprites.Count)], Random.Range(minScale, maxScale), Random.Range(minSpeed, maxSpeed));
                    }
                }
            }
            else
            {
                yield return null;
            }
        }

        /// <summary>
        /// The spawn x uses zoomMax, so objects start beyond the view even when fully zoomed out.
        /// With zoomMax 3 and multiplier 0.2, zoomRatio is 1.4: a 1000 × 600 reference gives x 1400
        /// and y within ±336. SetAsFirstSibling draws the new object behind earlier ones in its
        /// layer.
        /// </summary>
        public void CreateBackgroundObject(int layer, Sprite sprite, float scale, float speed)
        {
            var zoomRatio = 1f + (zoomMax - 1f) * backgroundScaleMultiplier;
            var xMax = defaultRes.x * zoomRatio;
            var ySizeMax = defaultRes.y * zoomRatio / 2.5f;
            var newObject = Instantiate(Resources.Load("GenericCenterObject"), backgroundLayers[layer].transform) as GameObject;
            newObject.transform.localScale = new Vector3(scale, scale, 1f);
            
            newObject.transform.SetAsFirstSibling();

            // On nebula backgrounds, far objects hang from the top centre and close objects sit on
            // the bottom centre. Medium objects get a random height.
            if (backgroundManager.currentBackground.BackgroundEffectType == BackgroundEffectType.Nebula)
            {
                var rect = newObject.GetComponent<RectTransform>();
                switch ((BackgroundLayer)layer)
                {
                    case BackgroundLayer.Far:

                        Debug.LogWarning("FarNebulaObject created");
                        rect.pivot = new Vector2(0.5f, 1f);
                        rect.anchorMin = new Vector2(0.5f, 1f);
                        rect.anchorMax = new Vector2(0.5f, 1f);
                        rect.anchoredPosition = new Vector3(xMax, 0f);
                        break;
                    case BackgroundLayer.Medium:
                        Debug.LogWarning("MediumNebulaObject created");
                        newObject.transform.localPosition = new Vector3(xMax, Random.Range(-ySizeMax, ySizeMax), 0f);
                        break;
                    case BackgroundLayer.Close:
                        Debug.LogWarning("CloseNebulaObject created");
                        rect.pivot = new Vector2(0.5f, 0f);
                        rect.anchorMin = new Vector2(0.5f, 0f);
                        rect.anchorMax = new Vector2(0.5f, 0f);
                        rect.anchoredPosition = new Vector3(xMax, 0f);
                        break;
                }
            }
            else
            {
                newObject.transform.localPosition = new Vector3(xMax, Random.Range(-ySizeMax, ySizeMax), 0f);
            }


            SharedManager.Instance.SetImageWithUnitySprite(newObject.GetComponent<Image>(), sprite, true);

            newObject.name = (BackgroundLayer)layer + "BackgroundObject(clone)";

            // Moves left by xMax at the given speed. DestroyObject then removes the object when
            // the move completes.
            iTween.MoveBy(newObject, iTween.Hash("x", -xMax, "speed", speed, "easetype", "linear", "oncomplete", "DestroyObject", "oncompleteparams", newObject, "oncompletetarget", gameObject));
        }

        /// <summary>
        /// After the initial delay, waits a random interval each round and spawns a random ship
        /// design's mini sprite, but only while the combined ship count is under
        /// MAX_BACKGROUND_SHIPS.
        /// </summary>
        public IEnumerator BackgroundShipSpawner(float delay, float minInterval = 10f, float maxInterval = 10f)
        {
            yield return new WaitForSeconds(delay);
            while (true)
            {
                yield return new WaitForSeconds(Random.Range(minInterval, maxInterval));
                if (backgroundShips.Count + userBackgroundShips.Count < MAX_BACKGROUND_SHIPS)
                {
                    CreateBackgroundShip(shipManager.shipDesignList[Random.Range(0, shipManager.shipDesignList.Count)].MiniShipSprite, Random.Range(.5f, 1.25f));
                }
            }
        }

        public void CreateBackgroundShip(Sprite miniSprite, float shipScale = 1f, int shipUserId = 0, string chatText = "")
        {
            var zoomRatio = 1f + (zoomMax - 1f) * backgroundScaleMultiplier;
            var xMax = defaultRes.x * zoomRatio;
            var layer = Random.Range(0, backgroundLayers.Length);
            // Farther layers have higher indices, so they yield larger ships. Layer 2 at shipScale
            // 1 gives 0.75 + 3 × 0.25 = 1.5.
            var size = 0.75f + ((layer + 1) * 0.25f) * shipScale;
            GameObject ship = Instantiate(Resources.Load("BackgroundShip"), backgroundLayers[layer].transform) as GameObject;
            var rect = ship.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, Random.Range(0.15f, 0.85f));
            rect.anchorMax = rect.anchorMin;
            // Random.Range with ints excludes the maximum, so this yields −1 or 0. These are
            // mapped to −1 or 1 to pick a direction with equal odds.
            var randX = Random.Range(-1, 1);
            randX = randX != 0 ? -1 : 1;
            // The ship starts at −randX × xMax and later moves by randX × xMax, so it enters from
            // the side opposite its direction of travel.
            rect.anchoredPosition = new Vector3(randX * -xMax, 0f);

            SharedManager.Instance.SetImageWithUnitySprite(ship, miniSprite, true);

            ship.name = (BackgroundLayer)layer + "BackgroundShip" + (shipUserId != 0 ? shipUserId.ToString() : "(clone)");
            var backgroundShip = ship.GetComponent<BackgroundShip>();
            backgroundShip.userId = shipUserId;

            // Negative x scale mirrors the sprite to face its direction. The chat box undoes the
            // size, and the text undoes the mirror: randX × size × (1/size) × randX = 1, so the
            // text stays upright and a constant size.
            ship.transform.localScale = new Vector3(randX * size, size, 1f);
            backgroundShip.chatTextBox.transform.localScale = new Vector3(1f / size, 1f / size, 1f);

            backgroundShip.chatText.transform.localScale = new Vector3(randX * 1f, 1f, 1f);

            // A user ship replaces any existing entry for that user id. Random ships have id 0 and
            // go into the plain list.
            if (shipUserId != 0)
            {
                if (userBackgroundShips.ContainsKey(shipUserId))
                {
                    userBackgroundShips[shipUserId] = backgroundShip;
                }
                else
                {
                    userBackgroundShips.Add(shipUserId, backgroundShip);
                }
            }
            else
            {
                backgroundShips.Add(backgroundShip);
            }

            if (chatText != string.Empty)
            {
                backgroundShip.chatText.text = chatText;
                backgroundShip.chatTextBox.SetActive(true);
            }

            // Speed is 10 × size, clamped to 1..20, so a 1.5-size ship moves at 15.
            // DestroyBackgroundShip runs when it arrives.
            iTween.MoveBy(ship, iTween.Hash("x", randX * xMax, "speed", Mathf.Clamp(10 * size, 1f, 20f), "easetype", "linear", "oncomplete", "DestroyBackgroundShip", "oncompleteparams", backgroundShip, "oncompletetarget", gameObject));
        }

        public void UpdateBackgroundShipChatText(BackgroundShip backgroundShip, string chatText)
        {
            backgroundShip.chatText.text = chatText;
            backgroundShip.chatTextBox.SetActive(true);
        }

        /// <summary>
        /// Static so it can sit on MessageManager's static delegate. It handles only chat from
        /// other users that has a ship design, while chat is not muted in PlayerPrefs. Messages 60
        /// seconds old or older are dropped.
        /// </summary>
        public static void PusherMessageReceived(Message message)
        {
            var mainScene = TempSingleton<MainSceneController>.Instance;
            if (mainScene != null && message.MessageType == ChatMessageType.Chat && PlayerPrefs.GetInt("ChatMuted", 0) == 0 && message.UserId != SingletonManager<UserManager>.Instance.user.Id && message.ShipDesignId != 0)
            {
                var messageInterval = (Singleton<SharedManager>.Instance.CurrentTime() - message.MessageDate).TotalSeconds;
                //Ignore if older than a minute
                if (messageInterval < 60)
                {
                    // If the sender already has a flying ship, its text is replaced. Otherwise a
                    // new ship is created for them, with no check against MAX_BACKGROUND_SHIPS.
                    var backgroundShip = mainScene.userBackgroundShips.ContainsKey(message.UserId) ? mainScene.userBackgroundShips[message.UserId] : null;
                    if (backgroundShip != null)
                    {
                        mainScene.UpdateBackgroundShipChatText(backgroundShip, message.UserName + ": " + message.MessageString);
                    }
                    else
                    {
                        mainScene.CreateBackgroundShip(SingletonManager<ShipManager>.Instance.GetShipDesignById(message.ShipDesignId).MiniShipSprite, Random.Range(.5f, 1.25f), message.UserId, message.UserName + ": " + message.MessageString);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the ship from whichever collection holds it before destroying its object, so
        /// spawn counts stay accurate.
        /// </summary>
        public void DestroyBackgroundShip(BackgroundShip backgroundShip)
        {
            if (userBackgroundShips.ContainsKey(backgroundShip.userId))
            {
                userBackgroundShips.Remove(backgroundShip.userId);
            }
            if (backgroundShips.Contains(backgroundShip))
            {
                backgroundShips.Remove(backgroundShip);
            }
            Destroy(backgroundShip.gameObject);
        }

        /// <summary>
        /// iTween oncomplete target for background objects.
        /// </summary>
        public void DestroyObject(GameObject obj)
        {
            Destroy(obj);
        }

		/// <summary>
		/// Zooms until the ship's width times scaleMod fills the reference width. For an 800-wide
		/// ship, mod 1.2 and a 1000 reference: 800 × 1.2 / 1000 = 0.96. The value goes through
		/// SetCurrentScale over 0.5 seconds.
		/// </summary>
		public void EnvelopCanvasOverShip(float scaleMod = 1.2f)
		{
			SetFocusTarget(playerShipEntity.gameObject, true, 0.5f);
			iTween.ValueTo(gameObject, iTween.Hash("from", currentScale, "to", playerShipEntity.GetComponent<RectTransform>().rect.width * scaleMod / defaultRes.x, "time", 0.5f, "onupdate", "SetCurrentScale", "onupdatetarget", gameObject));
		}

		/// <summary>
		/// The exterior alpha only changes when nothing is selected. The zoom overlay fades in as
		/// the view zooms in past 1.25. Its alpha is (1/scale − 0.8) / (zoomMin + 0.8); at scale
		/// 0.7 that is (1.43 − 0.8) / 1.5 ≈ 0.42. At zero the overlay is hidden.
		/// </summary>
		public void UpdateShipZoom()
		{
            var scalar = 0f;
			if (uiManager.selectedObject == null)
			{
				scalar = Mathf.Max(0f, Mathf.Min(1f, (zoomExteriorDisplayThreshold - (1 / currentScale)) * 5f));
				playerShipEntity.shipExterior.GetComponent<CanvasGroup>().alpha = scalar;
                if (scalar > 0.4f)
                {
                    playerShipEntity.shipExterior.GetComponent<CanvasGroup>().blocksRaycasts = true;
                }
                else
                {
                    playerShipEntity.shipExterior.GetComponent<CanvasGroup>().blocksRaycasts = false;
                }
			}

            scalar = Mathf.Max(0f, Mathf.Min(1f, ((1 / currentScale) - zoomExteriorDisplayThreshold) / (zoomMin + zoomExteriorDisplayThreshold)));
            var newColor = zoomEffect.GetComponent<Image>().color;
            newColor.a = scalar;
            zoomEffect.GetComponent<Image>().color = newColor;
            if (scalar > 0f)
            {
                zoomEffect.SetActive(true);
            }
            else
            {
                zoomEffect.SetActive(false);
            }
		}

		/// <summary>
		/// The onupdate target for zoom tweens. It does not clamp, so tweens can go outside
		/// zoomMin..zoomMax.
		/// </summary>
		public void SetCurrentScale(float value)
		{
			currentScale = value;

            UpdateShipZoom();

            UpdateCanvasScales();
        }

		/// <summary>
		/// Zoom canvases get defaultRes × currentScale in full. canvas[0] and the background get
		/// the damped ratio for a parallax effect. Also rescales the upgrade timer with the zoom.
		/// Needs playerShipEntity to be set.
		/// </summary>
		public void UpdateCanvasScales()
		{
            foreach (var canvas in zoomCanvas)
            {
                canvas.GetComponent<CanvasScaler>().referenceResolution = defaultRes * currentScale;
            }

            var zoomRatio = 1f + (currentScale - 1f) * backgroundScaleMultiplier;
            var resolution = defaultRes * zoomRatio;
            canvas[0].GetComponent<CanvasScaler>().referenceResolution = resolution;
            background.transform.localScale = Vector3.one * (1f - ((zoomRatio - 1f) / 3f));

            var timerSize = 1f * currentScale;
            playerShipEntity.shipUpgradeTimerBarFrame.transform.localScale = new Vector3(timerSize, timerSize, 1f);
            timerSize = 0.5f * currentScale;
            playerShipEntity.shipUpgradeTimerText.transform.localScale = new Vector3(0.5f, 0.5f, 1f) * currentScale;
        }

		/// <summary>
		/// Fades the UI and freezes pan and zoom. LoadingScene and MainScene are switched directly.
		/// Any other scene starts loading additively with activation held, and that operation is
		/// passed to ChangeScene.
		/// </summary>
		public void GoToScene(string scene)
		{
			Singleton<SharedManager>.Instance.FadePanel(uiManager.uiLayer, 0f, 0.5f, false, 0f, true);
			Singleton<SharedManager>.Instance.FadePanel(uiManager.foreLayer, 0f, 0.5f, false, 0f, true);
			panningDisabled = true;
			zoomingDisabled = true;
            if (scene == "LoadingScene" || scene == "MainScene")
            {
                StartCoroutine(GoToSceneCoroutine(scene));
            }
            else
            {
                var operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
                operation.allowSceneActivation = false;
			    StartCoroutine(GoToSceneCoroutine(scene, 0f, operation));
            }
		}

		/// <summary>
		/// Zooms out to three times the ship width while the exterior fades in and background
		/// objects fade out. After 0.5 seconds, warp visuals and scroll speed (0.1 to 1) ramp up
		/// while the camera moves to the +10 x position. WarpOutShip follows.
		/// </summary>
		public void RunWarpOutAnimation()
		{
            SingletonManager<SoundManager>.Instance.PlaySound("warp_warmup.ogg", Vector3.zero);
            EnvelopCanvasOverShip(3f);

            Singleton<SharedManager>.Instance.FadePanel(playerShipEntity.shipExterior, 1f, 0.5f);

            Singleton<SharedManager>.Instance.FadePanel(backgroundObjectLayer, 0f, 0.5f);

            Singleton<SharedManager>.Instance.DelayAction(delegate
            {
                Singleton<SharedManager>.Instance.FadeMaterial(warpBackground, 0.75f, 1f, true);
            }, 0.5f);
            Singleton<SharedManager>.Instance.FadeImage(warpEffect, 1f, 1f, true, 0.5f);

            iTween.ValueTo(gameObject, iTween.Hash("from", 0.1f, "to", 1f, "time", 1f, "delay", 0.5f, "easeType", "easeInQuart", "onupdate", "SetWarpAnimationSpeed", "onupdatetarget", gameObject));
			
			iTween.MoveTo(focusCamera, iTween.Hash("x", SharedManager.Instance.GetRectPositionX(10f, this.mainCanvas.GetComponent<RectTransform>().rect), "y", playerShipEntity.transform.position.y, "z", playerShipEntity.transform.position.z, "time", 1f, "delay", 0.5f, "easetype", "easeOutQuart", "oncomplete", "WarpOutShip", "oncompletetarget", gameObject));
		}

		/// <summary>
		/// Scroll speed climbs from 1 to 3 while the camera is thrown 9999 units left over one
		/// second.
		/// </summary>
		public void WarpOutShip()
		{
            SingletonManager<SoundManager>.Instance.PlaySound("warp_transition.ogg", Vector3.zero);
			iTween.ValueTo(gameObject, iTween.Hash("from", 1f, "to", 3f, "time", 1f, "easeType", "easeInExpO", "onupdate", "SetWarpAnimationSpeed", "onupdatetarget", gameObject));
			iTween.MoveBy(focusCamera, iTween.Hash("x", -9999f, "time", 1f, "easetype", "easeInExpO"));
		}

		/// <summary>
		/// Zooms to 0.1, below zoomMin, through SetCurrentScale while the exterior fades out and
		/// the camera centres on the ship.
		/// </summary>
		public void RunZoomOutAnimation()
		{
			SetFocusTarget(playerShipEntity.gameObject, true, 1f);
            Singleton<SharedManager>.Instance.FadePanel(playerShipEntity.shipExterior, 0f, 1f);
			iTween.ValueTo(gameObject, iTween.Hash("from", currentScale, "to", 0.1f, "time", 1f, "onupdate", "SetCurrentScale", "onupdatetarget", gameObject));
		}

        /// <summary>
        /// Unsubscribes from chat first, so no background ships are created while leaving. After
        /// the delay it fades the warp visuals and UI and calls AllowMainSceneUpdate. It waits 0.5
        /// seconds for the fades before handing the scene and optional load operation to
        /// ChangeScene.
        /// </summary>
        public IEnumerator GoToSceneCoroutine(string scene, float delay = 0f, AsyncOperation operation = null)
		{
            if (MessageManager.newMessageDelegate != null)
            {
                MessageManager.newMessageDelegate -= PusherMessageReceived;
            }
			yield return new WaitForSeconds (delay);
			//point of no return, clean up game and hide main UI
            if (warpBackground.activeInHierarchy == true)
            {
                Singleton<SharedManager>.Instance.FadeMaterial(warpBackground, 0f, 0.5f);
            }
			Singleton<SharedManager>.Instance.FadeImage(warpEffect, 0f, 0.5f, false, 0f);
			uiManager.FadeAll(0.5f);
			uiManager.AllowMainSceneUpdate();
			yield return new WaitForSeconds (0.5f);
			Singleton<SharedManager>.Instance.ChangeScene(scene, operation);
		}
	}
}
