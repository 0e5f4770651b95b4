/*
 * Drives a mission's story. Once the scene is active, it asks MissionManager to create the
 * mission. It then shows the current event's child events as StorySelection buttons and sends the
 * chosen one back, repeating until an event has no children and the battle starts. missionBattle
 * and currentEvent carry the state between these server callbacks, and failures only show the
 * popup. Leaving goes through GoToScene, which starts at most one scene change per controller.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// The story scene of a mission: creates the mission on the server, offers the story's choices
    /// (the child events of the current event) as StorySelection buttons, sends the chosen one,
    /// and when the story reaches an event without choices starts the mission's battle (an adventure where
    /// the battle has no defending ship).
    /// </summary>
    public class StorySceneController : TempSingleton<StorySceneController>
    {
        /// <summary>
        /// Static so it can be set before the scene loads; Start treats null as no mission to play
        /// and goes back to MainScene.
        /// </summary>
        public static MissionDesign currentMission;

        public GameObject eventSystem;
        public GameObject canvas;
        public GameObject background;
        public Text titleText;
        public GameObject storySelectionList;
        public GameObject storySelectionPrefab;

        public GameObject popupPanel;
        public Text popupTitleText;
        public Text popupMessageText;

        private Battle missionBattle;
        private MissionEvent currentEvent;
        private bool changingScenes = false;

        void Start()
        {
            if (currentMission == null)
            {
                SceneManager.LoadScene("MainScene");
                return;
            }

            StartCoroutine(CheckSceneActive());
        }

        public IEnumerator CheckSceneActive()
        {
            // Waits, polling once a frame, until StoryScene is the active scene before touching
            // the UI or the server.
            while (SceneManager.GetActiveScene().name != "StoryScene")
            {
                yield return null;
            }

            eventSystem.SetActive(true);

            titleText.text = currentMission.MissionTitle;
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(background.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteById(currentMission.BackgroundSpriteId));

            MissionManager.MissionCreationDelegate del = MissionCreated;
            SingletonManager<MissionManager>.Instance.CreateMission(del, currentMission.MissionDesignId);
        }

        public void MissionCreated(Battle battle, MissionEvent missionEvent, string url, string message, bool success)
        {
            // Any failure, or an answer lacking the battle or the first event, stops the story at
            // the popup with the server's message; nothing is retried.
            if (!success || battle == null || missionEvent == null)
            {
                ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), message);
                return;
            }

            missionBattle = battle;
            currentEvent = missionEvent;
            ShowStoryEvents();
        }

        public void ShowStoryEvents()
        {
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(storySelectionList.transform);

            // An event with no child events ends the story: the path leads into the battle instead
            // of new buttons.
            List<MissionEvent> choices = SingletonManager<MissionManager>.Instance.GetChildMissionEvents(currentEvent.MissionEventId);
            if (choices.Count == 0)
            {
                StartMissionBattle();
                return;
            }

            foreach (MissionEvent choice in choices)
            {
                GameObject selectionObject = Instantiate(storySelectionPrefab, storySelectionList.transform);
                selectionObject.transform.localScale = Vector3.one;
                selectionObject.transform.localPosition = Vector3.zero;
                StorySelection selection = selectionObject.GetComponent<StorySelection>();
                selection.missionEvent = choice;
                selection.buttonText.text = choice.MissionEventName;
            }
        }

        /// <summary>
        /// The chosen event becomes currentEvent before the server answers, and the old buttons are
        /// cleared at once so the old choices are gone while the request is out.
        /// </summary>
        public void SelectStoryEvent(MissionEvent missionEvent)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(storySelectionList.transform);

            currentEvent = missionEvent;
            MissionManager.MissionCreationDelegate del = MissionEventSelected;
            SingletonManager<MissionManager>.Instance.SelectMissionEvent(del, missionBattle.BattleId, missionEvent.MissionEventId);
        }

        public void MissionEventSelected(Battle battle, MissionEvent missionEvent, string url, string message, bool success)
        {
            // Unlike MissionCreated, only the battle is checked and the returned event is not
            // used, so the next choices are the children of the event the player picked.
            if (!success || battle == null)
            {
                ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), message);
                return;
            }

            missionBattle = battle;
            ShowStoryEvents();
        }

        public void StartMissionBattle()
        {
            SingletonManager<BattleManager>.Instance.currentBattle = missionBattle;
            SingletonManager<BattleManager>.Instance.missionEvent = currentEvent;
            // A DefendingShipId of 0 sends the battle and event to the adventure scene; otherwise
            // BattleManager's currentBattle and missionEvent, set just above, feed the battle
            // scene.
            if (missionBattle.DefendingShipId == 0)
            {
                // No ship to fight: the event is an adventure, fought by the crew on the ground.
                AdventureSceneController.missionBattle = missionBattle;
                AdventureSceneController.missionEvent = currentEvent;
                GoToScene("AdventureScene");
                return;
            }
            GoToScene("BattleScene");
        }

        public void PurchaseCompleted(Product product)
        {
            // A subscription yields 0 starbux from the helper, so the deposit adds nothing and its
            // message, which has no {0}, ignores the amount; a store id ending in 500 deposits
            // 500.
            int starbuxAmount = SingletonManager<PaymentHelper>.Instance.GetStarbuxAmountForStoreProduct(product);
            SingletonManager<PaymentHelper>.Instance.MakeADeposit(CurrencyType.Starbux, starbuxAmount);
            ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Purchase Successful"),
                string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText(product.definition.type == ProductType.Subscription ? "You have successfully subscribed to Monthly Membership!"
                    : "{0} Starbux have been added to your account"), starbuxAmount));
        }

        public void ShowPopupPanel(string title, string message)
        {
            popupTitleText.text = title;
            popupMessageText.text = message;
            popupPanel.SetActive(true);
        }

        public void HidePopupPanel()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            popupPanel.SetActive(false);
        }

        public void ReturnToMainScene()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            MainSceneController.noWarpAnimation = true;
            GoToScene("MainScene");
        }

        public void GoToScene(string scene)
        {
            // changingScenes is set once and not cleared here, so after the first call any later
            // GoToScene on this controller is ignored.
            if (!changingScenes)
            {
                changingScenes = true;
                StartCoroutine(GoToSceneCoroutine(scene));
            }
        }

        public IEnumerator GoToSceneCoroutine(string scene)
        {
            Configuration.sceneTransitioning = true;

            // The new scene loads additively while the canvas fades out over half a second; after
            // a full second SharedManager.ChangeScene is handed the load operation to finish the
            // switch.
            AsyncOperation operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
            Singleton<SharedManager>.Instance.FadePanel(canvas, 0.0f, 0.5f);
            yield return new WaitForSeconds(1.0f);

            Singleton<SharedManager>.Instance.ChangeScene(scene, operation);
        }
    }
}
