/*
 * Shared base for missiles fired from a room or a craft. It stores the recorded start and target
 * points that subclasses read in RunActions, scales design damage by bonusDamage, and offers
 * colour, explosion and smoke effects. RunNextFrame simply calls RunActions every frame, with no
 * alive check.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /**
     * MissileEntity is a instance of a real missile entity belongs to a ship
     */
    public abstract class MissileEntity : GameEntity
    {
        /// <summary>
        /// Set by ShootFrom or SetStartLocation; subclasses compute the shot path from these.
        /// </summary>
        protected Vector2Double recordStartLocation = new Vector2Double(0, 0);

        protected Vector2Double recordTargetLocation = new Vector2Double(0, 0);


        public MissileDesign missileDesign;

        public RoomEntity firingRoom;

        public RoomEntity targetRoom;

        public int frameCounter;

        /// <summary>
        /// Craft being shot at, if any; RocketMissile follows it when targetRoom is null, and
        /// LaserMissile then skips the shield check.
        /// </summary>
        public CraftEntity targetCraft;

        /// <summary>
        /// Multiplier on design damage; CraftEntity sets it to 1 for its missiles.
        /// </summary>
        public double bonusDamage;

        //for the path of missile, not the explosion position because of shield
        public Vector2Double shootStartLocation = new Vector2Double(0, 0);

        public Vector2Double shootTargetLocation = new Vector2Double(0, 0);

        public Color color = Color.white;

        protected MissileEntity()
        {

        }

        /// <summary>
        /// Shares the _id field behind GameEntity.Id.
        /// </summary>
        public int MissileId
        {
            get { return _id; }

            set { _id = value; }
        }

        public Vector3 TargetLocation
        {
            get { return new Vector3((float) recordTargetLocation.x, (float) recordTargetLocation.y, 0.0f); }
        }

        /// <summary>
        /// Design damage times bonusDamage, converted by SharedManager; HullDamage and
        /// CharacterDamage follow the same rule.
        /// </summary>
        public int SystemDamage
        {
            get { return Singleton<SharedManager>.Instance.ConvertDoubleTo3DigitInt(missileDesign.SystemDamage*bonusDamage); }
        }

        public int HullDamage
        {
            get { return Singleton<SharedManager>.Instance.ConvertDoubleTo3DigitInt(missileDesign.HullDamage * bonusDamage); }
        }

        public int CharacterDamage
        {
            get { return Singleton<SharedManager>.Instance.ConvertDoubleTo3DigitInt(missileDesign.CharacterDamage * bonusDamage); }
        }

        public override void RunNextFrame()
        {
            RunActions();
        }

        public virtual void ShootFrom(Vector2Double startPosition, Vector2Double targetPosition)
        {
            // Stores new instances built from the arguments; RocketMissile overrides this and also
            // offsets the start and plays launch effects.
            recordStartLocation = new Vector2Double(startPosition);
            recordTargetLocation = new Vector2Double(targetPosition);
        }

        public void SetStartLocation(Vector2Double startPosition)
        {
            recordStartLocation = new Vector2Double(startPosition);
        }

        public void RemoveAndCleanup(bool destroy)
        {
            if (destroy)
            {
                Destroy(gameObject);
            }
        }

        public void ChangeColor(Color c)
        {
            color = c;
            GetComponent<Image>().color = color;
            // Only direct children named LaserBeam are recoloured, matching the beam that
            // LaserMissile creates.
            foreach (Transform child in transform)
            {
                if (child.gameObject.name == "LaserBeam")
                {
                    child.gameObject.GetComponent<Image>().color = color;
                }
            }
        }

        public void ExplodeEffect(Animation effectAnimation)
        {
            // The effect is created under the missile's parent, so it stays after the missile is
            // destroyed, and it takes the missile's z rotation.
            var gameObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(effectAnimation,
                "AnimationObject", transform.position, transform.parent);
            gameObject.name = name + "ExplosionEffect";
            gameObject.transform.localEulerAngles = new Vector3(gameObject.transform.localEulerAngles.x,gameObject.transform.localEulerAngles.y, transform.localEulerAngles.z);
            // Unlike LaserMissile, no fallback sound is played when the id is 0.
            if (missileDesign.HitSoundFileId != 0)
            {
                SingletonManager<SoundManager>.Instance.PlaySound(missileDesign.HitSoundFileId, transform.position);
            }
        }

        public void SmokeEffect()
        {
            if (!SingletonManager<BattleManager>.Instance.frameSkipping)
            {
                Animation animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("MissileRearSmoke");
                var gameObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(animation,
                    "AnimationObject", transform.position, transform.parent);
                gameObject.name = name + "SmokeEffect";
                // Smoke puffs are drawn at half size.
                gameObject.transform.localScale = new Vector3(0.5f, 0.5f, 1);
            }
        }

        
    }
}
