/*
 * Runs the reward collection scene for a challenge: it fetches the challenge's rewards, downloads
 * any stale asset files, then animates boxes the player opens one at a time or all at once. Start
 * waits until this scene is active, tints the boxes and asks ChallengeManager for rewards. The
 * callback stores them in challengeRewards and calls DownloadAssets, which queues outdated files
 * for DownloadAssetFiles. Download progress fills fileProgressDictionary, which AnimateLoadingText
 * polls before calling ShowRewardsPanel. From there, iTween completion messages chain the box
 * animations, and every error goes through ShowPopupPanel, whose close action returns to
 * MainScene.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using SmartLocalization;
using UnityEngine.SceneManagement;

namespace PixelStarships
{
    public class RewardCollectionSceneController : TempSingleton<RewardCollectionSceneController>
    {
        /// <summary>
        /// Static, so it must be assigned before this scene starts; when it is null,
        /// CheckSceneActive shows an error popup instead of requesting rewards.
        /// </summary>
        public static ChallengeDesign currentChallenge;
        public GameObject eventSystem;
        public GameObject rewardsPanel;
        public GameObject background;
        /// <summary>
        /// Box i displays challengeRewards[i]; boxes past the reward count are hidden in
        /// ShowRewardsPanel and ignored by EnableCollection.
        /// </summary>
        public RewardItemBox[] rewardBoxes;
        public Button collectButton;
        public PopupPanel popupPanel;
        public GameObject returnButton;
        public GameObject loadingPanel;
        public Text loadingText;

        /// <summary>
        /// Assigned only in RewardsDownloaded; ShowRewardsPanel and EnableCollection read it, so
        /// they must not run before a successful reward fetch.
        /// </summary>
        private List<ItemGroup> challengeRewards;
        /// <summary>
        /// Maps a filename to that file's latest reported progress, with 100 taken as finished by
        /// AnimateLoadingText; it is replaced with an empty map at the start of each download
        /// batch.
        /// </summary>
        private Dictionary<string, int> fileProgressDictionary = new Dictionary<string, int>();
        /// <summary>
        /// Number of files in the current batch; AnimateLoadingText ends once the summed progress
        /// reaches 100 per file.
        /// </summary>
        private int requiredDownload;

        void Awake()
        {
            // Building the background in Awake makes it visible while Start's coroutine is still
            // waiting for the scene to become active.
            CreateBackground();
        }

        // Use this for initialization
        void Start()
        {
            StartCoroutine(CheckSceneActive());
        }

        public void CreateBackground()
        {
            Sprite backgroundSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(SingletonManager<SceneViewManager>.Instance.currentBackground.BackgroundSpriteId);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.background.GetComponent<Image>(), backgroundSprite, false);
            // Instantiate gives this image its own copy of the loaded material, so changes to it
            // do not touch the shared Resources asset.
            this.background.GetComponent<Image>().material = Instantiate(Resources.Load("BackgroundScroller")) as Material;
            this.background.SetActive(true);
        }

        public IEnumerator CheckSceneActive()
        {
            // Polls once per frame until the active scene is this one; everything below runs only
            // after that.
            while (SceneManager.GetActiveScene().name != "RewardCollectionScene")
            {
                yield return null;
            }

            if (currentChallenge != null)
            {
                Sprite boxBlack = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AI_Battle_RewardBox_black");
                Sprite boxWhite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AI_Battle_RewardBox_white");
                Sprite boxBlackBorder = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AI_Battle_RewardBox_black_Border");
                Sprite boxWhiteBorder = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AI_Battle_RewardBox_white_Border");
                for (int i = 0; i < this.rewardBoxes.Length; i++)
                {
                    // Only the first box can be white, and only when wins strictly exceed
                    // ChallengeScoringArgument: 5 wins against 4 gives white, 4 against 4 gives
                    // black. Every other box is black.
                    if (i == 0 && SingletonManager<UserManager>.Instance.user.ChallengeWins > currentChallenge.ChallengeScoringArgument)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].realBox, boxWhite);
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].button.gameObject, boxWhite);
                        for (int j = 0; j < this.rewardBoxes[i].layers.Length; j++)
                        {
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].layers[j], boxWhiteBorder);
                        }
                    }
                    else
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].realBox, boxBlack);
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].button.gameObject, boxBlack);
                        for (int k = 0; k < this.rewardBoxes[i].layers.Length; k++)
                        {
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].layers[k], boxBlackBorder);
                        }
                    }
                }

                // The server reply comes back through this callback; a null error means success
                // and rewards holds the item groups.
                Action<ServerMessage, List<ItemGroup>> rewardCallBack = (error, rewards) =>
                {
                    this.RewardsDownloaded(error, rewards);
                };
                // Requests the rewards by challenge id; the rest of the flow continues in
                // RewardsDownloaded.
                SingletonManager<ChallengeManager>.Instance.CollectChallengeReward(currentChallenge.ChallengeDesignId, rewardCallBack);
            }
            else
            {
                // The close action of the popup loads MainScene, so dismissing it leaves this
                // scene.
                ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Error"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No challenge event assigned!"), true, () =>
                {
                    //Load Main Scene
                    GoToScene("MainScene");
                });
            }

        }

        public void RewardsDownloaded(ServerMessage error, List<ItemGroup> rewards)
        {
            if (error == null)
            {
                // UI input is enabled only on a successful fetch.
                this.eventSystem.SetActive(true);
                this.challengeRewards = rewards;
                this.DownloadAssets();
            }
            else
            {
                // The server's own error message is shown; closing the popup returns to MainScene.
                ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, () =>
                {
                    //Load Main Scene
                    GoToScene("MainScene");
                });
            }
        }

        public void DownloadAssets()
        {
            // spriteIdStack collects sprite ids, spriteStack collects the image file ids behind
            // them, and requiredStack collects the File records to download.
            Stack spriteIdStack = new Stack();
            Stack spriteStack = new Stack();
            Stack requiredStack = new Stack();
            foreach (ItemGroup rewards in challengeRewards.ToArray())
            {
                // Only Equipment rewards add sprites; a border sprite id of 0 means no border and
                // is skipped.
                if (rewards.itemType == ItemType.Equipment)
                {
                    if (rewards.ItemDesign.BorderSpriteId != 0)
                    {
                        spriteIdStack.Push(rewards.ItemDesign.BorderSpriteId);
                    }
                    spriteIdStack.Push(rewards.ItemDesign.ImageSpriteId);
                    spriteIdStack.Push(rewards.ItemDesign.LogoSpriteId);
                }
            }
            // Turns each sprite id into the id of the asset file that holds its image.
            foreach (int spriteId in spriteIdStack.ToArray())
            {
                spriteStack.Push(SingletonManager<SpriteManager>.Instance.GetSpriteById(spriteId).ImageFileId);
            }

            foreach (File assetFile in SingletonManager<FileManager>.Instance.fileList.ToArray())
            {
                // Local copy path: DeviceStoragePath/AssetFiles/AwsFilename.
                string path = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/" + "AssetFiles" + "/" + assetFile.AwsFilename;
                DateTime dateModified = SingletonManager<AssetFileManager>.Instance.GetLastModifiedDateOfFile(path);
                // A file counts as needed when it is missing locally or its last-modified date is
                // older than the server's DateUpdated.
                if (!System.IO.File.Exists(path) || dateModified < assetFile.DateUpdated)
                {
                    // Stale BattleScene files are always queued, whether or not any reward uses
                    // them.
                    if (assetFile.FileDownloadCategory == FileDownloadCategory.BattleScene)
                    {
                        requiredStack.Push(assetFile);
                    }
                    else if (spriteStack != null)
                    {
                        // Linear scan over the reward file ids; break keeps a file from being
                        // pushed twice when several sprites share it.
                        foreach (int fileId in spriteStack.ToArray())
                        {
                            if (assetFile.Id == fileId)
                            {
                                requiredStack.Push(assetFile);
                                break;
                            }
                        }
                    }
                };
            }
            // ShowRewardsPanel is the finish step, called either after the downloads or at once
            // when none are needed.
            SimpleManager.GenericDelegate finishDel = new SimpleManager.GenericDelegate(ShowRewardsPanel);
            DownloadAssetFiles(requiredStack, finishDel);
        }

        public void DownloadAssetFiles(Stack requiredStack, SimpleManager.GenericDelegate finishDel)
        {
            this.fileProgressDictionary = new Dictionary<string, int>();
            this.loadingText.text = "0%";

            // Captured before the download call, because AnimateLoadingText divides by this count.
            this.requiredDownload = requiredStack.Count;

            if (requiredDownload > 0)
            {
                this.loadingPanel.SetActive(true);
                // The polling coroutine starts before the downloads are requested, so progress
                // that arrives early is still counted.
                StartCoroutine(this.AnimateLoadingText(finishDel));

                AssetFileManager.DownloadAssetsDelegate progDel = new AssetFileManager.DownloadAssetsDelegate(this.AssetFilesDownloaded);
                // AssetFilesDownloaded receives each progress report and failure for this batch.
                SingletonManager<AssetFileManager>.Instance.downloadAssets(requiredStack, progDel, 10);
            }
            else
            {
                // With nothing to download, the loading panel never appears and the rewards show
                // straight away.
                finishDel();
            }
        }

        /// <summary>
        /// Progress callback for each file. On failure it shows a popup whose close runs
        /// failAction, or loads MainScene when none is given, and records no progress.
        /// </summary>
        public void AssetFilesDownloaded(string filename, int fileProgress, string message, bool success, System.Action failAction = null)
        {
            if (!success)
            {
                ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), message, true, () =>
                {
                    if (failAction != null)
                    {
                        failAction();
                    }
                    else
                    {
                        //Load Main Scene
                        GoToScene("MainScene");
                    }
                });
                return;
            }

            // The latest value overwrites the earlier one, so repeated reports for the same file
            // are not added twice.
            if (this.fileProgressDictionary.ContainsKey(filename))
            {
                this.fileProgressDictionary[filename] = fileProgress;
            }
            else
            {
                this.fileProgressDictionary.Add(filename, fileProgress);
            }
        }

        public IEnumerator AnimateLoadingText(SimpleManager.GenericDelegate del)
        {
            this.loadingPanel.SetActive(true);



            int progress = 0;
            // Example with 3 files: a sum of 250 gives 250/100 = 2, which is less than 3, so the
            // loop continues; a sum of 300 gives 3 and the loop exits. Until every file reaches
            // 100, it keeps polling.
            while (progress / 100 < this.requiredDownload)
            {
                progress = 0;

                foreach (KeyValuePair<string, int> progressRecord in this.fileProgressDictionary)
                {
                    progress += progressRecord.Value;
                }

                // Shows the average percent across files: a sum of 250 over 3 files displays "83%"
                // after integer division.
                this.loadingText.text = (progress / (this.requiredDownload)).ToString() + "%";
                // Re-sums on every fixed update rather than every frame.
                yield return new WaitForFixedUpdate();

            }

            // Forces "100%" and waits one frame, then hides the panel and runs the finish
            // delegate.
            this.loadingText.text = "100%";
            yield return null;

            this.loadingPanel.SetActive(false);

            if (del != null)
                del();
        }

        public void ShowRewardsPanel()
        {
            // Fades the rewards panel in before the boxes start their scale animation.
            Singleton<SharedManager>.Instance.FadePanel(this.rewardsPanel, 1.0f, 0.5f, true);

            for (int i = 0; i < rewardBoxes.Length; i++)
            {
                if (i < this.challengeRewards.Count)
                {
                    // Equipment shows its item image, while Mineral, Gas and None use fixed icons;
                    // any other type keeps whatever sprite the box already has.
                    switch (this.challengeRewards[i].itemType)
                    {
                        case ItemType.Equipment:
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].gameObject, this.challengeRewards[i].ItemDesign.ImageSprite);
                            break;
                        case ItemType.Mineral:
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].gameObject, SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconMineral"));
                            break;
                        case ItemType.Gas:
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].gameObject, SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconFuel"));
                            break;
                        case ItemType.None:
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.rewardBoxes[i].gameObject, SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconCash"));
                            break;
                    }


                    this.rewardBoxes[i].quantityText.text = this.challengeRewards[i].quantity.ToString();

                    this.rewardBoxes[i].gameObject.SetActive(true);
                    // Set before StartCoroutine because the coroutine reads itemReward to pick its
                    // color before its first yield.
                    this.rewardBoxes[i].itemReward = challengeRewards[i];
                    StartCoroutine(this.RewardBoxesCreateAnimation(this.rewardBoxes[i]));
                    // Grows the box to 3x over 1.5s. iTween then sends
                    // "RewardBoxCreateAnimationComplete" by name to this object with the box
                    // index, so renaming that method breaks the chain.
                    iTween.ScaleTo(this.rewardBoxes[i].gameObject, iTween.Hash("scale", new Vector3(3f, 3f, 1f), "time", 1.5f, "easetype", "easeInExpo",
                        "oncomplete", "RewardBoxCreateAnimationComplete", "oncompleteparams", i, "oncompletetarget", this.gameObject));
                }
                else
                {
                    this.rewardBoxes[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Runs once per shown box: it fades the real box in and fades layers[0] out, which is the
        /// condition that ends the flashing loop in RewardBoxesCreateAnimation.
        /// </summary>
        public void RewardBoxCreateAnimationComplete(int index)
        {
            Singleton<SharedManager>.Instance.FadeImage(this.rewardBoxes[index].realBox, 1.0f, 0.5f, true);
            Singleton<SharedManager>.Instance.FadePanel(this.rewardBoxes[index].layers[0], 0.0f, 0.5f, false);

            // Shakes for 1s; the 1s delay on the next tween lets the box shrink back to normal
            // size only after the shake ends.
            iTween.ShakeRotation(this.rewardBoxes[index].gameObject, iTween.Hash("z", 60f, "time", 1f));
            // Each box's completion calls EnableCollection, so it runs once for every shown box.
            iTween.ScaleTo(this.rewardBoxes[index].gameObject, iTween.Hash("scale", Vector3.one, "time", 0.2f, "delay", 1f, "oncomplete", "EnableCollection", "oncompletetarget", this.gameObject));
        }

        /// <summary>
        /// Makes the collect button and every box with a reward clickable, and schedules a punch
        /// animation for each of those boxes.
        /// </summary>
        public void EnableCollection()
        {
            this.collectButton.interactable = true;
            for (int i = 0; i < this.rewardBoxes.Length; i++)
            {
                if (i < this.challengeRewards.Count)
                {
                    this.rewardBoxes[i].button.interactable = true;
                    // A random delay of 1 to 3 seconds keeps the boxes from pulsing in step.
                    StartCoroutine(this.RunBoxPunchAnimation(i, UnityEngine.Random.Range(1f, 3f)));
                }
            }
        }

        public IEnumerator RunBoxPunchAnimation(int index, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Unity's null check also catches a box that was destroyed during the delay.
            if (this.rewardBoxes[index] != null)
            {
                this.rewardBoxes[index].GetComponent<PunchAnimator>().StartAnimation(0.5f);
            }
        }



        public IEnumerator RewardBoxesCreateAnimation(RewardItemBox thisRewardBox)
        {
            // Gray is kept for Craft, Missile and boxes with no reward.
            Color rarityColor = Color.gray;
            if (thisRewardBox.itemReward != null)
            {
                switch (thisRewardBox.itemReward.itemType)
                {
                    case ItemType.Equipment:
                        rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(thisRewardBox.itemReward.ItemDesign.Rarity);
                        break;
                    // Raw quantity thresholds: 700 gives Hero (more than 600, not more than 1000),
                    // and exactly 70 gives Common because each test is strictly greater.
                    case ItemType.None:
                        //display color based on resource amount (to reward low activity player, also easier to craft)
                        if (thisRewardBox.itemReward.quantity > 1000)
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Legendary);
                        }
                        else if (thisRewardBox.itemReward.quantity > 600)
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Hero);
                        }
                        else if (thisRewardBox.itemReward.quantity > 250)
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Epic);
                        }
                        else if (thisRewardBox.itemReward.quantity > 150)
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Unique);
                        }
                        else if (thisRewardBox.itemReward.quantity > 70)
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Elite);
                        }
                        else
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Common);
                        }
                        break;
                    case ItemType.Craft:
                    case ItemType.Missile:
                        break;
                    // Other types use the same ladder, but each threshold is first passed through
                    // ConvertStarbuxCostToResourceCost.
                    default:
                        if (thisRewardBox.itemReward.quantity > Singleton<SharedManager>.Instance.ConvertStarbuxCostToResourceCost(1000))
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Legendary);
                        }
                        else if (thisRewardBox.itemReward.quantity > Singleton<SharedManager>.Instance.ConvertStarbuxCostToResourceCost(600))
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Hero);
                        }
                        else if (thisRewardBox.itemReward.quantity > Singleton<SharedManager>.Instance.ConvertStarbuxCostToResourceCost(250))
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Epic);
                        }
                        else if (thisRewardBox.itemReward.quantity > Singleton<SharedManager>.Instance.ConvertStarbuxCostToResourceCost(150))
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Unique);
                        }
                        else if (thisRewardBox.itemReward.quantity > Singleton<SharedManager>.Instance.ConvertStarbuxCostToResourceCost(70))
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Elite);
                        }
                        else
                        {
                            rarityColor = Singleton<SharedManager>.Instance.GetColorByRarity(Rarity.Common);
                        }
                        break;
                }
            }

            int iteration = 0;
            // Even and odd layers swap between white and the rarity color every 0.08s. On
            // iteration 0, even layers are white and odd layers are colored; on iteration 1 this
            // flips. The loop runs while layers[0] stays active.
            while (thisRewardBox.layers[0].activeSelf == true)
            {
                for (int j = 0; j < thisRewardBox.layers.Length; j++)
                {
                    if (j % 2 == 1)
                    {
                        thisRewardBox.layers[j].GetComponent<Image>().color = (iteration % 2 == 1) ? Color.white : rarityColor;
                    }
                    else
                    {
                        thisRewardBox.layers[j].GetComponent<Image>().color = (iteration % 2 == 0) ? Color.white : rarityColor;
                    }
                }
                iteration++;
                yield return new WaitForSeconds(0.08f);
            }
        }

        /// <summary>
        /// Disables the box's button and punch animator so it cannot be opened twice. OpenBox runs
        /// when the collect animation finishes.
        /// </summary>
        public void CollectSingleBox(int index)
        {
            this.rewardBoxes[index].button.interactable = false;
            this.rewardBoxes[index].GetComponent<PunchAnimator>().enabled = false;

            Animation animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("AI-battle-collect_Animation");

            SingletonManager<AnimationManager>.Instance.CreateAnimationObject(animation, "AnimationObject", this.rewardBoxes[index].transform.position, this.rewardBoxes[index].transform, false, true, () =>
            {
                this.OpenBox(index);
            }, 0.5f);
        }

        public void OpenBox(int index)
        {
            // The explosion starts 0.2s into the scale and shake of the real box, so both overlap.
            Singleton<SharedManager>.Instance.DelayAction(() =>
            {
                this.ExplodeBox(index);
            }, 0.2f);

            iTween.ScaleTo(this.rewardBoxes[index].realBox, iTween.Hash(new object[] { "scale", new Vector3(2f, 2f, 1f), "time", 0.5f }));
            // When the shake ends, iTween sends "BoxOpened" by name with the index.
            iTween.ShakePosition(this.rewardBoxes[index].realBox, iTween.Hash(new object[] { "x", 10f, "y", 10f, "time", 1f, "islocal", true,
                "oncomplete", "BoxOpened", "oncompleteparams", index, "oncompletetarget", this.gameObject }));
        }

        public void ExplodeBox(int index)
        {

            Animation animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("ShipDestroy");
            SingletonManager<AnimationManager>.Instance.CreateAnimationObject(animation, "AnimationObject", this.rewardBoxes[index].transform.position, this.rewardBoxes[index].transform, false, true, null, 1.0f);
        }

        public void BoxOpened(int index)
        {
            // Hiding the closed box shows the reward image beneath it, reset to white, along with
            // its quantity.
            this.rewardBoxes[index].realBox.SetActive(false);

            this.rewardBoxes[index].GetComponent<Image>().color = Color.white;
            this.rewardBoxes[index].quantityText.gameObject.SetActive(true);
            // Returns early while any box still has an active real box. Hidden boxes are inactive,
            // so they never block; only when the last box opens does the return button replace the
            // collect button.
            for (int i = 0; i < rewardBoxes.Length; i++)
            {
                if (rewardBoxes[i].realBox.activeInHierarchy)
                {
                    return;
                }
            }
            this.collectButton.gameObject.SetActive(false);
            this.returnButton.SetActive(true);
        }

        /// <summary>
        /// Opens every box that is still closed, the same as clicking each one.
        /// </summary>
        public void CollectAndReturn()
        {
            this.collectButton.gameObject.SetActive(false);
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            for (int i = 0; i < rewardBoxes.Length; i++)
            {
                // activeInHierarchy skips boxes already opened and boxes hidden for lack of a
                // reward.
                if (rewardBoxes[i].realBox.activeInHierarchy)
                {
                    this.CollectSingleBox(i);
                }
            }
        }
        public void GoToScene(string scene)
        {
            StartCoroutine(GoToSceneCoroutine(scene));
        }

        public IEnumerator GoToSceneCoroutine(string scene)
        {
            // Set before loading starts, so other code can tell a scene change is in progress.
            Configuration.sceneTransitioning = true;

            EasyTTSUtil.StopSpeech();
            // The additive load begins at once, while the rewards panel fades out over the
            // following 1s wait; ChangeScene then receives the running operation.
            AsyncOperation operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
            
            Singleton<SharedManager>.Instance.FadePanel(rewardsPanel, 0.0f, 0.5f, false, 0f, false);
            yield return new WaitForSeconds(1.0f);
            Singleton<SharedManager>.Instance.ChangeScene(scene, operation);
        }

        /// <summary>
        /// An error plays the error sound, and anything else plays the menu sound. The icon is
        /// replaced only for a non-blank spriteKey; otherwise the previous icon stays.
        /// </summary>
        public void ShowPopupPanel(string title, string message, bool isError = false, System.Action closeAction = null, string spriteKey = null)
        {
            if (isError)
            {
                SingletonManager<SoundManager>.Instance.PlaySound("error.wav");
            }
            else
            {
                SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            }

            if (spriteKey != null && spriteKey.Trim() != string.Empty)
            {
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.popupPanel.icon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey(spriteKey));
            }
            
            // Stored on the panel and run later by HidePopupPanel, not here.
            this.popupPanel.closeAction = closeAction;
            this.popupPanel.gameObject.SetActive(true);
            this.popupPanel.title.text = title;
            this.popupPanel.message.text = message;
        }

        public void HidePopupPanel()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            this.popupPanel.button.SetActive(true);

            this.popupPanel.gameObject.SetActive(false);

            // The close action runs once and is then cleared, so hiding the panel again does not
            // repeat it, for example a second load of MainScene.
            if (this.popupPanel.closeAction != null)
            {
                this.popupPanel.closeAction();
                this.popupPanel.closeAction = null;
            }
        }
    }
} //end of namespace
