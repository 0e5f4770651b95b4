/*
 * A player's record as the server sends it, read from XML attributes, plus derived views built
 * from those attributes. The icon sprite, the alliance sprite and the completed mission ids are
 * looked up or parsed once and then kept in private fields. The daily attempts, unlocked ship
 * designs and league are rebuilt on every read. The lookups go through the SpriteManager,
 * ShipManager and LeagueManager singletons, so these properties read whatever those managers hold
 * at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A player: account, starbux, trophies, alliance, challenge and mission progress.
    /// </summary>
    [Serializable]
    public class User : PSObject
    {
        /// <summary>
        /// Holds IconSprite once it has been looked up. Once set, it does not follow later changes
        /// to IconSpriteId.
        /// </summary>
        [NonSerialized]
        private Sprite _iconSprite;

        [NonSerialized]
        private Sprite _allianceSprite;

        /// <summary>
        /// Parsed from CompletedMissionDesignIdsString on first read. Later changes to that string
        /// are not reflected until this field is null again.
        /// </summary>
        [NonSerialized]
        private List<int> _completedMissionDesignIds;

        [XmlAttribute]
        public int Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Email { get; set; }

        [XmlAttribute]
        public string LanguageKey { get; set; } = string.Empty;

        [XmlAttribute]
        public UserType UserType { get; set; }

        [XmlAttribute]
        public int Credits { get; set; }

        [XmlAttribute]
        public int Trophy { get; set; }

        [XmlAttribute]
        public int IconSpriteId { get; set; }

        [XmlAttribute]
        public int AllianceId { get; set; }

        [XmlAttribute]
        public string AllianceName { get; set; }

        [XmlAttribute]
        public int AllianceSpriteId { get; set; }

        [XmlAttribute]
        public AllianceMembership AllianceMembership { get; set; }

        [XmlAttribute]
        public int CrewDonated { get; set; }

        [XmlAttribute]
        public int CrewReceived { get; set; }

        [XmlAttribute]
        public int ChallengeDesignId { get; set; }

        [XmlAttribute]
        public int LastChallengeDesignId { get; set; }

        [XmlAttribute]
        public int ChallengeWins { get; set; }

        [XmlAttribute]
        public int ChallengeLosses { get; set; }

        [XmlAttribute]
        public int SaleCapacity { get; set; }

        [XmlAttribute]
        public int TutorialStatus { get; set; }

        /// <summary>
        /// DailyRewardStatus bits of what the user collected today.
        /// </summary>
        [XmlAttribute]
        public int DailyRewardStatus { get; set; }

        [XmlAttribute]
        public DateTime CreationDate { get; set; }

        [XmlAttribute]
        public DateTime LastLoginDate { get; set; }

        [XmlAttribute]
        public DateTime LastPurchaseDate { get; set; }

        [XmlAttribute]
        public DateTime VipExpiryDate { get; set; }

        /// <summary>
        /// The ids of the missions the user completed, comma separated.
        /// </summary>
        [XmlAttribute("CompletedMissionDesignIds")]
        public string CompletedMissionDesignIdsString { get; set; }

        /// <summary>
        /// The missions tried today: "missionDesignIdxattempts|...".
        /// </summary>
        [XmlAttribute("DailyMissionsAttempted")]
        public string DailyMissionsAttemptedString { get; set; }

        /// <summary>
        /// The ids of the ship designs the user has unlocked, comma separated.
        /// </summary>
        [XmlAttribute]
        public string UnlockedShipDesignIds { get; set; }

        /// <summary>
        /// Server time minus this device's UTC time (set at login).
        /// </summary>
        [XmlIgnore]
        public TimeSpan serverTimeDiff;

        [XmlIgnore]
        public Sprite IconSprite
        {
            get
            {
                // Only a non-null sprite is kept, so if the lookup gives null, the next read looks
                // the sprite up again.
                if (_iconSprite == null)
                {
                    _iconSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(IconSpriteId);
                }

                return _iconSprite;
            }
        }

        [XmlIgnore]
        public Sprite AllianceSprite
        {
            get
            {
                if (_allianceSprite == null)
                {
                    // The same caching rule as IconSprite: a null lookup is not remembered, and a
                    // set sprite does not follow later changes to AllianceSpriteId.
                    _allianceSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(AllianceSpriteId);
                }

                return _allianceSprite;
            }
        }

        [XmlIgnore]
        public List<int> CompletedMissionDesignIds
        {
            get
            {
                if (_completedMissionDesignIds == null)
                {
                    // "3,7,12" gives [3, 7, 12], and a null or empty string gives an empty list. A
                    // part that is not an integer, such as the empty part in "3,,7", makes
                    // int.Parse throw. Callers get the cached list itself, so changes they make to
                    // it persist.
                    _completedMissionDesignIds = string.IsNullOrEmpty(CompletedMissionDesignIdsString) ? new List<int>() : CompletedMissionDesignIdsString.Split(',').Select(int.Parse).ToList();
                }

                return _completedMissionDesignIds;
            }
        }

        [XmlIgnore]
        public Dictionary<int, int> DailyMissionsAttempted
        {
            get
            {
                // A new dictionary is built on each read, so changes a caller makes to it are not
                // kept.
                Dictionary<int, int> attempts = new Dictionary<int, int>();
                if (!string.IsNullOrEmpty(DailyMissionsAttemptedString))
                {
                    foreach (string attemptString in DailyMissionsAttemptedString.Split('|'))
                    {
                        // "5x2|9x1" gives {5: 2, 9: 1}. A repeated mission id keeps the later
                        // count, because the indexer overwrites. An entry without an 'x' throws on
                        // values[1].
                        int[] values = attemptString.Split('x').Select(int.Parse).ToArray();
                        attempts[values[0]] = values[1];
                    }
                }

                return attempts;
            }
        }

        [XmlIgnore]
        public List<ShipDesign> UnlockedShipDesigns
        {
            get
            {
                // Each read asks ShipManager again, in the order the ids appear. An id is added
                // with whatever GetShipDesignById returns for it.
                List<ShipDesign> shipDesigns = new List<ShipDesign>();
                if (!string.IsNullOrEmpty(UnlockedShipDesignIds))
                {
                    foreach (int shipDesignId in UnlockedShipDesignIds.Split(',').Select(int.Parse))
                    {
                        shipDesigns.Add(SingletonManager<ShipManager>.Instance.GetShipDesignById(shipDesignId));
                    }
                }

                return shipDesigns;
            }
        }

        /// <summary>
        /// The league of the user's trophies.
        /// </summary>
        [XmlIgnore]
        public League League
        {
            get
            {
                // Computed from the current Trophy on each read, so it follows trophy changes at
                // once.
                return SingletonManager<LeagueManager>.Instance.GetLeagueForTrophyCount(Trophy);
            }
        }
    }
}
