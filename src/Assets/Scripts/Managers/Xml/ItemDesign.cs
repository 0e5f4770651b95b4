/*
 * Holds one item design as read from the server's XML, whose attributes fill the settable
 * properties, and adds computed views built on demand from its ids. The three sprite properties
 * fetch from the sprite manager on first use and keep the result. The other lookups go to the
 * item, research, character and room managers on every access and cache nothing. Ingredients
 * parses IngredientsString into ItemGroup entries each time it is read, and CanUpgrade reads
 * Ingredients of every known design, so both do that work on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class ItemDesign : PSObject
    {
        /// <summary>
        /// Private cache for ImageSprite, filled on its first read; XmlSerializer does not write
        /// private fields, so a freshly loaded design starts with it null.
        /// </summary>
        [NonSerialized]
        private Sprite _imageSprite;

        [NonSerialized]
        private Sprite _logoSprite;

        [NonSerialized]
        private Sprite _borderSprite;

        [XmlAttribute]
        public int ItemDesignId { get; set; }

        [XmlAttribute]
        public string ItemDesignKey { get; set; }

        [XmlAttribute]
        public string ItemDesignName { get; set; }

        [XmlAttribute]
        public string ItemDesignDescription { get; set; }

        [XmlAttribute]
        public ItemType ItemType { get; set; }

        [XmlAttribute]
        public ItemSubType ItemSubType { get; set; }

        [XmlAttribute]
        public Rarity Rarity { get; set; }

        [XmlAttribute]
        public int Rank { get; set; }

        [XmlAttribute]
        public int Level { get; set; }

        [XmlAttribute]
        public int RootItemDesignId { get; set; }

        [XmlAttribute]
        public int ParentItemDesignId { get; set; }

        [XmlAttribute]
        public int MinRoomLevel { get; set; }

        [XmlAttribute]
        public int ItemSpace { get; set; }

        [XmlAttribute]
        public int BuildTime { get; set; }

        [XmlAttribute]
        public int MineralCost { get; set; }

        [XmlAttribute]
        public int GasCost { get; set; }

        [XmlAttribute]
        public int MarketPrice { get; set; }

        [XmlAttribute]
        public int Flags { get; set; }

        [XmlAttribute]
        public EnhancementType EnhancementType { get; set; }

        [XmlAttribute]
        public double EnhancementValue { get; set; }

        [XmlAttribute]
        public ModuleType ModuleType { get; set; }

        [XmlAttribute]
        public int AnimationId { get; set; }

        [XmlAttribute]
        public int ActiveAnimationId { get; set; }

        [XmlAttribute]
        public int ImageSpriteId { get; set; }

        [XmlAttribute]
        public int LogoSpriteId { get; set; }

        [XmlAttribute]
        public int BorderSpriteId { get; set; }

        [XmlAttribute]
        public int CharacterDesignId { get; set; }

        [XmlAttribute]
        public int CharacterPartId { get; set; }

        [XmlAttribute]
        public int CraftDesignId { get; set; }

        [XmlAttribute]
        public int MissileDesignId { get; set; }

        [XmlAttribute]
        public int RequiredResearchDesignId { get; set; }

        /// <summary>
        /// What combining this design takes: item design ids and quantities, "itemDesignIdxquantity|...".
        /// </summary>
        [XmlAttribute("Ingredients")]
        public string IngredientsString { get; set; }

        [XmlIgnore]
        public Sprite ImageSprite
        {
            get
            {
                // Only a non-null result is kept: if the sprite manager returns null, the lookup
                // runs again on the next read.
                if (_imageSprite == null)
                {
                    _imageSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(ImageSpriteId);
                }

                return _imageSprite;
            }
        }

        /// <summary>
        /// Same lazy caching as ImageSprite, keyed by LogoSpriteId into _logoSprite.
        /// </summary>
        [XmlIgnore]
        public Sprite LogoSprite
        {
            get
            {
                if (_logoSprite == null)
                {
                    _logoSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(LogoSpriteId);
                }

                return _logoSprite;
            }
        }

        /// <summary>
        /// Same lazy caching as ImageSprite, keyed by BorderSpriteId into _borderSprite.
        /// </summary>
        [XmlIgnore]
        public Sprite BorderSprite
        {
            get
            {
                if (_borderSprite == null)
                {
                    _borderSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(BorderSpriteId);
                }

                return _borderSprite;
            }
        }

        [XmlIgnore]
        public List<ItemGroup> Ingredients
        {
            get
            {
                // A new list is built on every read, so callers may change it without touching the
                // design; a null or empty IngredientsString gives an empty list.
                List<ItemGroup> ingredients = new List<ItemGroup>();
                if (!string.IsNullOrEmpty(IngredientsString))
                {
                    // Example: "12x3|7x1" splits into "12x3" and "7x1", which give the groups
                    // (design 12, quantity 3) and (design 7, quantity 1).
                    foreach (string ingredientString in IngredientsString.Split('|'))
                    {
                        // An optional "item:" prefix is removed before splitting on 'x'; int.Parse
                        // throws FormatException on a piece that is not a number, and a part with
                        // no 'x' yields a single value so values[1] throws, so one malformed part
                        // stops the whole read.
                        int[] values = ingredientString.Replace("item:", string.Empty).Split('x').Select(int.Parse).ToArray();
                        ItemGroup ingredient = new ItemGroup();
                        // Every ingredient is typed Equipment, whatever the ingredient design's
                        // own ItemType is.
                        ingredient.itemType = ItemType.Equipment;
                        ingredient.itemDesignId = values[0];
                        ingredient.quantity = values[1];
                        ingredients.Add(ingredient);
                    }
                }

                return ingredients;
            }
        }

        [XmlIgnore]
        public ItemDesign ParentDesign
        {
            get
            {
                // Not cached: each read asks the item manager again by ParentItemDesignId.
                return SingletonManager<ItemManager>.Instance.GetItemDesignByID(ParentItemDesignId);
            }
        }

        /// <summary>
        /// The ship's research that this design needs, if the ship has started it.
        /// </summary>
        [XmlIgnore]
        public Research RequiredResearch
        {
            get
            {
                return SingletonManager<ResearchManager>.Instance.GetResearch(RequiredResearchDesignId);
            }
        }

        [XmlIgnore]
        public CharacterDesign CharacterDesign
        {
            get
            {
                return SingletonManager<CharacterManager>.Instance.GetCharacterDesignByID(CharacterDesignId);
            }
        }

        /// <summary>
        /// The character part this design puts on its wearer: found among the character designs' parts.
        /// </summary>
        [XmlIgnore]
        public CharacterPart CharacterPart
        {
            get
            {
                // Scans the parts of every character design in list order and returns the first
                // part whose CharacterPartId matches, or null when none does; ToArray takes a
                // copy, so the loop walks a snapshot rather than the manager's list itself.
                foreach (CharacterDesign characterDesign in SingletonManager<CharacterManager>.Instance.characterDesignList.ToArray())
                {
                    foreach (CharacterPart characterPart in characterDesign.CharacterParts)
                    {
                        if (characterPart.CharacterPartId == CharacterPartId)
                        {
                            return characterPart;
                        }
                    }
                }

                return null;
            }
        }

        [XmlIgnore]
        public MissileDesign MissileDesign
        {
            get
            {
                return SingletonManager<RoomManager>.Instance.GetMissileDesignById(MissileDesignId);
            }
        }

        [XmlIgnore]
        public CraftDesign CraftDesign
        {
            get
            {
                return SingletonManager<RoomManager>.Instance.GetCraftDesignById(CraftDesignId);
            }
        }

        /// <summary>
        /// Gear is what a character wears: head, body, leg, weapon or accessory equipment.
        /// </summary>
        [XmlIgnore]
        public bool IsGear
        {
            get
            {
                // Exact matches only: ItemSubType values are bits, but a value with two bits set,
                // such as 3, matches no case and counts as not gear.
                switch (ItemSubType)
                {
                    case ItemSubType.EquipmentHead:
                    case ItemSubType.EquipmentBody:
                    case ItemSubType.EquipmentLeg:
                    case ItemSubType.EquipmentWeapon:
                    case ItemSubType.EquipmentAccessory:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Whether some design is made by combining this one.
        /// </summary>
        [XmlIgnore]
        public bool CanUpgrade
        {
            get
            {
                // True as soon as any design lists this ItemDesignId among its parsed ingredients;
                // each read reparses every design's IngredientsString, so the cost grows with the
                // number of designs times their ingredients, and a malformed ingredient string in
                // any design makes this throw.
                foreach (ItemDesign itemDesign in SingletonManager<ItemManager>.Instance.itemDesignList.ToArray())
                {
                    foreach (ItemGroup ingredient in itemDesign.Ingredients)
                    {
                        if (ingredient.itemDesignId == ItemDesignId)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }
    }
}
