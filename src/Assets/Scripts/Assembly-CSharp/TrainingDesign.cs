/*
 * Carries one training design as the server's XML gives it, with each public property filled from
 * the attribute of the same name. It looks up its sprite from SpriteId through the SpriteManager
 * singleton the first time Sprite is read.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class TrainingDesign : PSObject
    {
        /// <summary>
        /// Private and NonSerialized, so neither XmlSerializer nor binary serialization carries the
        /// cached sprite; it is filled again on demand after loading.
        /// </summary>
        [NonSerialized]
        private Sprite _sprite;

        [XmlAttribute]
        public int TrainingDesignId { get; set; }

        [XmlAttribute]
        public string TrainingName { get; set; }

        [XmlAttribute]
        public string TrainingDescription { get; set; }

        [XmlAttribute]
        public int SpriteId { get; set; }

        [XmlAttribute]
        public int Rank { get; set; }

        [XmlAttribute]
        public int Duration { get; set; }

        [XmlAttribute]
        public int MineralCost { get; set; }

        [XmlAttribute]
        public int GasCost { get; set; }

        [XmlAttribute]
        public int RequiredRoomLevel { get; set; }

        [XmlAttribute]
        public int RequiredResearchDesignId { get; set; }

        [XmlAttribute]
        public int RequiredTrainingId { get; set; }

        [XmlAttribute]
        public int HpChance { get; set; }

        [XmlAttribute]
        public int AttackChance { get; set; }

        [XmlAttribute]
        public int RepairChance { get; set; }

        [XmlAttribute]
        public int AbilityChance { get; set; }

        [XmlAttribute]
        public int StaminaChance { get; set; }

        [XmlAttribute]
        public int PilotChance { get; set; }

        [XmlAttribute]
        public int ShieldChance { get; set; }

        [XmlAttribute]
        public int EngineChance { get; set; }

        [XmlAttribute]
        public int WeaponChance { get; set; }

        [XmlAttribute]
        public int XpChance { get; set; }

        /// <summary>
        /// XmlIgnore keeps this get-only property out of XML. A null lookup result is not
        /// remembered, so each read retries until a sprite is found. Once a sprite is cached, a
        /// later change to SpriteId is not picked up.
        /// </summary>
        [XmlIgnore]
        public Sprite Sprite
        {
            get
            {
                if (_sprite == null)
                {
                    _sprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(SpriteId);
                }

                return _sprite;
            }
        }
    }
}
