/*
 * Holds one missile design read from XML attributes. Its sprite and animations are looked up
 * through SpriteManager and AnimationManager each time they are read, not stored. GetProperty lets
 * a caller pick a numeric stat by its name through reflection. MissileType and two static holders
 * give named constants for the missile and flight types.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// Design of a missile, laser beam or craft weapon: its damage, speed, volley, look and sounds.
    /// </summary>
    [Serializable]
    public class MissileDesign : PSObject
    {
        [XmlAttribute]
        public int MissileDesignId { get; set; }

        [XmlAttribute]
        public string MissileDesignName { get; set; }

        [XmlAttribute]
        public MissileType MissileType { get; set; }

        [XmlAttribute]
        public FlightType FlightType { get; set; }

        [XmlAttribute]
        public double SystemDamage { get; set; }

        [XmlAttribute]
        public double HullDamage { get; set; }

        [XmlAttribute]
        public double CharacterDamage { get; set; }

        [XmlAttribute]
        public int EMPLength { get; set; }

        [XmlAttribute]
        public int FireLength { get; set; }

        [XmlAttribute]
        public int Speed { get; set; }

        [XmlAttribute]
        public int Volley { get; set; }

        [XmlAttribute]
        public int VolleyDelay { get; set; }

        [XmlAttribute]
        public int SpriteId { get; set; }

        [XmlAttribute]
        public int AnimationId { get; set; }

        [XmlAttribute]
        public int LaunchAnimationId { get; set; }

        [XmlAttribute]
        public int HitAnimationId { get; set; }

        [XmlAttribute]
        public int LaunchSoundFileId { get; set; }

        [XmlAttribute]
        public int HitSoundFileId { get; set; }

        [XmlIgnore]
        public Sprite Sprite
        {
            // Not cached: each read asks SpriteManager again, which also retries an image that was
            // blank before.
            get { return SingletonManager<SpriteManager>.Instance.GetSpriteById(SpriteId); }
        }

        [XmlIgnore]
        public Animation Animation
        {
            // An id of 0 means there is no animation, so it gives null without asking
            // AnimationManager; LaunchAnimation and HitAnimation follow the same rule.
            get { return AnimationId == 0 ? null : SingletonManager<AnimationManager>.Instance.GetAnimationByID(AnimationId); }
        }

        [XmlIgnore]
        public Animation LaunchAnimation
        {
            get { return LaunchAnimationId == 0 ? null : SingletonManager<AnimationManager>.Instance.GetAnimationByID(LaunchAnimationId); }
        }

        [XmlIgnore]
        public Animation HitAnimation
        {
            get { return HitAnimationId == 0 ? null : SingletonManager<AnimationManager>.Instance.GetAnimationByID(HitAnimationId); }
        }

        /// <summary>
        /// The value of a numeric stat by its name (e.g. "HullDamage"), used by the AI to pick the strongest ammo.
        /// </summary>
        public double GetProperty(string key)
        {
            // The key must match a public property name exactly. An unknown name makes GetProperty
            // return null, and the call then throws NullReferenceException. Int stats convert too,
            // so "Volley" with 3 gives 3.0. A string property such as MissileDesignName is parsed
            // as text and throws unless it holds a number.
            return Convert.ToDouble(GetType().GetProperty(key).GetValue(this, null));
        }
    }

    /// <summary>
    /// With no explicit values, Laser is 0, Rocket 1 and HullDamage 2. The XML serializer reads
    /// these by name.
    /// </summary>
    public enum MissileType
    {
        Laser,
        Rocket,
        HullDamage
    }

    public static class MissileTypeEnum
    {
        public const MissileType HullDamage = MissileType.HullDamage;
    }

    public static class MissileFlightType
    {
        /// <summary>
        /// static readonly rather than const, unlike MissileTypeEnum.HullDamage, so it is read at
        /// run time and can't be used as a switch case label.
        /// </summary>
        public static readonly FlightType Straight = FlightType.Straight;
    }
}
