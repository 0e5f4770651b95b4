using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A stack of items of one design on a ship.
    /// </summary>
    [Serializable]
    public class Item : PSObject
    {
        [XmlAttribute]
        public int ItemId { get; set; }

        [XmlAttribute]
        public int ItemDesignId { get; set; }

        [XmlAttribute]
        public int ShipId { get; set; }

        [XmlAttribute]
        public int Quantity { get; set; }

        [XmlIgnore]
        public Ship ship;

        [XmlIgnore]
        public ItemDesign ItemDesign
        {
            get
            {
                return SingletonManager<ItemManager>.Instance.GetItemDesignByID(ItemDesignId);
            }
        }

        /// <summary>
        /// Gear can be worn by the ship's characters.
        /// </summary>
        [XmlIgnore]
        public bool CanBeWorn
        {
            get
            {
                return ItemDesign.IsGear;
            }
        }

        /// <summary>
        /// The quantity that no character of the ship is wearing.
        /// </summary>
        [XmlIgnore]
        public int QuantityAvailable
        {
            get
            {
                return ship == null ? Quantity : Quantity - ship.GetTotalNumberOfItemsOfTypeEquippedOnCharacters(this);
            }
        }
    }
}
