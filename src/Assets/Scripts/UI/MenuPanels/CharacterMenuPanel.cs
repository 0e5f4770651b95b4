/*
 * Runs the crew profile menu. It shows one crew member's portrait, rarity badges, level and XP,
 * special ability, and ten attribute bars with a next-level preview, and it offers a level-up
 * button and an equipment sub-menu. ShowMenu reads the Character behind selectedCrew, builds a
 * display copy of it under the sprite panel, and fills every label and bar from that character's
 * design, its current stats, the level-up cost enums and completed research. ToggleEquipMenu
 * switches to the equipment view, which lists gear from the player ship that fits the character's
 * equipment mask; choosing an entry fills the info panel and sets selectedEquipmentItem, and
 * ToggleEquipSelectedItem then wears or removes that item. A static field lets only the first
 * instance set itself up, and any other instance destroys itself when it is asked to show.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Overrides MenuPanel's Awake and ShowMenu and calls the base versions. The titleText,
    /// gameManager and uiManager members used below are not declared here, so they are inherited.
    /// </summary>
    public class CharacterMenuPanel : MenuPanel
    {
        /// <summary>
        /// Static, so every CharacterMenuPanel shares it. The first instance to run Awake stores
        /// its GameObject here and does the setup. Any later instance skips Awake's work entirely
        /// and destroys itself the first time ShowMenu is called on it.
        /// </summary>
        private static GameObject singletonObject;
        /// <summary>
        /// Level-up controls. ShowMenu disables the button when XP is short or the level cap is
        /// reached, and UpgradeCharacter disables it while an upgrade request runs. The icon shows
        /// fuel or supply depending on login mode, and the text shows a cost, the remaining XP,
        /// FREE or MAX LEVEL.
        /// </summary>
        public GameObject characterMenuUpgradeCharacterButton;
        public GameObject characterMenuUpgradeCharacterIcon;
        public Text characterMenuUpgradeCharacterText;

        /// <summary>
        /// Profile widgets filled by ShowMenu. Before adding new children, ShowMenu passes the
        /// sprite panel and the badge panel to DestroyAllChildObjects, so both are rebuilt on every
        /// call.
        /// </summary>
        public GameObject characterMenuCharacterSpritePanel;
        public Text characterMenuCharacterNameText;
        public GameObject characterMenuCharacterBadgePanel;
        public Text characterMenuCharacterDescriptionText;
        public GameObject characterMenuCharacterAbilityInfoIcon;
        public Text characterMenuCharacterAbilityText;
        public GameObject characterMenuCharacterAbilityIcon;
        public Text characterMenuCharacterLevelText;
        public GameObject characterMenuCharacterXPBarFrame;
        public GameObject characterMenuCharacterXPBar;
        public Text characterMenuCharacterXPTitleText;
        public Text characterMenuCharacterXPText;
        public GameObject characterMenuCharacterProfileImage;
        public GameObject characterBadgePrefab;

        /// <summary>
        /// Each of these ten stat objects must carry an AttributeMenuItem. Awake skins its
        /// barFrame, currentBar, upgradeBar and upgradeIcon, and ShowMenu writes its barText,
        /// upgradeText and fill amounts. GetComponent is called on every access and returns null
        /// when the component is absent, so a missing component fails at the first line that
        /// touches it.
        /// </summary>
        public GameObject characterMenuStatsHP;
        public GameObject characterMenuStatsAttack;
        public GameObject characterMenuStatsRepair;
        public GameObject characterMenuStatsAbility;
        public GameObject characterMenuStatsStamina;
        public GameObject characterMenuStatsPilot;
        public GameObject characterMenuStatsShield;
        public GameObject characterMenuStatsEngine;
        public GameObject characterMenuStatsScience;
        public GameObject characterMenuStatsWeapon;
        /// <summary>
        /// ShowProfileSubMenu and ShowEquipSubMenu both set these four panels, always putting the
        /// profile and stats pair opposite to the equipment slots and selection pair.
        /// </summary>
        public GameObject characterMenuProfilePanel;
        public GameObject characterMenuEquipSlotsPanel;
        /// <summary>
        /// Five equipment slots, each with an icon child. UpdateEquipSubMenu shows a slot only when
        /// the character's equipment mask has the bit for that slot's subtype, and shows its icon
        /// only when a worn item of that subtype exists.
        /// </summary>
        public GameObject characterMenuEquipHeadSlot;
        public GameObject characterMenuEquipBodySlot;
        public GameObject characterMenuEquipLegSlot;
        public GameObject characterMenuEquipWeaponSlot;
        public GameObject characterMenuEquipAccessorySlot;
        public GameObject characterMenuEquipHeadSlotIcon;
        public GameObject characterMenuEquipBodySlotIcon;
        public GameObject characterMenuEquipLegSlotIcon;
        public GameObject characterMenuEquipWeaponSlotIcon;
        public GameObject characterMenuEquipAccessorySlotIcon;
        /// <summary>
        /// Label of the button that switches between the two views. Awake localizes it once, using
        /// the editor text as the key, and the sub-menu methods then replace it with a localized
        /// "Profile" or "Equip".
        /// </summary>
        public Text equipProfileButtonText;

        public GameObject characterMenuStatsPanel;

        /// <summary>
        /// ShowEquipSubMenu rebuilds the selection list's children from equipSelectionItemPrefab.
        /// ActivateItemSelector sizes and places the item selector over the chosen entry, and
        /// SelectEquipmentItem fills the info panel texts and the wear/remove button.
        /// </summary>
        public GameObject characterMenuEquipSelectionPanel;
        public GameObject characterMenuEquipSelectionList;
        public GameObject characterMenuEquipItemSelector;
        public GameObject characterMenuEquipSelectionInfoPanel;
        public GameObject characterMenuEquipSelectionInfoItemIcon;
        public Text characterMenuEquipSelectionInfoItemNameText;
        public Text characterMenuEquipSelectionInfoItemDescriptionText;
        public Text characterMenuEquipSelectionInfoItemBonusText;
        public Text characterMenuEquipSelectionInfoItemRemainingText;
        public GameObject characterMenuEquipSelectionWearRemoveButton;
        public Text characterMenuEquipSelectionWearRemoveButtonText;

        public GameObject equipSelectionItemPrefab;
        /// <summary>
        /// Crew whose CharacterEntity the menu shows. It must be set before ShowMenu,
        /// CharacterAbilityInfoButtonClicked or ToggleEquipSelectedItem runs, because each reads
        /// its CharacterEntity component without a null check.
        /// </summary>
        public GameObject selectedCrew;

        /// <summary>
        /// Display-only copy of selectedCrew, rebuilt by each ShowMenu. The equipment methods read
        /// its Character for the equipment mask, the worn items and the donated flag, so ShowMenu
        /// must run before any of them.
        /// </summary>
        private CharacterEntity duplicatedCharacter;
        /// <summary>
        /// Entry last chosen in the equipment list, and the item ToggleEquipSelectedItem acts on.
        /// It keeps its previous value when SelectEquipmentItem receives a null button.
        /// </summary>
        private CharacterMenuEquipSelectionItem selectedEquipmentItem;

        /// <summary>
        /// Loaded once in Awake. ShowMenu places a single legendary badge, a single special badge,
        /// or a row of normal badges sized by the rarity value.
        /// </summary>
        private Sprite normalBadgeSprite;
        private Sprite specialBadgeSprite;
        private Sprite legendaryBadgeSprite;

        /// <summary>
        /// Ability icons indexed by the integer value of SpecialAbilityType. Awake sizes the array
        /// to the enum's name count and fills some of the slots.
        /// </summary>
        private Sprite[] skillSprites;

        /// <summary>
        /// True while the equipment view is shown. ShowEquipSubMenu sets it and ShowProfileSubMenu
        /// clears it, and ToggleEquipMenu reads it to decide which view to open.
        /// </summary>
        private bool equipMenuOpen = false;

        // Awake
        protected override void Awake()
        {
            // Only the owning instance runs the setup below, base.Awake included. A duplicate
            // leaves Awake with nothing initialized, and ShowMenu's else branch then removes it.
            if (singletonObject == null)
            {
                singletonObject = gameObject;

                base.Awake();

                // One slot per enum name, so a cast ability value can index the array directly.
                // Every slot is null until the assignments further down fill some of them.
                this.skillSprites = new Sprite[Enum.GetNames(typeof(SpecialAbilityType)).Length];

                // This single local is reused in turn for the bar background, the current-value
                // fill, the upgrade fill, the disabled button sprite, the XP bar and the level-up
                // sign. Each block must therefore load its sprite before its calls run.
                Sprite attributeBarBg = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("statusBarBG");

                // All ten attribute frames get the same background sprite as sliced images. Only
                // the frames are skinned here; their text is set later in ShowMenu.
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsHP.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsAttack.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsRepair.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsAbility.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsStamina.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsPilot.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsShield.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsEngine.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsScience.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().barFrame, attributeBarBg, false, Image.Type.Sliced, false);
                // The current-value bars take the shield bar sprite, and the block after this one
                // gives the upgrade previews the upgrade bar sprite. ShowMenu later drives both
                // sets only through Image.fillAmount.
                attributeBarBg = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("statusBarShield");
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsHP.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsAttack.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsRepair.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsAbility.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsStamina.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsPilot.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsShield.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsEngine.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsScience.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().currentBar, attributeBarBg, false, Image.Type.Sliced, true);
                attributeBarBg = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("upgradeBar");
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsHP.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsAttack.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsRepair.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsAbility.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsStamina.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsPilot.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsShield.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsEngine.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsScience.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().upgradeBar, attributeBarBg, false, Image.Type.Sliced, true);

                // The cost icon is picked once, here, from UserManager.stationLogin. If that flag
                // changes after Awake, the icon keeps this sprite, while ShowMenu's cost check
                // reads the flag again on every call.
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuUpgradeCharacterIcon, SingletonManager<SpriteManager>.Instance.GetSpriteByKey(!UserManager.stationLogin ? "iconFuel" : "Supply_Icon"), true, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuUpgradeCharacterButton, SingletonManager<SpriteManager>.Instance.GetSpriteByKey("buttonGreen"), false, Image.Type.Sliced, false);
                attributeBarBg = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("buttonGreenDisabled");
                // The same disabled green sprite is passed for both sprite-state arguments of the
                // upgrade button.
                Singleton<SharedManager>.Instance.SetImageSpriteStates(characterMenuUpgradeCharacterButton.GetComponent<Button>(), attributeBarBg, attributeBarBg);

                // The XP frame and its fill share one sprite. Only the fill's fillAmount, set in
                // ShowMenu, separates them visually.
                attributeBarBg = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("shipUpgradingBarFrame");
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuCharacterXPBarFrame, attributeBarBg, false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuCharacterXPBar, attributeBarBg, false, Image.Type.Sliced, true);

                Singleton<SharedManager>.Instance.SetSpriteKey(characterMenuCharacterAbilityInfoIcon, "infoMissileInfoButton", true, Image.Type.Simple, false);

                // Every stat gets the level-up sign as its upgrade icon. ShowMenu turns each icon
                // on only when that stat grows at the next level.
                attributeBarBg = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("characterLevelUpSign");
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsAbility.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsStamina.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsAttack.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsEngine.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsHP.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsPilot.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsRepair.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsScience.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsShield.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().upgradeIcon, attributeBarBg, false, Image.Type.Simple, false);


                // The badge sprites are cached here so ShowMenu does not look them up each time it
                // rebuilds the badge row.
                this.normalBadgeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("CharacterRarityLevelIcon");
                this.specialBadgeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("CharacterRarityLevelIcon_2");
                this.legendaryBadgeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("LegendaryCharactersBadge");

				// Slots 1 to 9, 11 and 12 are filled, and slots 0 and 10 stay null. The highest
				// index written is 12, so SpecialAbilityType needs at least 13 names for these
				// writes to stay in range.
				this.skillSprites [3] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_CaptainCommand");
				this.skillSprites [8] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_AimmingWeakness");
				this.skillSprites [6] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_Disassemble");
				this.skillSprites [7] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_PoisonGas");
				this.skillSprites [4] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_CriticalHack");
				this.skillSprites [5] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_UrgentRepair");
				this.skillSprites [2] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_HealingRain");
				this.skillSprites [1] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_FirstAid");
				this.skillSprites [12] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_fire");
				this.skillSprites [11] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_ice");
				this.skillSprites [9] = SingletonManager<SpriteManager>.Instance.GetSpriteByKey ("Skill_Icon_SetFireLighter");

                // Localized once per owning instance. equipProfileButtonText is looked up by
                // whatever text the label holds when Awake runs, so the editor text must be a
                // localization key.
                titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Profile");
                characterMenuCharacterXPTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Xp") + ":";
                equipProfileButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(equipProfileButtonText.text);
            }
        }

        // ShowMenu
        public override void ShowMenu()
        {
            // Only the instance that claimed singletonObject in Awake fills the menu. Any other
            // instance falls through to the else branch and destroys its own GameObject.
            if (singletonObject == gameObject)
            {
                // This is the real crew member. Everything shown below comes from its Character,
                // while duplicatedCharacter only provides the on-screen figure.
                CharacterEntity characterEntity = selectedCrew.GetComponent<CharacterEntity>();
                Character character = characterEntity.Character;

                // The previous copy is cleared first, so repeated ShowMenu calls do not stack
                // figures inside the sprite panel.
                Singleton<SharedManager>.Instance.DestroyAllChildObjects(characterMenuCharacterSpritePanel.transform);

				// Builds a separate crew entity from the same Character, parented to the sprite
				// panel. The calls that follow reset its transform, stop its animations and hide
				// its level-up icon, power icon, bars, border and bar frame, leaving a still
				// figure for the profile view.
				duplicatedCharacter = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null, characterMenuCharacterSpritePanel, character, null, true);
                duplicatedCharacter.transform.localScale = Vector3.one;
                duplicatedCharacter.transform.localPosition = Vector3.zero;
                duplicatedCharacter.SwitchFacing(false);
                duplicatedCharacter.StopAllPartAnimations();
                duplicatedCharacter.SetLevelUpIconState(false);
                duplicatedCharacter.superPowerIcon.SetActive(false);
                duplicatedCharacter.SetBarState(false);
                duplicatedCharacter.SetBorderState(false);
                duplicatedCharacter.barFrame.SetActive(false);
                // Gear off with standard sprites is the profile look. ShowEquipSubMenu switches to
                // gear on with action sprites, and ShowProfileSubMenu repeats these same two
                // steps.
                duplicatedCharacter.RemoveGears();
                foreach (CharacterPartObject part in duplicatedCharacter.parts)
                {
                    part.ShowStandardSprite();
                }

                characterMenuCharacterNameText.text = character.CharacterName;
                characterMenuCharacterDescriptionText.text = character.CharacterDesign.CharacterDesignDescription;
                // Shows the level against CharacterManager.MAX_CHARACTER_LEVEL, for example
                // "Level: 7/" followed by the cap value.
                characterMenuCharacterLevelText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Level") + ": " + character.Level + "/" + CharacterManager.MAX_CHARACTER_LEVEL;
                // The XP target depends on both the next level and the design's rarity. The same
                // value feeds the XP text, the XP bar, the remaining-XP text and the check that
                // unlocks the upgrade button.
                int xpRequiredForNextLevel = SingletonManager<CharacterManager>.Instance.GetXPRequired(character.Level + 1, character.CharacterDesign.Rarity);
                characterMenuCharacterXPText.text = Singleton<SharedManager>.Instance.ConvertNumToString(character.Xp) + "/" + Singleton<SharedManager>.Instance.ConvertNumToString(xpRequiredForNextLevel);
                // Both operands are cast to float to avoid integer division: 150 of 300 gives 0.5
                // rather than 0. When XP exceeds the target, Image.fillAmount clamps the result to
                // 1.
                characterMenuCharacterXPBar.GetComponent<Image>().fillAmount = (float)character.Xp / (float)xpRequiredForNextLevel;
                Singleton<SharedManager>.Instance.DestroyAllChildObjects(characterMenuCharacterBadgePanel.transform);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuCharacterProfileImage.GetComponent<Image>(), character.ProfileSprite, true, Image.Type.Simple, false);

                // Legendary and Special each get exactly one dedicated badge. Every other rarity
                // loops from 0 to its integer value inclusive, so a rarity whose value is 2 gets
                // three normal badges (i = 0, 1, 2).
                if (character.CharacterDesign.Rarity == Rarity.Legendary)
                {
                    Singleton<SharedManager>.Instance.CreateGameObjectWithSprite(characterBadgePrefab, characterMenuCharacterBadgePanel.transform, legendaryBadgeSprite, Vector3.one, true, Image.Type.Simple);
                }
                else if (character.CharacterDesign.Rarity == Rarity.Special)
                {
                    Singleton<SharedManager>.Instance.CreateGameObjectWithSprite(characterBadgePrefab, characterMenuCharacterBadgePanel.transform, specialBadgeSprite, Vector3.one, true, Image.Type.Simple);
                }
                else
                {
                    for (int i=0; i <= (int)character.CharacterDesign.Rarity; i++)
                    {
                        Singleton<SharedManager>.Instance.CreateGameObjectWithSprite(characterBadgePrefab, characterMenuCharacterBadgePanel.transform, normalBadgeSprite, Vector3.one, true, Image.Type.Simple);
                    }
                }

                // The ability name is looked up in specialAbilityNames by the enum's integer value
                // and then localized. This line runs for None as well, so the names table needs an
                // entry at None's index.
                characterMenuCharacterAbilityText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CharacterManager.specialAbilityNames[(int)character.CharacterDesign.SpecialAbilityType]);
                // None hides the icon. Any other ability takes its sprite from skillSprites by
                // integer value, and the slots Awake left unset hold null.
                if (character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.None)
                {
                    characterMenuCharacterAbilityIcon.SetActive(false);
                }
                else
                {
                    characterMenuCharacterAbilityIcon.SetActive(true);
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuCharacterAbilityIcon.GetComponent<Image>(), this.skillSprites[(int)character.CharacterDesign.SpecialAbilityType], true, Image.Type.Simple, false);
                }

				// upgrade crew panel
				if (character.Xp < xpRequiredForNextLevel || character.Level >= CharacterManager.MAX_CHARACTER_LEVEL) 
                {
                    // Locked branch: XP is below the next-level target, or the level is at or
                    // above the cap. For example, with a target of 300 and Xp of 120 the button is
                    // disabled and the text reads 180 remaining. At the cap it reads MAX LEVEL
                    // whatever the XP.
                    characterMenuUpgradeCharacterButton.GetComponent<Button>().interactable = false;
                    characterMenuUpgradeCharacterIcon.SetActive(false);
                    // The remaining-XP text is used only below the cap. Below the cap this branch
                    // is reached only when Xp is under the target, so the subtraction is positive.
                    characterMenuUpgradeCharacterText.text = character.Level < CharacterManager.MAX_CHARACTER_LEVEL ? string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} xp remaining"), xpRequiredForNextLevel - character.Xp) : SingletonManager<LocalizationManager>.Instance.GetLocalizedText("MAX LEVEL");

                    // All ten upgrade previews, stamina included, are hidden and emptied so no
                    // preview left from an earlier ShowMenu remains visible.
                    characterMenuStatsHP.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsHP.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    characterMenuStatsAttack.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsAttack.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    characterMenuStatsRepair.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsRepair.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    characterMenuStatsAbility.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsAbility.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    characterMenuStatsStamina.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsStamina.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    characterMenuStatsPilot.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsPilot.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    characterMenuStatsShield.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsShield.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    characterMenuStatsEngine.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsEngine.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    characterMenuStatsScience.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsScience.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
					characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                }
				else 
                {
                    // level up costs
                    characterMenuUpgradeCharacterButton.GetComponent<Button>().interactable = true;
                    // Enum.GetValues returns values sorted by their underlying numbers, so
                    // indexing by Level picks the Level-th smallest entry as the base cost.
                    // Legendary characters read a separate enum. Each enum needs more than Level
                    // entries for this index to stay in range.
                    int levelUpGasCost = character.CharacterDesign.Rarity != Rarity.Legendary ? (int)((CharacterLevelUpGasCost[])Enum.GetValues(typeof(CharacterLevelUpGasCost)))[character.Level] : (int)((LegendaryCharacterLevelUpGasCost[])Enum.GetValues(typeof(LegendaryCharacterLevelUpGasCost)))[character.Level];

                    // If a crew level-up cost research has been completed, the highest one lowers
                    // the cost by its Argument, read as a percentage.
                    Research upcostResearch = SingletonManager<ResearchManager>.Instance.GetHighestCompletedResearchOfType(ResearchDesignType.CrewLevelUpCost);
                    if (upcostResearch != null)
                    {
                        // The cost is multiplied before it is divided: a cost of 1000 with
                        // Argument 20 gives 1000 * 80 / 100 = 800. An Argument of 100 or more
                        // drives the cost to zero or below, which the FREE branch further down
                        // displays.
                        levelUpGasCost =(int)Math.Floor((double)(levelUpGasCost * (100 - upcostResearch.ResearchDesign.Argument) / 100));
                    }

					// In station mode the cost is converted to supply and compared with the user's
					// Credits. Otherwise it is compared with the ship's TotalGas. An unaffordable
					// cost turns the text red, but the button stays interactable either way, so
					// here affordability is shown only through the color.
					if (UserManager.stationLogin) {
                        // check station supply
                        levelUpGasCost = Singleton<SharedManager>.Instance.ConvertResourceToSupplyCost(levelUpGasCost);
	                    
						if (levelUpGasCost > SingletonManager<UserManager>.Instance.user.Credits)
	                    {
	                        characterMenuUpgradeCharacterText.color = Color.red;
	                    }
	                    else
	                    {
	                        characterMenuUpgradeCharacterText.color = Color.white;
	                    }
					} else {
						// In ship mode the cost stays in gas units and is checked against the
						// player ship's total gas. The converted station value is not used in this
						// branch.
						if (levelUpGasCost > gameManager.playerShipEntity.ship.TotalGas)
						{
							characterMenuUpgradeCharacterText.color = Color.red;
						}
						else
						{
							characterMenuUpgradeCharacterText.color = Color.white;
						}
					}

                    // A positive cost shows the icon and the formatted number, which in station
                    // mode is the converted supply amount. A cost of zero or less hides the icon
                    // and shows the localized FREE.
                    if (levelUpGasCost > 0)
                    {
                        characterMenuUpgradeCharacterIcon.SetActive(true);
                        characterMenuUpgradeCharacterText.text = Singleton<SharedManager>.Instance.ConvertNumToString(levelUpGasCost);
                    }
                    else // free
                    {
                        characterMenuUpgradeCharacterIcon.SetActive(false);
                        characterMenuUpgradeCharacterText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("FREE");
                    }

                    // level up stats
                    double nextStat = 0;

                    // hp
                    nextStat = (double)character.GetStatForLevel(character.Level + 1, character.CharacterDesign.Hp, character.CharacterDesign.FinalHp, character.HpImprovement, 1);
                    // Every stat block below follows this pattern. GetStatForLevel evaluates the
                    // stat at Level + 1 from the design's start value, its final value and the
                    // character's own improvement. A preview appears only when that value exceeds
                    // the current stat. The gain uses "0.#", so 12.34 prints 12.3 and 5.0 prints
                    // 5. The preview bar is the next value over the design's final value, for
                    // example 60 of 120 gives 0.5.
                    if (nextStat > character.currentStats.HP)
                    {
                        characterMenuStatsHP.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(true);
                        characterMenuStatsHP.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", nextStat - (double)character.currentStats.HP);
						characterMenuStatsHP.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)nextStat / (float)character.CharacterDesign.FinalHp;
                    }
                    else
                    {
                        characterMenuStatsHP.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
						characterMenuStatsHP.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    }

                    // attack
                    nextStat = (double)character.GetStatForLevel(character.Level + 1, character.CharacterDesign.Attack, character.CharacterDesign.FinalAttack, character.AttackImprovement, 1);
                    if (nextStat > character.currentStats.ATK)
                    {
						characterMenuStatsAttack.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(true);
						characterMenuStatsAttack.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", nextStat - (double)character.currentStats.ATK);
						characterMenuStatsAttack.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)nextStat / (float)character.CharacterDesign.FinalAttack;
                    }
                    else
                    {
						characterMenuStatsAttack.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
						characterMenuStatsAttack.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    }
                    // repair
                    nextStat = (double)character.GetStatForLevel(character.Level + 1, character.CharacterDesign.Repair, character.CharacterDesign.FinalRepair, character.RepairImprovement, 1);
					if (nextStat > character.currentStats.RPR)
                    {
						characterMenuStatsRepair.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(true);
						characterMenuStatsRepair.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", nextStat - (double)character.currentStats.RPR);
						characterMenuStatsRepair.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)nextStat / (float)character.CharacterDesign.FinalRepair;
                    }
                    else
                    {
						characterMenuStatsRepair.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
						characterMenuStatsRepair.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    }
                    // ability
                    nextStat = (double)character.GetSpecialAbilityPowerArgumentForLevel(character.Level + 1, character.GetItemEnhancementValue(EnhancementType.Ability));
                    if (nextStat > character.currentStats.ABL)
                    {
						characterMenuStatsAbility.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(true);
						characterMenuStatsAbility.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", nextStat - (double)character.currentStats.ABL);
						characterMenuStatsAbility.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)nextStat / (float)character.CharacterDesign.SpecialAbilityFinalArgument;
                    }
                    else
                    {
						characterMenuStatsAbility.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
						characterMenuStatsAbility.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    }
                    // pilot
                    nextStat = (double)character.GetStatForLevel(character.Level + 1, character.CharacterDesign.Pilot, character.CharacterDesign.FinalPilot, character.PilotImprovement, 1);
                    if (nextStat > character.currentStats.PLT)
                    {
						characterMenuStatsPilot.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(true);
						characterMenuStatsPilot.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", nextStat - (double)character.currentStats.PLT);
						characterMenuStatsPilot.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)nextStat / (float)character.CharacterDesign.FinalPilot;
                    }
                    else
                    {
						characterMenuStatsPilot.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
						characterMenuStatsPilot.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    }
                    // shield
                    nextStat = (double)character.GetStatForLevel(character.Level + 1, character.CharacterDesign.Shield, character.CharacterDesign.FinalShield, character.ShieldImprovement, 1);
                    if (nextStat > character.currentStats.SHL)
                    {
						characterMenuStatsShield.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(true);
						characterMenuStatsShield.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", nextStat - (double)character.currentStats.SHL);
						characterMenuStatsShield.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)nextStat / (float)character.CharacterDesign.FinalShield;
                    }
                    else
                    {
						characterMenuStatsShield.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
						characterMenuStatsShield.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    }
                    // engine
                    nextStat = (double)character.GetStatForLevel(character.Level + 1, character.CharacterDesign.Engine, character.CharacterDesign.FinalEngine, character.EngineImprovement, 1);
                    if (nextStat > character.currentStats.ENG)
                    {
						characterMenuStatsEngine.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(true);
						characterMenuStatsEngine.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", nextStat - (double)character.currentStats.ENG);
						characterMenuStatsEngine.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)nextStat / (float)character.CharacterDesign.FinalEngine;
                    }
                    else
                    {
						characterMenuStatsEngine.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
						characterMenuStatsEngine.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    }
                    // weapon
                    nextStat = (double)character.GetStatForLevel(character.Level + 1, character.CharacterDesign.Weapon, character.CharacterDesign.FinalWeapon, character.WeaponImprovement, 1);
                    if (nextStat > character.currentStats.WPN)
                    {
						characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(true);
						characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().upgradeText.text = string.Format("{0:0.#}", nextStat - (double)character.currentStats.WPN);
						characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = (float)nextStat / (float)character.CharacterDesign.FinalWeapon;
                    }
                    else
                    {
						characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().upgradeIcon.SetActive(false);
						characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().upgradeBar.GetComponent<Image>().fillAmount = 0;
                    }
                }

                // attribute bar
                int maxLevel = CharacterManager.MAX_CHARACTER_LEVEL;

                // hp
                double maxHp = (double)character.GetStatForLevel(maxLevel, character.CharacterDesign.Hp, character.CharacterDesign.FinalHp, character.HpImprovement, 1) + (double)character.GetItemEnhancementValue(EnhancementType.Hp);
                // Bar maxima: each stat is evaluated at the level cap, and that stat's item
                // enhancement is added. These become the right-hand numbers in the bar texts and
                // the denominators of the current bars. The ability maximum is computed here with
                // GetStatForLevel on SpecialAbilityArgument, unlike the next-level preview above.
                double maxAttack = (double)character.GetStatForLevel(maxLevel, character.CharacterDesign.Attack, character.CharacterDesign.FinalAttack, character.AttackImprovement, 1) + (double)character.GetItemEnhancementValue(EnhancementType.Attack);
                double maxRepair = (double)character.GetStatForLevel(maxLevel, character.CharacterDesign.Repair, character.CharacterDesign.FinalRepair, character.RepairImprovement, 1) + (double)character.GetItemEnhancementValue(EnhancementType.Repair);
                double maxAbility = (double)character.GetStatForLevel(maxLevel, character.CharacterDesign.SpecialAbilityArgument, character.CharacterDesign.SpecialAbilityFinalArgument, character.AbilityImprovement, 1) + (double)character.GetItemEnhancementValue(EnhancementType.Ability);
                double maxPilot = (double)character.GetStatForLevel(maxLevel, character.CharacterDesign.Pilot, character.CharacterDesign.FinalPilot, character.PilotImprovement, 1) + (double)character.GetItemEnhancementValue(EnhancementType.Pilot);
                double maxShield = (double)character.GetStatForLevel(maxLevel, character.CharacterDesign.Shield, character.CharacterDesign.FinalShield, character.ShieldImprovement, 1) + (double)character.GetItemEnhancementValue(EnhancementType.Shield);
                double maxEngine = (double)character.GetStatForLevel(maxLevel, character.CharacterDesign.Engine, character.CharacterDesign.FinalEngine, character.EngineImprovement, 1) + (double)character.GetItemEnhancementValue(EnhancementType.Engine);
                double maxWeapon = (double)character.GetStatForLevel(maxLevel, character.CharacterDesign.Weapon, character.CharacterDesign.FinalWeapon, character.WeaponImprovement, 1) + (double)character.GetItemEnhancementValue(EnhancementType.Weapon);


				// Each text reads current over maximum with at most one decimal, for example
				// "150/300" or "12.5/40".
				characterMenuStatsHP.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", character.currentStats.HP, maxHp);
				characterMenuStatsAttack.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", character.currentStats.ATK, maxAttack);
				characterMenuStatsRepair.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", character.currentStats.RPR, maxRepair);
				characterMenuStatsAbility.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", character.currentStats.ABL, maxAbility);
				// Stamina has no computed maximum. Its text repeats the current value on both
				// sides, and its bar is set to full a few lines below.
				characterMenuStatsStamina.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0}/{0}", character.currentStats.STA);
				characterMenuStatsPilot.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", character.currentStats.PLT, maxPilot);
				characterMenuStatsShield.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", character.currentStats.SHL, maxShield);
				characterMenuStatsEngine.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", character.currentStats.ENG, maxEngine);
				characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().barText.text = string.Format("{0:0.#}/{1:0.#}", character.currentStats.WPN, maxWeapon);

				// These divisions are done in double and then cast to float. For example, HP 150
				// against a maximum of 300 fills half the bar.
				characterMenuStatsHP.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.HP / maxHp);
				characterMenuStatsAttack.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ATK / maxAttack);
				characterMenuStatsRepair.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.RPR / maxRepair);
				characterMenuStatsAbility.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ABL / maxAbility);
				characterMenuStatsStamina.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = 1f;
				characterMenuStatsPilot.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.PLT / maxPilot);
				characterMenuStatsShield.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.SHL / maxShield);
				characterMenuStatsEngine.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.ENG / maxEngine);
				characterMenuStatsWeapon.GetComponent<AttributeMenuItem>().currentBar.GetComponent<Image>().fillAmount = (float)(character.currentStats.WPN / maxWeapon);

                // The base show runs only after every label and bar is filled, so the panel
                // appears with final values.
                base.ShowMenu();
            }
            else
            {
                // The duplicate removes its own GameObject; Unity performs the destruction at the
                // end of the frame.
                Destroy(gameObject);
            }
        }

        // UpgradeCharacter
        public void UpgradeCharacter()
        {
            // The button is disabled at once, so it cannot be pressed again while uiManager's
            // upgrade runs. It is not re-enabled here; the next ShowMenu sets interactable again
            // in both of its branches.
            characterMenuUpgradeCharacterButton.GetComponent<Button>().interactable = false;
            // The callback closes this menu. When it runs, and whether it runs at all, depends on
            // uiManager.UpgradeCharacter.
            uiManager.UpgradeCharacter(() => 
                {
                    CloseMenu();
                });            	
        }
        /// <summary>
        /// Reads the ability from the real crew member behind selectedCrew, not from the display
        /// copy, and shows it in a popup with the ability's sprite key.
        /// </summary>
        public void CharacterAbilityInfoButtonClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            Character character = selectedCrew.GetComponent<CharacterEntity>().Character;
            SpecialAbilityType abilityType = character.CharacterDesign.SpecialAbilityType;
            if (abilityType != SpecialAbilityType.None)
            {
                string text = string.Empty;
                // Characters below level 10 get an unlock note appended to the description: level
                // 9 shows it, and level 10 and above do not.
                if(character.Level < 10)
                {
                    text = " ( " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Unlocked at crew Lv.10") + " )";
                }
				// Title is the localized ability name, body is the description plus any unlock
				// note, and the sprite key comes from AbilitySpriteKeyFromEnum. The false and null
				// arguments are passed unchanged to ShowPopupPanel.
				TempSingleton<MainSceneUIManager>.Instance.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CharacterManager.specialAbilityNames[(int)character.CharacterDesign.SpecialAbilityType]),
                                                                          SingletonManager<CharacterManager>.Instance.AbilityDescriptionFromEnum(character.CharacterDesign.SpecialAbilityType) + text,
                                                                          false, 
                                                                          null, 
                                                                          SingletonManager<CharacterManager>.Instance.AbilitySpriteKeyFromEnum(abilityType));																          
            }
            else
            {
				// A character without an ability gets a generic localized popup with no sprite.
				TempSingleton<MainSceneUIManager>.Instance.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Ability"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("This crew has no special abilities."));
            }
        }

        /// <summary>
        /// Both sub-menu methods set equipMenuOpen, so repeated calls alternate between the profile
        /// view and the equipment view.
        /// </summary>
        public void ToggleEquipMenu()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            // Reading the flag rather than panel visibility keeps the toggle in step even if a
            // panel is activated by other means.
            if (this.equipMenuOpen)
                ShowProfileSubMenu();
            else
                ShowEquipSubMenu();

        }

        /// <summary>
        /// Refreshes the five slots from the display copy's Character. Each ItemSubType value is
        /// used as a bit in EquipmentMask: a mask with only the head and weapon bits shows those
        /// two slots and hides body, leg and accessory. A hidden slot's icon is left as it was.
        /// </summary>
        public void UpdateEquipSubMenu()
        {
            if ((duplicatedCharacter.Character.CharacterDesign.EquipmentMask & (int)ItemSubType.EquipmentHead) > 0)
            {
                characterMenuEquipHeadSlot.SetActive(true);
                bool hasHeadEquipment = false;
                // The loop stops at the first worn item of the slot's subtype, so if two such
                // items were worn, only the first would supply the icon.
                foreach (Item item in duplicatedCharacter.Character.EquippedItems.ToArray())
                {
                    if (item.ItemDesign.ItemSubType == ItemSubType.EquipmentHead)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuEquipHeadSlotIcon.GetComponent<Image>(), item.ItemDesign.ImageSprite, false, Image.Type.Simple, false);
                        hasHeadEquipment = true;
                        break;
                    }
                }
                // The slot icon shows only when a worn item was found, so an empty slot shows no
                // picture left over from earlier.
                characterMenuEquipHeadSlotIcon.SetActive(hasHeadEquipment);
            }
            else
            {
                characterMenuEquipHeadSlot.SetActive(false);
            }
            // Body repeats the head pattern with its own bit, slot and icon.
            if ((duplicatedCharacter.Character.CharacterDesign.EquipmentMask & (int)ItemSubType.EquipmentBody) > 0)
            {
                characterMenuEquipBodySlot.SetActive(true);
                bool hasBodyEquipment = false;
                foreach (Item item in duplicatedCharacter.Character.EquippedItems.ToArray())
                {
                    if (item.ItemDesign.ItemSubType == ItemSubType.EquipmentBody)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuEquipBodySlotIcon.GetComponent<Image>(), item.ItemDesign.ImageSprite, false, Image.Type.Simple, false);
                        hasBodyEquipment = true;
                        break;
                    }
                }
                characterMenuEquipBodySlotIcon.SetActive(hasBodyEquipment);
            }
            else
            {
                characterMenuEquipBodySlot.SetActive(false);
            }
            // Leg repeats the same pattern.
            if ((duplicatedCharacter.Character.CharacterDesign.EquipmentMask & (int)ItemSubType.EquipmentLeg) > 0)
            {
                characterMenuEquipLegSlot.SetActive(true);
                bool hasLegEquipment = false;
                foreach (Item item in duplicatedCharacter.Character.EquippedItems.ToArray())
                {
                    if (item.ItemDesign.ItemSubType == ItemSubType.EquipmentLeg)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuEquipLegSlotIcon.GetComponent<Image>(), item.ItemDesign.ImageSprite, false, Image.Type.Simple, false);
                        hasLegEquipment = true;
                        break;
                    }
                }
                characterMenuEquipLegSlotIcon.SetActive(hasLegEquipment);
            }
            else
            {
                characterMenuEquipLegSlot.SetActive(false);
            }
            // Weapon repeats the same pattern.
            if ((duplicatedCharacter.Character.CharacterDesign.EquipmentMask & (int)ItemSubType.EquipmentWeapon) > 0)
            {
                characterMenuEquipWeaponSlot.SetActive(true);
                bool hasWeaponEquipment = false;
                foreach (Item item in duplicatedCharacter.Character.EquippedItems.ToArray())
                {
                    if (item.ItemDesign.ItemSubType == ItemSubType.EquipmentWeapon)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuEquipWeaponSlotIcon.GetComponent<Image>(), item.ItemDesign.ImageSprite, false, Image.Type.Simple, false);
                        hasWeaponEquipment = true;
                        break;
                    }
                }
                characterMenuEquipWeaponSlotIcon.SetActive(hasWeaponEquipment);
            }
            else
            {
                characterMenuEquipWeaponSlot.SetActive(false);
            }
            // Accessory is the last of the five slot checks.
            if ((duplicatedCharacter.Character.CharacterDesign.EquipmentMask & (int)ItemSubType.EquipmentAccessory) > 0)
            {
                characterMenuEquipAccessorySlot.SetActive(true);
                bool hasAccessoryEquipment = false;
                foreach (Item item in duplicatedCharacter.Character.EquippedItems.ToArray())
                {
                    if (item.ItemDesign.ItemSubType == ItemSubType.EquipmentAccessory)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuEquipAccessorySlotIcon.GetComponent<Image>(), item.ItemDesign.ImageSprite, false, Image.Type.Simple, false);
                        hasAccessoryEquipment = true;
                        break;
                    }
                }
                characterMenuEquipAccessorySlotIcon.SetActive(hasAccessoryEquipment);
            }
            else
            {
                characterMenuEquipAccessorySlot.SetActive(false);
            }
        }

        /// <summary>
        /// Sets the flag and swaps the panels. The button label becomes "Profile", naming the view
        /// it now leads back to, and the display copy shows its gear with action sprites.
        /// </summary>
        public void ShowEquipSubMenu()
        {
            equipMenuOpen = true;
            characterMenuProfilePanel.SetActive(false);
            characterMenuStatsPanel.SetActive(false);
            characterMenuEquipSlotsPanel.SetActive(true);
            characterMenuEquipSelectionPanel.SetActive(true);
            equipProfileButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Profile");

            duplicatedCharacter.ShowGears();
            foreach (CharacterPartObject part in duplicatedCharacter.parts)
            {
                part.ShowActionSprite();
            }

            // The slot icons are refreshed before the selection list is rebuilt.
            UpdateEquipSubMenu();

            // The list is cleared and then rebuilt from the ship's whole item list, keeping only
            // gear whose subtype bit is in the character's equipment mask.
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(characterMenuEquipSelectionList.transform);
            int itemIndex = 0;
            GameObject firstButton = null;
            foreach (Item item in gameManager.playerShipEntity.ship.itemList.ToArray())
            {
                // The same mask bit test as UpdateEquipSubMenu, plus IsGear. An item that fits the
                // mask but is not gear is skipped.
                if ((duplicatedCharacter.Character.CharacterDesign.EquipmentMask & (int)item.ItemDesign.ItemSubType) > 0 && item.ItemDesign.IsGear)
                {
                    GameObject newContainer = Instantiate(equipSelectionItemPrefab, characterMenuEquipSelectionList.transform);
                    // The name gets an "Option" suffix after the design name, which makes it easy
                    // to find in the hierarchy.
                    newContainer.name = item.ItemDesign.ItemDesignName + "Option";
                    newContainer.transform.localScale = Vector3.one;
                    newContainer.transform.localPosition = Vector3.zero;
                    CharacterMenuEquipSelectionItem equipSelection = newContainer.GetComponent<CharacterMenuEquipSelectionItem>();
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(equipSelection.icon.GetComponent<Image>(), item.ItemDesign.ImageSprite, true, Image.Type.Simple, false);
                    // The "##.##" format drops trailing zeros and prints nothing for zero: 2.5
                    // gives "+2.5", 10 gives "+10", 0.5 gives "+.5" and 0 gives just "+".
                    equipSelection.text.text = string.Format("{0} +{1:##.##}", SingletonManager<ItemManager>.Instance.GetEnhancementTypeShortString(item.ItemDesign.EnhancementType), item.ItemDesign.EnhancementValue);
                    equipSelection.item = item;
                    // itemIndex counts every ship item, filtered or not, so index is a position in
                    // the ship's itemList rather than in this list. Matches at ship positions 0
                    // and 3 get indices 0 and 3.
                    equipSelection.index = itemIndex;
                    // newContainer is declared inside the loop body, so each listener captures its
                    // own button and selects that entry.
                    newContainer.GetComponent<Button>().onClick.AddListener(() =>
                        {
                            SelectEquipmentItem(newContainer);
                        });
                    // Remembers the first matching entry so it can be selected automatically after
                    // the loop.
                    if (firstButton == null)
                    {
                        firstButton = newContainer;
                    }
                }
                itemIndex++;
            }
            // Auto-selects the first entry, and the 0.1 second delay postpones only the selector
            // placement. With no matching items the button is null, and SelectEquipmentItem hides
            // the info panel.
            SelectEquipmentItem(firstButton, 0.1f);
        }

        /// <summary>
        /// Fills the info panel for the chosen entry and places the selector on it. The click sound
        /// also plays on the automatic first selection.
        /// </summary>
        public void SelectEquipmentItem(GameObject button, float delay = 0)
        {
            if (button != null)
            {
                characterMenuEquipSelectionInfoPanel.SetActive(true);
                SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
                // A non-zero delay places the selector through the coroutine, and zero places it
                // immediately. The info texts below are filled immediately in both cases.
                if (delay != 0)
                {
                    StartCoroutine(ActivateItemSelectorDelayed(button, delay));
                }
                else
                {
                    ActivateItemSelector(button);
                }

                // Stored for ToggleEquipSelectedItem. The entry must carry a
                // CharacterMenuEquipSelectionItem component, as the prefab instances created in
                // ShowEquipSubMenu do.
                this.selectedEquipmentItem = button.GetComponent<CharacterMenuEquipSelectionItem>();

                Item equipmentItem = this.selectedEquipmentItem.item;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(characterMenuEquipSelectionInfoItemIcon.GetComponent<Image>(), equipmentItem.ItemDesign.ImageSprite, true, Image.Type.Simple, false);
                characterMenuEquipSelectionInfoItemNameText.text = equipmentItem.ItemDesign.ItemDesignName;
                characterMenuEquipSelectionInfoItemDescriptionText.text = equipmentItem.ItemDesign.ItemDesignDescription;
                // Uses the proper enhancement name with the same "##.##" value format as the list
                // entries, so a value of 0 prints nothing after the plus sign.
                characterMenuEquipSelectionInfoItemBonusText.text = string.Format("{0} + {1:##.##}",
                    SingletonManager<ItemManager>.Instance.GetEnhancementTypeProperString(equipmentItem.ItemDesign.EnhancementType),
                    equipmentItem.ItemDesign.EnhancementValue);
                // The count is read once here and used for both the remaining text and the Equip
                // button's state.
                int quantityLeft = equipmentItem.QuantityAvailable;
                // For a donated character the remaining text is emptied and the wear/remove button
                // is hidden through its CanvasGroup: alpha 0, no input and no raycasts, while the
                // object itself stays active.
                if (duplicatedCharacter.Character.IsDonated)
                {
                    characterMenuEquipSelectionInfoItemRemainingText.text = string.Empty;
                    characterMenuEquipSelectionWearRemoveButton.GetComponent<CanvasGroup>().alpha = 0f;
                    characterMenuEquipSelectionWearRemoveButton.GetComponent<CanvasGroup>().interactable = false;
                    characterMenuEquipSelectionWearRemoveButton.GetComponent<CanvasGroup>().blocksRaycasts = false;
                }
                else
                {
                    // The count is wrapped in rich-text color tags: 0 gives
                    // "<color=red>0</color>", and 3 gives the same in white. This branch leaves
                    // the CanvasGroup's alpha, interactable and blocksRaycasts as they are.
                    characterMenuEquipSelectionInfoItemRemainingText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You have {0} remaining"),
                                                                                          (quantityLeft <= 0 ? "<color=red>" : "<color=white>") + quantityLeft + "</color>"
                    );
                
                    // A worn item can be removed whatever the count. An unworn item can be
                    // equipped only while quantityLeft is above 0, so with 0 left the button reads
                    // Equip and is disabled.
                    if (duplicatedCharacter.Character.IsWearingItem(equipmentItem.ItemId))
                    {
                        characterMenuEquipSelectionWearRemoveButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Remove");
                        characterMenuEquipSelectionWearRemoveButton.GetComponent<Button>().interactable = true;
                    }
                    else
                    {
                        characterMenuEquipSelectionWearRemoveButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Equip");
                        characterMenuEquipSelectionWearRemoveButton.GetComponent<Button>().interactable = quantityLeft > 0;
                    }
                }
            }
            else
            {
                // A null button hides the info panel and leaves selectedEquipmentItem unchanged.
                characterMenuEquipSelectionInfoPanel.SetActive(false);
            }
        }

        /// <summary>
        /// WaitForSeconds counts scaled time, so while Time.timeScale is 0 the selector is not
        /// placed.
        /// </summary>
        public IEnumerator ActivateItemSelectorDelayed(GameObject button, float delay)
        {
            // The wait lets the selector read the button's position 0.1 seconds after the entries
            // were created, rather than in the same frame.
            yield return new WaitForSeconds(delay);
            ActivateItemSelector(button);
        }

        /// <summary>
        /// The selector is made 5 units larger than the button on each axis, so a 100 by 40 button
        /// gets a 105 by 45 selector. It copies the button's position and scale, and the button's
        /// transform is handed to its FollowObject component as the target.
        /// </summary>
        public void ActivateItemSelector(GameObject button)
        {
            characterMenuEquipItemSelector.SetActive(true);
            RectTransform rt = button.GetComponent<RectTransform>();
            characterMenuEquipItemSelector.GetComponent<RectTransform>().sizeDelta = new Vector2((rt.sizeDelta.x + 5), (rt.sizeDelta.y + 5));
            characterMenuEquipItemSelector.transform.position = button.transform.position;
            characterMenuEquipItemSelector.transform.localScale = button.transform.localScale;
            characterMenuEquipItemSelector.GetComponent<FollowObject>().target = button.transform;

        }
        /// <summary>
        /// Mirrors ShowEquipSubMenu: it clears the flag, shows the profile and stats panels,
        /// relabels the button "Equip", and returns the display copy to no gear with standard
        /// sprites.
        /// </summary>
        public void ShowProfileSubMenu()
        {
            equipMenuOpen = false;
            characterMenuProfilePanel.SetActive(true);
            characterMenuStatsPanel.SetActive(true);
            characterMenuEquipSlotsPanel.SetActive(false);
            characterMenuEquipSelectionPanel.SetActive(false);
            equipProfileButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Equip");

            duplicatedCharacter.RemoveGears();
            foreach (CharacterPartObject part in duplicatedCharacter.parts)
            {
                part.ShowStandardSprite();
            }

        }

        /// <summary>
        /// Needs selectedEquipmentItem, which SelectEquipmentItem sets. The worn check reads the
        /// display copy, but the change is sent to CharacterManager with the real character's id
        /// and the item id, and the real entity's EquippedItems list is edited here as well. Both
        /// entities then redraw their gear.
        /// </summary>
        public void ToggleEquipSelectedItem()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Arm.wav");

            CharacterEntity characterEntity = selectedCrew.GetComponent<CharacterEntity>();

            // Worn items are removed and unworn items are worn, and each path flips the button
            // label to the opposite action.
            if (duplicatedCharacter.Character.IsWearingItem(selectedEquipmentItem.item.ItemId))
            {
                SingletonManager<CharacterManager>.Instance.RemoveItem(characterEntity.Character.CharacterId, selectedEquipmentItem.item.ItemId);
                characterEntity.Character.EquippedItems.Remove(selectedEquipmentItem.item);
                characterEntity.ShowGears();

                duplicatedCharacter.ShowGears();

                characterMenuEquipSelectionWearRemoveButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Equip");
            }
            else
            {
                SingletonManager<CharacterManager>.Instance.WearItem(characterEntity.Character.CharacterId, selectedEquipmentItem.item.ItemId);
                characterEntity.Character.EquippedItems.Add(selectedEquipmentItem.item);
                characterEntity.ShowGears();

                duplicatedCharacter.ShowGears();

                characterMenuEquipSelectionWearRemoveButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Remove");
            }
            // The count is read again after the change, and the remaining text is rebuilt in the
            // same format as SelectEquipmentItem. The button's interactable state is not
            // recomputed here; only its label changes.
            int quantityLeft = selectedEquipmentItem.item.QuantityAvailable;
            characterMenuEquipSelectionInfoItemRemainingText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You have {0} remaining"), (quantityLeft <= 0 ? "<color=red>" : "<color=white>") + quantityLeft + "</color>");
            // The inventory view for this item is refreshed first, and UpdateEquipSubMenu then
            // redraws the slot icons from the display copy's worn items.
            uiManager.RefreshEquipmentInInventory(selectedEquipmentItem.item);

            UpdateEquipSubMenu();
        }
    }
}
