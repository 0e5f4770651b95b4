/*
 * One research design as read from XML: its costs, time, required lab level and the design it
 * requires. Sprite is fetched once through SpriteManager and kept. TopDesign walks the chain of
 * designs that require one another.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class ResearchDesign : PSObject
    {
        [NonSerialized]
        private Sprite _sprite;

        [XmlAttribute]
        public int ResearchDesignId { get; set; }

        [XmlAttribute]
        public string ResearchName { get; set; }

        [XmlAttribute]
        public string ResearchDescription { get; set; }

        [XmlAttribute]
        public ResearchDesignType ResearchDesignType { get; set; }

        [XmlAttribute]
        public int Argument { get; set; }

        [XmlAttribute]
        public int SpriteId { get; set; }

        [XmlAttribute]
        public int ResearchTime { get; set; }

        [XmlAttribute]
        public int GasCost { get; set; }

        [XmlAttribute]
        public int StarbuxCost { get; set; }

        [XmlAttribute]
        public int RequiredLabLevel { get; set; }

        [XmlAttribute]
        public int RequiredResearchDesignId { get; set; }

        [XmlIgnore]
        public Sprite Sprite
        {
            get
            {
                // The first non-null result is kept and not looked up again, so a sprite list
                // parsed later is not seen here.
                if (_sprite == null)
                {
                    _sprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(SpriteId);
                }

                return _sprite;
            }
        }

        /// <summary>
        /// The last design of this one's line: follows the designs of the same type that require the one before.
        /// </summary>
        [XmlIgnore]
        public ResearchDesign TopDesign
        {
            get
            {
                ResearchDesign topDesign = this;
                bool found = true;
                while (found)
                {
                    found = false;
                    // Each pass loops over a copy of the list. The first match ends the pass, so
                    // when two designs require the same one, only the one listed first is
                    // followed.
                    foreach (ResearchDesign researchDesign in SingletonManager<ResearchManager>.Instance.researchDesignList.ToArray())
                    {
                        // Only designs of this design's own type count. If B requires A and has
                        // A's type, A.TopDesign is B, or A itself when no design requires it.
                        if (researchDesign.RequiredResearchDesignId == topDesign.ResearchDesignId && researchDesign.ResearchDesignType == ResearchDesignType)
                        {
                            topDesign = researchDesign;
                            found = true;
                            break;
                        }
                    }
                }

                return topDesign;
            }
        }
    }
}
