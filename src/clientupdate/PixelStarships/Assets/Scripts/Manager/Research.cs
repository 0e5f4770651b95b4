/*
 * One research of a ship, read from XML. It looks up its design once through ResearchManager. It
 * works out the time left from the design's ResearchTime and the shared clock.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A ship's research: which design, since when, and whether it is done.
    /// </summary>
    [Serializable]
    public class Research : PSObject
    {
        [NonSerialized]
        private ResearchDesign _researchDesign;

        [XmlAttribute]
        public int ResearchId { get; set; }

        [XmlAttribute]
        public int ResearchDesignId { get; set; }

        [XmlAttribute]
        public int ShipId { get; set; }

        [XmlAttribute]
        public DateTime ResearchStartDate { get; set; }

        [XmlAttribute]
        public ResearchState ResearchState { get; set; }

        [XmlIgnore]
        public ResearchDesign ResearchDesign
        {
            get
            {
                // Kept once found. A null result is looked up again on the next read.
                if (_researchDesign == null)
                {
                    _researchDesign = SingletonManager<ResearchManager>.Instance.GetResearchDesignById(ResearchDesignId);
                }

                return _researchDesign;
            }
        }

        /// <summary>
        /// Seconds left until the research is done (0 once its time has passed).
        /// </summary>
        [XmlIgnore]
        public double ResearchTimeRemaining
        {
            get
            {
                if (ResearchDesign == null)
                {
                    return 0;
                }

                // End time is the start plus ResearchTime seconds, minus the current time. Started
                // at 12:00:00 with ResearchTime 600, it gives 360 at 12:04:00, and 0 rather than a
                // negative number after 12:10:00.
                return Math.Max(0, (ResearchStartDate.AddSeconds(ResearchDesign.ResearchTime) - Singleton<SharedManager>.Instance.CurrentTime()).TotalSeconds);
            }
        }
    }
}
