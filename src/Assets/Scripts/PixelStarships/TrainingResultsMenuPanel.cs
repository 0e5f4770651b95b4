/*
 * Shows the outcome of a character's training session and animates the stat gains. Whoever opens
 * the panel first sets the three static inputs: the character entity, the training design and
 * whether the session was rushed. OpenMenu shows a wait panel and asks TrainingManager to rush or
 * finish the training, with UpdateTrainingResults as the reply callback. It then paints the
 * pre-training values from the local character straight away. When the reply arrives, the callback
 * compares the server's character with the local one and tweens each trained stat's gain. It then
 * copies the new values into the local character and reveals the close button. On an error it
 * sends the player to LoadingScene.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Controller for TrainingResults menu panel
    /// </summary>
    public class TrainingResultsMenuPanel :
        DialogPanel
    {
        /// <summary>
        /// Static inputs shared by every instance; OpenMenu, InitializeTrainingResults and
        /// CloseMenu all dereference selectedCharacterEntity, so it must be set before the panel
        /// opens.
        /// </summary>
        public static CharacterEntity selectedCharacterEntity;
        public static TrainingDesign trainingDesign;
        /// <summary>
        /// Picks RushTraining (true) or FinishTraining (false) in OpenMenu.
        /// </summary>
        public static bool rushed;
        
        // singleton GameObject
        private static GameObject singletonObject;

        public GameObject characterPortrait;

        public GameObject statsPanel;
        public Text characterLevelText;
        public GameObject characterXPBarFrame;
        public GameObject characterXPBar;
        public Text characterXPText;

        public Text statsHpText;
        public Text statsAttackText;
        public Text statsRepairText;
        public Text statsAbilityText;
        public Text statsStaminaText;
        public Text statsPilotText;
        public Text statsShieldText;
        public Text statsEngineText;
        public Text statsWeaponText;
        
        /// <summary>
        /// One result panel per stat plus XP; each is shown only when the training design's
        /// matching chance is above zero and hidden otherwise.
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
        /// Activated only in UpdateTrainingResults after a successful reply, so an error path never
        /// exposes it.
        /// </summary>
        public GameObject closeButton;

        /// <summary>
        /// Same single-instance pattern as the other menu panels: only the first instance stores
        /// itself and runs base.Awake.
        /// </summary>
        protected override void Awake()
        {
            
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();
            }
        }

        // Override
        public override void OpenMenu()
        {
            // base.OpenMenu runs before the instance check, so even a duplicate goes through the
            // base open once before destroying itself.
            base.OpenMenu();

            if (singletonObject == gameObject)
            {
                uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
                
                // Both the rush and finish requests report back through this one delegate, so
                // UpdateTrainingResults is the single place the reply is handled.
                TrainingManager.TrainingCompleteDelegate del = UpdateTrainingResults;

                if (rushed)
                {
                    // The current time is sent in .NET's sortable "s" format, yyyy-MM-ddTHH:mm:ss,
                    // with no time zone suffix.
                    SingletonManager<TrainingManager>.Instance.RushTraining(
                        selectedCharacterEntity.Character.CharacterId,
                        Singleton<SharedManager>.Instance.CurrentTime().ToString("s"),
                        del);
                }
                else
                {
                    SingletonManager<TrainingManager>.Instance.FinishTraining(
                        selectedCharacterEntity.Character.CharacterId,
                        del
                       );
                }
                
                
                // The pre-training values are painted after the request is sent;
                // UpdateTrainingResults later repaints level, XP and the result panels from the
                // reply.
                InitializeTrainingResults();
            }
            else
            {
                Destroy(gameObject);
            }
        }
        
        /// <summary>
        /// Fills the panel from the local character as it stood before the reply: portrait, level,
        /// XP bar, the nine stat lines and the current improvement value for each trained stat.
        /// </summary>
        public void InitializeTrainingResults()
        {
            Character selectedCharacter = selectedCharacterEntity.Character;
        
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(
                characterPortrait.GetComponent<Image>(),
                selectedCharacter.ProfileSprite);

            // The level cap is written into the format, so level 12 shows as "LVL: 12/40" with the
            // label localized.
            characterLevelText.text = string.Format("{0}: {1}/40",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("LVL"),
                selectedCharacter.Level);

            // XP needed for the next level depends on both that level and the character design's
            // rarity.
            int requiredXp =
                SingletonManager<CharacterManager>.Instance.GetXPRequired(
                    selectedCharacter.Level + 1,
                    selectedCharacter.CharacterDesign.Rarity);

            characterXPText.text =
                Singleton<SharedManager>.Instance.ConvertNumToString(selectedCharacter.Xp) +
                "/" +
                Singleton<SharedManager>.Instance.ConvertNumToString(requiredXp);

            // Both operands are cast to float because integer division would floor the ratio; 300
            // of 1200 XP gives a fill of 0.25 instead of 0.
            characterXPBar.GetComponent<Image>().fillAmount = (float)selectedCharacter.Xp / (float)requiredXp;

            // Stat values are cast to int, truncating any fraction; stamina alone is formatted
            // without the cast.
            statsHpText.text = string.Format("{0}: {1}",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("HP"),
                (int)selectedCharacter.currentStats.HP);
            statsAttackText.text = string.Format("{0}: {1}",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ATK"),
                (int)selectedCharacter.currentStats.ATK);
            statsRepairText.text = string.Format("{0}: {1}",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("RPR"),
                (int)selectedCharacter.currentStats.RPR);
            statsAbilityText.text = string.Format("{0}: {1}",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ABL"),
                (int)selectedCharacter.currentStats.ABL);
            statsStaminaText.text = string.Format("{0}: {1}",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("STA"),
                selectedCharacter.currentStats.STA);
            statsPilotText.text = string.Format("{0}: {1}",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("PLT"),
                (int)selectedCharacter.currentStats.PLT);
            statsShieldText.text = string.Format("{0}: {1}",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SHL"),
                (int)selectedCharacter.currentStats.SHL);
            statsEngineText.text = string.Format("{0}: {1}",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ENG"),
                (int)selectedCharacter.currentStats.ENG);
            statsWeaponText.text = string.Format("{0}: {1}",
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WPN"),
                (int)selectedCharacter.currentStats.WPN);

            // A result panel appears only for stats this training design can raise, that is, where
            // the matching chance is above zero.
            if (trainingDesign.HpChance > 0)
            {
                hpTrainingResult.gameObject.SetActive(true);
                hpTrainingResult.text.text = selectedCharacter.HpImprovement + "%";
            }
            else
            {
                hpTrainingResult.gameObject.SetActive(false);
            }
            if (trainingDesign.AttackChance > 0)
            {
                attackTrainingResult.gameObject.SetActive(true);
                attackTrainingResult.text.text = selectedCharacter.AttackImprovement + "%";
            }
            else
            {
                attackTrainingResult.gameObject.SetActive(false);
            }
            if (trainingDesign.RepairChance > 0)
            {
                repairTrainingResult.gameObject.SetActive(true);
                repairTrainingResult.text.text = selectedCharacter.RepairImprovement + "%";
            }
            else
            {
                repairTrainingResult.gameObject.SetActive(false);
            }
            if (trainingDesign.AbilityChance > 0)
            {
                abilityTrainingResult.gameObject.SetActive(true);
                abilityTrainingResult.text.text = selectedCharacter.AbilityImprovement + "%";
            }
            else
            {
                abilityTrainingResult.gameObject.SetActive(false);
            }
            if (trainingDesign.StaminaChance > 0)
            {
                staminaTrainingResult.gameObject.SetActive(true);
                // Stamina and XP gains are shown as plain numbers, while the other stats get a "%"
                // suffix.
                staminaTrainingResult.text.text = selectedCharacter.StaminaImprovement.ToString();
            }
            else
            {
                staminaTrainingResult.gameObject.SetActive(false);
            }
            if (trainingDesign.PilotChance > 0)
            {
                pilotTrainingResult.gameObject.SetActive(true);
                pilotTrainingResult.text.text = selectedCharacter.PilotImprovement + "%";
            }
            else
            {
                pilotTrainingResult.gameObject.SetActive(false);
            }
            if (trainingDesign.ShieldChance > 0)
            {
                shieldTrainingResult.gameObject.SetActive(true);
                shieldTrainingResult.text.text = selectedCharacter.ShieldImprovement+ "%";
            }
            else
            {
                shieldTrainingResult.gameObject.SetActive(false);
            }
            if (trainingDesign.EngineChance > 0)
            {
                engineTrainingResult.gameObject.SetActive(true);
                engineTrainingResult.text.text = selectedCharacter.EngineImprovement + "%";
            }
            else
            {
                engineTrainingResult.gameObject.SetActive(false);
            }
            if (trainingDesign.WeaponChance > 0)
            {
                weaponTrainingResult.gameObject.SetActive(true);
                weaponTrainingResult.text.text = selectedCharacter.WeaponImprovement + "%";
            }
            else
            {
                weaponTrainingResult.gameObject.SetActive(false);
            }
            if (trainingDesign.XpChance > 0)
            {
                xpTrainingResult.gameObject.SetActive(true);
                // XP panel shows the character's total XP here, which is also the start value for
                // its tween in UpdateTrainingResults.
                xpTrainingResult.text.text = selectedCharacter.Xp.ToString();
            }
            else
            {
                xpTrainingResult.gameObject.SetActive(false);
            }
            
            // Clears the character's training design id locally right after the request is sent,
            // without waiting for the server's reply.
            selectedCharacterEntity.Character.TrainingDesignId = 0;
        }
        
        /// <summary>
        /// Shows one result panel and runs two one-second iTween value tweens on it: the total goes
        /// from totalStart to totalStart plus bonus, and the bonus figure goes from 0 to bonus.
        /// With a start of 10 and a bonus of 3, the total counts 10→13 while the bonus counts 0→3.
        /// A bonus of 0 still runs both tweens but leaves the text white.
        /// </summary>
        public void AnimateTrainingResults(GymMenuTrainingResultPanel panel, int totalStart, int bonus)
        {
            panel.gameObject.SetActive(true);
            panel.bonusText.gameObject.SetActive(true);
            panel.text.color = (bonus > 0) ? Color.green : Color.white;
            // Moves the bonus label down by its own height, keeping its x, so it starts just below
            // its slot.
            panel.bonusText.gameObject.transform.localPosition = 
                new Vector3(panel.bonusText.gameObject.transform.localPosition.x,
                    - panel.bonusText.gameObject.GetComponent<RectTransform>().sizeDelta.y, 0);
                
            // iTween calls "onupdate" methods by name on the tweened object, so SetValueText and
            // SetBonusText must exist on panel.gameObject under exactly these names.
            iTween.ValueTo(panel.gameObject,
                iTween.Hash("from", totalStart,
                    "to", totalStart + bonus, "time", 1.0f, "onupdate", "SetValueText"));
            
            iTween.ValueTo(panel.gameObject,
                iTween.Hash("from", 0,
                    "to", bonus, "time", 1.0f, "onupdate", "SetBonusText"));
        }
        
        /// <summary>
        /// Reply handler for both rush and finish requests. The wait panel is closed first on both
        /// branches.
        /// </summary>
        public void UpdateTrainingResults(Character trainedCharacter, ServerMessage error)
        {
            uiManager.CloseWaitPanel();
            if (error == null)
            {
                // The local character still holds pre-training values here; it is overwritten only
                // after the bonuses below are computed.
                Character selectedCharacter = selectedCharacterEntity.Character;
                
                // Level and XP come from the server's copy, so a level-up during training shows at
                // once.
                characterLevelText.text = string.Format("{0}: {1}/40",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("LVL"),
                    trainedCharacter.Level);

                int requiredXp =
                    SingletonManager<CharacterManager>.Instance.GetXPRequired(
                        trainedCharacter.Level + 1,
                        trainedCharacter.CharacterDesign.Rarity);

                characterXPText.text =
                    Singleton<SharedManager>.Instance.ConvertNumToString(trainedCharacter.Xp) +
                    "/" +
                    Singleton<SharedManager>.Instance.ConvertNumToString(requiredXp);

                characterXPBar.GetComponent<Image>().fillAmount = (float) trainedCharacter.Xp / (float) requiredXp;

                // Each bonus is server value minus local value, for example HpImprovement 12 → 15
                // gives hpBonus 3. This must run before the copy further down, or every bonus
                // would be 0.
                int hpBonus = trainedCharacter.HpImprovement - selectedCharacter.HpImprovement;
                int atkBonus = trainedCharacter.AttackImprovement - selectedCharacter.AttackImprovement;
                int prrBonus = trainedCharacter.RepairImprovement - selectedCharacter.RepairImprovement;
                int ablBonus = trainedCharacter.AbilityImprovement - selectedCharacter.AbilityImprovement;
                int staBonus = trainedCharacter.StaminaImprovement - selectedCharacter.StaminaImprovement;
                int pltBonus = trainedCharacter.PilotImprovement - selectedCharacter.PilotImprovement;
                int shlBonus = trainedCharacter.ShieldImprovement - selectedCharacter.ShieldImprovement;
                int engBonus = trainedCharacter.EngineImprovement - selectedCharacter.EngineImprovement;
                int wpnBonus = trainedCharacter.WeaponImprovement - selectedCharacter.WeaponImprovement;
                int xpBonus = trainedCharacter.Xp - selectedCharacter.Xp;
                
                // Stat lines are repainted from the local character's currentStats, the same
                // source InitializeTrainingResults used.
                statsHpText.text = string.Format("{0}: {1}",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("HP"),
                    (int)selectedCharacter.currentStats.HP);
                statsAttackText.text = string.Format("{0}: {1}",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ATK"),
                    (int)selectedCharacter.currentStats.ATK);
                statsRepairText.text = string.Format("{0}: {1}",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("RPR"),
                    (int)selectedCharacter.currentStats.RPR);
                statsAbilityText.text = string.Format("{0}: {1}",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ABL"),
                    (int)selectedCharacter.currentStats.ABL);
                statsStaminaText.text = string.Format("{0}: {1}",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("STA"),
                    selectedCharacter.currentStats.STA);
                statsPilotText.text = string.Format("{0}: {1}",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("PLT"),
                    (int)selectedCharacter.currentStats.PLT);
                statsShieldText.text = string.Format("{0}: {1}",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SHL"),
                    (int)selectedCharacter.currentStats.SHL);
                statsEngineText.text = string.Format("{0}: {1}",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ENG"),
                    (int)selectedCharacter.currentStats.ENG);
                statsWeaponText.text = string.Format("{0}: {1}",
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WPN"),
                    (int)selectedCharacter.currentStats.WPN);
            
                // A trained stat's label turns green only for a positive gain. Untrained stats are
                // reset to white and their panel hidden, so colours left from an earlier session
                // are cleared.
                if (trainingDesign.HpChance > 0)
                {
                    statsHpText.color = (hpBonus > 0) ? Color.green : Color.white;
                    AnimateTrainingResults(hpTrainingResult, selectedCharacter.HpImprovement, hpBonus);
                }
                else
                {
                    statsHpText.color = Color.white;
                    hpTrainingResult.gameObject.SetActive(false);
                }
                if (trainingDesign.AttackChance > 0)
                {
                    statsAttackText.color = (atkBonus > 0) ? Color.green : Color.white;
                    AnimateTrainingResults(attackTrainingResult, selectedCharacter.AttackImprovement, atkBonus);
                }
                else
                {
                    statsAttackText.color = Color.white;
                    attackTrainingResult.gameObject.SetActive(false);
                }
                if (trainingDesign.RepairChance > 0)
                {
                    statsRepairText.color = (prrBonus > 0) ? Color.green : Color.white;
                    AnimateTrainingResults(repairTrainingResult, selectedCharacter.RepairImprovement, prrBonus);
                }
                else
                {
                    statsRepairText.color = Color.white;
                    repairTrainingResult.gameObject.SetActive(false);
                }
                if (trainingDesign.AbilityChance > 0)
                {
                    statsAbilityText.color = (ablBonus > 0) ? Color.green : Color.white;
                    AnimateTrainingResults(abilityTrainingResult, selectedCharacter.AbilityImprovement, ablBonus);
                }
                else
                {
                    statsAbilityText.color = Color.white;
                    abilityTrainingResult.gameObject.SetActive(false);
                }
                if (trainingDesign.StaminaChance > 0)
                {
                    statsStaminaText.color = (staBonus > 0) ? Color.green : Color.white;
                    AnimateTrainingResults(staminaTrainingResult, selectedCharacter.StaminaImprovement, staBonus);
                }
                else
                {
                    statsStaminaText.color = Color.white;
                    staminaTrainingResult.gameObject.SetActive(false);
                }
                if (trainingDesign.PilotChance > 0)
                {
                    statsPilotText.color = (pltBonus > 0) ? Color.green : Color.white;
                    AnimateTrainingResults(pilotTrainingResult, selectedCharacter.PilotImprovement, pltBonus);
                }
                else
                {
                    statsPilotText.color = Color.white;
                    pilotTrainingResult.gameObject.SetActive(false);
                }
                if (trainingDesign.ShieldChance > 0)
                {
                    statsShieldText.color = (shlBonus > 0) ? Color.green : Color.white;
                    AnimateTrainingResults(shieldTrainingResult, selectedCharacter.ShieldImprovement, shlBonus);
                }
                else
                {
                    statsShieldText.color = Color.white;
                    shieldTrainingResult.gameObject.SetActive(false);
                }
                if (trainingDesign.EngineChance > 0)
                {
                    statsEngineText.color = (engBonus > 0) ? Color.green : Color.white;
                    AnimateTrainingResults(engineTrainingResult, selectedCharacter.EngineImprovement, engBonus);
                }
                else
                {
                    statsEngineText.color = Color.white;
                    engineTrainingResult.gameObject.SetActive(false);
                }
                if (trainingDesign.WeaponChance > 0)
                {
                    statsWeaponText.color = (wpnBonus > 0) ? Color.green : Color.white;
                    AnimateTrainingResults(weaponTrainingResult, selectedCharacter.WeaponImprovement, wpnBonus);
                }
                else
                {
                    statsWeaponText.color = Color.white;
                    weaponTrainingResult.gameObject.SetActive(false);
                }
                // XP has no stat label of its own, so only its panel is animated or hidden.
                if (trainingDesign.XpChance > 0)
                {
                    AnimateTrainingResults(xpTrainingResult, selectedCharacter.Xp, xpBonus);
                }
                else
                {
                    xpTrainingResult.gameObject.SetActive(false);
                }

                // Copies the new values into the local character after the tweens have started;
                // the tweens got their start and bonus as ints by value, so this copy does not
                // change them.
                selectedCharacter.HpImprovement = trainedCharacter.HpImprovement;
                selectedCharacter.AttackImprovement = trainedCharacter.AttackImprovement;
                selectedCharacter.RepairImprovement = trainedCharacter.RepairImprovement;
                selectedCharacter.AbilityImprovement = trainedCharacter.AbilityImprovement;
                selectedCharacter.StaminaImprovement = trainedCharacter.StaminaImprovement;
                selectedCharacter.PilotImprovement = trainedCharacter.PilotImprovement;
                selectedCharacter.ShieldImprovement = trainedCharacter.ShieldImprovement;
                selectedCharacter.EngineImprovement = trainedCharacter.EngineImprovement;
                selectedCharacter.WeaponImprovement = trainedCharacter.WeaponImprovement;
                selectedCharacter.Xp = trainedCharacter.Xp;
                
                // Revealed only on success; on failure the player leaves through the error popup
                // instead.
                closeButton.SetActive(true);
            }
            else
            {
                // The error popup shows a localized "Oops" title and the server's message, and its
                // close action leaves this screen.
                uiManager.ShowPopupPanel(
                    SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), 
                    error.Message, 
                    true, 
                    // close action
                    () =>
                    {
                        // Closing the error popup loads LoadingScene rather than returning to this
                        // panel.
                        uiManager.GoToScene("LoadingScene");

                    });

            }
        }
        
        // Override
        public override void CloseMenu()
        {
            // Hides the character's notification object and restarts its wandering before the base
            // close runs.
            selectedCharacterEntity.notification.SetActive(false);
            selectedCharacterEntity.BeginWander();
            base.CloseMenu();
        }
        
    }
}
