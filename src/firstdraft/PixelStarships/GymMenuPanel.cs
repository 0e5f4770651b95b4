/*
 * Drives the gym screen for one crew member who stands in a training room. It lists the training
 * designs that room can run, shows the design the player picks with its duration, chances and
 * cost, and charges resources before starting training. ShowMenu reads the character from
 * selectedCrew, and UpdateGymList builds one button per eligible design. Each button calls
 * SelectGymItem, which sets currentTrainingDesignSelection; the stats views, ConfirmTraining and
 * BeginTraining all read that field. A coroutine swaps the stats panel every few seconds between
 * the character's present stats and a preview of the selected design, and a static field lets only
 * the first panel instance set itself up and show.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Awake and the stats views dereference every stat row, result badge and frame below without
    /// checks, so all inspector references must be assigned before Awake runs.
    /// </summary>
    public class GymMenuPanel : MenuPanel
    {
        /// <summary>
        /// Holds the GameObject of the first GymMenuPanel to run Awake. Being static, it is shared
        /// by every instance; Awake and ShowMenu compare against it so that only that first
        /// instance is configured and displayed.
        /// </summary>
        static GameObject singletonObject;

        /// <summary>
        /// characterPortrait gets the character's profile sprite in ShowMenu, and trainingText and
        /// trainingBar show training capacity used in both stats views.
        /// </summary>
        public GameObject characterPortrait;
        public Text trainingTitleText;
        public GameObject trainingBarFrame;
        public GameObject trainingBar;
        public Text trainingText;
        public GameObject statsPanel;
        /// <summary>
        /// Each stat row's barFrame, currentBar, upgradeBar, upgradeIcon, titleText, barText and
        /// upgradeText are styled in Awake and refilled by the two stats views. statsScience
        /// receives only bar sprites and its localized title, never figures.
        /// </summary>
        public AttributeMenuItem statsHP;
        public AttributeMenuItem statsAttack;
        public AttributeMenuItem statsRepair;
        public AttributeMenuItem statsAbility;
        public AttributeMenuItem statsStamina;
        public AttributeMenuItem statsPilot;
        public AttributeMenuItem statsShield;
        public AttributeMenuItem statsEngine;
        public AttributeMenuItem statsScience;
        public AttributeMenuItem statsWeapon;    
        /// <summary>
        /// itemsSelector is the highlight frame that ActivateTrainingSelector moves onto a button,
        /// itemsList holds the generated design buttons, and selectedItemContainer holds the single
        /// enlarged copy of the chosen design.
        /// </summary>
        public GameObject itemsSelector;
        public GameObject itemsList;
        public GameObject selectedItemContainer;
        public Text selectedItemNameText;
        public Text selectedItemDescriptionText;    
        /// <summary>
        /// The clock icon and time text are hidden for zero-duration designs. The confirm cost icon
        /// and text show a mineral, gas or supply amount, or FREE.
        /// </summary>
        public GameObject trainingTimeIcon;
        public Text trainingTimeText;
        public GameObject confirmTrainingButton;
        public GameObject confirmTrainingCostIcon;
        public Text confirmTrainingCostText;    
        /// <summary>
        /// Result badges for the selected design. SelectGymItem shows a badge only when its chance
        /// is above zero and writes the chance into its text, with a percent sign on every badge
        /// except stamina and XP.
        /// </summary>
        public GymMenuTrainingResultPanel hpTrainingResult;
        public GymMenuTrainingResultPanel attackTrainingResult;
        public GymMenuTrainingResultPanel repairTrainingResult;
        public GymMenuTrainingResultPanel abilityTrainingResult;
        public GymMenuTrainingResultPanel staminaTrainingResult;
        public GymMenuTrainingResultPanel pilotTrainingResult;
        public GymMenuTrainingResultPanel shieldTrainingResult;
        public GymMenuTrainingResultPanel engineTrainingResult;
        public GymMenuTrainingResultPanel weaponTrainingResult;
        public GymMenuTrainingResultPanel xpTrainingResult;        
        /// <summary>
        /// Cloned both for each button in itemsList and for the enlarged copy in
        /// selectedItemContainer; it must carry an Image, since both clones call
        /// GetComponent&lt;Image&gt;.
        /// </summary>
        public GameObject gymItemPrefab;

        /// <summary>
        /// Must hold a CharacterEntity before ShowMenu runs, which reads the character, its current
        /// room and its portrait from it.
        /// </summary>
        public GameObject selectedCrew;        
        /// <summary>
        /// Set by ShowMenu to the character's current room; UpdateGymList filters designs by its
        /// level and item rank.
        /// </summary>
        public RoomEntity gymRoomEntity = null;                

        /// <summary>
        /// Looked up once in Awake and reused, so switching stats views only swaps sprite
        /// references.
        /// </summary>
        Sprite hpSprite;
        Sprite attackSprite;
        Sprite repairSprite;
        Sprite abilitySprite;
        Sprite staminaSprite;
        Sprite pilotSprite;
        Sprite shieldSprite;
        Sprite engineSprite;
        Sprite weaponSprite;
        /// <summary>
        /// upgradeSprite replaces every row icon in the trained preview. Yellow bars mark past
        /// gains in the base view, and green bars mark the design preview.
        /// </summary>
        Sprite upgradeSprite;
        Sprite yellowBarSprite;
        Sprite greenBarSprite;
        /// <summary>
        /// Cost icons; SelectGymItem picks one per design according to cost type and station login.
        /// </summary>
        Sprite mineralSprite;
        Sprite gasSprite;
        Sprite supplySprite;

        /// <summary>
        /// Unit scale given to each new list button and to the selected item's parent, so neither
        /// keeps whatever scale it had before.
        /// </summary>
        Vector3 buttonScale = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// Tells which of the two stats views is on screen. Only StatsPanelAnimation flips it, and
        /// SelectGymItem reads it to redraw the matching view.
        /// </summary>
        bool showingTrainedStats = false;

        /// <summary>
        /// Seconds each stats view stays up before the panel fades. With the 0.5 second fade-out
        /// wait in StatsPanelAnimation, a view changes about every 5.5 seconds.
        /// </summary>
        const float fadeTime = 5f; 
        /// <summary>
        /// Read from selectedCrew in ShowMenu. The stats views and BeginTraining use its Character,
        /// so ShowMenu must run before them.
        /// </summary>
        CharacterEntity selectedCharacter;

        /// <summary>
        /// Design chosen by the latest SelectGymItem call. It is null until that first call, and
        /// ConfirmTraining, ShowTrainedCharacterStats and BeginTraining all read it as set.
        /// </summary>
        TrainingDesign currentTrainingDesignSelection;

        /// <summary>
        /// Only the first instance does any setup: it records itself in singletonObject, then
        /// styles every bar, caches sprites, sets the confirm button states and localizes labels.
        /// Later instances skip all of this, including base.Awake, and remove themselves when
        /// ShowMenu runs on them.
        /// </summary>
        protected override void Awake()
        {
            if (singletonObject == null)
            {
                singletonObject = this.gameObject;
                base.Awake();

                // The training capacity bar uses the same background and fill sprite keys as the
                // stat rows below.
                Singleton<SharedManager>.Instance.SetSpriteKey(trainingBarFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(trainingBar, "statusBarShield", false, Image.Type.Sliced, true);

                Singleton<SharedManager>.Instance.SetSpriteKey(statsHP.barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsAttack.barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsRepair.barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsAbility.barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsStamina.barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsPilot.barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsShield.barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsEngine.barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsScience.barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsWeapon.barFrame, "statusBarBG", false, Image.Type.Sliced, false);

                Singleton<SharedManager>.Instance.SetSpriteKey(statsHP.currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsAttack.currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsRepair.currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsAbility.currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsStamina.currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsPilot.currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsShield.currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsEngine.currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsScience.currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(statsWeapon.currentBar, "statusBarShield", false, Image.Type.Sliced, true);

                // Stat icons are shared by the row icons in the base view and the result badges,
                // so each is looked up only once here.
                hpSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_HP_icon");
                attackSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_ATK_icon");
                repairSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_REPAIR_icon");
                abilitySprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_ABILITY_icon");
                staminaSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_STA_icon");
                pilotSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_PILOT_icon");
                shieldSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_DEF_icon");
                engineSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_ENGINE_icon");
                weaponSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_WEAPON_icon");
                upgradeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("characterLevelUpSign");
                yellowBarSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("attributeBarCellDarkYellow");
                greenBarSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("upgradeBar");

                // Every row's upgrade bar starts yellow to match the base view.
                // ShowTrainedCharacterStats switches the bars to green and ShowBaseCharacterStats
                // sets them back.
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsHP.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAttack.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsRepair.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAbility.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsStamina.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsPilot.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsShield.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsEngine.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsScience.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsWeapon.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);

                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(hpTrainingResult.icon.GetComponent<Image>(), hpSprite, true, Image.Type.Simple);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(attackTrainingResult.icon.GetComponent<Image>(), attackSprite, true, Image.Type.Simple);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(repairTrainingResult.icon.GetComponent<Image>(), repairSprite, true, Image.Type.Simple);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(abilityTrainingResult.icon.GetComponent<Image>(), abilitySprite, true, Image.Type.Simple);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(staminaTrainingResult.icon.GetComponent<Image>(), staminaSprite, true, Image.Type.Simple);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(pilotTrainingResult.icon.GetComponent<Image>(), pilotSprite, true, Image.Type.Simple);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(shieldTrainingResult.icon.GetComponent<Image>(), shieldSprite, true, Image.Type.Simple);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(engineTrainingResult.icon.GetComponent<Image>(), engineSprite, true, Image.Type.Simple);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(weaponTrainingResult.icon.GetComponent<Image>(), weaponSprite, true, Image.Type.Simple);
                // The XP icon is not cached because only the XP badge uses it.
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(xpTrainingResult.icon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Training_XP_icon"), true, Image.Type.Simple);

                Singleton<SharedManager>.Instance.SetSpriteKey(itemsSelector, "roomSelectionBG", true, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(trainingTimeIcon, "clock", true, Image.Type.Simple, false);

                // Kept for SelectGymItem, which sets the confirm cost icon anew for each selected
                // design.
                mineralSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconMineral");
                gasSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconFuel");
                supplySprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Supply_Icon");

                Singleton<SharedManager>.Instance.SetSpriteKey(confirmTrainingButton, "buttonGreen", false, Image.Type.Sliced, false);
                var disableSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("buttonGreenDisabled");
                Singleton<SharedManager>.Instance.SetImageSpriteStates(confirmTrainingButton.GetComponent<Button>(), disableSprite, disableSprite);

                // Labels are localized in place: the text authored on each label serves as the
                // lookup key, so the whole block runs once. A second run would use the already
                // translated text as the key. ShowMenu later overwrites titleText with the
                // character's name.
                titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(titleText.text);
                trainingTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Training") + ":";
                statsHP.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsHP.titleText.text);
                statsAttack.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsAttack.titleText.text);
                statsRepair.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsRepair.titleText.text);
                statsAbility.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsAbility.titleText.text);
                statsStamina.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsStamina.titleText.text);
                statsPilot.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsPilot.titleText.text);
                statsShield.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsShield.titleText.text);
                statsEngine.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsEngine.titleText.text);
                statsScience.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsScience.titleText.text);
                statsWeapon.titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(statsWeapon.titleText.text);
            }
        }

        //--------------------------------------------------------------------------------------------------    
        public override void ShowMenu()
        {
            // Only the instance recorded in singletonObject displays; any other copy destroys its
            // own GameObject instead.
            if (singletonObject == this.gameObject)
            {
                selectedCharacter = selectedCrew.GetComponent<CharacterEntity>();

                // Returns before base.ShowMenu, so the panel stays hidden when the crew member is
                // outside a training room, and gymRoomEntity keeps its earlier value.
                if (selectedCharacter.CurrentRoom.RoomDesign.RoomType != RoomType.Training)
                {
                    return;
                }

                gymRoomEntity = selectedCharacter.CurrentRoom;
                titleText.text = selectedCharacter.Character.CharacterName;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterPortrait.GetComponent<Image>(), selectedCharacter.Character.ProfileSprite, true, Image.Type.Simple);

                // Order matters here: UpdateGymList selects the first design, which sets
                // currentTrainingDesignSelection before the stats animation or any stats view
                // reads it.
                UpdateGymList();

                // Starts the view-swap timer, so the first switch to the other view comes fadeTime
                // seconds after the panel opens.
                StartStatsPanelAnimation();

                base.ShowMenu();
            }
            else
            {
                Destroy(this.gameObject);
            }
        }

        //--------------------------------------------------------------------------------------------------    
        public void UpdateGymList()
        {
            // Builds one button under itemsList for each design the room can run. A design
            // qualifies when its required room level is at or below the room's level,
            // TrainingManager reports it available, and its rank equals the room's item rank.
            // counter advances for every design, shown or not, so each button's index is the
            // design's position in the full trainingDesignList. For example, if designs 0 and 2
            // pass and design 1 does not, the buttons carry indexes 0 and 2.
            int counter = 0;

            GameObject firstButton = null;

            // SelectGymItem walks this same list by position, so the list order must not change
            // between building the buttons and clicking them.
            foreach (TrainingDesign trainingDesign in SingletonManager<TrainingManager>.Instance.trainingDesignList.ToArray())
            {
                if (trainingDesign.RequiredRoomLevel <= gymRoomEntity.room.Level && SingletonManager<TrainingManager>.Instance.TrainingDesignIsAvailable(trainingDesign)  && trainingDesign.Rank == gymRoomEntity.room.RoomDesign.ItemRank)
                {
                    var newContainer = Instantiate<GameObject>(gymItemPrefab, itemsList.transform);
                    newContainer.name = trainingDesign.TrainingName + "Option";
                    newContainer.transform.localScale = buttonScale;
                    newContainer.transform.localPosition = Vector3.zero;
                    // The LayoutElement takes the design sprite's own width and height.
                    // ActivateTrainingSelector later reads these preferred sizes to fit the
                    // highlight frame.
                    newContainer.AddComponent<LayoutElement>();
                    newContainer.GetComponent<LayoutElement>().preferredWidth = trainingDesign.Sprite.Width;
                    newContainer.GetComponent<LayoutElement>().preferredHeight = trainingDesign.Sprite.Height;

                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(newContainer.GetComponent<Image>(), trainingDesign.Sprite, true, Image.Type.Simple);
                    // Button and ButtonData are added at runtime, so the prefab needs neither.
                    // ButtonData carries the index that SelectGymItem maps back to a design.
                    newContainer.AddComponent<Button>();
                    newContainer.AddComponent<ButtonData>();

                    var buttonData = newContainer.GetComponent<ButtonData>();
                    buttonData.index = counter;

                    // newContainer is declared inside the loop body, so each lambda captures its
                    // own button and selects that button.
                    newContainer.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        SelectGymItem(newContainer);
                    });

                    // The first eligible design, in list order, becomes the initial selection.
                    if (firstButton == null)
                    {
                        firstButton = newContainer;
                    }
                }
                counter++;
            }

            // At least one design must pass the filter, because SelectGymItem and
            // ActivateTrainingSelector read components from the button they receive.
            SelectGymItem(firstButton);
        }

        //--------------------------------------------------------------------------------------------------
        // A new design was seleted 
        public void SelectGymItem(GameObject button, float delay = 0f)
        {
            // Maps the clicked button back to its design, shows a large copy of the design's
            // sprite, its name, description, duration, result chances and cost, then redraws the
            // stats view now on screen. A non-zero delay moves only the highlight later through a
            // coroutine, while the rest of the panel updates at once. The click sound plays on
            // every call, including the first selection made by UpdateGymList.
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            if (delay != 0f)
            {
                StartCoroutine(ActivateTrainingSelectorDelayed(button, delay));
            }
            else
            {
                ActivateTrainingSelector(button);
            }

            var buttonData = button.GetComponent<ButtonData>();
            int counter = 0;

            selectedItemContainer.transform.parent.localScale = buttonScale;
            // The previous selection's copy is removed first. DetachChildren also takes the old
            // children off the container at once, so the new copy is the only child even if their
            // destruction waits until later in the frame.
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(selectedItemContainer.transform);
            selectedItemContainer.transform.DetachChildren();

            // Walks the full list with its own counter, so counter equals ButtonData.index for the
            // clicked design. If no position matches, currentTrainingDesignSelection keeps its
            // earlier value.
            foreach (var trainingDesign in SingletonManager<TrainingManager>.Instance.trainingDesignList.ToArray())
            {
                if (counter == buttonData.index)
                {
                    var newContainer = Instantiate<GameObject>(gymItemPrefab, selectedItemContainer.transform);
                    newContainer.name = trainingDesign.TrainingName + "Selection";
                    newContainer.transform.localScale = Vector3.one;
                    newContainer.transform.localPosition = Vector3.zero;

                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(newContainer.GetComponent<Image>(), trainingDesign.Sprite, true, Image.Type.Simple);
                    // preserveAspect keeps the sprite's proportions inside the container, whereas
                    // list buttons are sized exactly to the sprite.
                    newContainer.GetComponent<Image>().preserveAspect = true;

                    currentTrainingDesignSelection = trainingDesign;
                    break;
                }
                counter++;
            }

            selectedItemNameText.GetComponent<Text>().text = currentTrainingDesignSelection.TrainingName;
            selectedItemDescriptionText.GetComponent<Text>().text = currentTrainingDesignSelection.TrainingDescription;

            // A duration of zero or less hides both the clock and the time text; otherwise
            // SharedManager formats the seconds with unit suffixes.
            if (currentTrainingDesignSelection.Duration > 0)
            {
                trainingTimeIcon.SetActive(true);
                trainingTimeText.gameObject.SetActive(true);
                trainingTimeText.GetComponent<Text>().text = Singleton<SharedManager>.Instance.ConvertTimeToString(currentTrainingDesignSelection.Duration, TimeFormat.Suffix, true);
            }
            else
            {
                trainingTimeIcon.SetActive(false);
                trainingTimeText.gameObject.SetActive(false);
            }

            // Each badge is visible only when its chance is above zero. The text is written either
            // way, so a hidden badge still holds the value.
            hpTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.HpChance > 0);
            hpTrainingResult.text.text = currentTrainingDesignSelection.HpChance + "%";
            
            attackTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.AttackChance > 0);
            attackTrainingResult.text.text = currentTrainingDesignSelection.AttackChance + "%";
            
            repairTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.RepairChance > 0);
            repairTrainingResult.text.text = currentTrainingDesignSelection.RepairChance + "%";
            
            abilityTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.AbilityChance > 0);
            abilityTrainingResult.text.text = currentTrainingDesignSelection.AbilityChance + "%";
            
            staminaTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.StaminaChance > 0);
            // Stamina and XP show a plain number with no percent sign, in line with the plain
            // stamina figures in the stats views.
            staminaTrainingResult.text.text = currentTrainingDesignSelection.StaminaChance.ToString();
            
            pilotTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.PilotChance > 0);
            pilotTrainingResult.text.text = currentTrainingDesignSelection.PilotChance + "%";
            
            shieldTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.ShieldChance > 0);
            shieldTrainingResult.text.text = currentTrainingDesignSelection.ShieldChance + "%";
            
            engineTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.EngineChance > 0);
            engineTrainingResult.text.text = currentTrainingDesignSelection.EngineChance + "%";
            
            weaponTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.WeaponChance > 0);
            weaponTrainingResult.text.text = currentTrainingDesignSelection.WeaponChance + "%";

            xpTrainingResult.gameObject.SetActive(currentTrainingDesignSelection.XpChance > 0);
            xpTrainingResult.text.text = currentTrainingDesignSelection.XpChance.ToString();

            // The icon is switched on here and hidden again only in the free branch, so any
            // non-zero cost shows an icon.
            confirmTrainingCostIcon.SetActive(true);

            // Mineral cost comes first: gas is shown only when the mineral cost is zero or less,
            // and FREE only when both are. Under station login the amount is converted to a supply
            // cost and shown with the supply icon. The text turns red when the shown cost exceeds
            // the ship's mineral total; for example, 500 against 400 minerals is red, while 400
            // against 400 is white.
            if (currentTrainingDesignSelection.MineralCost > 0)
            {
                int cost = currentTrainingDesignSelection.MineralCost;
                if (UserManager.stationLogin)
                {
                    cost = Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost(cost);
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(confirmTrainingCostIcon.GetComponent<Image>(), supplySprite, true, Image.Type.Simple);
                    if (cost <= gameManager.playerShipEntity.ship.TotalMinerals)
                        confirmTrainingCostText.color = Color.white;
                    else
                        confirmTrainingCostText.color = Color.red;
                }
                else
                {
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(confirmTrainingCostIcon.GetComponent<Image>(), mineralSprite, true, Image.Type.Simple);
                    if (cost <= gameManager.playerShipEntity.ship.TotalMinerals)
                        confirmTrainingCostText.color = Color.white;
                    else
                        confirmTrainingCostText.color = Color.red;
                }
                confirmTrainingCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(cost);
            }
            else if (currentTrainingDesignSelection.GasCost > 0)
            {
                int cost = currentTrainingDesignSelection.GasCost;
                if (UserManager.stationLogin)
                {
                    cost = Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost(cost);
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(confirmTrainingCostIcon.GetComponent<Image>(), supplySprite, true, Image.Type.Simple);
                    if (cost <= gameManager.playerShipEntity.ship.TotalGas)
                        confirmTrainingCostText.color = Color.white;
                    else
                        confirmTrainingCostText.color = Color.red;
                }
                else
                {
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(confirmTrainingCostIcon.GetComponent<Image>(), gasSprite, true, Image.Type.Simple);
                    if (cost <= gameManager.playerShipEntity.ship.TotalGas)
                        confirmTrainingCostText.color = Color.white;
                    else
                        confirmTrainingCostText.color = Color.red;
                }
                confirmTrainingCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(cost);
            }
            else
            {
                // With nothing to pay, the icon is hidden and the localized FREE text is shown in
                // white.
                confirmTrainingCostIcon.SetActive(false);
                confirmTrainingCostText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("FREE");
                confirmTrainingCostText.color = Color.white;
            }

            // Redraws the view now on screen so it shows the new design without waiting for the
            // next swap.
            if (showingTrainedStats)
                ShowTrainedCharacterStats();
            else
                ShowBaseCharacterStats();
        }

        //--------------------------------------------------------------------------------------------------
        public IEnumerator ActivateTrainingSelectorDelayed(GameObject button, float delay)
        {
            // WaitForSeconds counts scaled game time, so the highlight does not move while
            // Time.timeScale is 0.
            yield return new WaitForSeconds(delay);
            ActivateTrainingSelector(button);
        }

        //--------------------------------------------------------------------------------------------------
        public void ActivateTrainingSelector(GameObject button)
        {
            // Fits the highlight frame around a button at 5 units larger than its preferred size
            // in each dimension; a 100 by 80 button gets a 105 by 85 frame. FollowObject receives
            // the button's transform as its target. The button must have a LayoutElement, which
            // UpdateGymList adds.
            itemsSelector.SetActive(true);
            itemsSelector.GetComponent<RectTransform>().sizeDelta = new Vector2(button.GetComponent<LayoutElement>().preferredWidth + 5f, button.GetComponent<LayoutElement>().preferredHeight + 5f);
            itemsSelector.transform.position = button.transform.position;
            itemsSelector.transform.localScale = button.transform.localScale;
            itemsSelector.GetComponent<global::FollowObject>().target = button.transform;
        }


        //--------------------------------------------------------------------------------------------------
        public void ShowBaseCharacterStats()
        {
            // Draws the character's present stats. Each label shows the current value over the
            // design's final value. Each currentBar fills to the value without training gains, and
            // the yellow upgradeBar fills to the full current value, so the gap between the two
            // fills is the gain from training. For example, HP 120 with HpImprovement 20 and
            // FinalHp 200 gives a current bar of 0.5 and an upgrade bar of 0.6.
            var character = selectedCharacter.Character;

            // Shows training capacity; for example, TrainingUsed 30 with TrainingCapacity 100
            // reads 30/100 and fills 0.3. The float cast on TrainingUsed makes the division
            // fractional.
            trainingText.text = character.TrainingUsed + "/" + character.CharacterDesign.TrainingCapacity;
            trainingBar.GetComponent<Image>().fillAmount = (float)character.TrainingUsed / character.CharacterDesign.TrainingCapacity;

            // The 0.# format shows at most one decimal and drops a trailing .0, so 12.34 shows as
            // 12.3 and 12.0 shows as 12.
            statsHP.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.HP, character.CharacterDesign.FinalHp);
            statsAttack.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.ATK, character.CharacterDesign.FinalAttack);
            statsRepair.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.RPR, character.CharacterDesign.FinalRepair);
            statsAbility.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.ABL, character.CharacterDesign.SpecialAbilityFinalArgument);
            // Stamina has no final design value here, so its current value is shown over itself.
            statsStamina.barText.text = String.Format("{0}/{1}", character.currentStats.STA, character.currentStats.STA);
            statsPilot.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.PLT, character.CharacterDesign.FinalPilot);
            statsShield.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.SHL, character.CharacterDesign.FinalShield);
            statsEngine.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.ENG, character.CharacterDesign.FinalEngine);
            statsWeapon.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.WPN, character.CharacterDesign.FinalWeapon);

            statsHP.currentBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.HP - character.HpImprovement) / character.CharacterDesign.FinalHp);
            statsAttack.currentBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.ATK - character.AttackImprovement) / character.CharacterDesign.FinalAttack);
            statsRepair.currentBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.RPR - character.RepairImprovement) / character.CharacterDesign.FinalRepair);
            statsAbility.currentBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.ABL - character.AbilityImprovement) / character.CharacterDesign.SpecialAbilityFinalArgument);
            // Stamina's current bar is left empty, so only its upgrade bar, filled to current over
            // current below, shows.
            statsStamina.currentBar.GetComponent<Image>().fillAmount = 0;
            statsPilot.currentBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.PLT - character.PilotImprovement) / character.CharacterDesign.FinalPilot);
            statsShield.currentBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.SHL - character.ShieldImprovement) / character.CharacterDesign.FinalShield);
            statsEngine.currentBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.ENG - character.EngineImprovement) / character.CharacterDesign.FinalEngine);
            statsWeapon.currentBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.WPN - character.WeaponImprovement) / character.CharacterDesign.FinalWeapon);

            // The base view labels each row with its own stat icon; the trained view replaces them
            // all with the level-up sign.
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsHP.upgradeIcon.GetComponent<Image>(), hpSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAttack.upgradeIcon.GetComponent<Image>(), attackSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsRepair.upgradeIcon.GetComponent<Image>(), repairSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAbility.upgradeIcon.GetComponent<Image>(), abilitySprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsStamina.upgradeIcon.GetComponent<Image>(), staminaSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsPilot.upgradeIcon.GetComponent<Image>(), pilotSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsShield.upgradeIcon.GetComponent<Image>(), shieldSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsEngine.upgradeIcon.GetComponent<Image>(), engineSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsWeapon.upgradeIcon.GetComponent<Image>(), weaponSprite, false, Image.Type.Simple);

            // Improvements are gains the character already has. A positive gain is coloured
            // yellow, and zero or negative stays white.
            statsHP.upgradeText.text = String.Format("{0}%", character.HpImprovement);
            statsAttack.upgradeText.text = String.Format("{0}%", character.AttackImprovement);
            statsRepair.upgradeText.text = String.Format("{0}%", character.RepairImprovement);
            statsAbility.upgradeText.text = String.Format("{0}%", character.AbilityImprovement);
            statsStamina.upgradeText.text = String.Format("{0}", character.StaminaImprovement);
            statsPilot.upgradeText.text = String.Format("{0}%", character.PilotImprovement);
            statsShield.upgradeText.text = String.Format("{0}%", character.ShieldImprovement);
            statsEngine.upgradeText.text = String.Format("{0}%", character.EngineImprovement);
            statsWeapon.upgradeText.text = String.Format("{0}%", character.WeaponImprovement);

            statsHP.upgradeText.color = character.HpImprovement <= 0 ? Color.white : Color.yellow;
            statsAttack.upgradeText.color = character.AttackImprovement <= 0 ? Color.white : Color.yellow;
            statsRepair.upgradeText.color = character.RepairImprovement <= 0 ? Color.white : Color.yellow;
            statsAbility.upgradeText.color = character.AbilityImprovement <= 0 ? Color.white : Color.yellow;
            statsStamina.upgradeText.color = character.StaminaImprovement <= 0 ? Color.white : Color.yellow;
            statsPilot.upgradeText.color = character.PilotImprovement <= 0 ? Color.white : Color.yellow;
            statsShield.upgradeText.color = character.ShieldImprovement <= 0 ? Color.white : Color.yellow;
            statsEngine.upgradeText.color = character.EngineImprovement <= 0 ? Color.white : Color.yellow;
            statsWeapon.upgradeText.color = character.WeaponImprovement <= 0 ? Color.white : Color.yellow;

            // Resets the upgrade bars to yellow because the trained view may have left them green.
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsHP.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAttack.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsRepair.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAbility.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsStamina.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsPilot.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsShield.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsEngine.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsScience.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsWeapon.upgradeBar.GetComponent<Image>(), yellowBarSprite, false, Image.Type.Sliced, true);

            statsHP.upgradeBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.HP / character.CharacterDesign.FinalHp);
            statsAttack.upgradeBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ATK / character.CharacterDesign.FinalAttack);
            statsRepair.upgradeBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.RPR / character.CharacterDesign.FinalRepair);
            statsAbility.upgradeBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ABL / character.CharacterDesign.SpecialAbilityFinalArgument);
            statsStamina.upgradeBar.GetComponent<Image>().fillAmount = (float)character.currentStats.STA / character.currentStats.STA;
            statsPilot.upgradeBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.PLT / character.CharacterDesign.FinalPilot);
            statsShield.upgradeBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.SHL / character.CharacterDesign.FinalShield);
            statsEngine.upgradeBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ENG / character.CharacterDesign.FinalEngine);
            statsWeapon.upgradeBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.WPN / character.CharacterDesign.FinalWeapon);
        }

        //--------------------------------------------------------------------------------------------------
        // Calls after designation is selected, it will display the current level, plus the improvement for the new level
        public void ShowTrainedCharacterStats()
        {
            // Previews the selected design. Labels add the character's improvement to each current
            // value, and the current bars fill to current over final, which is the full yellow
            // length of the base view. The upgrade bars turn green and fill to the current value
            // plus the current value times the design's chance, over the final value.
            // currentTrainingDesignSelection must already be set by SelectGymItem.
            var character = selectedCharacter.Character;

            trainingText.text = character.TrainingUsed + "/" + character.CharacterDesign.TrainingCapacity;
            trainingBar.GetComponent<Image>().fillAmount = (float)character.TrainingUsed / character.CharacterDesign.TrainingCapacity;

            // For example, HP 120 with HpImprovement 20 and FinalHp 200 reads 140/200.
            statsHP.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.HP + character.HpImprovement, character.CharacterDesign.FinalHp);
            statsAttack.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.ATK + character.AttackImprovement, character.CharacterDesign.FinalAttack);
            statsRepair.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.RPR + character.RepairImprovement, character.CharacterDesign.FinalRepair);
            statsAbility.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.ABL + character.AbilityImprovement, character.CharacterDesign.SpecialAbilityFinalArgument);
            statsStamina.barText.text = String.Format("{0}/{1}", character.currentStats.STA, character.currentStats.STA);
            statsPilot.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.PLT + character.PilotImprovement, character.CharacterDesign.FinalPilot);
            statsShield.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.SHL + character.ShieldImprovement, character.CharacterDesign.FinalShield);
            statsEngine.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.ENG + character.EngineImprovement, character.CharacterDesign.FinalEngine);
            statsWeapon.barText.text = String.Format("{0:0.#}/{1:0.#}", character.currentStats.WPN + character.WeaponImprovement, character.CharacterDesign.FinalWeapon);

            statsHP.currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.HP / character.CharacterDesign.FinalHp);
            statsAttack.currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ATK / character.CharacterDesign.FinalAttack);
            statsRepair.currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.RPR / character.CharacterDesign.FinalRepair);
            statsAbility.currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ABL / character.CharacterDesign.SpecialAbilityFinalArgument);
            statsStamina.currentBar.GetComponent<Image>().fillAmount = (float)character.currentStats.STA / character.currentStats.STA;
            statsPilot.currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.PLT / character.CharacterDesign.FinalPilot);
            statsShield.currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.SHL / character.CharacterDesign.FinalShield);
            statsEngine.currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ENG / character.CharacterDesign.FinalEngine);
            statsWeapon.currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.WPN / character.CharacterDesign.FinalWeapon);

            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsHP.upgradeIcon.GetComponent<Image>(), upgradeSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAttack.upgradeIcon.GetComponent<Image>(), upgradeSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsRepair.upgradeIcon.GetComponent<Image>(), upgradeSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAbility.upgradeIcon.GetComponent<Image>(), upgradeSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsStamina.upgradeIcon.GetComponent<Image>(), upgradeSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsPilot.upgradeIcon.GetComponent<Image>(), upgradeSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsShield.upgradeIcon.GetComponent<Image>(), upgradeSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsEngine.upgradeIcon.GetComponent<Image>(), upgradeSprite, false, Image.Type.Simple);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsWeapon.upgradeIcon.GetComponent<Image>(), upgradeSprite, false, Image.Type.Simple);

            // Upgrade texts now show the design's chances instead of past improvements, in green
            // when above zero.
            statsHP.upgradeText.text = String.Format("{0}%", currentTrainingDesignSelection.HpChance);
            statsAttack.upgradeText.text = String.Format("{0}%", currentTrainingDesignSelection.AttackChance);
            statsRepair.upgradeText.text = String.Format("{0}%", currentTrainingDesignSelection.RepairChance);
            statsAbility.upgradeText.text = String.Format("{0}%", currentTrainingDesignSelection.AbilityChance);
            statsStamina.upgradeText.text = String.Format("{0}", currentTrainingDesignSelection.StaminaChance);
            statsPilot.upgradeText.text = String.Format("{0}%", currentTrainingDesignSelection.PilotChance);
            statsShield.upgradeText.text = String.Format("{0}%", currentTrainingDesignSelection.ShieldChance);
            statsEngine.upgradeText.text = String.Format("{0}%", currentTrainingDesignSelection.EngineChance);
            statsWeapon.upgradeText.text = String.Format("{0}%", currentTrainingDesignSelection.WeaponChance);

            statsHP.upgradeText.color = currentTrainingDesignSelection.HpChance <= 0 ? Color.white : Color.green;
            statsAttack.upgradeText.color = currentTrainingDesignSelection.AttackChance <= 0 ? Color.white : Color.green;
            statsRepair.upgradeText.color = currentTrainingDesignSelection.RepairChance <= 0 ? Color.white : Color.green;
            statsAbility.upgradeText.color = currentTrainingDesignSelection.AbilityChance <= 0 ? Color.white : Color.green;
            statsStamina.upgradeText.color = currentTrainingDesignSelection.StaminaChance <= 0 ? Color.white : Color.green;
            statsPilot.upgradeText.color = currentTrainingDesignSelection.PilotChance <= 0 ? Color.white : Color.green;
            statsShield.upgradeText.color = currentTrainingDesignSelection.ShieldChance <= 0 ? Color.white : Color.green;
            statsEngine.upgradeText.color = currentTrainingDesignSelection.EngineChance <= 0 ? Color.white : Color.green;
            statsWeapon.upgradeText.color = currentTrainingDesignSelection.WeaponChance <= 0 ? Color.white : Color.green;

            // Swaps every upgrade bar to the green sprite so the preview stands apart from the
            // base view's yellow.
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsHP.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAttack.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsRepair.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsAbility.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsStamina.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsPilot.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsShield.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsEngine.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsScience.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(statsWeapon.upgradeBar.GetComponent<Image>(), greenBarSprite, false, Image.Type.Sliced, true);

            // With a chance of zero the green fill equals the current bar; HP 100 over FinalHp 200
            // fills both to 0.5, so stats the design does not train show no green gain.
            statsHP.upgradeBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.HP + (character.currentStats.HP * currentTrainingDesignSelection.HpChance)) / character.CharacterDesign.FinalHp);
            statsAttack.upgradeBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.ATK + (character.currentStats.ATK * currentTrainingDesignSelection.AttackChance)) / character.CharacterDesign.FinalAttack);
            statsRepair.upgradeBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.RPR + (character.currentStats.RPR * currentTrainingDesignSelection.RepairChance)) / character.CharacterDesign.FinalRepair);
            statsAbility.upgradeBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.ABL + (character.currentStats.ABL * currentTrainingDesignSelection.AbilityChance)) / character.CharacterDesign.SpecialAbilityFinalArgument);
            // Stamina's chance is added as a flat amount rather than multiplied, in line with its
            // plain-number label.
            statsStamina.upgradeBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.STA + currentTrainingDesignSelection.StaminaChance) / character.currentStats.STA;
            statsPilot.upgradeBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.PLT + (character.currentStats.PLT * currentTrainingDesignSelection.PilotChance)) / character.CharacterDesign.FinalPilot);
            statsShield.upgradeBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.SHL + (character.currentStats.SHL * currentTrainingDesignSelection.ShieldChance)) / character.CharacterDesign.FinalShield);
            statsEngine.upgradeBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.ENG + (character.currentStats.ENG * currentTrainingDesignSelection.EngineChance)) / character.CharacterDesign.FinalEngine);
            statsWeapon.upgradeBar.GetComponent<Image>().fillAmount = (float)((character.currentStats.WPN + (character.currentStats.WPN * currentTrainingDesignSelection.WeaponChance)) / character.CharacterDesign.FinalWeapon);
        }

        //--------------------------------------------------------------------------------------------------        
        public void ConfirmTraining()
        {
            // Charges for the selected design along one of four paths, checked in this order.
            // Under station login the player pays in supplies; otherwise a mineral shortfall, then
            // a gas shortfall, offers to buy the missing amount with Starbux; otherwise training
            // begins at the listed costs. Only the first matching path runs, so when both minerals
            // and gas are short only minerals are offered.
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            if (UserManager.stationLogin)
            {
                // Converts the mineral cost, or the gas cost when the mineral cost is zero or
                // less, and compares it with the user's Credits. A shortfall shows a popup and
                // starts nothing.
                int supplyCost = Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost(currentTrainingDesignSelection.MineralCost <= 0 ? currentTrainingDesignSelection.GasCost : currentTrainingDesignSelection.MineralCost);
                if (supplyCost > SingletonManager<UserManager>.Instance.user.Credits)
                {
                    uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You don't have enough Supplies to make this purchase."), true);
                }
                else
                {
                    BeginTrainingWithSupplies(supplyCost);
                }
            }
            else if (currentTrainingDesignSelection.MineralCost > gameManager.playerShipEntity.ship.TotalMinerals)
            {
                // The shortfall is what the ship lacks; a cost of 500 with 400 minerals leaves 100
                // to buy, priced in Starbux by SharedManager.
                int leftoverCost = currentTrainingDesignSelection.MineralCost - gameManager.playerShipEntity.ship.TotalMinerals;
                int starbuxCost = Singleton<SharedManager>.Instance.GetStarbuxRequiredToPurchaseResources(leftoverCost);

                // Runs when the conversion reports back. With no error it deducts the ship's
                // mineral total as read at that moment, which brings minerals to zero, and starts
                // training; an error goes to BeginTraining's popup.
                Action<ServerMessage> successAction = (error) =>
                {
                    BeginTraining(gameManager.playerShipEntity.ship.TotalMinerals, 0, error);
                };

                // The purchase runs from the callback given to ShowOptionsPanel, not here, so
                // nothing is bought or started until that callback fires.
                uiManager.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources"), String.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Minerals"), starbuxCost, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Starbux")), () =>
                {
                    uiManager.ConvertStarbuxToResource(gameManager.playerShipEntity.ship.MineralItem, leftoverCost, starbuxCost, successAction);
                });
            }
            else if (currentTrainingDesignSelection.GasCost > gameManager.playerShipEntity.ship.TotalGas)
            {
                // Follows the mineral path with gas, and the success callback deducts only gas.
                int leftoverCost = currentTrainingDesignSelection.GasCost - gameManager.playerShipEntity.ship.TotalGas;
                int starbuxCost = Singleton<SharedManager>.Instance.GetStarbuxRequiredToPurchaseResources(leftoverCost);

                Action<ServerMessage> successAction = (error) =>
                {
                    BeginTraining(0, gameManager.playerShipEntity.ship.TotalGas, error);
                };

                uiManager.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources"), String.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Gas"), starbuxCost, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Starbux")), () =>
                {
                    uiManager.ConvertStarbuxToResource(gameManager.playerShipEntity.ship.GasItem, leftoverCost, starbuxCost, successAction);
                });
            }
            else
            {
                // Both balances cover their costs, so each is deducted as listed.
                BeginTraining(currentTrainingDesignSelection.MineralCost, currentTrainingDesignSelection.GasCost);
            }
        }

        //--------------------------------------------------------------------------------------------------
        public void BeginTrainingWithSupplies(int supplyCost)
        {
            // Starts training with both ship costs at zero, so the ship's minerals and gas stay
            // unchanged.
            BeginTraining(0, 0, null);
        }

        //--------------------------------------------------------------------------------------------------
        public void BeginTraining(int mineralCost = 0, int gasCost = 0, ServerMessage error = null)
        {
            // A null error means success: the costs are deducted from the ship, the character is
            // marked with the design and its end time, the training is registered with
            // TrainingManager, the character starts training and the menu closes. A non-null error
            // shows its message in a popup and changes nothing. Defaults of zero costs and a null
            // error let ConfirmTraining call this directly when no purchase is involved.
            if (error == null)
            {
                gameManager.playerShipEntity.ship.TotalMinerals -= mineralCost;
                gameManager.playerShipEntity.ship.TotalGas -= gasCost;
                uiManager.UpdateResourcePanel();

                DateTime currentTime = Singleton<SharedManager>.Instance.CurrentTime();

                selectedCharacter.Character.TrainingDesignId = currentTrainingDesignSelection.TrainingDesignId;
                // The end time is the start plus Duration seconds; a Duration of 3600 ends one
                // hour after currentTime.
                selectedCharacter.Character.TrainingEndDate = currentTime.Add(new System.TimeSpan(0, 0, currentTrainingDesignSelection.Duration));
                // The start time is passed in the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss.
                SingletonManager<TrainingManager>.Instance.AddTraining(currentTrainingDesignSelection.TrainingDesignId, selectedCharacter.Character.CharacterId, currentTime.ToString("s"));

                // Called after TrainingDesignId and TrainingEndDate are assigned, so those fields
                // already hold the new design and end time when it runs.
                selectedCharacter.StartTraining();

                // The menu closes only on success; on an error the panel stays open so the player
                // can choose again.
                CloseMenu();
            }
            else
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true);
            }
        }

        //--------------------------------------------------------------------------------------------------
        public void RunAction(Action action)
        {
            // Invokes the delegate at once on the caller's thread; a null action throws
            // NullReferenceException.
            action();
        }

        //--------------------------------------------------------------------------------------------------
        public void StartStatsPanelAnimation()
        {
            // ShowMenu calls this each time the panel opens, and the newly started loop makes its
            // first swap fadeTime seconds later.
            StopCoroutine("StatsPanelAnimation");
            StartCoroutine(StatsPanelAnimation());
        }

        //--------------------------------------------------------------------------------------------------
        public IEnumerator StatsPanelAnimation()
        {
            // Runs until Unity stops it, for example when the GameObject is deactivated or
            // destroyed. Each pass waits fadeTime, fades the panel out, flips showingTrainedStats,
            // waits half a second, then fades back in and draws the view the flag now names. A
            // SelectGymItem call during the faded gap already redraws the next view, because the
            // flag has flipped by then.
            while(true)
            {
                yield return new WaitForSeconds(fadeTime);

                // The 0.5 second wait below matches the 0.5 passed here, so the content is swapped
                // once the fade-out has run.
                Singleton<SharedManager>.Instance.FadePanel(statsPanel, 0f, 0.5f);

                if (showingTrainedStats)
                {
                    showingTrainedStats = false;
                }
                else
                {
                    showingTrainedStats = true;
                }

                yield return new WaitForSeconds(0.5f);

                Singleton<SharedManager>.Instance.FadePanel(statsPanel, 1f, 0.5f);

                // The redraw comes right after the fade-in begins, so the new content appears
                // while the panel becomes visible.
                if (showingTrainedStats)
                    ShowTrainedCharacterStats();
                else
                    ShowBaseCharacterStats();
            }
        }
    }
}
