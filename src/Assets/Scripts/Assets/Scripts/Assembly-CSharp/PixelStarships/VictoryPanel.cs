/*
 * Runs the end-of-battle victory screen. ShowVictory plays the win music, tweens the victory
 * banner, starts a coroutine that scatters explosion animations over it, and rebuilds the
 * surviving crew as walking figures that slide across. AnimateVictoryRewards runs a separate
 * coroutine that fills in mineral, gas, trophy and starbux counters over 50 frames, then a second
 * 50-frame pass for the VIP column, then adds item reward panels. Awake caches the sprites and the
 * particle prefab that both coroutines rely on, so it must run before either is started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    public class VictoryPanel : MonoBehaviour
    {
        /// <summary>
        /// Scene references read by Awake and the coroutines with no null checks, so each must be
        /// set before the panel becomes active. The Default fields form the standard reward column;
        /// the VIP fields further down form a parallel column that shows half of each resource.
        /// </summary>
        public GameObject victoryImage;
        public GameObject victoryCrewPanel;
        public GameObject victoryRewardsPanel;
        public GameObject victoryRewardsLeagueBonusIcon;
        public GameObject victoryRewardsDefaultMineralPanel;
        public GameObject victoryRewardsDefaultMineralIcon;
        public GameObject victoryRewardsDefaultMineralBarFrame;
        /// <summary>
        /// Its Image fillAmount shows the ship's stock before the battle, while the Gains bar below
        /// is raised tick by tick to show stock plus reward.
        /// </summary>
        public GameObject victoryRewardsDefaultMineralBarCurrent;
        public GameObject victoryRewardsDefaultMineralBarGains;
        public GameObject victoryRewardsDefaultGasPanel;
        public GameObject victoryRewardsDefaultGasIcon;
        public GameObject victoryRewardsDefaultGasBarFrame;
        public GameObject victoryRewardsDefaultGasBarCurrent;
        public GameObject victoryRewardsDefaultGasBarGains;
        public GameObject victoryRewardsDefaultOthersPanel;
        public GameObject victoryRewardsDefaultTrophyPanel;
        public GameObject victoryRewardsDefaultTrophyIcon;
        public GameObject victoryRewardsDefaultStarbuxPanel;
        public GameObject victoryRewardsDefaultStarbuxIcon;
        public Text victoryRewardsDefaultMineralText;
        public Text victoryRewardsDefaultGasText;
        public Text victoryRewardsDefaultTrophyText;
        public Text victoryRewardsDefaultStarbuxText;
        public Text victoryRewardsLeagueMineralBonusText;
        public Text victoryRewardsLeagueGasBonusText;
        /// <summary>
        /// VIP column; the join button and blocker are toggled by whether the user's VIP period has
        /// expired.
        /// </summary>
        public GameObject victoryRewardsVIPPanel;
        public GameObject victoryRewardsVIPJoinButton;
        public GameObject victoryRewardsVIPJoinButtonHidden;
        public GameObject victoryRewardsVIPBlocker;
        public GameObject victoryRewardsVIPMineralPanel;
        public GameObject victoryRewardsVIPMineralIcon;
        public GameObject victoryRewardsVIPGasPanel;
        public GameObject victoryRewardsVIPGasIcon;
        public GameObject victoryRewardsVIPOthersPanel;
        public Text victoryRewardsVIPMineralText;
        public Text victoryRewardsVIPGasText;

        /// <summary>
        /// Sprites are resolved once in Awake and reused for icons and for every flying particle
        /// clone.
        /// </summary>
        private Sprite mineralSprite;
        private Sprite gasSprite;
        private Sprite starbuxSprite;
        private SharedManager sharedManager;
        SpriteManager spriteManager;
        /// <summary>
        /// Loaded from Resources in Awake and instantiated once per counter step as a short-lived
        /// flying icon.
        /// </summary>
        private GameObject prefab;

        /// <summary>
        /// Sets the default mineral and gas icons for both columns; AnimateVictoryRewardsCoroutine
        /// may later overwrite them when a mission event rewards other items.
        /// </summary>
        void Awake()
        {
            sharedManager = Singleton<SharedManager>.Instance;
            spriteManager = SingletonManager<SpriteManager>.Instance;

            starbuxSprite = spriteManager.GetSpriteByKey(@"iconCash");

            mineralSprite = spriteManager.GetSpriteByKey(@"iconMineral");
            gasSprite = spriteManager.GetSpriteByKey(@"iconFuel");

            prefab = Resources.Load(@"GenericCenterObject") as GameObject;
            sharedManager.SetImageWithUnitySprite(victoryRewardsDefaultMineralIcon.GetComponent<Image>(), mineralSprite);
            sharedManager.SetImageWithUnitySprite(victoryRewardsVIPMineralIcon.GetComponent<Image>(), mineralSprite);
            sharedManager.SetImageWithUnitySprite(victoryRewardsDefaultGasIcon.GetComponent<Image>(), gasSprite);
            sharedManager.SetImageWithUnitySprite(victoryRewardsVIPGasIcon.GetComponent<Image>(), gasSprite);

            // The league logo is assigned only when the user has a league; otherwise the bonus
            // icon keeps whatever image the scene gave it.
            if (SingletonManager<UserManager>.Instance.user.League != null)
            {
                sharedManager.SetImageWithUnitySprite(victoryRewardsLeagueBonusIcon.GetComponent<Image>(), SingletonManager<UserManager>.Instance.user.League.LogoSprite);
            }
        }

        /// <summary>
        /// Safe to call with null or an empty list: the banner and explosions still play, but no
        /// crew is built and the crew panel is not tweened.
        /// </summary>
        public void ShowVictory(List<CharacterEntity> survivingCharacters = null)
        {
            SingletonManager<SoundManager>.Instance.PlayMusic(@"Win");

            // Resets the banner to white, flashes it to red over 0.5 s, returns it to white after
            // a 2.5 s delay, and in parallel slides it to local y 0 over 1 s.
            victoryImage.GetComponent<Image>().color = Color.white;
            iTween.ColorTo(victoryImage, Color.red, 0.5f);
            iTween.ColorTo(victoryImage, iTween.Hash(@"color", Color.white, @"time", 0.5f, @"delay", 2.5f));
            iTween.MoveTo(victoryImage, iTween.Hash(@"y", 0f, @"time", 1f, @"islocal", true));

            // With these arguments, 15 explosions appear 0.1 s apart, starting 1 s after the call,
            // so they run from about 1.0 s to 2.4 s.
            AnimateGameOverExplosions(victoryImage, 0.1f, 15, 1.0f);

            if (survivingCharacters != null && survivingCharacters.Count > 0)
            {
                // Iterates a snapshot array, so the loop is not affected by later changes to the
                // caller's list.
                foreach (CharacterEntity thisCharacter in survivingCharacters.ToArray())
                {
                    // The figure is parented to victoryCrewPanel and then reset to unit scale and
                    // local origin, so every survivor starts stacked at the panel's centre.
                    CharacterEntity newCrewCharacterEntity = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null, victoryCrewPanel, thisCharacter.Character);
                    newCrewCharacterEntity.transform.localScale = Vector3.one;
                    newCrewCharacterEntity.transform.localPosition = Vector3.zero;
                    newCrewCharacterEntity.SwitchFacing(false);
                    newCrewCharacterEntity.StopAllPartAnimations();
                    // Copies each body part index by index from the battle character. This assumes
                    // the new entity has the same number of parts as the source, and then each
                    // part is set to loop its walk animation.
                    for (int i = 0; i < newCrewCharacterEntity.parts.Length; i++)
                    {
                        newCrewCharacterEntity.parts[i].characterPart = thisCharacter.parts[i].characterPart;
                        newCrewCharacterEntity.parts[i].ShowWalk();
                        newCrewCharacterEntity.parts[i].AnimatePartForever();
                    }

                }
                // Slides the whole crew panel linearly to local x 0 over 5 s, so the walking
                // figures appear to move across the screen together.
                iTween.MoveTo(victoryCrewPanel, iTween.Hash(
                    @"x", 0f,
                    @"time", 5f,
                    @"islocal", true,
                    @"easetype", "linear"
                    ));
            }
        }

        public void AnimateGameOverExplosions(GameObject target, float interval, int repeats, float delay)
        {
            StartCoroutine(AnimateGameOverExplosionsCoroutine(target, interval, repeats, delay));
        }


        /// <summary>
        /// Explosion positions are bounded by half the target's size minus half the sprite's size.
        /// For example, a 400-wide banner and a 40-wide sprite give width 180, so x is drawn from
        /// [-180, 180].
        /// </summary>
        public IEnumerator AnimateGameOverExplosionsCoroutine(GameObject target, float interval, int repeats, float delay)
        {
            int count = 0;
            Animation explosionAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey(@"LaserHitExplosion");

            float width = (target.GetComponent<RectTransform>().rect.width - explosionAnimation.AnimationSprites[0].Width) / 2;
            float height = (target.GetComponent<RectTransform>().rect.height - explosionAnimation.AnimationSprites[0].Height) / 2;

            // The bounds are measured once before the delay, so resizing the target during the
            // wait does not change them.
            yield return new WaitForSeconds(delay);
            while (count < repeats)
            {
                // Each explosion is parented to the target, so its local position below is
                // relative to the target's centre.
                GameObject explosion = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(explosionAnimation, @"AnimationObject", target.transform.position, target.transform);

                float x = UnityEngine.Random.Range(-width, width);
                float y = UnityEngine.Random.Range(-height, height);

                explosion.transform.localPosition = new Vector3(x, y, 0);
                count++;
                yield return new WaitForSeconds(interval);
            }
        }
        /// <summary>
        /// Expects Awake to have run, because the coroutine uses the cached sprites and prefab.
        /// originalMinerals and originalGas are the ship's stock before the reward and are used
        /// only for the bar fills.
        /// </summary>
        public void AnimateVictoryRewards(int originalMinerals, int originalGas, int mineralBonus, int gasBonus, Battle thisBattle, MissionEvent missionEvent)
        {
            StartCoroutine(AnimateVictoryRewardsCoroutine(originalMinerals, originalGas, mineralBonus, gasBonus, thisBattle, missionEvent));
        }

        public IEnumerator AnimateVictoryRewardsCoroutine(int originalMinerals, int originalGas, int mineralBonus, int gasBonus, Battle thisBattle, MissionEvent missionEvent)
        {

            // All visible counters are reset to "0" after a short pause, before any totals are
            // decided.
            yield return new WaitForSeconds(0.5f);
            victoryRewardsDefaultStarbuxText.text = "0";
            victoryRewardsDefaultMineralText.text = "0";
            victoryRewardsLeagueMineralBonusText.text = "0";
            victoryRewardsDefaultGasText.text = "0";
            victoryRewardsLeagueGasBonusText.text = "0";
            victoryRewardsDefaultTrophyText.text = "0";
            victoryRewardsVIPMineralText.text = "0";
            victoryRewardsVIPGasText.text = "0";

            int mineral = 0;
            int gas = 0;
            int trophy = 0;

            Ship playerShip = SingletonManager<ShipManager>.Instance.playerShip;

            // Bar fill is stock divided by capacity. For example, 300 minerals with a capacity of
            // 1000 gives 0.3, and both the current and gains bars start at that level.
            float mineralFill = ((float)originalMinerals / (float)playerShip.MineralCapacity);
            victoryRewardsDefaultMineralBarCurrent.GetComponent<Image>().fillAmount = mineralFill;
            victoryRewardsDefaultMineralBarGains.GetComponent<Image>().fillAmount = mineralFill;

            float gasFill = ((float)originalGas / (float)playerShip.GasCapacity);
            victoryRewardsDefaultGasBarCurrent.GetComponent<Image>().fillAmount = gasFill;
            victoryRewardsDefaultGasBarGains.GetComponent<Image>().fillAmount = gasFill;

            // A mission event takes priority over the battle. Its first reward item goes into the
            // mineral slot and its second into the gas slot, and trophies are never shown for
            // missions.
            if (missionEvent != null)
            {
                ItemDesign design1 = SingletonManager<ItemManager>.Instance.GetItemDesignByID(missionEvent.RewardItemDesignId1);
                ItemDesign design2 = SingletonManager<ItemManager>.Instance.GetItemDesignByID(missionEvent.RewardItemDesignId2);

                // Mineral and Gas keys reuse the resource sprites. Any other item shows its own
                // sprite and hides the fill bar frame, because a capacity bar means nothing for an
                // item.
                if (design1.ItemDesignKey == "Mineral")
                {
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsDefaultMineralIcon.GetComponent<Image>(), mineralSprite, false);
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsVIPMineralIcon.GetComponent<Image>(), mineralSprite, false);
                }
                else if (design1.ItemDesignKey == "Gas")
                {
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsDefaultMineralIcon.GetComponent<Image>(), gasSprite, false);
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsVIPMineralIcon.GetComponent<Image>(), gasSprite, false);
                }
                else
                {
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsDefaultMineralIcon.GetComponent<Image>(), design1.ImageSprite, false);
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsVIPMineralIcon.GetComponent<Image>(), design1.ImageSprite, false);
                    victoryRewardsDefaultMineralBarFrame.SetActive(false);
                }

                mineral = missionEvent.RewardItemQuantity1;
                // With no second reward item, the gas slot is hidden and gas stays 0.
                if (design2 != null)
                {
                    if (design2.ItemDesignKey == "Mineral")
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsDefaultGasIcon.GetComponent<Image>(), mineralSprite, false);
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsVIPGasIcon.GetComponent<Image>(), mineralSprite, false);
                    }
                    else if (design2.ItemDesignKey == "Gas")
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsDefaultGasIcon.GetComponent<Image>(), gasSprite, false);
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsVIPGasIcon.GetComponent<Image>(), gasSprite, false);
                    }
                    else
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsDefaultGasIcon.GetComponent<Image>(), design2.ImageSprite, false);
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(victoryRewardsVIPGasIcon.GetComponent<Image>(), design2.ImageSprite, false);
                        victoryRewardsDefaultGasBarFrame.SetActive(false);
                    }
                    gas = missionEvent.RewardItemQuantity2;
                }
                else
                {
                    victoryRewardsDefaultGasPanel.SetActive(false);
                    victoryRewardsDefaultGasText.gameObject.SetActive(false);
                }

                victoryRewardsDefaultTrophyPanel.SetActive(false);
                victoryRewardsDefaultTrophyText.gameObject.SetActive(false);
            }
            else if (thisBattle != null)
            {
                // Battle results are used only when there is no mission event. If both are null,
                // every total stays 0 and the panel is hidden below.
                mineral = thisBattle.WinMineralsResult;
                gas = thisBattle.WinGasResult;
                trophy = thisBattle.WinTrophyResult;
            }

            int maxMineral = mineral;
            double mineralPerTick = maxMineral * 1.0 / 50.0;
            int maxGas = gas;
            double gasPerTick = maxGas * 1.0 / 100.0;

            // Starbux come only from a mission event; battle rewards never set them.
            int maxStarbux = (missionEvent == null) ? 0 : missionEvent.StarbuxReward;
            double starbuxPerTick = maxStarbux * 1.0 / 50.0;

            int maxTrophy = trophy;
            double trophyPerTick = maxTrophy * 1.0 / 50.0;

            // With nothing at all to award, including no league bonus, the whole rewards panel is
            // hidden and the coroutine ends without animating.
            if (maxMineral == 0 && maxGas == 0 && maxTrophy == 0 && maxStarbux == 0 && mineralBonus == 0 && gasBonus == 0)
            {
                victoryRewardsPanel.SetActive(false);
                yield break;
            }

            // The VIP column shows half of each resource, using integer division, so an odd reward
            // such as 25 gives 12.
            int maxVIPMineral = maxMineral / 2;
            int maxVIPGas = maxGas / 2;
            double mineralVIPPerTick = maxVIPMineral * 1.0 / 50.0;
            double gasVIPPerTick = maxVIPGas * 1.0 / 50.0;

            // An expiry time earlier than now means the user is not VIP, so the join button and
            // the blocker are shown over the VIP column.
            if (SingletonManager<UserManager>.Instance.user.VipExpiryDate < sharedManager.CurrentTime())
            {
                victoryRewardsVIPJoinButton.SetActive(true);
                victoryRewardsVIPBlocker.SetActive(true);
            }
            else
            {
                victoryRewardsVIPJoinButton.SetActive(false);
                victoryRewardsVIPBlocker.SetActive(false);
            }

            victoryRewardsPanel.SetActive(true);

            // A row is hidden only when both its reward and its league bonus are zero, so a row
            // with only a bonus stays visible to show the bonus text.
            if (maxMineral == 0 && mineralBonus == 0)
            {
                victoryRewardsDefaultMineralPanel.SetActive(false);
                victoryRewardsDefaultMineralText.gameObject.SetActive(false);
                victoryRewardsVIPMineralPanel.SetActive(false);
                victoryRewardsVIPMineralText.gameObject.SetActive(false);
            }

            if (maxGas == 0 && gasBonus == 0)
            {
                victoryRewardsDefaultGasPanel.SetActive(false);
                victoryRewardsDefaultGasText.gameObject.SetActive(false);
                victoryRewardsVIPGasPanel.SetActive(false);
                victoryRewardsVIPGasText.gameObject.SetActive(false);
            }

            if (maxTrophy == 0)
            {
                victoryRewardsDefaultTrophyPanel.SetActive(false);
                victoryRewardsDefaultTrophyText.gameObject.SetActive(false);
            }

            if (maxStarbux == 0)
            {
                victoryRewardsDefaultStarbuxPanel.SetActive(false);
                victoryRewardsDefaultStarbuxText.gameObject.SetActive(false);
            }

            // These hold the integer value shown on the previous tick. A particle is spawned only
            // when the truncated count rises.
            int previousMinerals = 0;
            int previousGas = 0;
            int previousTrophies = 0;
            int previousStarbux = 0;

            // Each pass of this loop is one frame, because of the yield at its end, so the
            // counters take 50 frames however large the totals are.
            for (int i = 1; i <= 50; i++)
            {
                if (maxMineral > 0)
                {
                    // The count is the truncated product of tick and step. For example, 20
                    // minerals give a step of 0.4, so ticks 1 and 2 show 0 and tick 3 shows 1;
                    // only 20 of the 50 ticks spawn a particle.
                    int currentMineral = (int)(i * mineralPerTick);
                    victoryRewardsDefaultMineralText.text = @"+" + currentMineral.ToString();
                    victoryRewardsDefaultMineralBarGains.GetComponent<Image>().fillAmount = (float)(originalMinerals + currentMineral) / playerShip.MineralCapacity;

                    if (currentMineral - previousMinerals > 0)
                    {
                        GameObject clone = Instantiate(prefab, victoryRewardsDefaultMineralIcon.transform);
                        sharedManager.SetImageWithUnitySprite(clone, mineralSprite);
                        clone.transform.localScale = Vector3.one;
                        clone.transform.position = victoryRewardsDefaultMineralIcon.transform.position;
                        float scatterX = (float)(clone.GetComponent<RectTransform>().rect.width) / 3;
                        float scatterY = (float)(clone.GetComponent<RectTransform>().rect.height) / 2;
                        sharedManager.FadeImage(clone, 0, 0.6f);
                        // Each clone fades to transparent over 0.6 s while drifting to a random
                        // offset within a third of its width sideways and between a quarter and a
                        // half of its height upward. When the move finishes, iTween calls
                        // DestroyClone on this panel's GameObject with the clone as its parameter.
                        iTween.MoveBy(clone, iTween.Hash(@"amount", new Vector3(UnityEngine.Random.Range(-scatterX, scatterX), UnityEngine.Random.Range(scatterY / 2, scatterY)), @"time", 0.5f, @"oncomplete", @"DestroyClone", @"oncompleteparams", clone, @"oncompletetarget", base.gameObject));
                    }
                    previousMinerals = currentMineral;
                }

                if (maxGas > 0)
                {
                    int currentGas = (int)(i * gasPerTick);
                    victoryRewardsDefaultGasText.text = @"+" + currentGas.ToString();
                    victoryRewardsDefaultGasBarGains.GetComponent<Image>().fillAmount = (float)(originalGas + currentGas) / playerShip.GasCapacity;

                    if (currentGas - previousGas > 0)
                    {
                        GameObject clone = Instantiate(prefab, victoryRewardsDefaultGasIcon.transform);
                        sharedManager.SetImageWithUnitySprite(clone, gasSprite);
                        clone.transform.localScale = Vector3.one;
                        clone.transform.position = victoryRewardsDefaultGasIcon.transform.position;
                        float scatterX = (float)(clone.GetComponent<RectTransform>().rect.width) / 3;
                        float scatterY = (float)(clone.GetComponent<RectTransform>().rect.height) / 2;
                        sharedManager.FadeImage(clone, 0, 0.6f);
                        iTween.MoveBy(clone, iTween.Hash(@"amount", new Vector3(UnityEngine.Random.Range(-scatterX, scatterX), UnityEngine.Random.Range(scatterY / 2, scatterY)), @"time", 0.5f, @"oncomplete", @"DestroyClone", @"oncompleteparams", clone, @"oncompletetarget", base.gameObject));
                    }
                    previousGas = currentGas;
                }

                if (maxTrophy > 0)
                {
                    int currentTrophies = (int)(i * trophyPerTick);
                    victoryRewardsDefaultTrophyText.text = @"+" + currentTrophies.ToString();
                    if (currentTrophies - previousTrophies > 0)
                    {
                        // Trophy and starbux particles are copies of the icon itself.
                        // LayoutElement.ignoreLayout stops a clone from taking space in the
                        // panel's layout group.
                        GameObject clone = Instantiate(victoryRewardsDefaultTrophyIcon, victoryRewardsDefaultTrophyPanel.transform);
						clone.AddComponent<LayoutElement>().ignoreLayout = true;
                        clone.transform.localScale = Vector3.one;
                        clone.transform.localPosition = victoryRewardsDefaultTrophyIcon.transform.localPosition;
                        // Moves the original icon back to the first child slot. Later siblings
                        // draw on top in Unity UI, so the clones render above it.
                        victoryRewardsDefaultTrophyIcon.transform.SetAsFirstSibling();
                        float scatterX = (float)(clone.GetComponent<RectTransform>().rect.width / 3);
                        float scatterY = (float)(clone.GetComponent<RectTransform>().rect.height / 2);
                        sharedManager.FadeImage(clone, 0, 0.6f);
                        iTween.MoveBy(clone, iTween.Hash(@"amount", new Vector3(UnityEngine.Random.Range(-scatterX, scatterX), UnityEngine.Random.Range(scatterY / 2, scatterY)), @"time", 0.5f, @"oncomplete", @"DestroyClone", @"oncompleteparams", clone, @"oncompletetarget", base.gameObject));
                    }
                    previousTrophies = currentTrophies;
                }

                if (maxStarbux > 0)
                {
                    int currentStarbux = (int)(i * starbuxPerTick);
                    victoryRewardsDefaultStarbuxText.text = @"+" + currentStarbux.ToString();
                    if (currentStarbux - previousStarbux > 0)
                    {
                        GameObject clone = Instantiate(victoryRewardsDefaultStarbuxIcon, victoryRewardsDefaultStarbuxPanel.transform);
						clone.AddComponent<LayoutElement>().ignoreLayout = true;
                        clone.transform.localScale = Vector3.one;
                        clone.transform.localPosition = victoryRewardsDefaultStarbuxIcon.transform.localPosition;
                        victoryRewardsDefaultStarbuxIcon.transform.SetAsFirstSibling();
                        float scatterX = (float)(clone.GetComponent<RectTransform>().rect.width / 3);
                        float scatterY = (float)(clone.GetComponent<RectTransform>().rect.height / 2);
                        sharedManager.FadeImage(clone, 0, 0.6f);
                        iTween.MoveBy(clone, iTween.Hash(@"amount", new Vector3(UnityEngine.Random.Range(-scatterX, scatterX), UnityEngine.Random.Range(scatterY / 2, scatterY)), @"time", 0.5f, @"oncomplete", @"DestroyClone", @"oncompleteparams", clone, @"oncompletetarget", base.gameObject));
                    }
                    previousStarbux = currentStarbux;
                }
                yield return null;
            }
            // Values shown during the loop are truncated floating-point products and can end short
            // of the total, so every label is set to the exact total afterwards.
            victoryRewardsDefaultMineralText.text = @"+" + maxMineral;
            victoryRewardsDefaultGasText.text = @"+" + maxGas;
            victoryRewardsDefaultStarbuxText.text = @"+" + maxStarbux;
            victoryRewardsDefaultTrophyText.text = @"+" + maxTrophy;

            victoryRewardsDefaultMineralBarGains.GetComponent<Image>().fillAmount = (float)(originalMinerals + maxMineral) / playerShip.MineralCapacity;
            victoryRewardsDefaultGasBarGains.GetComponent<Image>().fillAmount = (float)(originalGas + maxGas) / playerShip.GasCapacity;

            // League bonuses are shown only for battles, not mission events, and each bonus text
            // is activated only when its own bonus is positive.
            if (missionEvent == null)
            {
                if (mineralBonus > 0 || gasBonus > 0)
                {
                    victoryRewardsLeagueBonusIcon.SetActive(true);
                    if (mineralBonus > 0)
                    {
                        victoryRewardsLeagueMineralBonusText.gameObject.SetActive(true);
                        victoryRewardsLeagueMineralBonusText.text = @"+" + sharedManager.ConvertNumToString(mineralBonus);
                    }

                    if (gasBonus > 0)
                    {
                        victoryRewardsLeagueGasBonusText.gameObject.SetActive(true);
                        victoryRewardsLeagueGasBonusText.text = @"+" + sharedManager.ConvertNumToString(gasBonus);
                    }
                }
            }

            // The VIP pass starts only after the default pass has finished, reusing the same
            // previous-value trackers after resetting them.
            previousMinerals = 0;
            previousGas = 0;

            for (int i = 1; i <= 50; i++)
            {
                if (maxVIPMineral > 0)
                {
                    int currentMineral = (int)(i * mineralVIPPerTick);
                    victoryRewardsVIPMineralText.text = @"+" + currentMineral.ToString();

                    if (currentMineral - previousMinerals > 0)
                    {
                        GameObject clone = Instantiate(prefab, victoryRewardsVIPMineralIcon.transform);
                        sharedManager.SetImageWithUnitySprite(clone, mineralSprite);
                        clone.transform.localScale = Vector3.one;
                        clone.transform.position = victoryRewardsVIPMineralIcon.transform.position;
                        float scatterX = (float)(clone.GetComponent<RectTransform>().rect.width) / 3;
                        float scatterY = (float)(clone.GetComponent<RectTransform>().rect.height) / 2;
                        sharedManager.FadeImage(clone, 0, 0.6f);
                        iTween.MoveBy(clone, iTween.Hash(@"amount", new Vector3(UnityEngine.Random.Range(-scatterX, scatterX), UnityEngine.Random.Range(scatterY / 2, scatterY)), @"time", 0.5f, @"oncomplete", @"DestroyClone", @"oncompleteparams", clone, @"oncompletetarget", base.gameObject));
                    }
                    previousMinerals = currentMineral;
                }

                if (maxVIPGas > 0)
                {
                    int currentGas = (int)(i * gasVIPPerTick);
                    victoryRewardsVIPGasText.text = @"+" + currentGas.ToString();
                    if (currentGas - previousGas > 0)
                    {
                        GameObject clone = Instantiate(prefab, victoryRewardsVIPGasIcon.transform);
                        sharedManager.SetImageWithUnitySprite(clone, gasSprite);
                        clone.transform.localScale = Vector3.one;
                        clone.transform.position = victoryRewardsVIPGasIcon.transform.position;
                        float scatterX = (float)(clone.GetComponent<RectTransform>().rect.width) / 3;
                        float scatterY = (float)(clone.GetComponent<RectTransform>().rect.height) / 2;
                        sharedManager.FadeImage(clone, 0, 0.6f);
                        iTween.MoveBy(clone, iTween.Hash(@"amount", new Vector3(UnityEngine.Random.Range(-scatterX, scatterX), UnityEngine.Random.Range(scatterY / 2, scatterY)), @"time", 0.5f, @"oncomplete", @"DestroyClone", @"oncompleteparams", clone, @"oncompletetarget", base.gameObject));
                    }
                    previousGas = currentGas;
                }

                yield return null;
            }
            // Sets the exact VIP totals, as for the default column, since the truncated tick
            // values may fall short.
            victoryRewardsVIPMineralText.text = @"+" + maxVIPMineral;
            victoryRewardsVIPGasText.text = @"+" + maxVIPGas;

            // Item rewards come only from a battle. Each reward adds one panel to the default
            // column and one matching panel to the VIP column, one item per frame.
            List<ItemGroup> itemRewards = thisBattle != null ? thisBattle.ItemRewards : null;
            GameObject genericRewardPrefab = Resources.Load(@"VictoryRewardsGenericItemPanelPrefab") as GameObject;
            if (itemRewards != null && itemRewards.Count > 0)
            {
                foreach (ItemGroup thisItemReward in itemRewards.ToArray())
                {
                    GameObject newRewardPanel = Instantiate(genericRewardPrefab, victoryRewardsDefaultOthersPanel.transform);
                    newRewardPanel.transform.localPosition = Vector3.zero;
                    newRewardPanel.transform.localScale = Vector3.one;
                    // The loaded prefab must carry a VictoryRewardsGenericItem with icon and
                    // quantityText set, because both are used right away without checks.
                    VictoryRewardsGenericItem thisGenericItem = newRewardPanel.GetComponent<VictoryRewardsGenericItem>();
                    sharedManager.SetImageWithUnitySprite(thisGenericItem.icon, thisItemReward.ItemDesign.ImageSprite);
                    thisGenericItem.quantityText.text = @"+" + thisItemReward.quantity;

                    newRewardPanel = Instantiate(genericRewardPrefab, victoryRewardsVIPOthersPanel.transform);
                    newRewardPanel.transform.localPosition = Vector3.zero;
                    newRewardPanel.transform.localScale = Vector3.one;
                    thisGenericItem = newRewardPanel.GetComponent<VictoryRewardsGenericItem>();
                    sharedManager.SetImageWithUnitySprite(thisGenericItem.icon, thisItemReward.ItemDesign.ImageSprite);
                    thisGenericItem.quantityText.text = @"+" + thisItemReward.quantity;
                    yield return null;
                }
            }

            yield break;
        }

    }

    /// <summary>
    /// Holds the icon and quantity label of one reward item panel, so the rewards coroutine can
    /// fill them after instantiating the prefab.
    /// </summary>
    public class VictoryRewardsGenericItem : MonoBehaviour
    {
        public GameObject icon;
        public Text quantityText;
    }
}
