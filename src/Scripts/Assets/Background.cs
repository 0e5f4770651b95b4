/*
 * Describes one background entry read from XML: an id, a base sprite id, three comma-separated
 * lists of sprite ids for the far, medium and close object layers, and two enum settings carried
 * as strings. Each layer keeps its raw string for serialization and, when the string is non-empty,
 * parses it at set time into a public int list. Enum attributes are matched by name, and unknown
 * names fall back to a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class Background : PSObject
	{
		public const string ALL_BACKGROUNDS_CACHE ="allBackgrounds";
		
        [XmlAttribute]
        public int BackgroundId { get; set; }
        
		[XmlAttribute]
        public int BackgroundSpriteId { get; set; }

        [XmlAttribute]
		public string FarObjectSpriteId
        {
            get
            {
                return _farObjectSpriteIDstring;
            }

            set
            {
                _farObjectSpriteIDstring = value;
                // An empty string skips parsing, so the list keeps whatever it held before, or
                // stays null on a new object; the raw string is stored either way.
                if (value != string.Empty)
                {
                    // Spaces are removed before splitting, so "3, 7,12" yields [3, 7, 12]; any
                    // empty or non-numeric entry, such as one left by a trailing comma, makes
                    // int.Parse throw a FormatException.
                    _farObjectSpriteIDs = value.Replace(" ", string.Empty).Split(',').Select(int.Parse).ToList();
                }
            }
        }
        /// <summary>
        /// Filled only by the FarObjectSpriteId setter; the medium and close lists below follow the
        /// same rule from their own strings.
        /// </summary>
        public List<int> _farObjectSpriteIDs;

        [XmlAttribute]
		public string MediumObjectSpriteId
        {
            get
            {
                return _mediumObjectSpriteIDstring;
            }

            set
            {
                _mediumObjectSpriteIDstring = value;
                if (value != string.Empty)
                {
                    _mediumObjectSpriteIDs = value.Replace(" ", string.Empty).Split(',').Select(int.Parse).ToList();
                }
            }
        }
        public List<int> _mediumObjectSpriteIDs;

        [XmlAttribute]
		public string CloseObjectSpriteId
        {
            get
            {
                return _closeObjectSpriteIDstring;
            }

            set
            {
                _closeObjectSpriteIDstring = value;
                if (value != string.Empty)
                {
                    _closeObjectSpriteIDs = value.Replace(" ", string.Empty).Split(',').Select(int.Parse).ToList();
                }
            }
        }
        public List<int> _closeObjectSpriteIDs;

        [XmlIgnore]
        public BackgroundEffectType BackgroundEffectType { get; set; }

        [XmlAttribute("BackgroundEffectType")]
        public string BackgroundEffectTypeString
        {
            get
            {
                return BackgroundEffectType.ToString();
            }
            set
            {
                // Enum.IsDefined matches exact, case-sensitive member names, so an unrecognised or
                // differently cased name becomes Normal instead of throwing.
                BackgroundEffectType = Enum.IsDefined(typeof(BackgroundEffectType), value) ? (BackgroundEffectType)Enum.Parse(typeof(BackgroundEffectType), value) : BackgroundEffectType.Normal;
            }
        }

        [XmlIgnore]
        public BackgroundType BackgroundType { get; set; }

        [XmlAttribute("BackgroundType")]
        public string BackgroundTypeString
        {
            get
            {
                return BackgroundType.ToString();
            }
            set
            {
                // Same matching rule as BackgroundEffectTypeString, with Main as the fallback.
                BackgroundType = Enum.IsDefined(typeof(BackgroundType), value) ? (BackgroundType)Enum.Parse(typeof(BackgroundType), value) : BackgroundType.Main;
            }
        }

		private string _farObjectSpriteIDstring;
		private string _mediumObjectSpriteIDstring;
		private string _closeObjectSpriteIDstring;
		
    }
}
