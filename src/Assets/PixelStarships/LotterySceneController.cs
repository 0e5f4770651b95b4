/*
 * Runs a scratch-card lottery screen. Start gives each scratch box a random decoy item design,
 * with no design used twice. When the static lotteryItem holds a prize, three distinct boxes are
 * then given the prize icon and quantity and stored as requiredScratches. A coroutine polls until
 * those boxes are revealed, or every box when there are none, then turns the button into Return
 * and makes the prize boxes shine. Input is enabled only once LotteryScene is the active scene,
 * and leaving loads MainScene additively, fades out and hands over to SharedManager.ChangeScene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

namespace PixelStarships
{
    public class LotterySceneController : TempSingleton<LotterySceneController>
    {
        /// <summary>
        /// Static, so it must be set before this scene's Start runs; null means no prize and every
        /// box has to be scratched.
        /// </summary>
        public static ItemGroup lotteryItem;
        public GameObject eventSystem;
        public GameObject lotteryPanel;   //Panel with background behind popup
        public GameObject[] scratchBoxes;
        public Button returnButton;
        public Text returnButtonText;
        /// <summary>
        /// CreateScratchBoxes replaces this with three boxes when there is a prize; IsAllScratched
        /// checks only these whenever the array is non-empty.
        /// </summary>
        public GameObject[] requiredScratches;     //The required scratchboxes if extra item or is a reward

        //Reference
        private SpriteManager spriteManager;

        public LotterySceneController()
        {
        }

        private void Awake()
        {
            this.spriteManager = SingletonManager<SpriteManager>.Instance;
            // The button starts as Scratch All; CheckScratched relabels it Return once scratching
            // is done.
            returnButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Scratch All");
        }

        private void Start()
        {
            // CreateScratchBoxes starts CheckScratched itself, so the boxes are filled before the
            // polling begins.
            this.CreateScratchBoxes();
            StartCoroutine(this.CheckSceneActive());
        }

        	public void CreateScratchBoxes()
        	{
            var itemList = new List<ItemDesign>();

            var equipmentDesignList = SingletonManager<ItemManager>.Instance.itemDesignList.ToArray();

            //Get asset item
            var winItem = lotteryItem != null && lotteryItem.itemType == ItemType.Equipment ? lotteryItem.ItemDesign : null;

            //Create fake boxes
            foreach (var i in scratchBoxes)
            {
                // The integer Random.Range excludes its maximum, so the index runs from 0 to Count
                // - 1.
                var randomEquipmentDesign = equipmentDesignList[UnityEngine.Random.Range(0, equipmentDesignList.Count())];

                //Ensure no duplicates
                while (randomEquipmentDesign == winItem || itemList.Contains(randomEquipmentDesign))
                {
                    randomEquipmentDesign = equipmentDesignList[UnityEngine.Random.Range(0, equipmentDesignList.Count())];
                }
                itemList.Add(randomEquipmentDesign);

                //Set cover item icon and quantity
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(i.GetComponent<ScratchBoxGenerator>().itemIcon.GetComponent<Image>(), randomEquipmentDesign.ImageSprite);
                // The exclusive maximum gives decoy quantities of 1 to 5.
                i.GetComponent<ScratchBoxGenerator>().itemText.text = UnityEngine.Random.Range(1, 6).ToString();
            }

            // True for any prize except an equipment prize whose ItemDesign is null.
            if (winItem != null || (lotteryItem != null && lotteryItem.itemType != ItemType.Equipment))
            {
                //Generate list of required scratches
                requiredScratches = new GameObject[3];

                for (int i = 0; i < 3; i++)
                {
                    var randomScratchBox = scratchBoxes[UnityEngine.Random.Range(0, scratchBoxes.Length)];
                    // The new array starts with null slots, so picks repeat until a box not yet
                    // chosen comes up; this needs at least three scratch boxes.
                    while (requiredScratches.Contains(randomScratchBox))
                    {
                        randomScratchBox = scratchBoxes[UnityEngine.Random.Range(0, scratchBoxes.Length)];
                    }

                    // Prize boxes overwrite the decoy icon and quantity set above.
                    Sprite lotterySprite = null;
                    switch (lotteryItem.itemType)
                    {
                        case ItemType.Equipment:
                            lotterySprite = winItem.ImageSprite;
                            break;
                        case ItemType.Mineral:
                            lotterySprite = spriteManager.GetSpriteByKey("iconMineral");
                            break;
                        case ItemType.Gas:
                            lotterySprite = spriteManager.GetSpriteByKey("iconFuel");
                            break;
                        // Any other item type is shown with the cash icon.
                        default:
                            lotterySprite = spriteManager.GetSpriteByKey("iconCash");
                            break;
                    }

                    //Set cover item icon
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(randomScratchBox.GetComponent<ScratchBoxGenerator>().itemIcon.GetComponent<Image>(), lotterySprite);
                    // Zero or negative quantities show as 1; for example, a quantity of 0 gives 1
                    // and 250 stays 250.
                    randomScratchBox.GetComponent<ScratchBoxGenerator>().itemText.text = Mathf.Max(1, lotteryItem.quantity).ToString();

                    requiredScratches[i] = randomScratchBox;
                }
            }

            StartCoroutine(CheckScratched());
        }

        //Check if lottery scene is loaded and then show it
        public IEnumerator CheckSceneActive()
        {
            // Checked once per frame.
            while (SceneManager.GetActiveScene().name != "LotteryScene")
            {
                yield return null;
            }

            // The event system stays off until the scene is active, so no box can be scratched
            // before the panel appears.
            eventSystem.SetActive(true);
            Singleton<SharedManager>.Instance.FadePanel(lotteryPanel, 1f, 0.5f, true, 0, true);
        }

        public void ScratchAndReturn()
        {
            // The first press auto-scratches the rest and disables the button; CheckScratched
            // re-enables it as Return, and a second press leaves the scene.
            if (!IsAllScratched())
            {
                returnButton.interactable = false;
                ScratchAll();
            }
            else
            {
                ReturnToMainScene();
            }
        }

        public void ScratchAll()
        {
            foreach (var i in scratchBoxes)
            {
                // Boxes already revealed are skipped so they are not scratched again.
                if (!i.GetComponent<ScratchBoxGenerator>().revealed)
                {
                    i.GetComponent<ScratchBoxGenerator>().AutoScratch();
                }
            }
        }

        public IEnumerator CheckScratched()
        {
            while (!IsAllScratched())
            {
                // Polled every half second rather than every frame.
                yield return new WaitForSeconds(0.5f);
            }

            // A further half-second pause after the last reveal, before the button changes.
            yield return new WaitForSeconds(0.5f);
            returnButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Return");
            returnButton.interactable = true;

            // Shine only runs for a prize, marking the boxes that held it.
            if (lotteryItem != null)
            {
                foreach (var i in requiredScratches)
                {
                    i.GetComponent<ScratchBoxGenerator>().AnimateShineEffect();
                }
            }
        }

        public bool IsAllScratched()
        {
            // With a prize only the three prize boxes decide completion; otherwise every box must
            // be revealed.
            if (requiredScratches != null && requiredScratches.Length > 0)
            {
                foreach (var i in requiredScratches)
                {
                    if (!i.GetComponent<ScratchBoxGenerator>().revealed)
                    {
                        return false;
                    }
                }
            }
            else
            {
                foreach (var i in scratchBoxes)
                {
                    if (!i.GetComponent<ScratchBoxGenerator>().revealed)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public void ReturnToMainScene()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav", default(Vector3));
            GoToScene("MainScene");
        }

        public void GoToScene(string scene)
        {
            StartCoroutine(GoToSceneCoroutine(scene));
        }

        public IEnumerator GoToSceneCoroutine(string scene)
        {
            // Set before loading starts so other code can see that a scene change is under way.
            Configuration.sceneTransitioning = true;
            EasyTTSUtil.StopSpeech();
            // Loaded additively, so this scene stays visible while the panel fades out.
            AsyncOperation operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
            Singleton<SharedManager>.Instance.FadePanel(lotteryPanel, 0, 0.5f, false, 0, false);
            // The one-second wait outlasts the half-second fade before ChangeScene receives the
            // pending load operation.
            yield return new WaitForSeconds(1f);
            Singleton<SharedManager>.Instance.ChangeScene(scene, operation);
        }
    }
}
