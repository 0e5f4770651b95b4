/*
 * Shows a newly obtained crew member in a scene of its own. Start needs the static
 * purchasedCharacter to be set and otherwise loads MainScene at once. Awake skins the stat bars
 * and panels through SharedManager and localizes the stat titles. Once CheckSceneActive sees this
 * scene become active, it enables the event system and calls DisplayCrew, which builds the crew
 * hidden and fades the panel and light in. DisplayPurchasedCrew then plays a teleport effect,
 * waits for it to go away, fills in the name, stat texts and bar fills, and shows the done button.
 * ReturnToMainScene leaves through the guarded GoToScene, which starts an additive async load and
 * fades the panels out.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
    public class CrewDisplaySceneController : TempSingleton<CrewDisplaySceneController>
    {
        public GameObject eventSystem;
        public GameObject crewPurchasePanel;

        public GameObject crewPurchaseBackground;
        public GameObject crewPurchaseLight;
        public GameObject crewPurchaseLightSpot;
        public GameObject crewPurchaseInfoPanel;
        public GameObject crewPurchaseContainer;

        public GameObject crewPurchaseInfoStatsAttackBar;
        public GameObject crewPurchaseInfoStatsAttackBarFrame;
        public Text crewPurchaseInfoStatsAttackText;

        public GameObject crewPurchaseInfoStatsRepairBar;
        public GameObject crewPurchaseInfoStatsRepairBarFrame;
        public Text crewPurchaseInfoStatsRepairText;

        public GameObject crewPurchaseInfoStatsEngineBar;
        public GameObject crewPurchaseInfoStatsEngineBarFrame;
        public Text crewPurchaseInfoStatsEngineText;

        public GameObject crewPurchaseInfoStatsPilotBar;
        public GameObject crewPurchaseInfoStatsPilotBarFrame;
        public Text crewPurchaseInfoStatsPilotText;

        public GameObject crewPurchaseInfoStatsWeaponBar;
        public GameObject crewPurchaseInfoStatsWeaponBarFrame;
        public Text crewPurchaseInfoStatsWeaponText;

        public GameObject crewPurchaseInfoStatsShieldBar;
        public GameObject crewPurchaseInfoStatsShieldBarFrame;
        public Text crewPurchaseInfoStatsShieldText;

        public GameObject crewPurchaseInfoStatsScienceBar;
        public GameObject crewPurchaseInfoStatsScienceBarFrame;
        public Text crewPurchaseInfoStatsScienceText;

        public GameObject crewPurchaseDoneButton;

        public Text crewNameText;

        /// <summary>
        /// Static, so a value assigned before this scene loads is still there when Start checks it;
        /// null means there is nothing to display.
        /// </summary>
        public static Character purchasedCharacter;

        /// <summary>
        /// Awake uses each label's current text as the localization key and overwrites it with the
        /// result.
        /// </summary>
        public Text[] statTitleTexts;

        /// <summary>
        /// Set once by GoToScene so repeated presses start only one transition; it is never cleared
        /// because the scene is being left.
        /// </summary>
        bool changingScenes = false;

        void Awake()
        {
            // Frames get the background sprite of a status bar; the bars below get the fill sprite
            // whose fillAmount DisplayPurchasedCrew sets.
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsAttackBarFrame, "statusBarBG", false, Image.Type.Filled);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsRepairBarFrame, "statusBarBG", false, Image.Type.Filled);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsPilotBarFrame, "statusBarBG", false, Image.Type.Filled);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsShieldBarFrame, "statusBarBG", false, Image.Type.Filled);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsEngineBarFrame, "statusBarBG", false, Image.Type.Filled);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsScienceBarFrame, "statusBarBG", false, Image.Type.Filled);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsWeaponBarFrame, "statusBarBG", false, Image.Type.Filled);

            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsAttackBar, "statusBarShield", false, Image.Type.Filled, true);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsRepairBar, "statusBarShield", false, Image.Type.Filled, true);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsPilotBar, "statusBarShield", false, Image.Type.Filled, true);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsShieldBar, "statusBarShield", false, Image.Type.Filled, true);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsEngineBar, "statusBarShield", false, Image.Type.Filled, true);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsScienceBar, "statusBarShield", false, Image.Type.Filled, true);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoStatsWeaponBar, "statusBarShield", false, Image.Type.Filled, true);

            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseInfoPanel, "characterDrawingInfoBox", true);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseLight, "characterdDrawingIntroLight", true);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseBackground, "characterdDrawingIntroBG", true);
            Singleton<SharedManager>.Instance.SetSpriteKey(crewPurchaseLightSpot, "characterdDrawingIntroLightSpot", true);

            //Localization
            for (int i = 0; i < statTitleTexts.Length; ++i)
            {
                statTitleTexts[i].text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statTitleTexts[i].text);
            }
        }

        void Start()
        {
            // With no character handed over there is nothing to animate, so a plain non-additive
            // load of MainScene replaces this scene.
            if (purchasedCharacter == null)
            {
                SceneManager.LoadScene("MainScene");
                return;
            }

            StartCoroutine(CheckSceneActive());
        }

        public IEnumerator CheckSceneActive()
        {
            // The scene can be loaded additively and still not be the active one, as
            // GoToSceneCoroutine does. Polling once per frame keeps the event system off and the
            // animation from starting until this scene takes over.
            while (SceneManager.GetActiveScene().name != "CrewDisplayScene")
            {
                yield return null;
            }

            eventSystem.SetActive(true);

            DisplayCrew();
        }

        public void DisplayCrew()
        {
            // Clearing the container first means a repeated DisplayCrew call leaves a single crew
            // object, not a stack of them.
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(crewPurchaseContainer.transform);
            crewPurchaseInfoPanel.SetActive(false);

            GameObject lockedCrewObject = SingletonManager<CharacterManager>.Instance.CreateCrewPrefab(crewPurchaseContainer, purchasedCharacter);
            // The prefab is parented to the container, so resetting scale and local position
            // centres it at natural size.
            lockedCrewObject.transform.localScale = Vector3.one;
            lockedCrewObject.transform.localPosition = Vector3.zero;
            // Alpha 0 over 0 seconds hides the crew at once; DisplayPurchasedCrew activates it
            // later and sets its alpha to 1 after the teleport.
            Singleton<SharedManager>.Instance.FadePanel(lockedCrewObject, 0.0f, 0.0f, false);
            Singleton<SharedManager>.Instance.FadeImage(crewPurchaseLight, 0.0f, 0.0f, false, 0.0f, true);

            // The panel fades in over 0.5 s, and the light, cleared instantly just above, fades in
            // with it.
            Singleton<SharedManager>.Instance.FadePanel(crewPurchasePanel, 1, 0.5f, true);
            Singleton<SharedManager>.Instance.FadeImage(crewPurchaseLight, 1, 0.5f, true, 0.5f, true);

            // The 0.5 s delay matches the panel fade, so the crew arrives once the panel is
            // visible.
            StartCoroutine(DisplayPurchasedCrew(purchasedCharacter, lockedCrewObject, 0.5f));
        }

        public IEnumerator DisplayPurchasedCrew(Character character, GameObject crew, float delay)
        {
            // The animation is looked up before the delay so that only creating the effect happens
            // after it.
            Animation teleportAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("TeleportAnimationArrived");

            yield return new WaitForSeconds(delay);

            crew.SetActive(true);
            GameObject teleportEffect = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(teleportAnimation, "CharacterTeleportAnimation",
                crew.transform.position, crew.transform);
            teleportEffect.GetComponent<RectTransform>().sizeDelta = new Vector2(crew.GetComponent<RectTransform>().sizeDelta.x + 5,
                crew.GetComponent<RectTransform>().sizeDelta.y + 5);
            // With anchors stretched over the crew, which is its parent, and offsets of −5 and +5,
            // the effect reaches 5 units past the crew on each side; a 100×100 crew gets a 110×110
            // effect.
            teleportEffect.GetComponent<RectTransform>().anchorMin = new Vector2(0f, 0f);
            teleportEffect.GetComponent<RectTransform>().anchorMax = new Vector2(1f, 1f);
            teleportEffect.GetComponent<RectTransform>().offsetMin = new Vector2(-5f, -5f);
            teleportEffect.GetComponent<RectTransform>().offsetMax = new Vector2(5f, 5f);
            SingletonManager<SoundManager>.Instance.PlaySound("newCharacter.wav");

            // Unity's destroyed-object equality makes this true once the effect has destroyed
            // itself, so the stats wait for the teleport to finish.
            yield return new WaitUntil(() => teleportEffect == null);
            // Brings the crew to full alpha instantly now that the effect is gone.
            Singleton<SharedManager>.Instance.FadePanel(crew, 1.0f, 0.0f, false);

            crewNameText.text = character.CharacterName;

            // Current value over its final value, one decimal each; a current attack of 3.2 and a
            // final attack of 12 read "3.2/12.0".
            crewPurchaseInfoStatsAttackText.text = string.Format("{0:0.0}/{1:0.0}",
                character.currentStats.ATK, character.CharacterDesign.FinalAttack);

            crewPurchaseInfoStatsRepairText.text = string.Format("{0:0.0}/{1:0.0}",
                character.currentStats.RPR, character.CharacterDesign.FinalRepair);

            crewPurchaseInfoStatsPilotText.text = string.Format("{0:0.0}/{1:0.0}",
                character.currentStats.PLT, character.CharacterDesign.FinalPilot);

            crewPurchaseInfoStatsShieldText.text = string.Format("{0:0.0}/{1:0.0}",
                character.currentStats.SHL, character.CharacterDesign.FinalShield);

            crewPurchaseInfoStatsEngineText.text = string.Format("{0:0.0}/{1:0.0}",
                character.currentStats.ENG, character.CharacterDesign.FinalEngine);

            crewPurchaseInfoStatsWeaponText.text = string.Format("{0:0.0}/{1:0.0}",
                character.currentStats.WPN, character.CharacterDesign.FinalWeapon);

            // Each bar fills by the share of the final value already reached; 3.0 of 12.0 gives
            // 0.25. Unity clamps fillAmount to the range 0 to 1.
            crewPurchaseInfoStatsAttackBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ATK / character.CharacterDesign.FinalAttack);
            crewPurchaseInfoStatsRepairBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.RPR / character.CharacterDesign.FinalRepair);
            crewPurchaseInfoStatsPilotBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.PLT / character.CharacterDesign.FinalPilot);
            crewPurchaseInfoStatsShieldBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.SHL / character.CharacterDesign.FinalShield);
            crewPurchaseInfoStatsEngineBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ENG / character.CharacterDesign.FinalEngine);
            crewPurchaseInfoStatsWeaponBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.WPN / character.CharacterDesign.FinalWeapon);

            // The crew's own status frame is hidden because the info panel shows the stats.
            crew.GetComponent<CharacterEntity>().barFrame.SetActive(false);
            crew.GetComponent<CharacterEntity>().FadeBlackToWhite(1f, 1f);

            // The info panel fades in over 1 s, and only then is the done button activated, so
            // leaving is offered after everything is shown.
            Singleton<SharedManager>.Instance.FadePanel(crewPurchaseInfoPanel, 1, 1f, true);

            crewPurchaseDoneButton.SetActive(true);
        }

        public void ReturnToMainScene()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            // Static flag on MainSceneController, set before the transition starts.
            MainSceneController.noWarpAnimation = true;
            GoToScene("MainScene");
        }

        public void GoToScene(string scene)
        {
            // Double presses or calls are ignored once a transition is under way.
            if (!changingScenes)
            {
                changingScenes = true;
                StartCoroutine(GoToSceneCoroutine(scene));
            }
        }

        public IEnumerator GoToSceneCoroutine(string scene)
        {
            // Raised before loading begins and not cleared here.
            Configuration.sceneTransitioning = true;
            EasyTTSUtil.StopSpeech();

            // The additive load begins before the fade, so it runs during the fade; the operation
            // is passed to ChangeScene to complete the switch.
            AsyncOperation operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);

            Singleton<SharedManager>.Instance.FadePanel(crewPurchasePanel, 0, 0.5f, false, 0f, false);
            Singleton<SharedManager>.Instance.FadePanel(crewPurchaseInfoPanel, 0, 0.5f, false, 0f, false);

            // One second covers the 0.5 s panel fades before control goes to ChangeScene.
            yield return new WaitForSeconds(1f);

            Singleton<SharedManager>.Instance.ChangeScene(scene, operation);
        }
    }
}
