/*
 * Drives one craft through a battle frame by frame. The craft first flies in straight steps from
 * its firing room toward the middle of the target room's ship. It then switches to an attack
 * state, where BattleManager supplies each frame's position and the craft fires volleys of
 * missiles at the target room. Hit points are kept in hundredths, and every assignment to Hp
 * refreshes the health bar and calls Die when they reach zero. Initialize must run after craft,
 * firingRoom, targetRoom and the bar objects are set, and before RunNextFrame, which does nothing
 * once the craft is dead.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PixelStarships
{
    /**
     * CraftEntity is a instance of a real craft entity belongs to a ship and carried object from ShipEntity
     */
    public class CraftEntity : GameEntity
    {
        /// <summary>
        /// Craft data whose design supplies hit points, flight speed, reload time and the missile
        /// design; its Progress and ArrivedFrame fields are reset by Initialize and updated here.
        /// </summary>
        public Craft craft;

        public RoomEntity firingRoom;

        /// <summary>
        /// Room the missiles aim at; the craft flies toward the middle of this room's ship, not
        /// toward the room itself.
        /// </summary>
        public RoomEntity targetRoom;

        /// <summary>
        /// Frame number of the last missile fired, compared with VolleyDelay to space the shots
        /// within a volley.
        /// </summary>
        public int lastAttackFrame;

        /// <summary>
        /// Missiles still to fire in the current volley; zero means the craft is reloading.
        /// </summary>
        public int volley;

        public GameObject barFrame;

        public GameObject bar;

        public Text barText;

        private double _hp;

        public CraftStates states;

        /// <summary>
        /// World position of the firing room at launch; it only seeds Position in Initialize.
        /// </summary>
        public Vector2Double startLocation;

        /// <summary>
        /// Middle of the target ship, refreshed at the start of every RunActions call.
        /// </summary>
        public Vector2Double targetLocation;

        public CraftEntity()
        {
            gameEntityType = GameEntityType.Craft;
        }

        public override double Hp
        {
            get
            {
                return _hp;
            }
            set
            {
                _hp = Math.Max(0, value);
                // Shows hit points with one decimal, e.g. an internal 1250 becomes 12.5.
                barText.text = string.Format("{0:##.0}", _hp / 100);
                // Fill ratio of current to full hit points, e.g. 1250 against a design Hp of 25
                // (2500 internally) gives 0.5.
                bar.GetComponent<Image>().fillAmount = (float)(_hp / (craft.CraftDesign.Hp * 100));
                if (_hp <= 0)
                {
                    _hp = 0;
                    Die();
                }
            }
        }

        public void Initialize()
        {
            IsAlive = true;
            // Goes through the setter, so the bar is filled and its text set before the first
            // frame.
            Hp = craft.CraftDesign.Hp * 100;
            craft.Progress = 0;
            craft.ArrivedFrame = 0;
            lastAttackFrame = 0;
            volley = 0;
            // Every craft starts in the flying state, and only ReachPosition switches it to
            // attacking.
            states = CraftStates.Fly;
            startLocation = firingRoom.PositionInWorld;
            targetLocation = targetRoom.shipEntity.MiddlePosition;
            Position = new Vector2Double(startLocation);
            // The bar is green for crafts not owned by the defending ship's owner and red for the
            // defender's own crafts.
            if (OwnerId != SingletonManager<BattleManager>.Instance.gameManager.defendingShipEntity.OwnerId)
            {
                SetBarColor(Color.green);
            }
            else
            {
                SetBarColor(Color.red);
            }
            // Clamping keeps the bar frame from growing with the craft's scale while still
            // mirroring it when x is negative.
            barFrame.transform.localScale = new Vector3(Mathf.Clamp(transform.localScale.x, -1, 1),1,1);

        }

        public void HitByMissile(MissileEntity missile)
        {
            // SystemDamage is already scaled by bonusDamage; the setter may trigger Die.
            Hp -= missile.SystemDamage;
        }

        /**
         * Every frame, should run this to update other stauts like effect
         */
        public override void PassiveStatusCheck()
        {
        }

        public override void RunNextFrame()
        {
            if (!IsAlive)
                return;
            RunActions();
        }

        /**
         * Execute crafts actions
         */
        public override void RunActions()
        {
            // Re-read every frame so the craft follows the target ship if its middle position
            // changes.
            targetLocation = targetRoom.shipEntity.MiddlePosition;
            if (states == CraftStates.Attack)
            {
                AttackMove();
                BattleEvent();
            }
            else
            {
                Vector2 targetLocationV2 = new Vector2((float)targetLocation.x, (float)targetLocation.y);
                Vector2 currentPosition = new Vector2((float)Position.x, (float)Position.y);
                // Arrival check: once the remaining distance is no more than one step, e.g. 3
                // units left with a FlightSpeed of 5, the craft snaps onto the target instead of
                // overshooting.
                if (Vector2.Distance(currentPosition, targetLocationV2) <= (float)craft.CraftDesign.FlightSpeed)
                {
                    Position = new Vector2Double(targetLocation);
                    ReachPosition();
                }
                else
                {
                    MoveToMidPoint();
                }
            }

            // Scale and Position are only model values until they are copied to the transform
            // here, after either branch.
            transform.localScale = Scale;
            transform.localPosition = new Vector3((float)Position.x, (float)Position.y, 0);
            barFrame.transform.localScale = new Vector3(Mathf.Clamp(Scale.x, -1, 1), 1, 1);
        }

        public override void SetStunAnimation(bool state)
        {
        }

        /**
         * Used in replay battle mode
         */
        public override void RunCommand(Command command)
        {
        }

        public override void AICheck()
        {
        }

        public override void StopWorking()
        {
        }

        public override void KeepWorking()
        {
        }

        public void AttackMove()
        {
            //A & B are related with the ship's width & height
            double A = targetRoom.shipEntity.Width * 2;
            double B = targetRoom.shipEntity.Height * 2;
            //C is a factor for the craft's speed on x axis while flying to the ship
            //C = speed x A / (B +A)
            double C = craft.CraftDesign.FlightSpeed * A / (B + A);
            //2A is the period for a full circle trip
            int Period = (int)(2 * A);
            //calculate the distance from the center ship, -A to  A
            int c = (int)C * (SingletonManager<BattleManager>.Instance.currentFrame - craft.ArrivedFrame);
            int d = c % Period;
            //set flag for direction of d from negative to positive
            int flag = -d / (int)A;
            //set c back to 1/4 period from the center
            int d2 = (d) + flag * ((d) % (int)A) * 2;
            int c2 = d2 - ((int)A / 2);
            //acos is from 0 , pi
            double acos = Math.Acos(((double)c2) / ((double)A / 2));
            int e = (int)(B * Math.Sin((acos)));
            Vector2Double midPosition = targetRoom.PositionInWorld;
            if (Position.x > targetLocation.x + d2)
            {
                e *= -1;
            }

            Vector2Double previousLocation = new Vector2Double(Position.x, Position.y);

            // BattleManager supplies the attack-state position; the previous position is kept only
            // to orient the craft.
            Position = SingletonManager<BattleManager>.Instance.GetPositionOfCraftEntity(this);
            // Heading from the change in position; Atan gives -90 to 90 degrees, so left or right
            // facing is left to the x scale.
            double atan = Math.Atan((previousLocation.y-Position.y) / (previousLocation.x-Position.x));
            float angle = (float)(Mathf.Rad2Deg * atan);
            transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, transform.localEulerAngles.y,angle);
        }

        public void BattleEvent()
        {
            // Reload phase: Progress counts frames and, when it reaches a multiple of Reload,
            // loads a volley of at least one missile. Example: Reload 60, Volley 3 and VolleyDelay
            // 10 fire three missiles 10 frames apart, then reload.
            if (volley == 0) //create offense action queue
            {
                craft.Progress += 1;
                if (craft.Progress % craft.CraftDesign.Reload == 0)
                {
                    volley = craft.CraftDesign.MissileDesign.Volley;
                    if (volley == 0) //at least shoot 1 missile
                    {
                        volley = 1;
                    }
                }
            }

            if (volley > 0 && SingletonManager<BattleManager>.Instance.currentFrame - lastAttackFrame >= craft.CraftDesign.MissileDesign.VolleyDelay)
            {
                var missile = SingletonManager<BattleManager>.Instance.AttackFromCraft(this, targetRoom,
                    craft.CraftDesign.MissileDesign);
                // Craft missiles deal exactly the design damage, since the damage properties
                // multiply by bonusDamage.
                missile.bonusDamage = 1;
                // Resetting Progress on every shot makes the next reload count from the last
                // missile of the volley.
                craft.Progress = 0;
                lastAttackFrame = SingletonManager<BattleManager>.Instance.currentFrame;
                volley -= 1;
            }
        }

        public void ReachPosition()
        {
            states = CraftStates.Attack;
            // AttackMove measures elapsed attack time from this frame.
            craft.ArrivedFrame = SingletonManager<BattleManager>.Instance.currentFrame;
        }

        public void MoveToMidPoint()
        {
            // Direction comes from the absolute slope, so cos and sin are non-negative and
            // flipX/flipY add the signs. Example: from (0,0) toward (30,40) with FlightSpeed 5,
            // the step is (3,4). A vertical path divides by zero, giving an infinite slope and a
            // purely vertical step.
            double atan = (Position.y - targetLocation.y) / (Position.x - targetLocation.x);
            double a = Math.Atan(Math.Abs(atan));
            double cos = Math.Cos(a) * craft.CraftDesign.FlightSpeed;
            double sin = Math.Sin(a) * craft.CraftDesign.FlightSpeed;
            int flipX = 1;
            int flipY = 1;
            if (Position.x > targetLocation.x) //move to left
            {
                flipX = -1;
                // Mirrors the sprite when heading left; RunActions copies Scale to the transform.
                Scale = new Vector3(-Mathf.Abs(Scale.x),Scale.y, Scale.z);
            }
            if (Position.y > targetLocation.y) //move to up
            {
                flipY = -1;
            }
            Position = new Vector2Double(Position.x + (cos) * flipX, Position.y + (sin) * flipY);
        }

        public void Die()
        {
            // BattleManager is told first, then the entity is marked dead so RunNextFrame ignores
            // it.
            SingletonManager<BattleManager>.Instance.CraftDie(this);
            IsAlive = false;
            // The explosion plays in any other scene, and in the battle scene only when frames are
            // not being skipped.
            if ((SceneManager.GetActiveScene().name != "BattleScene") ||
                (!SingletonManager<BattleManager>.Instance.frameSkipping))
            {
                DeathAnimation();
            }
            Destroy(gameObject);
        }

        public void DeathAnimation()
        {
            Animation animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("ShipDestroy");
            // Created under the craft's parent at its position, so the animation outlives the
            // craft's GameObject, which Die destroys next.
            GameObject anim = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(animation, "AnimationObject", gameObject.transform.position, transform.parent, false, true);
            anim.transform.localScale = Vector3.one;
        }

        public void SetBarColor(Color color)
        {
            // Keeps the bar's current transparency and changes only its hue.
            color.a = bar.GetComponent<Image>().color.a;
            bar.GetComponent<Image>().color = color;
        }

    }
}
