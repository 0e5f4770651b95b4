/*
 * Resolves a laser shot in a single RunActions call, reading the start and target points that
 * ShootFrom in MissileEntity records. The call picks the hit point and offsets the start to the
 * edge of the firing room. It builds the beam, hit explosion and sound unless BattleManager is
 * skipping frames, then turns the launcher and reports the hit to BattleManager straight away.
 * Nothing moves over time, so the beam appears at full length on the frame it runs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /**
     * MissileEntity is a instance of a real missile entity belongs to a ship
     */
    public class LaserMissile : MissileEntity
    {
        public LaserMissile()
        {
            gameEntityType = GameEntityType.Laser;
        }

        public override void KeepWorking()
        {
        }

        public override void StopWorking()
        {
        }

        /// <summary>
        /// Asks BattleManager for the point on the target ship's shield along the path from
        /// startPosition to position, which becomes the laser's hit point.
        /// </summary>
        private Vector2Double CheckExplosionPositionBecauseShield(Vector2Double position, Vector2Double startPosition)
        {
            Vector2Double collisionPosition = SingletonManager<BattleManager>.Instance.GetShieldHitPosition(targetRoom.shipEntity,
                new Vector2Double(position), new Vector2Double(startPosition));
            return collisionPosition;
        }

        /**
         * Every frame, this is inside RunNextFrame, sometimes the object need to check whether it is needed to do self-destruct
         */

        public override void PassiveStatusCheck()
        {
            return;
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

            Vector2Double startPosition = new Vector2Double(recordStartLocation);
            Vector2Double targetPosition = new Vector2Double(recordTargetLocation);
            //laser is actually instant hit even though target has moved
            if (targetCraft != null)
            {
                // A shot at a craft hits the recorded target point directly, with no shield check.
                shootTargetLocation = new Vector2Double(recordTargetLocation);

            } else
            {
                // Only the Laser missile type stops at the shield; other types use the recorded
                // target.
                if (missileDesign.MissileType == MissileType.Laser) //laser
                {
                    shootTargetLocation = CheckExplosionPositionBecauseShield(targetPosition, startPosition);
                }
                else
                {
                    shootTargetLocation = targetPosition;
                }
            }


            // Without a firing room, the beam starts at the recorded start point itself.
            RoomDesign fireRoomDesign = (firingRoom != null) ? firingRoom.room.RoomDesign : null;

            double gridWidth = Grid.GRID_WIDTH;
            // Atan of the slope gives -90 to 90 degrees; leftward shots are handled by the sign
            // flip below and the mirrored scale later.
            double atan = Math.Atan(
                    (shootTargetLocation.y - startPosition.y) / (shootTargetLocation.x - startPosition.x));
            float angle = (float)(Mathf.Rad2Deg * atan);
            shootStartLocation = new Vector2Double(startPosition.x, startPosition.y);
            if (fireRoomDesign != null)
            {
                // r and b are 1.3 times the room's width and height in grid units and serve as the
                // axes of an ellipse around the room centre. Example: a shot straight right (atan
                // 0) from a 2-column room starts 1.3 grid widths to the right.
                double r = fireRoomDesign.Columns * gridWidth * 1.3;
                double b = fireRoomDesign.Rows*gridWidth * 1.3;
                Vector2Double slope;
                if (startPosition.x < shootTargetLocation.x)
                {
                    slope = new Vector2Double(r/2 * Math.Cos(atan*1), b/2*Math.Sin(atan*1));
                }
                else
                {
                    // For leftward shots the angle still points right, so both offsets are negated
                    // to place the start on the target side.
                    slope = new Vector2Double(-(r/2) * Math.Cos(atan*1), -(b/2)*Math.Sin(atan*1));
                }
                shootStartLocation = new Vector2Double(startPosition.x+slope.x, startPosition.y+slope.y);
            }

            Position = new Vector2Double(shootStartLocation);
            transform.localPosition = new Vector3((float)shootStartLocation.x, (float)shootStartLocation.y, 0.0f);

            // All visuals and sound are skipped while frames are skipped; the hit is still
            // reported below.
            if (!SingletonManager<BattleManager>.Instance.frameSkipping)
            {
                Animation animation;
                // Design animation ids of 0 fall back to the default laser animations.
                if (missileDesign.LaunchAnimationId == 0)
                {
                    animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("ShipLaserFireLv1");
                }
                else
                {
                    animation = SingletonManager<AnimationManager>.Instance.GetAnimationByID(missileDesign.LaunchAnimationId);
                }
                SingletonManager<AnimationManager>.Instance.AddAnimationToObject(gameObject, animation);

                Animation animation2;
                if (missileDesign.AnimationId == 0)
                {
                    animation2 = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("ShipLaserBeamLv1");
                }
                else
                {
                    animation2 = SingletonManager<AnimationManager>.Instance.GetAnimationByID(missileDesign.AnimationId);
                }
                // The beam is a child of the missile placed at its origin, so it inherits the
                // missile's rotation and mirroring.
                GameObject missileEffePrefab = Instantiate(SingletonManager<BattleManager>.Instance.missileBeamPrefab,
                    transform);
                missileEffePrefab.name = "LaserBeam";
                SingletonManager<AnimationManager>.Instance.AddAnimationToObject(missileEffePrefab, animation2);
                missileEffePrefab.transform.localScale = Vector3.one;
                missileEffePrefab.transform.localPosition = Vector3.zero;
                missileEffePrefab.GetComponent<Image>().raycastTarget = false;

                // Length of the beam from the offset start to the hit point.
                double distance = Math.Sqrt((shootStartLocation.x - shootTargetLocation.x)*
                                           (shootStartLocation.x - shootTargetLocation.x) + (shootStartLocation.y - shootTargetLocation.y)*(shootStartLocation.y - shootTargetLocation.y));
                // Stretches the beam so its width covers the distance, e.g. a 100-unit-wide image
                // and a distance of 250 give an x scale of 2.5.
                missileEffePrefab.transform.localScale = new
                    Vector3(
                    missileEffePrefab.transform.localScale.x * (float)distance / (missileEffePrefab.GetComponent<RectTransform>().rect.width),
                    missileEffePrefab.transform.localScale.y,
                    missileEffePrefab.transform.localScale.z);
                transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, transform.localEulerAngles.y,
                        angle);

                // Mirrors the missile for leftward shots, since the angle alone only covers -90 to
                // 90 degrees.
                if (shootTargetLocation.x < startPosition.x)
                {
                    transform.localScale = new Vector3(-1 * Mathf.Abs(transform.localScale.x), transform.localScale.y, transform.localScale.z);
                }
                Animation animation3;
                if (missileDesign.HitAnimationId == 0)
                {
                    animation3 = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("LaserHitExplosion");
                }
                else
                {
                    animation3 = SingletonManager<AnimationManager>.Instance.GetAnimationByID(missileDesign.HitAnimationId);
                }
                // The hit explosion is placed in the parent's space at the hit point, then moved
                // under the missile while keeping its world position, so it goes with the missile
                // when that is destroyed.
                GameObject hitObject = Instantiate(SingletonManager<BattleManager>.Instance.genericPrefab,
                    transform.parent);
                hitObject.name = name + "Explosion";
                SingletonManager<AnimationManager>.Instance.AddAnimationToObject(hitObject, animation3);
                hitObject.transform.localScale = Vector3.one;
                hitObject.transform.localPosition = new Vector3((float)shootTargetLocation.x, (float)shootTargetLocation.y, 0.0f);
                hitObject.GetComponent<Image>().raycastTarget = false;
                hitObject.transform.SetParent(transform, true);
                // Uses the design hit sound when set, otherwise laser.wav.
                if (missileDesign.HitSoundFileId != 0)
                {
                    SingletonManager<SoundManager>.Instance.PlaySound(missileDesign.HitSoundFileId, hitObject.transform.position);
                }
                else
                {
                    SingletonManager<SoundManager>.Instance.PlaySound("laser.wav", hitObject.transform.position);
                }

                // Reapplies the stored colour because the beam was just created; ChangeColor only
                // recolours children that already exist.
                missileEffePrefab.GetComponent<Image>().color = color;
                gameObject.GetComponent<Image>().color = color;

                GetComponent<AnimationObject>().PlayAnimation();
                missileEffePrefab.GetComponent<AnimationObject>().PlayAnimation();
                hitObject.GetComponent<AnimationObject>().PlayAnimation();
            }
            // Anti-craft rooms keep their launcher orientation.
            if (firingRoom != null && firingRoom.RoomDesign.RoomType != RoomType.AntiCraft)
            {
                firingRoom.RotateLauncher(angle);
            }
            // The hit is reported in the same call, passing the current frame-skipping state as
            // the flag.
            SingletonManager<BattleManager>.Instance.MissileHit(this, SingletonManager<BattleManager>.Instance.frameSkipping);
        }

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
