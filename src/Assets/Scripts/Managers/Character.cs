using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A crew member of a ship: its design, level, training, equipment, AI and where it is.
    /// </summary>
    [Serializable]
    public class Character : PSObject
    {
        private const double DONATION_SECONDS = 24 * 3600;

        [NonSerialized]
        private Sprite _profileSprite;

        [XmlAttribute]
        public int CharacterId { get; set; }

        [XmlAttribute]
        public string CharacterName { get; set; }

        [XmlAttribute]
        public int CharacterDesignId { get; set; }

        [XmlAttribute]
        public int ShipId { get; set; }

        [XmlAttribute]
        public int OwnerShipId { get; set; }

        [XmlAttribute]
        public string OwnerUsername { get; set; }

        [XmlAttribute]
        public int RoomId { get; set; }

        [XmlAttribute]
        public int TargetRoomId { get; set; }

        [XmlAttribute]
        public int Level { get; set; }

        [XmlAttribute]
        public int Xp { get; set; }

        [XmlAttribute]
        public int SkillPoints { get; set; }

        [XmlAttribute]
        public int Fatigue { get; set; }

        [XmlAttribute]
        public int Stamina { get; set; }

        [XmlAttribute]
        public int HpImprovement { get; set; }

        [XmlAttribute]
        public int AttackImprovement { get; set; }

        [XmlAttribute]
        public int RepairImprovement { get; set; }

        [XmlAttribute]
        public int AbilityImprovement { get; set; }

        [XmlAttribute]
        public int StaminaImprovement { get; set; }

        [XmlAttribute]
        public int PilotImprovement { get; set; }

        [XmlAttribute]
        public int ShieldImprovement { get; set; }

        [XmlAttribute]
        public int EngineImprovement { get; set; }

        [XmlAttribute]
        public int WeaponImprovement { get; set; }

        [XmlAttribute]
        public int TrainingDesignId { get; set; }

        [XmlAttribute]
        public DateTime TrainingEndDate { get; set; }

        [XmlAttribute]
        public DateTime AvailableDate { get; set; }

        [XmlAttribute]
        public DateTime DeploymentDate { get; set; }

        /// <summary>
        /// The character's hp in a battle frame, as the server computed it (sync test).
        /// </summary>
        [XmlAttribute]
        public double BattleCharacterHp { get; set; }

        [XmlAttribute]
        public double XCoordinateShipRelative { get; set; }

        [XmlAttribute]
        public double YCoordinateShipRelative { get; set; }

        [XmlArray("EquippedItems")]
        [XmlArrayItem("Item")]
        public List<Item> EquippedItems = new List<Item>();

        [XmlArray("CharacterActions")]
        [XmlArrayItem("CharacterAction")]
        public List<CharacterAction> CharacterActions = new List<CharacterAction>();

        [XmlIgnore]
        public Ship ship;

        [XmlIgnore]
        public CharacterStatus characterStatus;

        /// <summary>
        /// The design's parts, head first (set by InitializeCharacter).
        /// </summary>
        [XmlIgnore]
        public List<CharacterPart> parts = new List<CharacterPart>();

        /// <summary>
        /// The AI's targeting lines: each holds a ConditionType ("CONDITION_DEFINE_STRING") and an ActionType ("ACTION_DEFINE_STRING").
        /// </summary>
        [XmlIgnore]
        public List<Dictionary<string, PSObject>> targetActionList = new List<Dictionary<string, PSObject>>();

        /// <summary>
        /// The conditions on which the AI uses the special ability.
        /// </summary>
        [XmlIgnore]
        public List<ConditionType> usePowerAIConditions = new List<ConditionType>();

        [XmlIgnore]
        public CharacterDesign CharacterDesign
        {
            get
            {
                return SingletonManager<CharacterManager>.Instance.GetCharacterDesignByID(CharacterDesignId);
            }
        }

        [XmlIgnore]
        public Sprite ProfileSprite
        {
            get
            {
                if (_profileSprite == null)
                {
                    _profileSprite = CharacterDesign.ProfileSprite;
                }

                return _profileSprite;
            }
            set
            {
                _profileSprite = value;
            }
        }

        /// <summary>
        /// The character's stats now: its level's, its training's and its equipment's.
        /// </summary>
        [XmlIgnore]
        public Stats currentStats
        {
            get
            {
                CharacterDesign design = CharacterDesign;
                Stats stats = new Stats();
                stats.HP = GetStatForLevel(Level, design.Hp, design.FinalHp, HpImprovement) + GetItemEnhancementValue(EnhancementType.Hp);
                stats.ATK = GetStatForLevel(Level, design.Attack, design.FinalAttack, AttackImprovement) + GetItemEnhancementValue(EnhancementType.Attack);
                stats.RPR = GetStatForLevel(Level, design.Repair, design.FinalRepair, RepairImprovement) + GetItemEnhancementValue(EnhancementType.Repair);
                stats.ABL = GetSpecialAbilityPowerArgumentForLevel(Level, GetItemEnhancementValue(EnhancementType.Ability));
                stats.STA = StaminaImprovement + (int)GetItemEnhancementValue(EnhancementType.Stamina);
                stats.PLT = GetStatForLevel(Level, design.Pilot, design.FinalPilot, PilotImprovement) + GetItemEnhancementValue(EnhancementType.Pilot);
                stats.SHL = GetStatForLevel(Level, design.Shield, design.FinalShield, ShieldImprovement) + GetItemEnhancementValue(EnhancementType.Shield);
                stats.ENG = GetStatForLevel(Level, design.Engine, design.FinalEngine, EngineImprovement) + GetItemEnhancementValue(EnhancementType.Engine);
                stats.WPN = GetStatForLevel(Level, design.Weapon, design.FinalWeapon, WeaponImprovement) + GetItemEnhancementValue(EnhancementType.Weapon);
                stats.RST = GetItemEnhancementValue(EnhancementType.FireResistance);
                return stats;
            }
        }

        /// <summary>
        /// A stat at a level: from its level 1 value to its value at the last level, along (level - 1) / (last level - 1)
        /// raised to the given power (1: in even steps), plus the training improvement.
        /// </summary>
        public double GetStatForLevel(int level, double stat, double finalStat, double improvement, double progression = 1)
        {
            double fraction = (double)(level - 1) / (CharacterManager.MAX_CHARACTER_LEVEL - 1);
            return stat + (finalStat - stat) * Math.Pow(fraction, progression) + improvement;
        }

        public double GetSpecialAbilityPowerArgumentForLevel(int level, double enhancementValue)
        {
            return GetStatForLevel(level, CharacterDesign.SpecialAbilityArgument, CharacterDesign.SpecialAbilityFinalArgument, AbilityImprovement) + enhancementValue;
        }

        /// <summary>
        /// What the worn equipment adds to a stat.
        /// </summary>
        public double GetItemEnhancementValue(EnhancementType type)
        {
            double value = 0;
            foreach (Item item in EquippedItems.ToArray())
            {
                if (item.ItemDesign.EnhancementType == type)
                {
                    value += item.ItemDesign.EnhancementValue;
                }
            }

            return value;
        }

        public bool IsWearingItem(int itemId)
        {
            foreach (Item item in EquippedItems.ToArray())
            {
                if (item.ItemId == itemId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Enough experience for the next level, below the last level.
        /// </summary>
        [XmlIgnore]
        public bool CanLevelUp
        {
            get
            {
                return Level < CharacterManager.MAX_CHARACTER_LEVEL && Xp >= SingletonManager<CharacterManager>.Instance.GetXPRequired(Level + 1, CharacterDesign.Rarity);
            }
        }

        /// <summary>
        /// The training points spent: the sum of the improvements.
        /// </summary>
        [XmlIgnore]
        public int TrainingUsed
        {
            get
            {
                return HpImprovement + AttackImprovement + RepairImprovement + AbilityImprovement + StaminaImprovement + PilotImprovement + ShieldImprovement + EngineImprovement + WeaponImprovement;
            }
        }

        /// <summary>
        /// False while the character is being merged (until AvailableDate).
        /// </summary>
        [XmlIgnore]
        public bool IsAvailable
        {
            get
            {
                return AvailableDate <= Singleton<SharedManager>.Instance.CurrentTime();
            }
        }

        /// <summary>
        /// On an alliance expedition: for 24 hours from its DeploymentDate.
        /// </summary>
        [XmlIgnore]
        public bool IsDonated
        {
            get
            {
                return (Singleton<SharedManager>.Instance.CurrentTime() - DeploymentDate).TotalSeconds < DONATION_SECONDS;
            }
        }

        /// <summary>
        /// After reading: takes the design's parts and arranges the AI.
        /// </summary>
        public void InitializeCharacter()
        {
            parts = CharacterDesign.CharacterParts.OrderBy(part => (int)part.CharacterPartType).ToList();
            ArrangeActions();
        }

        /// <summary>
        /// Sorts the character's AI lines, in their order, into targeting lines and special ability conditions.
        /// </summary>
        public void ArrangeActions()
        {
            targetActionList = new List<Dictionary<string, PSObject>>();
            usePowerAIConditions = new List<ConditionType>();
            foreach (CharacterAction characterAction in CharacterActions.OrderBy(action => action.CharacterActionIndex).ToArray())
            {
                ActionType actionType = characterAction.ActionType;
                ConditionType conditionType = characterAction.ConditionType;
                if (actionType.ActionTypeCategory == ActionTypeCategory.Target)
                {
                    Dictionary<string, PSObject> targetAction = new Dictionary<string, PSObject>();
                    targetAction.Add("CONDITION_DEFINE_STRING", conditionType);
                    targetAction.Add("ACTION_DEFINE_STRING", actionType);
                    targetActionList.Add(targetAction);
                }
                else if (actionType.ActionTypeCategory == ActionTypeCategory.UseSpecialPower)
                {
                    usePowerAIConditions.Add(conditionType);
                }
            }
        }

        /// <summary>
        /// A character's stats, named as the stat menus show them.
        /// </summary>
        public class Stats
        {
            public double HP;
            public double ATK;
            public double RPR;
            public double ABL;
            public int STA;
            public double PLT;
            public double SHL;
            public double ENG;
            public double WPN;
            public double RST;
        }
    }
}
