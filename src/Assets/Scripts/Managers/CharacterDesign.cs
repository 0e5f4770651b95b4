/*
 * Maps one crew design from the server's XML onto an object: XmlSerializer fills each scalar from
 * a same-named attribute and fills CharacterParts from the nested CharacterPart elements, as
 * CharacterDesignContainer.LoadFromText does for a whole list. Its only behaviour is
 * ProfileSprite, which turns ProfileSpriteId into a sprite through the SpriteManager singleton on
 * first read and keeps it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A kind of crew: its look, its stats at level 1 and at the last level (Final*), its special ability. &lt;CharacterDesign ...&gt;&lt;CharacterParts&gt;&lt;CharacterPart .../&gt;...&lt;/CharacterParts&gt;&lt;/CharacterDesign&gt;
    /// </summary>
    [Serializable]
    public class CharacterDesign : PSObject
    {
        /// <summary>
        /// Cache behind ProfileSprite. [NonSerialized] keeps it out of the field-based
        /// serialization that [Serializable] enables, so a design rebuilt that way starts with it
        /// null.
        /// </summary>
        [NonSerialized]
        private Sprite _profileSprite;

        [XmlAttribute]
        public int CharacterDesignId { get; set; }

        [XmlAttribute]
        public string CharacterDesignName { get; set; }

        [XmlAttribute]
        public string CharacterDesignDescription { get; set; }

        /// <summary>
        /// Parsed from the attribute text as a Rarity member name. SharedManager.GetColorByRarity
        /// looks that name up lower-cased in colorPresets, so a member without a key there throws
        /// KeyNotFoundException.
        /// </summary>
        [XmlAttribute]
        public Rarity Rarity { get; set; }

        [XmlAttribute]
        public int ProfileSpriteId { get; set; }

        [XmlAttribute]
        public int TapSoundFileId { get; set; }

        [XmlAttribute]
        public int ActionSoundFileId { get; set; }

        [XmlAttribute]
        public int Hp { get; set; }

        [XmlAttribute]
        public int FinalHp { get; set; }

        [XmlAttribute]
        public double Attack { get; set; }

        [XmlAttribute]
        public double FinalAttack { get; set; }

        [XmlAttribute]
        public double Repair { get; set; }

        [XmlAttribute]
        public double FinalRepair { get; set; }

        [XmlAttribute]
        public double Pilot { get; set; }

        [XmlAttribute]
        public double FinalPilot { get; set; }

        [XmlAttribute]
        public double Shield { get; set; }

        [XmlAttribute]
        public double FinalShield { get; set; }

        [XmlAttribute]
        public double Engine { get; set; }

        [XmlAttribute]
        public double FinalEngine { get; set; }

        [XmlAttribute]
        public double Weapon { get; set; }

        [XmlAttribute]
        public double FinalWeapon { get; set; }

        [XmlAttribute]
        public double Research { get; set; }

        [XmlAttribute]
        public double FinalResearch { get; set; }

        [XmlAttribute]
        public SpecialAbilityType SpecialAbilityType { get; set; }

        [XmlAttribute]
        public double SpecialAbilityArgument { get; set; }

        [XmlAttribute]
        public int SpecialAbilityFinalArgument { get; set; }

        [XmlAttribute]
        public bool IsAbilityActive { get; set; }

        [XmlAttribute]
        public double WalkingSpeed { get; set; }

        [XmlAttribute]
        public double RunSpeed { get; set; }

        [XmlAttribute]
        public int TrainingCapacity { get; set; }

        [XmlAttribute]
        public int MaxCharacterLevel { get; set; }

        /// <summary>
        /// The ItemSubType flags of the equipment this design can wear.
        /// </summary>
        [XmlAttribute]
        public int EquipmentMask { get; set; }

        /// <summary>
        /// The parts sit under a CharacterParts wrapper, one CharacterPart element each. Because of
        /// the initializer, a design without the wrapper gets an empty list, not null.
        /// </summary>
        [XmlArray("CharacterParts")]
        [XmlArrayItem("CharacterPart")]
        public List<CharacterPart> CharacterParts = new List<CharacterPart>();

        [XmlIgnore]
        public Sprite ProfileSprite
        {
            get
            {
                // The field stays null until a lookup returns a sprite, so a failed lookup is
                // retried on every read. Once a sprite is cached, later changes to ProfileSpriteId
                // are not picked up.
                if (_profileSprite == null)
                {
                    _profileSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(ProfileSpriteId);
                }

                return _profileSprite;
            }
        }
    }
}
