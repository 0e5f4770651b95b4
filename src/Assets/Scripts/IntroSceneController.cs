/*
 * Runs the game's opening story: a sequence of panels that each ask the new player for one choice
 * (gender, character, captain name, starting ship), then warps the chosen ship off screen and
 * hands over to LoadingScene. Startup waits for LoadingScene's download if needed, checks the
 * stored settings version, logs in, and only then shows the first story panel. Each choice is sent
 * to the server through a UserManager or ShipManager call with a callback. A failed call is
 * retried up to five times, sharing one failure counter, before a disconnection panel appears. The
 * shared animating flag blocks input while a panel fades or a server call and its animation are
 * still running. ContinueStory, GoToStory and ActivateCurrentStory move currentStory through
 * storyObjects.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
    public class IntroSceneController : TempSingleton<IntroSceneController>
    {
        public GameObject eventSystem, canvas;
        /// <summary>
        /// Panels indexed by currentStory; each is expected to carry a CanvasGroup, which
        /// SetStoryState, DelaySetGameObjectState and the selection handlers read.
        /// </summary>
        public GameObject[] storyObjects;
        public GameObject optionsPanel, notificationsBlocker;

        // Story 01 Objects
        public Image boyImage, girlImage;
        private Vector2 startPos;
        private Sprite[] characterMaleSprites, characterFemaleSprites;

        // Story 02 - Character Stuff
        public GameObject[] characterOptions;
        public Image[] characterImages, characterImageFrames;
        public Image story03BG;
        public InputField playerNameInputField;
        public GameObject nameInputError;
        public Text nameInputErrorTitleText, nameInputErrorNameText, nameInputErrorMessageText, nameInputErrorConfirmText;
        /// <summary>
        /// Index into storyObjects of the panel now shown; ContinueStory adds one to it and
        /// GoToStory sets it directly.
        /// </summary>
        private int currentStory;
        /// <summary>
        /// Localized in place at startup. Entry 5 is later overwritten with the captain greeting
        /// built in UserSubmitted.
        /// </summary>
        public Text[] storyTexts;

        // Story 03 Objects - Ship Select
        public float minSwipeDistX = 1f;
        /// <summary>
        /// Seconds per one-step ship carousel move; AnimateShipSelection also waits this long
        /// before it takes the next step or clears animating.
        /// </summary>
        public float animTime = 1.5f;

        public Image shipInfoPanelImage;
        /// <summary>
        /// shipObjects, shipImages, shipThrusters, shipNames, shipDescriptions, raceNames,
        /// shipSpriteIds and shipDesignIds all share one ship index, so ShipChoice selects the same
        /// ship in each.
        /// </summary>
        public GameObject[] shipObjects;
        public GameObject[] shipImages;
        public GameObject[] shipThrusters;
        public Text shipNameText, shipDescriptionText, raceText;
        public string[] shipNames, shipDescriptions, raceNames;
        public int[] shipSpriteIds;
        private int[] shipDesignIds;
        /// <summary>
        /// Starts at 2, so the third ship is preselected, kept at full opacity and described first
        /// by UpdateShipInfo.
        /// </summary>
        private int _shipChoice = 2;

        // Story 04 Objects
        public GameObject touchScreen; // Object used to track swipes across the screen
        public GameObject loginPanel, loginEmailTextField, loginPasswordTextField;
        public Text loginEmailErrorText, loginPasswordErrorText;
        /// <summary>
        /// X positions of the character options, recorded in SelectGender before any of them
        /// animate, so ResetCharacterImagePosition can move them back.
        /// </summary>
        private float[] characterPosX;
        private int selectedGender, selectedCharacter;
        /// <summary>
        /// Carousel scales: the selected ship grows to 0.5 and every other ship shrinks to
        /// minShipScale.
        /// </summary>
        private const float minShipScale = 0.35f, maxShipScale = 0.5f;
        public Text[] backTexts;
        public Text boyText, girlText, awesomeText, sexyText, millionBuxText, playerNamePlaceholderText, confirmShipText;
        public GameObject confirmShipButton;

        // Story 06 Objects
        public GameObject story06ShipInfoPanel, story06BackButton, story06Text;
        public GameObject warpBackground, warpEffect, blueBackground;

        /// <summary>
        /// One counter shared by the gender, character and ship retry paths; a success in any of
        /// them resets it to 0.
        /// </summary>
        int failCount = 0;
        private UserManager userManager;
        private SpriteManager spriteManager;
        private ShipManager shipManager;
        private SoundManager soundManager;
        private FileManager fileManager;

        private Vector2 beginDragPos;
        private bool dragging;

        /// <summary>
        /// Starts true so no button or swipe works until the first panel has finished fading in
        /// after login.
        /// </summary>
        private bool animating = true;

        /// <summary>
        /// Wraps any step count into the ship index range. For example, with 5 ships, setting 6
        /// gives 6 % 5 = 1 and setting -1 gives 5 - (1 % 5) = 4.
        /// </summary>
        private int ShipChoice
        {
            get { return _shipChoice; }
            set
            {
                var shipCount = shipObjects.Length;

                if (value < 0)
                {
                    _shipChoice = shipCount - (Mathf.Abs(value) % shipCount);
                }
                else
                {
                    _shipChoice = value % shipCount;
                }
            }
        }

        /// <summary>
        /// When the active scene is LoadingScene, startup is deferred until that scene's download
        /// reports done; otherwise the intro starts at once.
        /// </summary>
        private void Awake()
        {
            // Just need animations to play if scene started separately from LoadingScene scene. Otherwise, 
            // let LoadingScene do the download and set up. 
            if (SceneManager.GetActiveScene().name == "LoadingScene")
            {
                StartCoroutine(CheckLoadingSceneComplete());
            }
            else
            {
                StartIntroScene();
            }
        }


        /// <summary>
        /// Polls the static flag once per frame and starts the intro on the first frame it is set.
        /// </summary>
        public System.Collections.IEnumerator CheckLoadingSceneComplete()
        {
            while (!DownloadSceneController.sceneComplete)
            {
                yield return null;
            }

            StartIntroScene();
        }


        /// <summary>
        /// Sets up every panel in one pass, loads sprites and thrusters, then starts the settings
        /// and login chain that ends in showing the first panel.
        /// </summary>
        public void StartIntroScene()
        {
            eventSystem.SetActive(true);

            storyObjects[0].SetActive(true);
            // Sized here and filled in SelectGender.
            characterPosX = new float[characterOptions.Length];

            fileManager = SingletonManager<FileManager>.Instance;
            soundManager = SingletonManager<SoundManager>.Instance;
            soundManager.PlayMusic("IntroShipSelection");
            userManager = SingletonManager<UserManager>.Instance;
            spriteManager = SingletonManager<SpriteManager>.Instance;
            shipManager = SingletonManager<ShipManager>.Instance;

            characterMaleSprites = new Sprite[characterImages.Length];
            characterFemaleSprites = new Sprite[characterImages.Length];

            // Story 02 initialization for the background image
            Color color = story03BG.color;
            // Story 3's background starts fully transparent; ActivateCurrentStory fades it in only
            // for stories 3 to 6.
            color.a = 0;
            story03BG.color = color;

            // Story 03 initialization for ship selection
            for (int i = 0; i < shipObjects.Length; i++)
            {
                // Ships other than the preselected one are dimmed to the same 0.5 alpha the
                // carousel uses for unselected ships.
                if (i != ShipChoice)
                {
                    shipObjects[i].GetComponent<CanvasGroup>().alpha = 0.5f;
                }
            }

            // Add thrusters to the ships
            shipDesignIds = new int[shipObjects.Length];
            // Needs ShipChoice and the text arrays ready, so the info panel shows the preselected
            // ship before any swipe.
            UpdateShipInfo();

            // Story 04 initialization for character selection
            characterMaleSprites[0] = spriteManager.GetSpriteById(1278);
            characterMaleSprites[1] = spriteManager.GetSpriteById(1280);
            characterMaleSprites[2] = spriteManager.GetSpriteById(1279);
            characterFemaleSprites[0] = spriteManager.GetSpriteById(1281);
            characterFemaleSprites[1] = spriteManager.GetSpriteById(1283);
            characterFemaleSprites[2] = spriteManager.GetSpriteById(1282);

            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(story03BG, spriteManager.GetSpriteById(1284));

            Sprite frameSprite = spriteManager.GetSpriteById(725);

            for (int i = 0; i < characterImageFrames.Length; i++)
            {
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterImageFrames[i], frameSprite);
                // Sliced makes the frame sprite stretch by its borders to fit each frame size.
                characterImageFrames[i].type = Image.Type.Sliced;
            }

            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(shipInfoPanelImage, frameSprite);
            shipInfoPanelImage.type = Image.Type.Sliced;

            for (int i = 0; i < shipSpriteIds.Length; i++)
            {
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(shipImages[i].GetComponent<Image>(),
                    spriteManager.GetSpriteById(shipSpriteIds[i]));
            }

            // Links each ship slot to a server ship design by matching exterior sprite ids, then
            // builds that slot's thruster from the design.
            foreach (var design in shipManager.shipDesignList.ToArray())
            {
                for (int i = 0; i < shipSpriteIds.Length; i++)
                {
                    if (design.ExteriorSpriteId == shipSpriteIds[i])
                    {
                        shipDesignIds[i] = design.ShipDesignId;
                        CreateThrusters(i);
                    }
                }
            }

            // Both branches end in SettingsDownloaded; a direct call with success true is used
            // when settings were already fetched.
            if (!SingletonManager<SystemManager>.Instance.downloaded)
            {
                SimpleManager.DownloadDelegate downloadDelegate = SettingsDownloaded;
                SingletonManager<SystemManager>.Instance.DownloadSettings(downloadDelegate);
            }
            else
            {
                SettingsDownloaded(string.Empty, "Settings Already Completed", true);
            }

            // Event triggers to track swipes for ship choices
            Singleton<SharedManager>.Instance.SetEventTrigger(touchScreen, EventTriggerType.BeginDrag, 
                (data)=>{OnBeginDrag((UnityEngine.EventSystems.PointerEventData)data);});

            Singleton<SharedManager>.Instance.SetEventTrigger(touchScreen, EventTriggerType.EndDrag, 
                (data)=>{OnEndDrag((UnityEngine.EventSystems.PointerEventData)data);});
                
            Singleton<SharedManager>.Instance.SetEventTrigger(touchScreen, EventTriggerType.PointerClick, 
                (data)=>{OnPointerClick((UnityEngine.EventSystems.PointerEventData)data);});

            // Localizations
            for (int i = 0; i < storyTexts.Length; i++)
            {
                // Each text's editor value is used as the lookup key and replaced by its
                // translation.
                storyTexts[i].text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(storyTexts[i].text);
            }

            for (int i = 0; i < backTexts.Length; i++)
            {
                backTexts[i].text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(backTexts[i].text);
            }

            playerNamePlaceholderText.text =
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText(playerNamePlaceholderText.text);
            
            nameInputErrorTitleText.text = 
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText(nameInputErrorTitleText.text);

            nameInputErrorConfirmText.text =
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText(nameInputErrorConfirmText.text);

            confirmShipText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(confirmShipText.text);
            boyText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(boyText.text);
            girlText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(girlText.text);
            awesomeText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(awesomeText.text);
            sexyText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(sexyText.text);
            millionBuxText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(millionBuxText.text);

            // Story 6 Warp Animations
            warpBackground.GetComponent<Image>().material = Instantiate(Resources.Load("BackgroundScroller")) as Material;
        }

        /// <summary>
        /// Continues only when the download worked and the version saved in PlayerPrefs equals the
        /// server's; otherwise it returns to LoadingScene to refresh. A UserId of 0 means no login
        /// yet, so one is requested first.
        /// </summary>
        public void SettingsDownloaded(string url, string message, bool success, System.Action failAction = null)
        {
            if (success && PlayerPrefs.GetFloat("ServerSettingVersion") == SingletonManager<SystemManager>.Instance.settings.ServerSettingVersion)
            {
                if (userManager.userLogin.UserId == 0)
                {
                    SimpleManager.DownloadDelegate downloadDelegate = LoginSuccess;
                    userManager.DownloadUserLogin(downloadDelegate);
                }
                else
                {
                    LoginSuccess(string.Empty, "Login Already Completed", true);
                }
            }
            else
            {
                SceneManager.LoadScene("LoadingScene");
            }
        }


        /// <summary>
        /// Applies the user's language when one is set, then shows the current story panel; with
        /// currentStory still 0 this is the first panel. The success argument is not checked here.
        /// </summary>
        public void LoginSuccess(string url, string message, bool success, System.Action failAction = null)
        {
            if (SingletonManager<UserManager>.Instance.user.LanguageKey != string.Empty)
            {
                SingletonManager<LocalizationManager>.Instance.ChangeLanguage(SingletonManager<UserManager>.Instance.user.LanguageKey);
            }
            
            // At this point, the player's logged in and connection to server was successful. Go into next story. 
            ActivateCurrentStory();
        }

        /*****
         * STORY 01 METHODS
         */
        public void SelectGender(int choice)
        {
            // Ignores clicks while a fade or an earlier choice is still running; the flag is
            // cleared two seconds later by AnimationEnd.
            if (animating == false)
            {
                animating = true;
                soundManager.PlaySound("Click.wav");
                storyObjects[currentStory].GetComponent<CanvasGroup>().interactable = false;

                SimpleManager.DownloadDelegate stateDelegate = GenderSet;
                selectedGender = choice;

                // Choice 1 enlarges the boy image and moves it to mid screen; any other value does
                // the same for the girl. The other image fades out, and the story 3 portraits
                // switch to that gender's sprites.
                if (choice == 1)            // Male
                {
                    iTween.ScaleTo(boyImage.gameObject, iTween.Hash("scale", new Vector3(1.5f, 1.5f, 1.0f),
                        "time", 1.0f, "easeType", iTween.EaseType.easeOutExpo));
                    iTween.MoveTo(boyImage.gameObject, iTween.Hash("x", Singleton<SharedManager>.Instance.GetUIPositionX(50), "time", 1.0f,
                        "easeType", iTween.EaseType.easeOutExpo));
                    Singleton<SharedManager>.Instance.FadePanel(girlImage.gameObject, 0.0f, 0.5f);

                    for (int i = 0; i < characterImages.Length; i++)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterImages[i], characterMaleSprites[i], true);
                    }
                }
                else                         //Female
                {
                    iTween.ScaleTo(girlImage.gameObject, iTween.Hash("scale", new Vector3(1.5f, 1.5f, 1.0f),
                        "time", 1.0f, "easeType", iTween.EaseType.easeOutExpo));
                    iTween.MoveTo(girlImage.gameObject, iTween.Hash("x", 
                        Singleton<SharedManager>.Instance.GetUIPositionX(50), "time", 1.0f, "easeType", iTween.EaseType.easeOutExpo));
                    Singleton<SharedManager>.Instance.FadePanel(boyImage.gameObject, 0.0f, 0.5f);

                    for (int i = 0; i < characterImages.Length; i++)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterImages[i], characterFemaleSprites[i], true);
                    }
                }

                SingletonManager<UserManager>.Instance.SetGenderType(stateDelegate, choice, SingletonManager<UserManager>.Instance.userLogin.accessToken);

                // The story moves on only after both this two second timer and a successful
                // GenderSet, because WaitToContinueStory waits for animating to clear.
                Singleton<SharedManager>.Instance.DelayAction(()=>AnimationEnd(), 2.0f);

                // Records the original option positions before SelectCharacter moves them, for
                // ResetCharacterImagePosition.
                for (int i = 0; i < characterOptions.Length; i++)
                {
                    characterPosX[i] = characterOptions[i].transform.position.x;
                }
            }
        }

        public void AnimationEnd()
        {
            animating = false;
        }

        /// <summary>
        /// Lets a server success arrive before the selection animation ends without cutting the
        /// animation short.
        /// </summary>
        public System.Collections.IEnumerator WaitToContinueStory()
        {
            while (animating)
            {
                yield return null;
            }

            ContinueStory();
        }

        /// <summary>
        /// On failure resends the stored selectedGender. The check lets failCount reach 5, so up to
        /// five retries follow the first attempt, and the sixth failure shows the disconnection
        /// panel.
        /// </summary>
        public void GenderSet(string url, string message, bool success, System.Action failAction = null)
        {
            if (success == true)
            {
                failCount = 0;
                StartCoroutine(WaitToContinueStory());
            }
            else
            {
                if (failCount < 5)
                {
                    SimpleManager.DownloadDelegate stateDelegate = GenderSet;
                    SingletonManager<UserManager>.Instance.SetGenderType(stateDelegate, selectedGender, SingletonManager<UserManager>.Instance.userLogin.accessToken);

                    failCount++;
                }
                else
                {
                    Singleton<SharedManager>.Instance.ShowDisconnectionPanel(
                        "TRY LOG IN AGAIN",
                        string.Empty,
                        "RECONNECT");
                }
            }
        }

        /// <summary>
        /// Called when story 1 is shown: places the boy one image width left of its anchor and the
        /// girl one width right, at full opacity at once (zero duration) and normal scale, undoing
        /// SelectGender's animation.
        /// </summary>
        public void ResetGenderImagePosition()
        {
            boyImage.GetComponent<RectTransform>().anchoredPosition = new Vector2(-boyImage.GetComponent<RectTransform>().rect.width, 0.0f);
            Singleton<SharedManager>.Instance.FadePanel(boyImage.gameObject, 1.0f, 0.0f);
            boyImage.transform.localScale = Vector3.one;

            girlImage.GetComponent<RectTransform>().anchoredPosition = new Vector2(girlImage.GetComponent<RectTransform>().rect.width, 0.0f);
            Singleton<SharedManager>.Instance.FadePanel(girlImage.gameObject, 1.0f, 0.0f);
            girlImage.transform.localScale = Vector3.one;
        }
        /********/

        /*****
         * STORY 04 METHODS
         */
        public void SelectCharacter(int choice)
        {
            // choice is 1-based: option choice - 1 is enlarged and centred, and every other option
            // fades out.
            if (animating == false)
            {
                animating = true;
                soundManager.PlaySound("Click.wav");
                storyObjects[currentStory].GetComponent<CanvasGroup>().interactable = false;
                selectedCharacter = choice;

                for (int i = 0; i < characterOptions.Length; i++)
                {
                    if (i == choice - 1)
                    {
                        iTween.ScaleTo(characterOptions[i], iTween.Hash("scale", new Vector3(1.5f, 1.5f, 1.0f),
                        "time", 1.0f, "easeType", iTween.EaseType.easeOutExpo));
                        iTween.MoveTo(characterOptions[i], iTween.Hash("x", 
                            Singleton<SharedManager>.Instance.GetUIPositionX(50), "time", 1.0f, "easeType", iTween.EaseType.easeOutExpo));
                    }
                    else
                    {
                        Singleton<SharedManager>.Instance.FadePanel(characterOptions[i], 0.0f, 0.5f);
                    }
                }

                Singleton<SharedManager>.Instance.DelayAction(()=>AnimationEnd(), 2.0f);

                SimpleManager.DownloadDelegate stateDelegate = CharacterSet;
                SingletonManager<UserManager>.Instance.SetRaceType(stateDelegate, choice, SingletonManager<UserManager>.Instance.userLogin.accessToken);
            }
        }

        /// <summary>
        /// Same retry rule as GenderSet, resending the stored selectedCharacter through
        /// SetRaceType.
        /// </summary>
        public void CharacterSet(string url, string message, bool success, System.Action failAction = null)
        {
            if (success == true)
            {
                failCount = 0;
                StartCoroutine(WaitToContinueStory());
            }
            else
            {
                if (failCount < 5)
                {
                    SimpleManager.DownloadDelegate stateDelegate = CharacterSet;
                    SingletonManager<UserManager>.Instance.SetRaceType(stateDelegate, selectedCharacter, SingletonManager<UserManager>.Instance.userLogin.accessToken);

                    failCount++;
                }
                else
                {
                    Singleton<SharedManager>.Instance.ShowDisconnectionPanel(
                        "TRY LOG IN AGAIN",
                        string.Empty,
                        "RECONNECT");
                }
            }
        }

        /// <summary>
        /// Relies on characterPosX having been filled by SelectGender; positions, opacity and scale
        /// go back to their pre-selection state.
        /// </summary>
        public void ResetCharacterImagePosition()
        {
            for (int i = 0; i < characterOptions.Length; i++)
            {
                characterOptions[i].transform.position = new Vector3(characterPosX[i], 
                    characterOptions[i].transform.position.y, characterOptions[i].transform.position.z);
                Singleton<SharedManager>.Instance.FadePanel(characterOptions[i], 1.0f, 0.0f);
                characterOptions[i].transform.localScale = Vector3.one;
            }
        }
        /********/

        public void ContinueClicked()
        {
            // Button handler. The animating check is what stops a double click from skipping two
            // panels.
            if (!animating)
            {
                animating = true;
                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
                ContinueStory();
            }
        }

        /// <summary>
        /// Deactivates the current panel, then shows the next one after 0.5 seconds. Timing: the
        /// hide coroutine sets animating true at 1.0 s and the show coroutine clears it at 1.5 s,
        /// so input stays blocked until the new panel is in place.
        /// </summary>
        public void ContinueStory()
        {
            animating = true;
            SetStoryState(currentStory, false);
            currentStory++;
            Debug.LogWarning("Story: " + currentStory);

            Invoke("ActivateCurrentStory", 0.5f);
        }

        /// <summary>
        /// Jumps straight to panel num, for the back buttons, with the same fade timing as
        /// ContinueStory.
        /// </summary>
        public void GoToStory(int num)
        {
            if (!animating)
            {
                animating = true;
                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

                SetStoryState(currentStory, false);
                currentStory = num;

                Invoke("ActivateCurrentStory", 0.5f);
            }
        }

        // Layers are as follows:
        // 00 - Beginning Image
        // 01 - Boy and Girl Images
        // 02 - Pirate Information
        // 03 - Character
        // 04 - Input Name
        // 05 - Message after name confirmed
        // 06 - Ship selection
        public void ActivateCurrentStory()
        {
            // Resets the name error view on every panel change, which also turns interaction back
            // on for the panel being shown.
            HideNameInputError();
            // Check to see background second color reveal
            if (currentStory > 2 && currentStory < 7)
            {
                Singleton<SharedManager>.Instance.FadeImage(story03BG.gameObject, 1.0f, 0.5f);
            }
            else
            {
                Singleton<SharedManager>.Instance.FadeImage(story03BG.gameObject, 0.0f, 0.5f);
            }

            SetStoryState(currentStory, true);

            // Per-panel setup: 6 re-enables the confirm button SelectShip disabled, 4 focuses the
            // name field, 3 and 1 undo the earlier selection animations so a player coming back
            // can choose again.
            switch (currentStory)
            {
                case 6:
                    confirmShipButton.GetComponent<Button>().interactable = true;
                    break;
                case 4:
                    playerNameInputField.ActivateInputField();
                    break;
                case 3:
                    ResetCharacterImagePosition();
                    break;
                case 1:
                    ResetGenderImagePosition();
                    break;
            }
        }

        /// <summary>
        /// Showing activates the object before fading it in; hiding turns off interaction at once
        /// so nothing can be clicked during the fade. Both end with the delayed state change below.
        /// </summary>
        public void SetStoryState(int num, bool state)
        {
            if (state)
            {
                storyObjects[num].SetActive(state);
                Singleton<SharedManager>.Instance.FadePanel(storyObjects[num], 1.0f, 0.5f, true);
            }
            else
            {
                storyObjects[num].GetComponent<CanvasGroup>().interactable = state;
                Singleton<SharedManager>.Instance.FadePanel(storyObjects[num], 0.0f, 0.5f);
            }
            StartCoroutine(DelaySetGameObjectState(storyObjects[num], state, 1.0f));
        }

        /// <summary>
        /// After the delay the object's active and interactable state match state, and animating
        /// becomes its opposite: a shown panel frees input and a hidden one blocks it.
        /// </summary>
        public System.Collections.IEnumerator DelaySetGameObjectState(GameObject obj, bool state, float delay)
        {
            yield return new WaitForSeconds(delay);

            obj.SetActive(state);
            obj.GetComponent<CanvasGroup>().interactable = state;
            animating = !state;
        }

        // Story 04 Methods

        public void InputName()
        {
            // Stops interaction with the panel until validation answers; the name is copied into
            // the error panel in case it is rejected.
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            storyObjects[currentStory].GetComponent<CanvasGroup>().interactable = false;
            nameInputErrorNameText.text = playerNameInputField.text;
            SubmitNameAndValidate(playerNameInputField.text);
        }

        public void SubmitNameAndValidate(string name)
        {
            // Empty or null names are rejected here without a server call; whitespace-only names
            // go to the server and are handled in UserSubmitted.
            if (name == string.Empty || name == null)
            {
                ShowNameInputError(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Invalid username."));
                return;
            }

            SimpleManager.DownloadDelegate stateDelegate = UserSubmitted;
            SingletonManager<UserManager>.Instance.ValidateUser(stateDelegate, name, userManager.userLogin.accessToken);
        }

        public void UserSubmitted(string url, string message, bool success, System.Action failAction = null)
        {
            // Acts only while the name panel is current, so a reply that arrives after leaving it
            // does nothing.
            if (currentStory == 4)
            {
                if (success)
                {
                    // Fills the greeting on panel 5 with the name read from userManager.user,
                    // which the next panel then shows.
                    storyTexts[5].text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText(
                        "Captain {0}, time to look for your first Job!"), userManager.user.Name);

                    ContinueStory();
                }
                else
                {
                    storyObjects[currentStory].GetComponent<CanvasGroup>().interactable = true;

                    // A name with visible characters shows the server's message; a whitespace-only
                    // name, such as three spaces, clears the echoed name and shows the generic
                    // invalid message.
                    if (playerNameInputField.text.Trim() != string.Empty)
                    {
                        ShowNameInputError(message);
                    }
                    else
                    {
                        nameInputErrorNameText.text = string.Empty;
                        ShowNameInputError(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Invalid username.") + "\n" +
                            SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please try again."));
                    }
                }
            }
        }

        /// <summary>
        /// The error panel takes the input field's place until HideNameInputError swaps them back.
        /// </summary>
        public void ShowNameInputError(string error)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            nameInputErrorMessageText.text = error;
            playerNameInputField.gameObject.SetActive(false);
            nameInputError.SetActive(true);
        }

        public void CloseNameInputError()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            HideNameInputError();
        }

        /// <summary>
        /// Also used by ActivateCurrentStory, so it must work even when no error is showing; it
        /// re-enables interaction on the current panel.
        /// </summary>
        public void HideNameInputError()
        {
            playerNameInputField.gameObject.SetActive(true);
            nameInputError.SetActive(false);
            playerNameInputField.ActivateInputField();
            storyObjects[currentStory].GetComponent<CanvasGroup>().interactable = true;
        }
        // Story 06 methods

        public void ChangeShipSelection(int modifier)
        {
            // A modifier of 0 does nothing. The target index is wrapped the same way as
            // ShipChoice, e.g. with 5 ships, 0 + (-1) gives 4.
            if (!animating && modifier != 0)
            {
                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
                animating = true;

                int newSelection = ShipChoice + modifier;
                int numShips = shipObjects.Length;

                if (newSelection < 0)
                {
                    newSelection = numShips - (Mathf.Abs(newSelection) % numShips);
                }
                else
                {
                    newSelection %= numShips;
                }

                // The coroutine runs up to its first wait before returning, so for a one-step move
                // ShipChoice already holds the new ship when UpdateShipInfo reads it.
                StartCoroutine(AnimateShipSelection(newSelection, modifier));

                UpdateShipInfo();
            }
        }

        /// <summary>
        /// Disables swipes and the confirm button before asking the server, so the choice cannot
        /// change while the request is pending.
        /// </summary>
        public void SelectShip()
        {
            if (!animating)
            {
                touchScreen.SetActive(false);
                confirmShipButton.GetComponent<Button>().interactable = false;

                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
                storyObjects[currentStory].GetComponent<CanvasGroup>().interactable = false;

                SimpleManager.DownloadDelegate stateDelegate = ShipChosen;
                shipManager.ChooseShip(shipDesignIds[ShipChoice], stateDelegate);
            }
        }

        /// <summary>
        /// The warm-up sound plays on every reply, including failed ones and retries. On success
        /// the panel UI fades, the other ships fade, and the chosen ship flies to mid screen and
        /// calls AnimateShipOut when it arrives.
        /// </summary>
        public void ShipChosen(string url, string message, bool success, System.Action failAction = null)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("warp_warmup.ogg");

            if (success)
            {
                failCount = 0;

                Singleton<SharedManager>.Instance.FadePanel(story06BackButton, 0.0f, 0.5f);
                Singleton<SharedManager>.Instance.FadePanel(story06ShipInfoPanel, 0.0f, 0.5f);
                Singleton<SharedManager>.Instance.FadePanel(story06Text, 0.0f, 0.5f);


                for (int i = 0; i < shipObjects.Length; i++)
                {
                    if (i == ShipChoice)
                    {
                        iTween.MoveTo(shipObjects[i], iTween.Hash("x", 
                            Singleton<SharedManager>.Instance.GetUIPositionX(50), "y", Singleton<SharedManager>.Instance.GetUIPositionY(50),
                            "time", 1.0f, "easeType", iTween.EaseType.easeInExpo, "oncomplete", "AnimateShipOut", "oncompletetarget", this.gameObject));
                        iTween.ScaleTo(shipObjects[i], iTween.Hash("scale", new Vector3(0.75f, 0.75f), "time", 1.0f, 
                        "easeType", iTween.EaseType.easeInExpo));
                    }
                    else
                    {
                        Singleton<SharedManager>.Instance.FadePanel(shipObjects[i], 0.0f, 0.5f);
                    }
                }
            }
            else
            {
                // Same five-retry rule as GenderSet, resending the design id of the current
                // ShipChoice.
                if (failCount < 5)
                {
                    SimpleManager.DownloadDelegate stateDelegate = ShipChosen;
                    shipManager.ChooseShip(shipDesignIds[ShipChoice], stateDelegate);

                    failCount++;
                }
                else
                {
                    Singleton<SharedManager>.Instance.ShowDisconnectionPanel(
                        "TRY LOG IN AGAIN",
                        string.Empty,
                        "RECONNECT");
                }
            }
        }

        // Make ship warp out of scene in screen
        public void AnimateShipOut()
        {
            // Needs the ThrusterAnimator that CreateThrusters added for this ship slot.
            shipThrusters[ShipChoice].SetActive(true);
            shipThrusters[ShipChoice].GetComponent<ThrusterAnimator>().Initialize();

            Singleton<SharedManager>.Instance.FadeImage(warpEffect, 1.0f, 1.0f, true);
            Singleton<SharedManager>.Instance.FadeMaterial(warpBackground, 0.75f, 1.0f, true);
            Singleton<SharedManager>.Instance.FadeImage(story03BG.gameObject, 0.0f, 1.0f, false, 1.0f);
            // Raises the warp background's scroll speed from 0.1 to 3.0 over three seconds through
            // SetWarpAnimationSpeed.
            iTween.ValueTo(this.gameObject, iTween.Hash("from", 0.1f, "to", 3.0f, "time", 3.0f, "easeType", iTween.EaseType.easeInQuart, 
                "onupdate", "SetWarpAnimationSpeed", "onupdatetarget", this.gameObject));
            // Show thruster gameobject
            Singleton<SharedManager>.Instance.FadePanel(shipThrusters[ShipChoice], 1.0f, 0.5f, true);

            // The three actions run in this order: the ship moves to 15% of the screen width, then
            // jumps 9999 units along x and off screen, then the story moves on to the next panel.
            Queue<System.Action> actionQueue = new Queue<System.Action>();

            System.Action action1 = () =>
            {
                Singleton<SharedManager>.Instance.MoveToAction(actionQueue, shipObjects[ShipChoice],
                    new Vector3(Singleton<SharedManager>.Instance.GetUIPositionX(15.0f), shipObjects[ShipChoice].transform.position.y), 2.0f, "time",
                    "easeOutQuart");
            };

            System.Action action2 = () =>
            {
                Singleton<SharedManager>.Instance.MoveByAction(actionQueue, shipObjects[ShipChoice],
                    new Vector3(9999, 0), 1.0f, "easeInExpo");
            };

            System.Action action3 = () =>
            {
                ContinueStory();
            };

            Singleton<SharedManager>.Instance.CompileAndRunActions(actionQueue, action1, action2, action3);

            // Two seconds into the exit, the transition sound plays and the blue background fades
            // in.
            Singleton<SharedManager>.Instance.DelayAction(()=>
            {
                SingletonManager<SoundManager>.Instance.PlaySound("warp_transition.ogg");
                Singleton<SharedManager>.Instance.FadeImage(blueBackground, 1.0f, 1.0f, true);
            }, 2.0f);
        }

        /// <summary>
        /// iTween onupdate target; sets the scroll speed on the warp background's scroller.
        /// </summary>
        public void SetWarpAnimationSpeed(float speed)
        {
            warpBackground.GetComponent<BackgroundScroller>().scrollSpeed = speed;
        }

        /// <summary>
        /// Steps one slot per animTime until ShipChoice equals newSelection; only the sign of
        /// modifier sets the direction. Each step snapshots all positions first, so every ship
        /// moves to a place held at the start of that step.
        /// </summary>
        public System.Collections.IEnumerator AnimateShipSelection(int newSelection, int modifier)
        {
            int numShips = shipObjects.Length;
            Vector3[] currentPos = new Vector3[numShips];

            while (ShipChoice != newSelection)
            {
                for (int i = 0; i < numShips; i++)
                {
                    currentPos[i] = shipObjects[i].transform.position;
                }

                if (modifier > 0)
                {
                    // Forward: ship i takes the place ship i - 1 held. With 5 ships, ship 0 wraps
                    // to the place of ship 4.
                    ShipChoice += 1;

                    for (int i = 0; i < numShips; i++)
                    {
                        int prev = i - 1;

                        if (prev < 0)
                        {
                            prev = numShips - (Mathf.Abs(prev) % numShips);
                        }

                        if (i == ShipChoice)
                        {
                            iTween.MoveTo(shipObjects[i], currentPos[prev], animTime);
                            iTween.ScaleTo(shipObjects[i], new Vector3(0.5f, 0.5f), animTime);

                            // The newly selected ship grows to 0.5 and fades to full opacity; all
                            // others shrink to minShipScale and fade to half.
                            Singleton<SharedManager>.Instance.FadePanel(shipObjects[i], 1.0f, animTime / 2f, false, 0.0f);
                        }
                        else
                        {
                            iTween.MoveTo(shipObjects[i], currentPos[prev],
                                animTime);
                            iTween.ScaleTo(shipObjects[i], new Vector3(minShipScale, minShipScale), animTime);

                            Singleton<SharedManager>.Instance.FadePanel(shipObjects[i], 0.5f, animTime / 2f, false, 0.0f);
                        }
                    }
                }
                else
                {
                    // Backward: ship i takes the place ship (i + 1) % numShips held, e.g. ship 4
                    // of 5 moves to ship 0's place.
                    ShipChoice -= 1;

                    for (int i = 0; i < numShips; i++)
                    {
                        if (i == ShipChoice)
                        {
                            iTween.MoveTo(shipObjects[i], currentPos[(i + 1) % numShips], animTime);
                            iTween.ScaleTo(shipObjects[i], new Vector3(0.5f, 0.5f), animTime);

                            Singleton<SharedManager>.Instance.FadePanel(shipObjects[i], 1.0f, animTime / 2f, false, 0.0f);
                        }
                        else
                        {
                            iTween.MoveTo(shipObjects[i], currentPos[(i + 1) % numShips], animTime);
                            iTween.ScaleTo(shipObjects[i], new Vector3(minShipScale, minShipScale), animTime);

                            Singleton<SharedManager>.Instance.FadePanel(shipObjects[i], 0.5f, animTime / 2f, false, 0.0f);
                        }
                    }
                }

                yield return new WaitForSeconds(animTime);
            }

            // Input is allowed again only after the last step's wait.
            animating = false;
        }

        public void UpdateShipInfo()
        {
            shipNameText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(shipNames[ShipChoice]);
            shipDescriptionText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(shipDescriptions[ShipChoice]);
            raceText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(raceNames[ShipChoice]);
        }

        public void EndStory()
        {
            // Fades out the warp effects and the last panel, then loads LoadingScene 0.5 seconds
            // later.
            if (!animating)
            {
                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

                // Stop warp warpBackground animations
                if (warpBackground.activeInHierarchy)
                {
                    Singleton<SharedManager>.Instance.FadeMaterial(warpBackground, 0.0f, 1.0f, false);
                }

                Singleton<SharedManager>.Instance.FadeImage(warpEffect, 0.0f, 1.0f);

                // Start story complete. Change scene to LoadingScene and let it do the rest
                SetStoryState(currentStory, false);
                Invoke("LoadNextScene", 0.5f);
            }
        }

        public void LoadNextScene()
        {
            // Just load to LoadingScene - it will do everything for us
            SceneManager.LoadScene("LoadingScene");
        }

        /// <summary>
        /// Only the start point is kept; OnEndDrag compares the end point with it.
        /// </summary>
        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData data)
        {
            dragging = true;
            beginDragPos = data.position;
        }

        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData data)
        {
            Vector2 currentDragPos = data.position;

            // Dragging right steps forward and dragging left steps back; a drag that ends at the
            // same x changes nothing.
            if (currentDragPos.x > beginDragPos.x)
            {
                ChangeShipSelection(1);
            }
            else if (currentDragPos.x < beginDragPos.x)
            {
                ChangeShipSelection(-1);
            }

            dragging = false;
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData data)
        {
            // Taps that are part of a drag are ignored. A tap right of mid screen steps back and a
            // tap on the left half steps forward.
            if (!dragging)
            {
                if (data.position.x > Singleton<SharedManager>.Instance.GetUIPositionX(50.0f))
                {
                    ChangeShipSelection(-1);
                }
                else
                {
                    ChangeShipSelection(1);
                }
            }
        }

        public void GoToScene(string scene)
        {
            StartCoroutine(GoToSceneCoroutine(scene));
        }

        /// <summary>
        /// Flags a transition, stops speech, starts the scene loading additively, fades the canvas
        /// and waits one second before handing the load to ChangeScene.
        /// </summary>
        public System.Collections.IEnumerator GoToSceneCoroutine(string scene)
        {
            Configuration.sceneTransitioning = true;

            EasyTTSUtil.StopSpeech();

            AsyncOperation async = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
            Singleton<SharedManager>.Instance.FadePanel(canvas, 0.0f, 0.5f);
            yield return new WaitForSeconds(1.0f);

            Singleton<SharedManager>.Instance.ChangeScene(scene, async);
        }

        /// <summary>
        /// Finds the animation whose id matches the design's thrust line animation, makes sure it
        /// has a prefab, and adds a ThrusterAnimator for it to the slot's thruster object. Only the
        /// first match is used; with no match no component is added.
        /// </summary>
        public void CreateThrusters(int index)
        {
            ShipDesign design = SingletonManager<ShipManager>.Instance.GetShipDesignById(shipDesignIds[index]);

            GameObject thrusterBase = shipThrusters[index];

            foreach (Animation anim in SingletonManager<AnimationManager>.Instance.animationStack.ToArray())
            {
                if (anim.AnimationId == design.ThrustLineAnimationId)
                {
                    // A prefab that already exists is passed null; otherwise the AnimationObject
                    // resource is loaded for it.
                    anim.CreatePrefab(anim.prefab != null ? null : Resources.Load("AnimationObject") as GameObject);
                    ThrusterAnimator thruster = thrusterBase.AddComponent<ThrusterAnimator>();
                    thruster.anim = anim;
                    thruster.animationDist = 2;

                    thruster.particleSprite = design.ThrustParticleSprite;
                    thruster.particleLayer = shipObjects[index];
                    break;
                }
            }
        }

        public void OpenLoginPanel()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            loginPanel.SetActive(true);
            loginEmailTextField.GetComponent<InputField>().text = string.Empty;
            loginPasswordTextField.GetComponent<InputField>().text = string.Empty;
            loginEmailErrorText.text = string.Empty;
            loginPasswordErrorText.text = string.Empty;
        }

        /// <summary>
        /// Both checks run so both errors can show at once; a password under 5 characters is
        /// rejected before any server call.
        /// </summary>
        public void ConfirmLogin()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            bool valid = true;

            if (!TestEmail.IsEmail(loginEmailTextField.GetComponent<InputField>().text))
            {
                valid = false;
                loginEmailErrorText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Invalid e-mail address.") + " " +
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please try again.");
            }

            if (loginPasswordTextField.GetComponent<InputField>().text.Length < 5)
            {
                valid = false;
                loginPasswordErrorText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Invalid password.") + " " +
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please try again.");
            }

            if (valid)
            {
                loginEmailErrorText.text = string.Empty;
                loginPasswordErrorText.text = string.Empty;

                // Interaction stays off until AccountLogin answers and turns it back on.
                loginPanel.GetComponent<CanvasGroup>().interactable = false;

                SimpleManager.DownloadDelegate stateDelegate = AccountLogin;

                SingletonManager<UserManager>.Instance.LoginExistingAccount(loginEmailTextField.GetComponent<InputField>().text,
                    loginPasswordTextField.GetComponent<InputField>().text, stateDelegate);
            }
        }

        /// <summary>
        /// On success input is shut off, stored version numbers and temp files are cleared, and
        /// LoadingScene is loaded; on failure only an error line is shown.
        /// </summary>
        public void AccountLogin(string url, string message, bool success, System.Action failAction = null)
        {
            loginPanel.GetComponent<CanvasGroup>().interactable = true;

            if (success)
            {
                eventSystem.SetActive(false);
                CloseLoginPanel();
                Singleton<SharedManager>.Instance.ClearPlayerPrefVersionNumbers();
                Singleton<SharedManager>.Instance.DeleteTempFiles();
                GoToScene("LoadingScene");
            }
            else
            {
                loginEmailErrorText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Login Failed.") + " " +
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please try again.");
            }
        }

        public void CloseLoginPanel()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            loginPanel.SetActive(false);
        }

        /// <summary>
        /// The blocker stops clicks behind the dialog until OptionsDialogButtonClicked hides it
        /// again.
        /// </summary>
        public void ShowOptionsPanel(string title, string message, System.Action<bool> yesAction = null,
            string yesString = null, string noString = null, string spriteKey = null, float countdownTime = 0)
        {
            notificationsBlocker.SetActive(true);
            optionsPanel.GetComponent<OptionPanelControoler>().UpdateMessage(title, message, yesString, noString, spriteKey,
                countdownTime, yesAction);
        }

        public void OptionsDialogButtonClicked(bool yes)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            notificationsBlocker.SetActive(false);
        }
    }
}
