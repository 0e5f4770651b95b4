/*
 * Plays the merge of two crew members into one. Start needs all three static characters to be set
 * and otherwise returns to MainScene, while Awake puts the current background on a scrolling
 * material. Once the scene is active, the two parents are removed from the player ship's crew
 * list. StartMergeAnimation walks them in from beyond each edge toward targets near the centre,
 * then starts the hearts; a second later a shield animation is created with CreateEgg as its end
 * action. CreateEgg places the tube between the parents, adds fire effects, destroys both parents
 * and after 3 s returns to MainScene through the same guarded additive transition used elsewhere.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
    public class CrewMergeSceneController : TempSingleton<CrewMergeSceneController>
    {
        public GameObject eventSystem;
        public GameObject crewMergePanel;

        public GameObject background;

        public GameObject crewMergeSkipButton;

        public GameObject characterLayer;

        public GameObject character1Target;
        public GameObject character2Target;

        /// <summary>
        /// Static so values assigned before the scene loads reach Start; all three must be non-null
        /// or the scene is skipped.
        /// </summary>
        public static Character mergingCharacter1;
        public static Character mergingCharacter2;
        public static Character mergedCharacter;

        /// <summary>
        /// Created in StartMergeAnimation, read by the hearts, shield and egg steps, and destroyed
        /// at the end of CreateEgg.
        /// </summary>
        CharacterEntity character1Entity;
        CharacterEntity character2Entity;

        bool changingScenes = false;

        void Awake()
        {
            CreateBackground();
        }

        void Start()
        {
            if (mergingCharacter1 == null || mergingCharacter2 == null || mergedCharacter == null)
            {
                SceneManager.LoadScene("MainScene");
                return;
            }

            StartCoroutine(CheckSceneActive());
        }

        public void CreateBackground()
        {
            Sprite backgroundSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(SingletonManager<SceneViewManager>.Instance.currentBackground.BackgroundSpriteId);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(background.GetComponent<Image>(), backgroundSprite);

            // Instantiate gives this Image its own copy of the loaded material, so changes to it
            // do not reach the shared asset.
            background.GetComponent<Image>().material = Instantiate(Resources.Load("BackgroundScroller")) as Material;
        }

        public IEnumerator CheckSceneActive()
        {
            while (SceneManager.GetActiveScene().name != "CrewMergeScene")
            {
                yield return null;
            }

            eventSystem.SetActive(true);

            // The parents leave the player's crew list only once the scene is active; nothing here
            // adds the merged character.
            SingletonManager<ShipManager>.Instance.playerShip.Characters.Remove(mergingCharacter1);
            SingletonManager<ShipManager>.Instance.playerShip.Characters.Remove(mergingCharacter2);

            StartMergeAnimation();
        }

        public void StartMergeAnimation()
        {
            Singleton<SharedManager>.Instance.FadePanel(crewMergePanel, 1, 1, true);

            crewMergeSkipButton.SetActive(true);

            character1Entity = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null, characterLayer, mergingCharacter1, null, false);
            // Starts 50 units past the left edge of the layer; a layer 800 wide puts crew 1 at x =
            // -450 and crew 2 at +450.
            character1Entity.transform.localPosition = new Vector3(-(characterLayer.GetComponent<RectTransform>().rect.width / 2 + 50), 0, 0);
            character1Entity.Status = CharacterStatus.Move;
            character1Entity.barFrame.SetActive(false);

            character2Entity = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null, characterLayer, mergingCharacter2, null, false);
            character2Entity.transform.localPosition = new Vector3(characterLayer.GetComponent<RectTransform>().rect.width / 2 + 50, 0, 0);
            character2Entity.Status = CharacterStatus.Move;
            // Crew 2 comes in from the right, so it is turned to face left.
            character2Entity.SwitchFacing(true);
            character2Entity.barFrame.SetActive(false);

            // Targets sit half a crew width either side of the centre; a crew 60 wide stops at -30
            // and +30.
            character1Target.transform.localPosition = new Vector3(-(character1Entity.GetComponent<RectTransform>().rect.width / 2), 0, 0);
            character2Target.transform.localPosition = new Vector3(character2Entity.GetComponent<RectTransform>().rect.width / 2, 0, 0);

            // The lambdas capture this queue, and the same queue goes to CompileAndRunActions
            // together with the three actions in the order move crew 1, move crew 2, start hearts.
            Queue<System.Action> actionQueue = new Queue<System.Action>();

            System.Action moveCrew1 = () => {
                // Uses the target's world position, and "time" makes each walk last 1.5 s.
                Singleton<SharedManager>.Instance.MoveToAction(actionQueue, character1Entity.gameObject, character1Target.transform.position, 1.5f, "time");
            };

            System.Action moveCrew2 = () => {
                Singleton<SharedManager>.Instance.MoveToAction(actionQueue, character2Entity.gameObject, character2Target.transform.position, 1.5f, "time");
            };

            System.Action startHearts = () =>
            {
                StartHeartsAnimations();
            };

            Singleton<SharedManager>.Instance.CompileAndRunActions(actionQueue, new System.Action[] { moveCrew1, moveCrew2, startHearts });
        }

        public void StartHeartsAnimations()
        {
            Animation heartAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("Character-combine-animation1");

            for (int i = 0; i < 4; i++)
            {
                // Four hearts start at 0, 0.1, 0.2 and 0.3 s.
                Singleton<SharedManager>.Instance.DelayAction(() => CreateHeartsAnimation(heartAnimation), 0.1f * i);
            }

            System.Action egg = () => CreateEgg();

            System.Action showShields = () =>
            {
                CreateShieldAnimation(egg);
            };

            // The shield follows 1 s after this call, 0.7 s after the last heart.
            Singleton<SharedManager>.Instance.DelayAction(showShields, 1);
        }

        public void CreateHeartsAnimation(Animation heartAnimation)
        {
            // Each heart appears at a random x between the two crews at crew 1's height and rises
            // 20 units over 0.75 s.
            GameObject animationObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(heartAnimation, "AnimationObject",
                new Vector3(UnityEngine.Random.Range(character1Entity.transform.position.x, character2Entity.transform.position.x), character1Entity.transform.position.y, character1Entity.transform.position.z),
                characterLayer.transform);
            iTween.MoveBy(animationObject, iTween.Hash("y", 20f, "time", 0.75f));
        }

        public void CreateShieldAnimation(System.Action endAction)
        {
            Animation shieldAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("characters-combine-animation2");
            // Centred halfway between the crews; with crews at -30 and 30 it sits at 0. The egg
            // action goes in as the animation's end action, and that is how CreateEgg is reached.
            GameObject animationObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(shieldAnimation, "AnimationObject",
                new Vector3(character1Entity.transform.position.x + (character2Entity.transform.position.x - character1Entity.transform.position.x) / 2, character1Entity.transform.position.y, character1Entity.transform.position.z),
                characterLayer.transform, false, true, endAction);
        }

        public void CreateEgg()
        {
            // Create "center" - need to create this because midpoint of charactEntity1 and characterEntity2 doesn't
            // correctly take character width/height into account. This shifts egg placement to the left.
            Vector3 charactersCenter = new Vector3(character1Entity.transform.localPosition.x + (character2Entity.transform.localPosition.x - character1Entity.transform.localPosition.x) / 2, 0, 0);

            // The tube is parented to the character layer, so resetting scale and placing it at
            // the local midpoint centres it between the parents.
            GameObject egg = Instantiate(Resources.Load("GenericCenterObject"), characterLayer.transform) as GameObject;
            egg.transform.localScale = Vector3.one;
            egg.transform.localPosition = charactersCenter;

            Singleton<SharedManager>.Instance.SetSpriteKey(egg, "CharactersBreedingTube", true);

            Animation fire2Animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("Fire2");
            GameObject animationObject;

            // Push route of egg formation corresponding to each parts of each parent
            for (int i = 0; i < character1Entity.parts.Length; i++)
            {
                animationObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(fire2Animation, "AnimationObject",
                    character1Entity.parts[i].transform.position, characterLayer.transform);
                animationObject.transform.localPosition = new Vector3(character1Entity.transform.localPosition.x - character1Entity.GetComponent<RectTransform>().rect.width / 2, animationObject.transform.localPosition.y, animationObject.transform.localPosition.z);
            }

            for (int i = 0; i < character2Entity.parts.Length; i++)
            {
                // Crew 2's effects mirror this on its right-hand side, so the fire flanks the
                // tube.
                animationObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(fire2Animation, "AnimationObject",
                    character2Entity.parts[i].transform.position, characterLayer.transform);
                animationObject.transform.localPosition = new Vector3(character2Entity.transform.localPosition.x + character1Entity.GetComponent<RectTransform>().rect.width / 2, animationObject.transform.localPosition.y, animationObject.transform.localPosition.z);
            }

            // Delete parents
            Object.Destroy(character1Entity.gameObject);
            Object.Destroy(character2Entity.gameObject);

            // Invoke calls the method by its string name after 3 s, so renaming ReturnToMainScene
            // would break this call without a compile error.
            Invoke("ReturnToMainScene", 3f);
        }

        public void ReturnToMainScene()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            // Same static flag that the crew display scene sets on MainSceneController before
            // leaving.
            MainSceneController.noWarpAnimation = true;
            GoToScene("MainScene");
        }

        public void GoToScene(string scene)
        {
            // Only the first call starts a transition; the 3 s Invoke and the skip button can both
            // reach here.
            if (!changingScenes)
            {
                changingScenes = true;
                StartCoroutine(GoToSceneCoroutine(scene));
            }
        }

        public IEnumerator GoToSceneCoroutine(string scene)
        {
            Configuration.sceneTransitioning = true;
            EasyTTSUtil.StopSpeech();

            // The additive load runs during the fade and is completed by ChangeScene.
            AsyncOperation operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
            
            Singleton<SharedManager>.Instance.FadePanel(crewMergePanel, 0, 0.5f, false, 0f, false);

            // One second covers the 0.5 s panel fade before the scene switch.
            yield return new WaitForSeconds(1f);

            Singleton<SharedManager>.Instance.ChangeScene(scene, operation);
        }
    }
}
