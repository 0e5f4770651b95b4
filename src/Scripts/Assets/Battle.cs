/*
 * Holds one battle record as read from XML: ids, timestamps, random seed, command string, outcomes
 * from three sources, resource results, and station and challenge data. Flat attributes hold the
 * serialized data. XmlIgnore properties turn that data into objects on first read: users and ships
 * are parsed from embedded XML strings by UserManager and ShipManager, while room designs and the
 * challenge design are looked up by id. These results are cached in NonSerialized fields and are
 * not rebuilt when the source attributes change later. ItemRewards is the exception and is
 * reparsed on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// Battle class contains all information about the battle results. Could it be a manual move or auto scripted.
    /// Starbase battles are also defined with this object.
    /// </summary>
    [Serializable]
    public class Battle : PSObject
	{
		public const string ALL_BATTLES_CACHE ="allBattles";
		
        /// <summary>
        /// NonSerialized keeps these backing fields out of binary serialization; the XML form goes
        /// only through the public properties.
        /// </summary>
        [NonSerialized]
        private DateTime _battleDate;

        [NonSerialized]
        private DateTime _battleEndDate;

        [NonSerialized]
        private User _attackingUser;

        [NonSerialized]
        private User _defendingUser;

        [NonSerialized]
        private Ship _attackingShip;

        [NonSerialized]
        private Ship _defendingShip;

        [NonSerialized]
        private string _attackingShipName;

        [NonSerialized]
        private string _defendingShipName;

        [NonSerialized]
        private List<RoomDesign> _stationRoomDesigns;
        
        [NonSerialized]
        private ChallengeDesign _challengeDesign;

		/// <summary>
		/// Enemy AI ship has no profile in frontend. Needs fake instance.
		/// </summary>
		/// <value>The attacking user.</value>
        [XmlIgnore]
        public User AttackingUser
        {
            get
            {
                // Built once from AttackingUserXml on first read. If ReadUser returns null, the
                // parse runs again on the next read. Assigning through the setter replaces the
                // cached user, and later changes to AttackingUserXml are not picked up.
                if (_attackingUser == null)
                {
                    _attackingUser = SingletonManager<UserManager>.Instance.ReadUser(string.Empty, AttackingUserXml, "User");
                }

                return _attackingUser;
            }
            set
            {
                _attackingUser = value;
            }
        }

        [XmlIgnore]
        public User DefendingUser
        {
            get
            {
                if (_defendingUser == null)
                {
					// Same lazy parse and caching as AttackingUser, from DefendingUserXml.
					_defendingUser = SingletonManager<UserManager>.Instance.ReadUser (string.Empty, DefendingUserXml, "User");
                }

                return _defendingUser;
            }
            set
            {
                _defendingUser = value;
            }
        }

        /// <summary>
        /// Enemy AI ship has no profile in frontend. Needs fake instance.
        /// </summary>
        /// <value>The attacking ship.</value>
		[XmlIgnore]
        public Ship AttackingShip
        {
            get
            {
                if (_attackingShip == null)
                {
                    // Parsed from AttackingShipXml by ShipManager on first read and cached the
                    // same way as the users.
                    _attackingShip = SingletonManager<ShipManager>.Instance.ReadShip(string.Empty, AttackingShipXml, "Ship");
                }

                return _attackingShip;
            }
            set
            {
                _attackingShip = value;
            }
        }

        [XmlIgnore]
        public Ship DefendingShip
        {
            get
            {
                if (_defendingShip == null)
                {
                    // Same rule as AttackingShip, from DefendingShipXml.
                    _defendingShip = SingletonManager<ShipManager>.Instance.ReadShip(string.Empty, DefendingShipXml, "Ship");
                }

                return _defendingShip;
            }
            set
            {
                _defendingShip = value;
            }
        }

        [XmlAttribute]
        public int BattleId { get; set; }

        [XmlAttribute]
        public int AttackingShipId { get; set; }

        [XmlAttribute]
        public int DefendingShipId { get; set; }

        [XmlAttribute]
        public int AttackingUserId { get; set; }

        [XmlAttribute]
        public int DefendingUserId { get; set; }

        /// <summary>
        /// Seed used in the random number generator. Ensures that the scripted battle results will give same result every time it is played.
        /// </summary>
        /// <value>The random seed.</value>
        [XmlAttribute]
        public int RandomSeed { get; set; }

        [XmlAttribute]
        public DateTime BattleDate
        {
            get
            {
                return _battleDate;
            }
            set
            {
                // Rebuilding the value drops the milliseconds and the DateTimeKind, so
                // 14:03:27.850 becomes 14:03:27 with Kind Unspecified. Two dates that differ only
                // below a second compare equal after assignment.
                _battleDate = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);
            }
        }

        [XmlAttribute]
        public DateTime BattleEndDate
        {
            get
            {
                return _battleEndDate;
            }
            set
            {
                // Same truncation to whole seconds as BattleDate.
                _battleEndDate = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);
            }
        }

        [XmlAttribute]
        public string AttackingShipXml { get; set; }
        [XmlAttribute]
        public string DefendingShipXml { get; set; }
        /// <summary>
        /// List of all commands used in the battle. Semicolon separated list of CommandType, Target, Dx, Dy and Frame
        /// </summary>
        /// <value>All the commands.</value>
        [XmlAttribute]
        public string Commands { get; set; }

        [XmlIgnore]
        public OutcomeType OutcomeType { get; set; }
        [XmlAttribute("OutcomeType")]
        public string OutcomeTypeString
        {
            get
            {
                return OutcomeType.ToString();
            }
            set
            {
                // Spaces are stripped before matching, so a name written with spaces matches the
                // enum member spelled without them. Unmatched or differently cased names fall back
                // to Playing instead of throwing.
                OutcomeType = Enum.IsDefined(typeof(OutcomeType), value.Replace(" ", string.Empty)) ? (OutcomeType)Enum.Parse(typeof(OutcomeType), value.Replace(" ", string.Empty)) : OutcomeType.Playing;
            }
        }

		[XmlAttribute]
		public int WinTrophyResult { get; set; }
		[XmlAttribute]
		public int WinMineralsResult { get; set; }
		[XmlAttribute]
		public int WinGasResult { get; set; }
		[XmlAttribute]
		public int LoseTrophyResult { get; set; }
		[XmlAttribute]
		public int LoseMineralsResult { get; set; }
		[XmlAttribute]
		public int LoseGasResult { get; set; }

        [XmlAttribute]
        public int MissionDesignId { get; set; }

        [XmlAttribute]
        public int MissionEventId  { get; set; }

        [XmlIgnore]
        public OutcomeType ClientOutcomeType { get; set; }
        [XmlAttribute("ClientOutcomeType")]
        public string ClientOutcomeTypeString
        {
            get
            {
               return ClientOutcomeType.ToString();
            }
            set
            {
                // Parsed by the same rule as OutcomeTypeString, also defaulting to Playing.
                ClientOutcomeType = Enum.IsDefined(typeof(OutcomeType), value.Replace(" ", string.Empty)) ? (OutcomeType)Enum.Parse(typeof(OutcomeType), value.Replace(" ", string.Empty)) : OutcomeType.Playing;
            }
        }

        [XmlAttribute]
        public int BattleEndFrame { get; set; }
        [XmlAttribute]
        public int ClientEndFrame { get; set; }

        [XmlAttribute]
        public string AttackingUserXml { get; set; }
        [XmlAttribute]
        public string DefendingUserXml { get; set; }

        [XmlIgnore]
        public OutcomeType ServerOutcomeType { get; set; }
        [XmlAttribute("ServerOutcomeType")]
        public string ServerOutcomeTypeString
        {
            get
            {
                return ServerOutcomeType.ToString();
            }
            set
            {
                // Same space-stripping match with a Playing fallback, kept separate from the
                // client and plain outcomes.
                ServerOutcomeType = Enum.IsDefined(typeof(OutcomeType), value.Replace(" ", string.Empty)) ? (OutcomeType)Enum.Parse(typeof(OutcomeType), value.Replace(" ", string.Empty)) : OutcomeType.Playing;
            }
        }

        [XmlAttribute]
        public int AllianceWarId { get; set; }

        [XmlAttribute]
		public string AttackingShipName {
			get {
				return _attackingShipName;
			}
			set {
				// Every set passes the value through SharedManager's StripUnsupportedUnicodeChars,
				// including during XML deserialization, so the stored name can differ from the
				// text that was assigned.
				_attackingShipName = Singleton<SharedManager>.Instance.StripUnsupportedUnicodeChars(value);
			}
		}

		[XmlAttribute]
		public string DefendingShipName {
			get {
				return _defendingShipName;
			}
			set {
				_defendingShipName = Singleton<SharedManager>.Instance.StripUnsupportedUnicodeChars(value);
			}
		}

        [XmlAttribute]
        public BattleType BattleType { get; set; }

        /// <summary>
        /// Defense ships have only one design. With this the UI retrieves map coordinates.
        /// </summary>
        /// <value>The type of the defense ship design.</value>
        [XmlAttribute]
        public int StationShipDesignId { get; set; }

        [XmlIgnore]
        public List<RoomDesign> StationRoomDesigns
        {
            get
            {
                // Builds the list once. A null id string returns null and is checked again on the
                // next read, while an empty string caches an empty list. Edits to
                // StationRoomDesignIds after the first build are not reflected.
                if (_stationRoomDesigns == null && StationRoomDesignIds != null)
                {
                    // For example, "4, 9" becomes [4, 9]; a non-numeric entry makes int.Parse
                    // throw.
                    var ids = StationRoomDesignIds != string.Empty ? StationRoomDesignIds.Replace(" ", string.Empty).Split(',').Select(int.Parse).ToList() : new List<int>();
                    _stationRoomDesigns = new List<RoomDesign>();
                    foreach (var id in ids)
                    {
                        var roomDesign = SingletonManager<RoomManager>.Instance.GetRoomDesignByID(id);

                        // Ids that RoomManager cannot resolve are skipped, so the list can be
                        // shorter than the id string but otherwise keeps the id order.
                        if (roomDesign != null)
                        {
                            _stationRoomDesigns.Add(roomDesign);
                        }
                    }
                }

                return _stationRoomDesigns;
            }
        }
  
        /// <summary>
        /// Defense ships characters. 
        /// </summary>
        [XmlAttribute]
        public string StationRoomDesignIds { get; set; }

        /// <summary>
        /// Type and Quantity. 
        /// Only if there is a specific drop the station commander has to give this value.
        /// </summary>
        [XmlAttribute]
        public string Rewards { get; set; }

        [XmlIgnore]
        public List<ItemGroup> ItemRewards
        {
            get
            {
                // Rebuilt on every read, so each caller gets a fresh list and changes to Rewards
                // show up at once; a null or empty Rewards gives an empty list.
                var rewards = new List<ItemGroup>();

                if (!string.IsNullOrEmpty(Rewards))
                {
                    var rewardStrings = Rewards.Split('|').ToList();
                    foreach (var rewardString in rewardStrings.ToArray())
                    {
                        var reward = new ItemGroup();
                        // Each '|'-separated entry loses its "item:" prefix and is split on 'x',
                        // so "item:12x3|item:7x1" yields design 12 with quantity 3 and design 7
                        // with quantity 1. Every entry needs both numbers, only the first two are
                        // used, and all rewards are typed as Equipment.
                        var rewardValues = rewardString.Replace("item:", string.Empty).Split('x').Select(int.Parse).ToArray();

                        reward.itemType = ItemType.Equipment;
                        reward.itemDesignId = rewardValues[0];
                        reward.quantity = rewardValues[1];

                        rewards.Add(reward);
                    }
                }

                return rewards;
            }
        }

        [XmlAttribute]
        public int ChallengeDesignId { get; set; }

        [XmlAttribute]
         public ChallengeDesign ChallengeDesign
         {
             get
             {
                 // Looked up by ChallengeDesignId on first read and cached. A null result is
                 // looked up again next time, and a later change to ChallengeDesignId does not
                 // refresh an already cached design.
                 if (_challengeDesign == null)
                 {
                     _challengeDesign = SingletonManager<ChallengeManager>.Instance.GetChallengeDesignById(ChallengeDesignId);                 
                 }
                 return _challengeDesign;
             }
         }

        /// <summary>
        /// Only available in client
        /// </summary>
        [XmlIgnore]
        public bool isReplay;

        [XmlIgnore]
        public bool isInvalidated;

        [XmlIgnore]
        public int timeLimit;

    }
}
