using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
	/// <summary>
	/// The server's settings (SettingService): the client versions it accepts, maintenance, the versions of its
	/// design tables (a table is downloaded again when its version changes), the sale, the news and the daily reward.
	/// </summary>
	[Serializable]
	public class Setting : PSObject
	{
		[XmlAttribute]
		public decimal MinimumClientVersion { get; set; }

		[XmlAttribute]
		public int AndroidBuild { get; set; }

		[XmlAttribute]
		public string MaintenanceMessage { get; set; } = string.Empty;

		[XmlAttribute]
		public int ServerSettingVersion { get; set; }

		[XmlAttribute]
		public int FileVersion { get; set; }

		[XmlAttribute]
		public int SpriteVersion { get; set; }

		[XmlAttribute]
		public int ShipDesignVersion { get; set; }

		[XmlAttribute]
		public int RoomDesignVersion { get; set; }

		[XmlAttribute]
		public int RoomDesignSpriteVersion { get; set; }

		[XmlAttribute]
		public int RoomDesignPurchaseVersion { get; set; }

		[XmlAttribute]
		public int MissileDesignVersion { get; set; }

		[XmlAttribute]
		public int CraftDesignVersion { get; set; }

		[XmlAttribute]
		public int CharacterDesignVersion { get; set; }

		[XmlAttribute]
		public int CharacterDesignActionVersion { get; set; }

		[XmlAttribute]
		public int ItemDesignVersion { get; set; }

		[XmlAttribute]
		public int ResearchDesignVersion { get; set; }

		[XmlAttribute]
		public int TrainingDesignVersion { get; set; }

		[XmlAttribute]
		public int MissionDesignVersion { get; set; }

		[XmlAttribute]
		public int ChallengeDesignVersion { get; set; }

		[XmlAttribute]
		public int AchievementDesignVersion { get; set; }

		[XmlAttribute]
		public int AnimationVersion { get; set; }

		[XmlAttribute]
		public int BackgroundVersion { get; set; }

		[XmlAttribute]
		public int LeagueVersion { get; set; }

		/// <summary>The main scene's background, 0 for a random one.</summary>
		[XmlAttribute]
		public int BackgroundId { get; set; }

		[XmlAttribute]
		public SaleType SaleType { get; set; }

		[XmlAttribute]
		public int SaleArgument { get; set; }

		[XmlAttribute]
		public int SaleItemMask { get; set; }

		[XmlAttribute]
		public DateTime SaleStartDate { get; set; }

		[XmlAttribute]
		public DateTime SaleEndDate { get; set; }

		[XmlAttribute]
		public bool SaleOnceOnly { get; set; }

		[XmlAttribute]
		public SaleType LimitedCatalogType { get; set; }

		[XmlAttribute]
		public int LimitedCatalogArgument { get; set; }

		[XmlAttribute]
		public int CommonCrewId { get; set; }

		[XmlAttribute]
		public int HeroCrewId { get; set; }

		[XmlAttribute]
		public string News { get; set; } = string.Empty;

		[XmlAttribute]
		public DateTime NewsUpdateDate { get; set; }

		[XmlAttribute]
		public int NewsSpriteId { get; set; }

		[XmlAttribute]
		public int NewUserCount { get; set; }

		/// <summary>The starbux of the daily reward box.</summary>
		[XmlAttribute]
		public int DailyRewardArgument { get; set; }

		/// <summary>The daily items: "itemDesignIdxquantity" entries separated by '|'.</summary>
		[XmlAttribute]
		public string DailyItemRewards { get; set; } = string.Empty;

		/// <summary>The sprites alliances may take as badges (space-separated ids).</summary>
		[XmlAttribute]
		public List<int> AllianceBadgeSpriteIds { get; set; } = new List<int>();
	}
}
