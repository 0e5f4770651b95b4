/*
 * Runs the lab's research screen. It lists the research designs the selected lab room can
 * research, and shows the name, time, cost and stat bars of the chosen one. It starts or rushes
 * research through ResearchManager. UpdateResearchMenu rebuilds the option buttons and passes one
 * to SelectResearchItem, which stores the choice in currentResearchDesignSelection. BuyResearch,
 * ResearchRushChecker, BeginResearch and UpdateResearchMenu itself read that field later. A
 * purchase runs BuyResearch, then BeginResearch or RushResearch, then a server call, then
 * StartResearchComplete or ResearchRushed, which charge resources and rebuild the menu. A
 * coroutine polls the running research every half second and completes it once its time runs out
 * or its state is no longer Researching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Only one instance is ever set up. The first one to wake stores its GameObject in the static
    /// singletonObject. Any later copy skips all setup in Awake and destroys itself the first time
    /// ShowMenu is called on it.
    /// </summary>
    public class ResearchMenuPanel : MenuPanel
    {
        /// <summary>
        /// This one button both starts a new research and rushes the running one.
        /// SelectResearchItem sets whether it can be clicked, and BuyResearch decides which action
        /// a click performs from the current research state.
        /// </summary>
        public GameObject researchMenuBuyButton;
        public GameObject researchMenuBuyCostIcon;
        /// <summary>
        /// Shown only while the selected design is the research now running, so the button reads as
        /// a rush rather than a purchase.
        /// </summary>
        public GameObject researchMenuBuyRushText;
        /// <summary>
        /// Shows a cost number, or the localized "FREE", "BUSY" or "UPGRADE REQUIRED". It turns red
        /// when the number is above what the player holds: Credits for starbux and supplies, the
        /// ship's TotalGas for gas.
        /// </summary>
        public Text researchMenuBuyCostText;
        /// <summary>
        /// Parent of the generated option buttons. UpdateResearchMenu clears and refills it on
        /// every call.
        /// </summary>
        public GameObject researchMenuItemsList;
        public GameObject researchMenuResearchTimeIcon;
        /// <summary>
        /// Holds a single preview image of the selected design. SelectResearchItem rebuilds it on
        /// every selection, and scales its parent to buttonScale.
        /// </summary>
        public GameObject researchMenuSelectedItemContainer;
        public GameObject researchMenuResearchTimeText;
        public GameObject researchMenuSelectedItemNameText;
        public GameObject researchMenuSelectedItemDescriptionText;
        /// <summary>
        /// Highlight frame that ActivateResearchSelector sizes to the chosen button, moves onto it
        /// and sets to follow it.
        /// </summary>
        public GameObject researchMenuItemSelector;

        /// <summary>
        /// Stat rows for missile designs. Each row carries an AttributeMenuItem whose barFrame,
        /// currentBar, upgradeBar, upgradeIcon, barText and upgradeText are filled in
        /// SelectResearchItem. The speed row is shared with craft designs, which can overwrite it.
        /// </summary>
        public GameObject researchMenuInfoSystemDamage;
        public GameObject researchMenuInfoHullDamage;
        public GameObject researchMenuInfoCrewDamage;
        public GameObject researchMenuInfoEMP;
        public GameObject researchMenuInfoSpeed;
        public GameObject researchMenuInfoFlame;

        /// <summary>
        /// Rows that compare the item design's MineralCost and GasCost against the top design in
        /// its chain. They are filled only inside the missile branch.
        /// </summary>
        public GameObject researchMenuInfoMineral;
        public GameObject researchMenuInfoGas;

        /// <summary>
        /// Rows for craft designs. The reload row shows a value derived from Reload by the 60 /
        /// (Reload / 40) formula, not the raw Reload.
        /// </summary>
        public GameObject researchMenuInfoHP;
        public GameObject researchMenuInfoReload;
        public GameObject researchMenuInfoVolley;
        public GameObject researchMenuInfoWeapon;

        /// <summary>
        /// The frame is shown only when the selected design is the running research. The bar's fill
        /// and the progress text are written by StartResearchTimerCoroutine every half second.
        /// </summary>
        public GameObject researchMenuProgressBarFrame;
        public GameObject researchMenuProgressBar;
        public Text researchMenuProgressText;

        /// <summary>
        /// Instantiated both for list options and for the selection preview. Both uses read its
        /// Image component, so the prefab must have one.
        /// </summary>
        public GameObject researchItemPrefab;

        /// <summary>
        /// Must carry a RoomEntity. Its room.Level decides which designs are listed and whether the
        /// selected one needs a lab upgrade.
        /// </summary>
        public GameObject selectedRoom;

        /// <summary>
        /// Set only by SelectResearchItem, and kept across menu rebuilds so UpdateResearchMenu can
        /// select the same design again. It is null until the first selection.
        /// </summary>
        private ResearchDesign currentResearchDesignSelection;
        /// <summary>
        /// Applied to every list option and to the preview container's parent, shrinking them to
        /// 70% on x and y.
        /// </summary>
        private Vector3 buttonScale = new Vector3(0.7f, 0.7f, 1f);

        /// <summary>
        /// Cached once in Awake and swapped onto the cost icon depending on whether the price is
        /// shown in starbux, supplies or gas.
        /// </summary>
        private Sprite starbuxSprite;
        private Sprite supplySprite;
        private Sprite gasSprite;

        /// <summary>
        /// Static, so every instance of this panel sees the same value. Awake sets it on the first
        /// instance and ShowMenu compares against it.
        /// </summary>
        private static GameObject singletonObject;

        /// <summary>
        /// Only the instance that claims singletonObject runs base.Awake and sets up sprites. A
        /// later copy returns immediately and keeps its inspector state untouched.
        /// </summary>
        protected override void Awake()
        {
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();
                // Each stat row gets the same four sprite keys: "statusBarBG" for barFrame,
                // "statusBarShield" for currentBar, "upgradeBar" for upgradeBar and
                // "characterLevelUpSign" for upgradeIcon. Only the currentBar and upgradeBar calls
                // pass true as the last argument. SelectResearchItem later sets fillAmount on
                // those two bars.
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoSystemDamage.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoHullDamage.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoCrewDamage.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoEMP.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoFlame.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoHP.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoMineral.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoGas.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoReload.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoVolley.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoWeapon.GetComponent<AttributeMenuItem>().barFrame, "statusBarBG", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoSystemDamage.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoHullDamage.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoCrewDamage.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoEMP.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoFlame.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoHP.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoMineral.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoGas.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoReload.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoVolley.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoWeapon.GetComponent<AttributeMenuItem>().currentBar, "statusBarShield", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoSystemDamage.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoHullDamage.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoCrewDamage.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoEMP.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoFlame.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoHP.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoMineral.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoGas.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoReload.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoVolley.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoWeapon.GetComponent<AttributeMenuItem>().upgradeBar, "upgradeBar", false, Image.Type.Sliced, true);
                // The same "buttonGreenDisabled" sprite is passed for both sprite-state slots of
                // the buy button. It appears whenever SelectResearchItem sets interactable to
                // false.
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuBuyButton, "buttonGreen", false, Image.Type.Sliced, false);
                Sprite spriteByKey = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("buttonGreenDisabled");
                Singleton<SharedManager>.Instance.SetImageSpriteStates(researchMenuBuyButton.GetComponent<Button>(), spriteByKey, spriteByKey);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuItemSelector, "roomSelectionBG", true, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuResearchTimeIcon, "clock", true, Image.Type.Simple, false);
                // The progress bar's frame and fill get their own sprites. The fill gets true as
                // its last argument, the same as the stat bars, and StartResearchTimerCoroutine
                // drives its fillAmount.
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuProgressBarFrame, "shipUpgradingBarFrame", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuProgressBar, "shipUpgradingBar", false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoSystemDamage.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoHullDamage.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoCrewDamage.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoEMP.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoHP.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoFlame.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoReload.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoVolley.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoMineral.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(researchMenuInfoGas.GetComponent<AttributeMenuItem>().upgradeIcon, "characterLevelUpSign", false, Image.Type.Simple, false);
                // Looked up by key once here and reused for the cost icon in SelectResearchItem
                // and ResearchRushChecker.
                starbuxSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconCash");
                supplySprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Supply_Icon");
                gasSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconFuel");
                // If a research was already running when the panel woke, this resumes its progress
                // timer. That way completion is still detected even before the menu is first
                // shown.
                InitResearchTimer();
                titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Lab");
            }
        }

        /// <summary>
        /// A duplicate panel that reaches this call destroys itself instead of showing. Only the
        /// singleton ever displays.
        /// </summary>
        public override void ShowMenu()
        {
            if (singletonObject == gameObject)
            {
                // The list and the selection are rebuilt before the base class shows the panel, so
                // it never appears with stale buttons or costs.
                UpdateResearchMenu();
                base.ShowMenu();
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Rebuilds the option list from ResearchManager.researchDesignList, keeping only designs
        /// available at the room's level. It then selects one button through SelectResearchItem,
        /// which also plays the click sound. If no design is available, nothing is selected and the
        /// detail area keeps its previous contents.
        /// </summary>
        public void UpdateResearchMenu()
        {
            RoomEntity roomEntity = selectedRoom.GetComponent<RoomEntity>();
            // Old buttons are destroyed, and also detached right away. Unity's Destroy takes
            // effect at the end of the frame, and detaching keeps them out of the layout and child
            // list until then.
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(researchMenuItemsList.transform);
            researchMenuItemsList.transform.DetachChildren();
            Research currentResearch = SingletonManager<ResearchManager>.Instance.GetCurrentResearch(true);
            // This is true when a research is running but the player last picked a different
            // design that is still available here. Nulling currentResearch then stops the running
            // one from taking the selection back, so the player's pick survives the rebuild.
            bool otherResearchSelected = currentResearch != null && currentResearchDesignSelection != null && currentResearch.ResearchDesignId != currentResearchDesignSelection.ResearchDesignId && SingletonManager<ResearchManager>.Instance.AvailableForResearch(currentResearchDesignSelection, roomEntity.room.Level);
            if (otherResearchSelected)
            {
                currentResearch = null;
            }
            int index = 0;
            GameObject selectedContainer = null;
            // The loop walks a copy of the list. Its order must match the one SelectResearchItem
            // walks, because buttons are matched back to designs by position.
            foreach (ResearchDesign current in SingletonManager<ResearchManager>.Instance.researchDesignList.ToArray())
            {
                bool available = SingletonManager<ResearchManager>.Instance.AvailableForResearch(current, roomEntity.room.Level);
                if (available)
                {
                    // Each button is a fresh prefab copy under the list, reset to buttonScale and
                    // placed at the local origin.
                    GameObject newContainer = Instantiate(researchItemPrefab, researchMenuItemsList.transform);
                    newContainer.name = current.ResearchName + "Option";
                    newContainer.transform.localScale = buttonScale;
                    newContainer.transform.localPosition = Vector3.zero;
                    newContainer.AddComponent<LayoutElement>();
                    // The button's preferred size comes from the design sprite's pixel size.
                    // ActivateResearchSelector reads these LayoutElement values to size the
                    // highlight frame.
                    newContainer.GetComponent<LayoutElement>().preferredWidth = current.Sprite.Width;
                    newContainer.GetComponent<LayoutElement>().preferredHeight = current.Sprite.Height;
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(newContainer.GetComponent<Image>(), current.Sprite, true, Image.Type.Simple, false);
                    newContainer.AddComponent<Button>();
                    newContainer.AddComponent<ButtonData>();
                    ButtonData buttonData = newContainer.GetComponent<ButtonData>();
                    // The category is the design type cast to int and is used only in the log
                    // line. The index is the design's position in the full researchDesignList,
                    // including skipped unavailable designs.
                    buttonData.category = (int)current.ResearchDesignType;
                    buttonData.index = index;
                    // The lambda captures this iteration's newContainer. A click re-selects that
                    // exact button with no delay.
                    newContainer.GetComponent<Button>().onClick.AddListener(delegate
                    {
                        SelectResearchItem(newContainer, 0f);
                    });
                    // The first available button is taken by default. Any later button whose
                    // design matches the stored selection, or the running research, replaces it.
                    // The last match wins. For example, with A, B and C all available and B stored
                    // as the selection: A is taken first, B then replaces it, and C leaves B in
                    // place.
                    bool shouldSelect = selectedContainer == null || (currentResearchDesignSelection != null && currentResearchDesignSelection.ResearchDesignId == current.ResearchDesignId) || (currentResearch != null && currentResearch.ResearchDesignId == current.ResearchDesignId);
                    if (shouldSelect)
                    {
                        selectedContainer = newContainer;
                    }
                }
                // The index counts unavailable designs too, so it stays equal to the position in
                // researchDesignList.
                index++;
            }
            bool hasSelection = selectedContainer != null;
            if (hasSelection)
            {
                SelectResearchItem(selectedContainer, 0f);
            }
        }

        /// <summary>
        /// Handles a click on an option button. It moves the highlight and rebuilds the preview,
        /// then finds the design whose list position equals the button's stored index. It stores
        /// that design as currentResearchDesignSelection and refreshes the name, time, buy-button
        /// state and stat rows from it. The button must carry ButtonData, and the list order must
        /// not have changed since UpdateResearchMenu ran.
        /// </summary>
        public void SelectResearchItem(GameObject button, float delay = 0f)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav", default(Vector3));
            // A non-zero delay moves the highlight through a coroutine after that many seconds.
            // Every caller in this class passes 0, which moves it right away.
            bool hasDelay = delay != 0f;
            if (hasDelay)
            {
                StartCoroutine(ActivateResearchSelectorDelayed(button, delay));
            }
            else
            {
                ActivateResearchSelector(button);
            }
            ButtonData buttonData = button.GetComponent<ButtonData>();
            Debug.LogWarning(button + " Selected: " + buttonData.category + "," + buttonData.index);
            int index = 0;
            // The preview's parent is scaled like the list buttons, while the preview itself is
            // set to scale 1 inside it.
            researchMenuSelectedItemContainer.transform.parent.localScale = buttonScale;
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(researchMenuSelectedItemContainer.transform);
            researchMenuSelectedItemContainer.transform.DetachChildren();
            // The search stops at the first design whose position equals the button's index. If
            // none matches, currentResearchDesignSelection keeps its previous value.
            foreach (ResearchDesign current in SingletonManager<ResearchManager>.Instance.researchDesignList.ToArray())
            {
                bool isSelected = index == buttonData.index;
                if (isSelected)
                {
                    GameObject selectionObject = Instantiate(researchItemPrefab, researchMenuSelectedItemContainer.transform);
                    selectionObject.name = current.ResearchName + "Selection";
                    selectionObject.transform.localScale = Vector3.one;
                    selectionObject.transform.localPosition = Vector3.zero;
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(selectionObject.GetComponent<Image>(), current.Sprite, true, Image.Type.Simple, false);
                    selectionObject.GetComponent<Image>().preserveAspect = true;
                    currentResearchDesignSelection = current;
                    break;
                }
                index++;
            }
            researchMenuSelectedItemNameText.GetComponent<Text>().text = currentResearchDesignSelection.ResearchName;
            researchMenuSelectedItemDescriptionText.GetComponent<Text>().text = currentResearchDesignSelection.ResearchDescription;
            // The clock icon and time text appear only when the design has a positive
            // ResearchTime. Zero or negative hides both.
            bool hasResearchTime = currentResearchDesignSelection.ResearchTime > 0;
            if (hasResearchTime)
            {
                researchMenuResearchTimeIcon.SetActive(true);
                researchMenuResearchTimeText.SetActive(true);
                researchMenuResearchTimeText.GetComponent<Text>().text = Singleton<SharedManager>.Instance.ConvertTimeToString(currentResearchDesignSelection.ResearchTime, TimeFormat.Suffix, true);
            }
            else
            {
                researchMenuResearchTimeIcon.SetActive(false);
                researchMenuResearchTimeText.SetActive(false);
            }
            // The buy area has four states. A different research running shows BUSY, disabled.
            // This research running shows the rush cost. No research running with the room below
            // RequiredLabLevel shows UPGRADE REQUIRED, disabled. Otherwise the purchase cost is
            // shown.
            Research currentResearch = SingletonManager<ResearchManager>.Instance.GetCurrentResearch(false);
            // The progress frame is hidden first and shown again only in the branch where the
            // selected design is the one being researched.
            researchMenuProgressBarFrame.SetActive(false);
            bool isResearching = currentResearch != null;
            if (isResearching)
            {
                bool otherResearchRunning = currentResearch.ResearchDesignId != currentResearchDesignSelection.ResearchDesignId;
                if (otherResearchRunning)
                {
                    researchMenuBuyButton.GetComponent<Button>().interactable = false;
                    researchMenuBuyCostIcon.SetActive(false);
                    researchMenuBuyRushText.SetActive(false);
                    researchMenuBuyCostText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("BUSY");
                    researchMenuBuyCostText.color = Color.white;
                }
                else
                {
                    researchMenuBuyButton.GetComponent<Button>().interactable = true;
                    researchMenuBuyCostIcon.SetActive(true);
                    researchMenuBuyRushText.SetActive(true);
                    researchMenuProgressBarFrame.SetActive(true);
                    // The rush price comes from the research's remaining time. At station login it
                    // is converted to supplies before display and before the affordability check.
                    int rushCost = Singleton<SharedManager>.Instance.GetSpeedUpCostWithConstructionTime(currentResearch.ResearchTimeRemaining, true);
                    bool hasRushCost = rushCost > 0;
                    if (hasRushCost)
                    {
                        bool stationLogin = UserManager.stationLogin;
                        if (stationLogin)
                        {
                            rushCost = Singleton<SharedManager>.Instance.ConvertStarbuxToSupplyCost(rushCost);
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(researchMenuBuyCostIcon, supplySprite, true, Image.Type.Simple, false);
                        }
                        else
                        {
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(researchMenuBuyCostIcon, starbuxSprite, true, Image.Type.Simple, false);
                        }
                        researchMenuBuyCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(rushCost);
                        // Starbux and supplies are both checked against user.Credits, which holds
                        // whichever currency the current login uses.
                        bool canAfford = rushCost <= SingletonManager<UserManager>.Instance.user.Credits;
                        if (canAfford)
                        {
                            researchMenuBuyCostText.color = Color.white;
                        }
                        else
                        {
                            researchMenuBuyCostText.color = Color.red;
                        }
                    }
                    else
                    {
                        // A rush cost of zero or less hides the icon and shows FREE. BuyResearch
                        // then rushes without asking for confirmation.
                        researchMenuBuyCostIcon.SetActive(false);
                        researchMenuBuyCostText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("FREE");
                        researchMenuBuyCostText.color = Color.white;
                    }
                    // The coroutine keeps the rush price current as the remaining time shrinks,
                    // for as long as this design stays both selected and running.
                    StartCoroutine(ResearchRushChecker());
                }
            }
            else
            {
                // The level check is made only when nothing is running. While this design is
                // running, the rush button stays enabled whatever the lab level.
                bool labLevelTooLow = selectedRoom.GetComponent<RoomEntity>().room.Level < currentResearchDesignSelection.RequiredLabLevel;
                if (labLevelTooLow)
                {
                    researchMenuBuyButton.GetComponent<Button>().interactable = false;
                    researchMenuBuyCostIcon.SetActive(false);
                    researchMenuBuyRushText.SetActive(false);
                    researchMenuBuyCostText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("UPGRADE REQUIRED");
                    researchMenuBuyCostText.color = Color.white;
                }
                else
                {
                    researchMenuBuyButton.GetComponent<Button>().interactable = true;
                    researchMenuBuyCostIcon.SetActive(true);
                    researchMenuBuyRushText.SetActive(false);
                    // Starbux cost takes priority. Gas cost is shown only when StarbuxCost is zero
                    // or less. If both are zero or less, the research is shown as FREE.
                    bool hasStarbuxCost = currentResearchDesignSelection.StarbuxCost > 0;
                    if (hasStarbuxCost)
                    {
                        int cost = currentResearchDesignSelection.StarbuxCost;
                        bool stationLogin = UserManager.stationLogin;
                        if (stationLogin)
                        {
                            cost = Singleton<SharedManager>.Instance.ConvertStarbuxToSupplyCost(cost);
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(researchMenuBuyCostIcon, supplySprite, true, Image.Type.Simple, false);
                            researchMenuBuyCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(cost);
                        }
                        else
                        {
                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(researchMenuBuyCostIcon, starbuxSprite, true, Image.Type.Simple, false);
                            researchMenuBuyCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(cost);
                        }
                        bool canAfford = cost <= SingletonManager<UserManager>.Instance.user.Credits;
                        if (canAfford)
                        {
                            researchMenuBuyCostText.color = Color.white;
                        }
                        else
                        {
                            researchMenuBuyCostText.color = Color.red;
                        }
                    }
                    else
                    {
                        bool hasGasCost = currentResearchDesignSelection.GasCost > 0;
                        if (hasGasCost)
                        {
                            bool stationLogin = UserManager.stationLogin;
                            // At station login, gas is priced in supplies and checked against
                            // Credits, matching how BuyResearch charges it.
                            if (stationLogin)
                            {
                                int supplyCost = Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost(currentResearchDesignSelection.GasCost);
                                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(researchMenuBuyCostIcon, supplySprite, true, Image.Type.Simple, false);
                                researchMenuBuyCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(supplyCost);
                                bool canAfford = supplyCost <= SingletonManager<UserManager>.Instance.user.Credits;
                                if (canAfford)
                                {
                                    researchMenuBuyCostText.color = Color.white;
                                }
                                else
                                {
                                    researchMenuBuyCostText.color = Color.red;
                                }
                            }
                            else
                            {
                                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(researchMenuBuyCostIcon.GetComponent<Image>(), gasSprite, true, Image.Type.Simple, false);
                                researchMenuBuyCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(currentResearchDesignSelection.GasCost);
                                // Outside station login, the gas check is against the ship's
                                // TotalGas. The red colour is only a warning here, because
                                // BuyResearch offers to buy the shortfall with starbux.
                                bool hasEnoughGas = currentResearchDesignSelection.GasCost <= MenuPanel.gameManager.playerShipEntity.ship.TotalGas;
                                if (hasEnoughGas)
                                {
                                    researchMenuBuyCostText.color = Color.white;
                                }
                                else
                                {
                                    researchMenuBuyCostText.color = Color.red;
                                }
                            }
                        }
                        else
                        {
                            researchMenuBuyCostIcon.SetActive(false);
                            researchMenuBuyCostText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("FREE");
                            researchMenuBuyCostText.color = Color.white;
                        }
                    }
                }
            }
            // Every stat row is hidden first. Only the branches below switch rows back on, so a
            // design with no item, or with an item that is neither missile nor craft, shows no
            // stats.
            researchMenuInfoSystemDamage.SetActive(false);
            researchMenuInfoHullDamage.SetActive(false);
            researchMenuInfoCrewDamage.SetActive(false);
            researchMenuInfoHP.SetActive(false);
            researchMenuInfoEMP.SetActive(false);
            researchMenuInfoSpeed.SetActive(false);
            researchMenuInfoFlame.SetActive(false);
            researchMenuInfoReload.SetActive(false);
            researchMenuInfoVolley.SetActive(false);
            researchMenuInfoWeapon.SetActive(false);
            researchMenuInfoMineral.SetActive(false);
            researchMenuInfoGas.SetActive(false);
            // The item unlocked by this design and the item of the chain's TopDesign are looked up
            // separately. Bars are scaled against the top item, so a full upgrade bar means this
            // step reaches the chain's maximum.
            ItemDesign itemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByResearchDesignId(currentResearchDesignSelection.ResearchDesignId);
            MissileDesign missileDesign = (itemDesign == null) ? null : itemDesign.MissileDesign;
            CraftDesign craftDesign = (itemDesign == null) ? null : itemDesign.CraftDesign;
            ItemDesign topItemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByResearchDesignId(currentResearchDesignSelection.TopDesign.ResearchDesignId);
            bool isMissile = missileDesign != null;
            if (isMissile)
            {
                // With no parent design, every parent value below stays 0. The current bar is then
                // empty, and the gain equals this design's full value.
                MissileDesign parentMissileDesign = (itemDesign.ParentDesign == null) ? null : itemDesign.ParentDesign.MissileDesign;
                MissileDesign topMissileDesign = topItemDesign.MissileDesign;
                researchMenuInfoSystemDamage.SetActive(true);
                researchMenuInfoHullDamage.SetActive(true);
                researchMenuInfoCrewDamage.SetActive(true);
                researchMenuInfoEMP.SetActive(true);
                researchMenuInfoSpeed.SetActive(true);
                researchMenuInfoFlame.SetActive(true);
                researchMenuInfoMineral.SetActive(true);
                researchMenuInfoGas.SetActive(true);
                // These parent values form the "before" side of every row. The missile or item
                // design's own values form the "after" side.
                double parentSystemDamage = 0.0;
                double parentHullDamage = 0.0;
                double parentCrewDamage = 0.0;
                int parentEmpLength = 0;
                int parentSpeed = 0;
                int parentFireLength = 0;
                int parentMineralCost = 0;
                int parentGasCost = 0;
                bool hasParentMissile = parentMissileDesign != null;
                if (hasParentMissile)
                {
                    parentSystemDamage = parentMissileDesign.SystemDamage;
                    parentHullDamage = parentMissileDesign.HullDamage;
                    parentCrewDamage = parentMissileDesign.CharacterDamage;
                    parentEmpLength = parentMissileDesign.EMPLength;
                    parentSpeed = parentMissileDesign.Speed;
                    parentFireLength = parentMissileDesign.FireLength;
                    parentMineralCost = itemDesign.ParentDesign.MineralCost;
                    parentGasCost = itemDesign.ParentDesign.GasCost;
                }
                // Each missile row appears only when the top design's value is positive, which
                // also keeps the divisions below from using zero. Example: parent hull 2.0, this
                // 3.0, top 5.0. The text reads "2.0/5.0", the current bar fills 0.4, the upgrade
                // bar 0.6, the gain shows "1.0", and the upgrade icon is on.
                bool hasSystemDamage = topMissileDesign.SystemDamage > 0.0;
                if (hasSystemDamage)
                {
                    researchMenuInfoSystemDamage.SetActive(true);
                    double systemDamageGain = missileDesign.SystemDamage - parentSystemDamage;
                    researchMenuInfoSystemDamage.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(systemDamageGain > 0.0);
                    researchMenuInfoSystemDamage.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.0}/{1:0.0}", parentSystemDamage, topMissileDesign.SystemDamage);
                    researchMenuInfoSystemDamage.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(parentSystemDamage / topMissileDesign.SystemDamage);
                    researchMenuInfoSystemDamage.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.0}", systemDamageGain);
                    researchMenuInfoSystemDamage.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)(missileDesign.SystemDamage / topMissileDesign.SystemDamage);
                }
                else
                {
                    researchMenuInfoSystemDamage.SetActive(false);
                }
                bool hasHullDamage = topMissileDesign.HullDamage > 0.0;
                if (hasHullDamage)
                {
                    researchMenuInfoHullDamage.SetActive(true);
                    double hullDamageGain = missileDesign.HullDamage - parentHullDamage;
                    researchMenuInfoHullDamage.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(hullDamageGain > 0.0);
                    researchMenuInfoHullDamage.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.0}/{1:0.0}", parentHullDamage, topMissileDesign.HullDamage);
                    researchMenuInfoHullDamage.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(parentHullDamage / topMissileDesign.HullDamage);
                    researchMenuInfoHullDamage.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.0}", hullDamageGain);
                    researchMenuInfoHullDamage.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)(missileDesign.HullDamage / topMissileDesign.HullDamage);
                }
                else
                {
                    researchMenuInfoHullDamage.SetActive(false);
                }
                bool hasCrewDamage = topMissileDesign.CharacterDamage > 0.0;
                if (hasCrewDamage)
                {
                    researchMenuInfoCrewDamage.SetActive(true);
                    double crewDamageGain = missileDesign.CharacterDamage - parentCrewDamage;
                    researchMenuInfoCrewDamage.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(crewDamageGain > 0.0);
                    researchMenuInfoCrewDamage.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.0}/{1:0.0}", parentCrewDamage, topMissileDesign.CharacterDamage);
                    researchMenuInfoCrewDamage.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(parentCrewDamage / topMissileDesign.CharacterDamage);
                    researchMenuInfoCrewDamage.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.0}", crewDamageGain);
                    researchMenuInfoCrewDamage.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)(missileDesign.CharacterDamage / topMissileDesign.CharacterDamage);
                }
                else
                {
                    researchMenuInfoCrewDamage.SetActive(false);
                }
                // EMP, fire, mineral, gas and volley are integers, so they use plain "parent/top"
                // text. The cast to float before dividing gives fractional fill amounts, not
                // integer division.
                bool hasEmp = topMissileDesign.EMPLength > 0;
                if (hasEmp)
                {
                    researchMenuInfoEMP.SetActive(true);
                    int empGain = missileDesign.EMPLength - parentEmpLength;
                    researchMenuInfoEMP.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(empGain > 0);
                    researchMenuInfoEMP.GetComponent<AttributeMenuItem>().barText.text = parentEmpLength + "/" + topMissileDesign.EMPLength;
                    researchMenuInfoEMP.GetComponent<AttributeMenuItem>().upgradeText.text = empGain.ToString();
                    researchMenuInfoEMP.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = missileDesign.EMPLength / (float)topMissileDesign.EMPLength;
                    researchMenuInfoEMP.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = parentEmpLength / (float)topMissileDesign.EMPLength;
                }
                else
                {
                    researchMenuInfoEMP.SetActive(false);
                }
                // Missile speed is an integer but is formatted with one decimal. A parent speed of
                // 3 and a top of 6 reads "3.0/6.0".
                bool hasSpeed = topMissileDesign.Speed > 0;
                if (hasSpeed)
                {
                    researchMenuInfoSpeed.SetActive(true);
                    int speedGain = missileDesign.Speed - parentSpeed;
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.0}/{1:0.0}", parentSpeed, topMissileDesign.Speed);
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = parentSpeed / (float)topMissileDesign.Speed;
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.0}", speedGain);
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)missileDesign.Speed / (float)topMissileDesign.Speed;
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(speedGain > 0);
                }
                else
                {
                    researchMenuInfoSpeed.SetActive(false);
                }
                bool hasFire = topMissileDesign.FireLength > 0;
                if (hasFire)
                {
                    researchMenuInfoFlame.SetActive(true);
                    int fireGain = missileDesign.FireLength - parentFireLength;
                    researchMenuInfoFlame.GetComponent<AttributeMenuItem>().barText.text = parentFireLength + "/" + topMissileDesign.FireLength;
                    researchMenuInfoFlame.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = parentFireLength / (float)topMissileDesign.FireLength;
                    researchMenuInfoFlame.GetComponent<AttributeMenuItem>().upgradeText.text = fireGain.ToString();
                    researchMenuInfoFlame.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)missileDesign.FireLength / (float)topMissileDesign.FireLength;
                    researchMenuInfoFlame.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(fireGain > 0);
                }
                else
                {
                    researchMenuInfoFlame.SetActive(false);
                }
                // Mineral and gas rows compare item design costs, not missile fields, and use the
                // parent item design's costs as the baseline.
                bool hasMineralCost = topItemDesign.MineralCost > 0;
                if (hasMineralCost)
                {
                    researchMenuInfoMineral.SetActive(true);
                    int mineralGain = itemDesign.MineralCost - parentMineralCost;
                    researchMenuInfoMineral.GetComponent<AttributeMenuItem>().barText.text = parentMineralCost + "/" + topItemDesign.MineralCost;
                    researchMenuInfoMineral.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = parentMineralCost / (float)topItemDesign.MineralCost;
                    researchMenuInfoMineral.GetComponent<AttributeMenuItem>().upgradeText.text = mineralGain.ToString();
                    researchMenuInfoMineral.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)itemDesign.MineralCost / (float)topItemDesign.MineralCost;
                    researchMenuInfoMineral.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(mineralGain > 0);
                }
                else
                {
                    researchMenuInfoMineral.SetActive(false);
                }
                bool hasGasCost = topItemDesign.GasCost > 0;
                if (hasGasCost)
                {
                    researchMenuInfoGas.SetActive(true);
                    int gasGain = itemDesign.GasCost - parentGasCost;
                    researchMenuInfoGas.GetComponent<AttributeMenuItem>().barText.text = parentGasCost + "/" + topItemDesign.GasCost;
                    researchMenuInfoGas.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = parentGasCost / (float)topItemDesign.GasCost;
                    researchMenuInfoGas.GetComponent<AttributeMenuItem>().upgradeText.text = gasGain.ToString();
                    researchMenuInfoGas.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)itemDesign.GasCost / (float)topItemDesign.GasCost;
                    researchMenuInfoGas.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(gasGain > 0);
                }
                else
                {
                    researchMenuInfoGas.SetActive(false);
                }
            }
            // This runs after the missile branch and reuses the speed row. If an item had both a
            // missile and a craft design, the craft flight speed would overwrite the missile
            // speed.
            bool isCraft = craftDesign != null;
            if (isCraft)
            {
                CraftDesign parentCraftDesign = (itemDesign.ParentDesign == null) ? null : itemDesign.ParentDesign.CraftDesign;
                CraftDesign topCraftDesign = topItemDesign.CraftDesign;
                researchMenuInfoHP.SetActive(true);
                researchMenuInfoSpeed.SetActive(true);
                researchMenuInfoReload.SetActive(true);
                researchMenuInfoVolley.SetActive(true);
                int parentHp = 0;
                double parentFlightSpeed = 0.0;
                int parentReload = 0;
                int parentVolley = 0;
                float parentFireRate = 0f;
                bool hasParentCraft = parentCraftDesign != null;
                if (hasParentCraft)
                {
                    parentHp = parentCraftDesign.Hp;
                    parentFlightSpeed = parentCraftDesign.FlightSpeed;
                    parentReload = parentCraftDesign.Reload;
                    parentVolley = parentCraftDesign.Volley;
                    // The derived rate is 60 / (Reload / 40), which equals 2400 / Reload. A Reload
                    // of 80 gives 30 and a Reload of 40 gives 60, so a lower Reload gives a higher
                    // number.
                    parentFireRate = 60f / ((float)parentReload / 40f);
                }
                // Computed unconditionally. If the top Reload is 0, float division gives infinity,
                // but the reload row is then hidden by the check below.
                float topFireRate = 60f / ((float)topCraftDesign.Reload / 40f);
                bool hasHp = topCraftDesign.Hp > 0;
                if (hasHp)
                {
                    researchMenuInfoHP.SetActive(true);
                    // The HP difference is converted to float before display, so it prints without
                    // a decimal when it is whole, for example "50".
                    float hpGain = (float)(craftDesign.Hp - parentHp);
                    researchMenuInfoHP.GetComponent<AttributeMenuItem>().barText.text = parentHp + "/" + topCraftDesign.Hp;
                    researchMenuInfoHP.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = parentHp / (float)topCraftDesign.Hp;
                    researchMenuInfoHP.GetComponent<AttributeMenuItem>().upgradeText.text = hpGain.ToString();
                    researchMenuInfoHP.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = craftDesign.Hp / (float)topCraftDesign.Hp;
                    researchMenuInfoHP.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(hpGain > 0f);
                }
                else
                {
                    researchMenuInfoHP.SetActive(false);
                }
                bool hasFlightSpeed = topCraftDesign.FlightSpeed > 0.0;
                if (hasFlightSpeed)
                {
                    researchMenuInfoSpeed.SetActive(true);
                    double flightSpeedGain = craftDesign.FlightSpeed - parentFlightSpeed;
                    // The "0.#" format prints at most one decimal and drops a trailing zero. A
                    // flight speed of 2.0 reads "2" and 2.5 reads "2.5".
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", parentFlightSpeed, topCraftDesign.FlightSpeed);
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(parentFlightSpeed / topCraftDesign.FlightSpeed);
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", flightSpeedGain);
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)(craftDesign.FlightSpeed / topCraftDesign.FlightSpeed);
                    researchMenuInfoSpeed.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(flightSpeedGain > 0.0);
                }
                else
                {
                    researchMenuInfoSpeed.SetActive(false);
                }
                bool hasReload = topCraftDesign.Reload > 0;
                if (hasReload)
                {
                    researchMenuInfoReload.SetActive(true);
                    // The gain is the difference in the derived rate, not in Reload. For example,
                    // parent Reload 80 (rate 30) to this Reload 60 (rate 40) shows "10" and turns
                    // the upgrade icon on.
                    float fireRateGain = 60f / ((float)craftDesign.Reload / 40f) - parentFireRate;
                    researchMenuInfoReload.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", parentFireRate, topFireRate);
                    // Fills use top Reload divided by this Reload, so lower values fill more. Top
                    // 40 over parent 80 gives 0.5. With no parent Reload the current bar stays
                    // empty.
                    researchMenuInfoReload.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = ((parentReload != 0) ? ((float)topCraftDesign.Reload / (float)parentReload) : 0f);
                    researchMenuInfoReload.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", fireRateGain);
                    // The upgrade bar fills top Reload over this design's Reload. It reaches 1
                    // only when this design has the top design's Reload.
                    researchMenuInfoReload.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)topCraftDesign.Reload / (float)craftDesign.Reload;
                    researchMenuInfoReload.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(fireRateGain > 0f);
                }
                else
                {
                    researchMenuInfoReload.SetActive(false);
                }
                bool hasVolley = topCraftDesign.Volley > 0;
                if (hasVolley)
                {
                    researchMenuInfoVolley.SetActive(true);
                    int volleyGain = craftDesign.Volley - parentVolley;
                    researchMenuInfoVolley.GetComponent<AttributeMenuItem>().barText.text = parentVolley + "/" + topCraftDesign.Volley;
                    researchMenuInfoVolley.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = parentVolley / (float)topCraftDesign.Volley;
                    researchMenuInfoVolley.GetComponent<AttributeMenuItem>().upgradeText.text = volleyGain.ToString();
                    researchMenuInfoVolley.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)craftDesign.Volley / (float)topCraftDesign.Volley;
                    researchMenuInfoVolley.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(volleyGain > 0);
                }
                else
                {
                    researchMenuInfoVolley.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Called from Awake. It resumes the progress display for a research already running, using
        /// the design's full ResearchTime as the total for the bar.
        /// </summary>
        public void InitResearchTimer()
        {
            Research currentResearch = SingletonManager<ResearchManager>.Instance.GetCurrentResearch(false);
            bool hasResearch = currentResearch != null;
            if (hasResearch)
            {
                StartResearchTimer((float)SingletonManager<ResearchManager>.Instance.GetResearchDesignById(currentResearch.ResearchDesignId).ResearchTime, currentResearch);
            }
        }

        /// <summary>
        /// Starts the polling coroutine on this MonoBehaviour. It stops if this GameObject is
        /// disabled or destroyed.
        /// </summary>
        public void StartResearchTimer(float researchTime, Research research)
        {
            StartCoroutine(StartResearchTimerCoroutine(researchTime, research));
        }

        /// <summary>
        /// Polls the given research every half second. It updates the progress text and bar until
        /// the remaining time reaches zero or the state stops being Researching. It then rebuilds
        /// the menu, plays a sound and asks ResearchManager to complete the research.
        /// </summary>
        public IEnumerator StartResearchTimerCoroutine(float researchTime, Research research)
        {
            // A rush sets the state to Completed, which ends this loop on its next check.
            // Completion then goes through the same path as a natural finish.
            while (research.ResearchTimeRemaining > 0.0 && research.ResearchState == ResearchState.Researching)
            {
                double researchTimeRemaining = research.ResearchTimeRemaining;
                researchMenuProgressText.text = Singleton<SharedManager>.Instance.ConvertTimeToString((int)researchTimeRemaining, TimeFormat.Suffix, true);
                // Fill is elapsed over total. With researchTime 600 and 150 remaining, it is 450 /
                // 600 = 0.75.
                researchMenuProgressBar.GetComponent<Image>().fillAmount = (researchTime - (float)researchTimeRemaining) / researchTime;
                yield return new WaitForSeconds(0.5f);
                researchTimeRemaining = research.ResearchTimeRemaining;
            }
            // The menu is rebuilt before CompleteResearch is called, so the refresh reflects the
            // research state as it stands at this moment.
            UpdateResearchMenu();
            SingletonManager<SoundManager>.Instance.PlaySound("chemistry.wav", default(Vector3));
            SingletonManager<ResearchManager>.Instance.CompleteResearch(research);
            yield break;
        }

        /// <summary>
        /// Keeps the rush price on the buy button current while the selected design is the running
        /// research. It stops as soon as the selection changes.
        /// </summary>
        public IEnumerator ResearchRushChecker()
        {
            // Waits one frame before the first check, letting SelectResearchItem finish the same
            // frame's setup before this reads the selection.
            yield return null;
            Research currentResearch = SingletonManager<ResearchManager>.Instance.GetCurrentResearch(false);
            // currentResearch is read only once before the loop. The loop ends when the player
            // selects another design, not when this research itself finishes.
            while (currentResearch != null && currentResearchDesignSelection.ResearchDesignId == currentResearch.ResearchDesignId)
            {
                // The price is recomputed from the remaining time on every pass. At station login
                // it is converted to supplies, as in SelectResearchItem.
                int rushCost = Singleton<SharedManager>.Instance.GetSpeedUpCostWithConstructionTime(currentResearch.ResearchTimeRemaining, true);
                bool hasRushCost = rushCost > 0;
                if (hasRushCost)
                {
                    researchMenuBuyCostIcon.SetActive(true);
                    bool stationLogin = UserManager.stationLogin;
                    if (stationLogin)
                    {
                        rushCost = Singleton<SharedManager>.Instance.ConvertStarbuxToSupplyCost(rushCost);
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(researchMenuBuyCostIcon.GetComponent<Image>(), supplySprite, true, Image.Type.Simple, false);
                    }
                    else
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(researchMenuBuyCostIcon.GetComponent<Image>(), starbuxSprite, true, Image.Type.Simple, false);
                    }
                    researchMenuBuyCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(rushCost);
                    bool canAfford = rushCost <= SingletonManager<UserManager>.Instance.user.Credits;
                    if (canAfford)
                    {
                        researchMenuBuyCostText.color = Color.white;
                    }
                    else
                    {
                        researchMenuBuyCostText.color = Color.red;
                    }
                }
                else
                {
                    researchMenuBuyCostIcon.SetActive(false);
                    researchMenuBuyCostText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("FREE");
                    researchMenuBuyCostText.color = Color.white;
                }
                // The half-second wait matches the progress timer, so the price and the progress
                // bar refresh at the same rate.
                yield return new WaitForSeconds(0.5f);
            }
            yield break;
        }

        /// <summary>
        /// Waits the given number of seconds, then moves the highlight. The button could be
        /// destroyed by then, in which case ActivateResearchSelector does nothing with it.
        /// </summary>
        public IEnumerator ActivateResearchSelectorDelayed(GameObject button, float delay)
        {
            yield return new WaitForSeconds(delay);
            ActivateResearchSelector(button);
            yield break;
        }

        /// <summary>
        /// Sizes the highlight 5 units wider and taller than the button's LayoutElement preferred
        /// size, then places it at the button's position and scale. The button must have a
        /// LayoutElement, which only the list buttons from UpdateResearchMenu get. FollowObject
        /// keeps the highlight on the button afterwards.
        /// </summary>
        public void ActivateResearchSelector(GameObject button)
        {
            bool hasButton = button != null;
            if (hasButton)
            {
                researchMenuItemSelector.SetActive(true);
                researchMenuItemSelector.GetComponent<RectTransform>().sizeDelta = new Vector2(button.GetComponent<LayoutElement>().preferredWidth + 5f, button.GetComponent<LayoutElement>().preferredHeight + 5f);
                researchMenuItemSelector.transform.position = button.transform.position;
                researchMenuItemSelector.transform.localScale = button.transform.localScale;
                researchMenuItemSelector.GetComponent<FollowObject>().target = button.transform;
            }
        }

        /// <summary>
        /// Handles the buy button. If the selected design is the running research, it rushes. If a
        /// different research is running, it does nothing. If nothing is running, it charges for
        /// and starts the selected design.
        /// </summary>
        public void BuyResearch()
        {
            Research currentResearch = SingletonManager<ResearchManager>.Instance.GetCurrentResearch(false);
            bool isResearching = currentResearch != null;
            if (isResearching)
            {
                bool isSelectedResearch = currentResearch.ResearchDesignId == currentResearchDesignSelection.ResearchDesignId;
                if (isSelectedResearch)
                {
                    // At station login the rush price is converted to supplies before the Credits
                    // check, and that converted amount is what ResearchRushed later deducts.
                    int rushCost = Singleton<SharedManager>.Instance.GetSpeedUpCostWithConstructionTime(currentResearch.ResearchTimeRemaining, true);
                    bool hasRushCost = rushCost > 0;
                    if (hasRushCost)
                    {
                        bool stationLogin = UserManager.stationLogin;
                        if (stationLogin)
                        {
                            rushCost = Singleton<SharedManager>.Instance.ConvertStarbuxToSupplyCost(rushCost);
                        }
                        // Players who cannot afford the rush get the insufficient-starbux
                        // dialogue, even at station login. Otherwise a confirmation panel names
                        // the price, and only a confirmation calls RushResearch.
                        bool cannotAfford = rushCost > SingletonManager<UserManager>.Instance.user.Credits;
                        if (cannotAfford)
                        {
                            MenuPanel.uiManager.ShowInsufficientStarbuxDialogue(rushCost);
                        }
                        else
                        {
                            string description = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Speed up research for {0} {1}?"), rushCost, SingletonManager<LocalizationManager>.Instance.GetLocalizedText((!UserManager.stationLogin) ? "Starbux" : "Supplies"));
                            MenuPanel.uiManager.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Rush Research"), description, delegate
                            {
                                RushResearch(currentResearch, rushCost);
                            }, 0f);
                        }
                    }
                    else
                    {
                        // A rush price of zero or less skips the confirmation and rushes right
                        // away with that cost.
                        RushResearch(currentResearch, rushCost);
                    }
                }
            }
            else
            {
                bool stationLogin = UserManager.stationLogin;
                if (stationLogin)
                {
                    // Supplies are priced from StarbuxCost when it is positive, otherwise from
                    // GasCost, otherwise as 0. This is the same order SelectResearchItem uses for
                    // display.
                    int supplyCost = (currentResearchDesignSelection.StarbuxCost > 0) ? Singleton<SharedManager>.Instance.ConvertStarbuxToSupplyCost(currentResearchDesignSelection.StarbuxCost) : ((currentResearchDesignSelection.GasCost > 0) ? Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost(currentResearchDesignSelection.GasCost) : 0);
                    bool notEnoughSupplies = supplyCost > SingletonManager<UserManager>.Instance.user.Credits;
                    if (notEnoughSupplies)
                    {
                        MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You don't have enough Supplies to make this purchase."), true, null, null);
                    }
                    else
                    {
                        BeginResearchWithSupplies(supplyCost);
                    }
                }
                else
                {
                    // Outside station login, starbux is checked first and gas second. A design
                    // with both costs needs enough of each.
                    bool notEnoughStarbux = currentResearchDesignSelection.StarbuxCost > SingletonManager<UserManager>.Instance.user.Credits;
                    if (notEnoughStarbux)
                    {
                        MenuPanel.uiManager.ShowInsufficientStarbuxDialogue(currentResearchDesignSelection.StarbuxCost);
                    }
                    else
                    {
                        // When gas falls short, the player is offered the missing amount for
                        // starbux instead of being refused. For example, GasCost 500 with TotalGas
                        // 300 makes leftoverCost 200, priced in starbux by
                        // GetStarbuxRequiredToPurchaseResources.
                        bool notEnoughGas = currentResearchDesignSelection.GasCost > MenuPanel.gameManager.playerShipEntity.ship.TotalGas;
                        if (notEnoughGas)
                        {
                            int leftoverCost = currentResearchDesignSelection.GasCost - MenuPanel.gameManager.playerShipEntity.ship.TotalGas;
                            int starbuxCost = Singleton<SharedManager>.Instance.GetStarbuxRequiredToPurchaseResources(leftoverCost);
                            Action<ServerMessage> successAction = delegate(ServerMessage error)
                            {
                                // Runs after the starbux-to-gas conversion replies. It charges the
                                // ship's TotalGas as read at that moment, and passes a starbux
                                // cost of 0. Any conversion error goes straight to BeginResearch,
                                // which shows it in a popup.
                                BeginResearch(MenuPanel.gameManager.playerShipEntity.ship.TotalGas, 0, error);
                            };
                            MenuPanel.uiManager.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), new object[]
                            {
                                leftoverCost,
                                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Gas"),
                                starbuxCost,
                                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Starbux")
                            }), delegate
                            {
                                MenuPanel.uiManager.ConvertStarbuxToResource(MenuPanel.gameManager.playerShipEntity.ship.GasItem, leftoverCost, starbuxCost, successAction);
                            }, 0f);
                        }
                        else
                        {
                            // Enough of both: gas and starbux are passed on to BeginResearch and
                            // deducted only after the server accepts the start.
                            BeginResearch(currentResearchDesignSelection.GasCost, currentResearchDesignSelection.StarbuxCost, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows a wait panel and asks ResearchManager to rush by ResearchId. ResearchRushed
        /// receives the reply together with the same research and price.
        /// </summary>
        public void RushResearch(Research rushedResearch, int rushCost)
        {
            MenuPanel.uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
            Action<ServerMessage> callback = delegate(ServerMessage error)
            {
                ResearchRushed(error, rushedResearch, rushCost);
            };
            SingletonManager<ResearchManager>.Instance.RushResearch(rushedResearch.ResearchId, callback);
        }

        /// <summary>
        /// Closes the wait panel. On success it charges the price and marks the research finished
        /// locally. On failure it shows the server's message and changes nothing.
        /// </summary>
        public void ResearchRushed(ServerMessage error, Research currentResearch, int rushCost)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            bool succeeded = error == null;
            if (succeeded)
            {
                // rushCost is already in the login's currency, so Credits loses starbux or
                // supplies to match what was quoted.
                SingletonManager<UserManager>.Instance.user.Credits -= rushCost;
                // ResearchStartDate is moved earlier by the design's full ResearchTime, so the
                // stored start lies at least one full research duration in the past.
                currentResearch.ResearchStartDate = currentResearch.ResearchStartDate.AddSeconds((double)(-(double)currentResearch.ResearchDesign.ResearchTime));
                // Setting Completed ends StartResearchTimerCoroutine's loop on its next poll,
                // which then calls CompleteResearch.
                currentResearch.ResearchState = ResearchState.Completed;
                UpdateResearchMenu();
                // Items and queued builds are switched to the upgraded design right away, without
                // waiting for the timer coroutine to notice the completion.
                UpdateAffectedItems(currentResearch);
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
            }
        }

        /// <summary>
        /// Applies a finished research to the player's ship. Every queued build of the parent item
        /// design in any room, and one ship item of that design, are switched to the design this
        /// research unlocks. Nothing happens when the research unlocks no item or the item has no
        /// parent design.
        /// </summary>
        public void UpdateAffectedItems(Research research)
        {
            ItemDesign itemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByResearchDesignId(research.ResearchDesignId);
            bool hasItemDesign = itemDesign != null && itemDesign.ParentDesign != null;
            if (hasItemDesign)
            {
                ItemDesign parentDesign = itemDesign.ParentDesign;
                // GetItemByItemDesignId returns a single item. Only that one item is upgraded
                // below, while the queues are rewritten in full.
                Item item = SingletonManager<ShipManager>.Instance.playerShip.GetItemByItemDesignId(parentDesign.ItemDesignId);
                ItemDesign upgradedDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByID(itemDesign.ItemDesignId);
                Room[] rooms = SingletonManager<ShipManager>.Instance.playerShip.Rooms.ToArray();
                for (int i = 0; i < rooms.Length; i++)
                {
                    Room room = rooms[i];
                    List<int> manufactureItemDesignIdQueue = room.ManufactureItemDesignIdQueue;
                    // Every queue entry equal to the parent design id is replaced, so duplicate
                    // entries are all upgraded.
                    for (int j = 0; j < manufactureItemDesignIdQueue.Count; j++)
                    {
                        bool isParentDesign = manufactureItemDesignIdQueue[j] == parentDesign.ItemDesignId;
                        if (isParentDesign)
                        {
                            manufactureItemDesignIdQueue[j] = upgradedDesign.ItemDesignId;
                        }
                    }
                    // The edited list is assigned back to the room's property, so any setter logic
                    // on ManufactureItemDesignIdQueue runs.
                    room.ManufactureItemDesignIdQueue = manufactureItemDesignIdQueue;
                }
                if (item != null)
                {
                    item.ItemDesignId = upgradedDesign.ItemDesignId;
                }
            }
        }

        /// <summary>
        /// Supplies are deducted before the server call, and BeginResearch gets zero gas and
        /// starbux so StartResearchComplete deducts nothing more.
        /// </summary>
        public void BeginResearchWithSupplies(int supplyCost)
        {
            SingletonManager<UserManager>.Instance.user.Credits -= supplyCost;
            BeginResearch(0, 0, null);
        }

        /// <summary>
        /// A non-null error means an earlier step failed, such as the starbux-to-gas purchase. It
        /// is shown in a popup and no research is started.
        /// </summary>
        public void BeginResearch(int gasCost = 0, int starbuxCost = 0, ServerMessage error = null)
        {
            bool noError = error == null;
            if (noError)
            {
                SingletonManager<SoundManager>.Instance.PlaySound("chemistry.wav", default(Vector3));
                MenuPanel.uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
                // The new research is built locally with the current time as its start, the
                // Researching state and the player ship's id. Its ResearchId is 0 at this point.
                Research newResearch = new Research();
                newResearch.ResearchDesignId = currentResearchDesignSelection.ResearchDesignId;
                newResearch.ResearchStartDate = Singleton<SharedManager>.Instance.CurrentTime();
                newResearch.ResearchState = ResearchState.Researching;
                newResearch.ShipId = MenuPanel.gameManager.playerShipEntity.ship.ShipId;
                newResearch.ResearchId = 0;
                // The lambda reads currentResearchDesignSelection when the server replies, not
                // when the request is sent. The gas and starbux amounts are captured now.
                Action<ServerMessage> successAction = delegate(ServerMessage error2)
                {
                    StartResearchComplete(error2, currentResearchDesignSelection, newResearch, gasCost, starbuxCost);
                };
                // The server call decides whether the research starts. Nothing is deducted until
                // StartResearchComplete gets a null error.
                SingletonManager<ResearchManager>.Instance.StartResearch(newResearch, MenuPanel.gameManager.playerShipEntity.ship, successAction);
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
            }
        }

        /// <summary>
        /// Closes the wait panel. On success it deducts the captured gas and starbux, starts the
        /// progress timer for the new research, rebuilds the menu and refreshes the resource
        /// display. On failure it only shows the server message.
        /// </summary>
        public void StartResearchComplete(ServerMessage error, ResearchDesign researchDesign, Research newResearch, int gasCost = 0, int starbuxCost = 0)
        {
            MenuPanel.uiManager.CloseWaitPanel();
            bool succeeded = error == null;
            if (succeeded)
            {
                // Deducted only here, after the server accepted the start, so a failed start costs
                // nothing. The supplies path deducted earlier and passes zeros.
                MenuPanel.gameManager.playerShipEntity.ship.TotalGas -= gasCost;
                SingletonManager<UserManager>.Instance.user.Credits -= starbuxCost;
                // The timer uses the design's ResearchTime as the total and will later complete
                // this same Research object.
                StartResearchTimer((float)researchDesign.ResearchTime, newResearch);
                UpdateResearchMenu();
                MenuPanel.uiManager.UpdateResourcePanel();
                // The selection blocker is switched off only on success. The failure branch leaves
                // it as it was.
                MenuPanel.uiManager.selectionBlocker.SetActive(false);
            }
            else
            {
                MenuPanel.uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
            }
        }
    }
}
