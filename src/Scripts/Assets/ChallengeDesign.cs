/*
 * Defines the XML shape of challenge designs: a root container that lists ChallengeDesign
 * elements, plus the attributes of each challenge (type, scoring, lives, fee, prizes and time
 * window). Dates go through string proxy properties, so an unset date and an empty attribute map
 * onto each other. Both date setters truncate to whole seconds.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// Data container for all non default ChallengeDesign assets needed in the project. Instance in other container for global/local use.
    /// </summary>
    [XmlRoot("ChallengeDesigns")]
    public class ChallengeDesignContainer
    {
        [XmlElement("ChallengeDesign")]
        public System.Collections.Generic.List<ChallengeDesign> challengeDesigns = new System.Collections.Generic.List<ChallengeDesign>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The from text.</returns>
        /// <param name="text">Text.</param>
        public static ChallengeDesignContainer LoadFromText(string text)
        {
            // Expects a ChallengeDesigns root with one ChallengeDesign element per entry;
            // malformed XML makes Deserialize throw InvalidOperationException rather than return
            // null.
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ChallengeDesignContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as ChallengeDesignContainer;
        }
    }

    [Serializable]
    public class ChallengeDesign : PSObject
	{
		public const string ALL_CHALLENGEDESIGNS_CACHE ="allChallengeDesigns";
		
        [XmlAttribute]
        public int ChallengeDesignId { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

		[XmlAttribute]
		public string Description { get; set; }

		[XmlAttribute]
		public bool IsRealtime{ get; set; }

        [XmlAttribute]
        public ChallengeType ChallengeType { get; set; }

        [XmlAttribute]
        public int ChallengeArgument { get; set; }

		[XmlAttribute]
		public ChallengeScoringType ChallengeScoringType { get; set; }

		[XmlAttribute]
		public int ChallengeScoringArgument { get; set; }

		[XmlAttribute]
		public int Lives { get; set; }

        [XmlAttribute]
        public int EntryFee { get; set; }

        [XmlAttribute]
        public int BasePrize { get; set; }

        [XmlAttribute]
        public int MinBattlePrize { get; set; }

        [XmlAttribute]
        public int MaxBattlePrize { get; set; }

        [XmlAttribute]
        public bool IsFirstFree { get; set; }

        [NonSerialized]
        private DateTime _startDate;
        [XmlIgnore]
        public DateTime StartDate
        {
            get
            {
                return _startDate;
            }
            set
            {
                // Truncates to whole seconds and sets the DateTimeKind to Unspecified, as the
                // Battle dates do.
                _startDate = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);
            }
        }
        [XmlAttribute("StartDate")]
        public string StartDateString
        {
            get
            {
                // DateTime.MinValue stands for an unset date and is written as an empty attribute.
                // Any other value is written as date and time to the second, with no fraction or
                // zone.
                return StartDate == DateTime.MinValue ? string.Empty : XmlConvert.ToString(StartDate, "yyyy-MM-ddTHH:mm:ss");
            }
            set
            {
                // Null or empty text maps back to MinValue. Unspecified mode keeps the clock time
                // as written, with no conversion between zones, and the StartDate setter then
                // drops any fractional seconds.
                StartDate = string.IsNullOrEmpty(value) ? DateTime.MinValue : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Unspecified);
            }
        }

        [NonSerialized]
        private DateTime _endDate;
        [XmlIgnore]
        public DateTime EndDate
        {
            get
            {
                return _endDate;
            }
            set
            {
                _endDate = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);
            }
        }
        [XmlAttribute("EndDate")]
        public string EndDateString
        {
            get
            {
                // Uses the same empty-for-MinValue mapping and seconds-only format as
                // StartDateString.
                return EndDate == DateTime.MinValue ? string.Empty : XmlConvert.ToString(EndDate, "yyyy-MM-ddTHH:mm:ss");
            }
            set
            {
                // Parsed like StartDateString: empty text maps to MinValue, and the clock time is
                // kept without zone conversion.
                EndDate = string.IsNullOrEmpty(value) ? DateTime.MinValue : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Unspecified);
            }
        }

        [XmlAttribute]
        public int ButtonAnimationId { get; set; }

		[XmlAttribute]
		public int RootAchievementDesignId { get; set; }

    }
}
