/*
 * Moves a rocket or other projectile in straight steps toward its target each frame and explodes
 * it on arrival or when BattleManager reports a shield hit. ShootFrom must run first: it records
 * the path, plays the launch sound, offsets the start to the firing room's edge and spawns launch
 * smoke. Each RunActions call re-reads the target, so the rocket follows a moving craft. Explode
 * lets BattleManager decide between a dodge and a hit, and LostTarget removes the rocket when the
 * target location is the origin.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PixelStarships
{
    /**
 * MissileEntity is a instance of a real missile entity belongs to a ship.
 */
    public class RocketMissile : MissileEntity
    {
        private Vector3 lastSmokePosition;

        public RocketMissile()
        {
            gameEntityType = GameEntityType.Rocket;
        }

        private enum NextStep
        {
            Fly,
            Explode,
        }

        public override void KeepWorking()
        {
        }

        public override void StopWorking()
        {
        }

        public override void ShootFrom(Vector2Double startPosition, Vector2Double targetPosition)
        {
            recordStartLocation = startPosition;
            recordTargetLocation = targetPosition;

            if (!SingletonManager<BattleManager>.Instance.frameSkipping)
            {
                // Sound choice: the design launch sound when set, else missileLaunch.wav for
                // rockets, else laser.wav.
                if (missileDesign.LaunchSoundFileId > 0)
                {
                    SingletonManager<SoundManager>.Instance.PlaySound(missileDesign.LaunchSoundFileId, transform.position);
                }
                else if (missileDesign.MissileType == MissileType.Rocket)
                {
                    SingletonManager<SoundManager>.Instance.PlaySound("missileLaunch.wav", transform.position);
                }
                else
                {
                    SingletonManager<SoundManager>.Instance.PlaySound("laser.wav", transform.position);
                }
            }

            RoomDesign fireRoomDesign = (firingRoom != null) ? firingRoom.room.RoomDesign : null;
            double atan = Math.Atan(
                    (targetPosition.y - startPosition.y) / (targetPosition.x - startPosition.x));
            shootStartLocation = new Vector2Double(startPosition.x, startPosition.y);
            if (fireRoomDesign != null)
            {
                // Same ellipse offset as LaserMissile: half of 1.3 times the room's width and
                // height along the shot direction, negated for leftward shots.
                double r = fireRoomDesign.Columns * Grid.GRID_WIDTH * 1.3;
                double b = fireRoomDesign.Rows * Grid.GRID_WIDTH * 1.3;

                if (startPosition.x < targetPosition.x)
                {
                    shootStartLocation = new Vector2Double(startPosition.x + (r / 2) * Math.Cos(atan), startPosition.y + (b / 2) * Math.Sin(atan));
                }
                else
                {
                    shootStartLocation = new Vector2Double(startPosition.x - (r / 2) * Math.Cos(atan), startPosition.y - (b / 2) * Math.Sin(atan));
                }
            }

            Position = new Vector2Double(shootStartLocation);
            transform.localPosition = new Vector3((float)shootStartLocation.x, (float)shootStartLocation.y, 0.0f);

            if (!SingletonManager<BattleManager>.Instance.frameSkipping)
            {
                if (missileDesign.LaunchAnimationId != 0)
                {
                    Animation animation = SingletonManager<AnimationManager>.Instance.GetAnimationByID(missileDesign.LaunchAnimationId);
                    var gameObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(animation,
                        "AnimationObject", Vector3. zero, transform.parent);
                    gameObject.name = name + "LaunchSmokeEffect";
                    // Launch smoke is mirrored when the target lies left of the missile.
                    gameObject.transform.localScale = new Vector3(((float)targetPosition.x < transform.localPosition.x) ? -1 : 1,1,1);
                    // A left-centre pivot makes the smoke extend from the launch point rather than
                    // centre on it.
                    gameObject.GetComponent<RectTransform>().pivot = new Vector2(0.0f, 0.5f);
                    gameObject.gameObject.transform.localPosition = new Vector3((float)shootStartLocation.x, (float)shootStartLocation.y, 0.0f);
                }
                // Invoke calls SmokeEffect by name half a second later, adding a first puff behind
                // the rocket.
                Invoke("SmokeEffect", 0.5f);
            }
        }

        /**
         * Every frame, this is inside RunNextFrame, sometimes the object need to check whether it is needed to do self-destruct
         */
        public override void PassiveStatusCheck()
        {
        }

        public void Explode()
        {
            // MissileDodge decides whether the shot misses; only a missile that is not dodged
            // plays its hit effect and is reported as a hit.
            if (!SingletonManager<BattleManager>.Instance.MissileDodge(this))
            {
                // Summed damage is truncated to int before it is compared with EMPLength, e.g. a
                // total damage of 0.5 becomes 0.
                int totalDamage = (int)(missileDesign.HullDamage + missileDesign.SystemDamage + missileDesign.CharacterDamage);
                int totalEMP = missileDesign.EMPLength;
                if (!SingletonManager<BattleManager>.Instance.frameSkipping)
                {
                    
                    Animation animation;
                    if (missileDesign.HitAnimationId != 0)
                    {
                        animation = SingletonManager<AnimationManager>.Instance.GetAnimationByID(missileDesign.HitAnimationId);
                    }
                    else
                    {
                        // Without a design hit animation, damage greater than the EMP length gives
                        // an explosion and anything else gives the EMP effect, e.g. no damage and
                        // EMPLength 5 give EMP_efx.
                        if (totalDamage > totalEMP)
                        {
                            animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey(
                                "MissileHitExplosion");
                        }
                        else
                        {
                            animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey(
                                "EMP_efx");
                        }
                    }
                    ExplodeEffect(animation);

                }
                // Unlike LaserMissile, this always passes true.
                SingletonManager<BattleManager>.Instance.MissileHit(this, true);
            }
            else
            {
                SingletonManager<BattleManager>.Instance.MissileMissed(this);
            }
        }


        /**
         * Every frame, when it is time to run actions, GameManager or other daemons will call this.
         * It is usually ordered by the command queue id within same owner in BattleManager.
         * 
         * Furthermore the first level action should be time-based action, the contents should handled by
         * associating command, eg. second-based on second level action
         */

        public override void RunActions()
        {
            // A room target stays fixed while a craft target is followed frame by frame;
            // targetCraft must be set when targetRoom is null.
            recordTargetLocation = (targetRoom != null) ? targetRoom.PositionInWorld : 
                new Vector2Double(targetCraft.Position.x, targetCraft.Position.y);

            // Arrival: when the rocket is within one Speed step of the target, it snaps there and
            // explodes.
            if (Vector2.Distance(new Vector2((float)Position.x, (float)Position.y), new Vector2((float)recordTargetLocation.x, (float)recordTargetLocation.y)) <= missileDesign.Speed)
            {
                this.Position = new Vector2Double(recordTargetLocation);
                transform.localPosition = new Vector3((float)Position.x, (float)Position.y, 0.0f);
                Explode();
            }
            else
            {
                //move to side
                var atan = (Position.y - recordTargetLocation.y) / (Position.x - recordTargetLocation.x);
                // The absolute slope gives a non-negative step that flipX/flipY sign, e.g. Speed
                // 10 toward a target 60 right and 80 up gives a step of (6,8).
                var a = Math.Atan(Math.Abs(atan));
                var cos = Math.Cos(a) * missileDesign.Speed;
                var sin = Math.Sin(a) * missileDesign.Speed;
                int flipX = 1;
                int flipY = 1;
                if (Position.x > recordTargetLocation.x) //move to left
                {
                    flipX = -1;
                    // Mirrors the rocket when flying left; the scale is copied to the transform
                    // below.
                    Scale = new Vector3(-1 * Mathf.Abs(transform.localScale.x), transform.localScale.y, transform.localScale.z);
                }
                if (Position.y > recordTargetLocation.y) //move to up
                {
                    flipY = -1;
                }
                transform.localScale = Scale;
                this.Position = new Vector2Double(Position.x + (cos) * flipX, Position.y + (sin) * flipY);
                transform.localPosition = new Vector3((float)Position.x, (float)Position.y, 0.0f);
                // After each step BattleManager checks for a shield hit, which also ends the
                // flight in Explode.
                if (SingletonManager<BattleManager>.Instance.MissileHitShield(this))
                {
                    Explode();
                }
            }

            // Only rockets leave a smoke trail each frame.
            if (missileDesign.MissileType == MissileType.Rocket)
            {
                if (!SingletonManager<BattleManager>.Instance.frameSkipping)
                {
                    SmokeEffect();
                }
            }

            // Skipped once the rocket sits on the target, where the slope is undefined.
            if (new Vector2((float)recordTargetLocation.x, (float)recordTargetLocation.y) != new Vector2((float)Position.x, (float)Position.y))
            {
                double atan = Math.Atan((recordTargetLocation.y - Position.y) / (recordTargetLocation.x - Position.x));
                float angle = Mathf.Rad2Deg * (float)atan;
                transform.localEulerAngles = new Vector3(transform.localEulerAngles.x,transform.localEulerAngles.y, angle);
            }
            
            // A target location of exactly (0,0) is treated as lost, and the rocket is
            // unregistered and destroyed.
            if (recordTargetLocation.x == 0 && recordTargetLocation.y == 0)
            {
                LostTarget();
            }

        }

        public void LostTarget()
        {
            // Unregistered from BattleManager before the GameObject is destroyed.
            SingletonManager<BattleManager>.Instance.RemoveFromGameObjectRegister(this);

            RemoveAndCleanup(true);
        }

        /**
        * Animation that plays when enter stun state
        */
        public override void SetStunAnimation(bool state)
        {
        }

        /**
        * In replay battle mode, running a command with association to this entity
        */
        public override void RunCommand(Command command)
        {
        }

        public override void AICheck()
        {
        }

    }
}
