/*
 * Moves a station missile by battle frame number rather than by time. The first RunActions records
 * where it starts, and each later frame places it the matching fraction of the way from startFrame
 * to arrivalFrame. BattleManager is asked to explode it once the current frame reaches
 * arrivalFrame.
 */
using UnityEngine;

namespace PixelStarships
{
    /**
     * StationMissileEntity is a missile fired by a support station: it flies from the station to the target ship,
     * growing from nothing to full size, and explodes on the frame it arrives.
     */
    public class StationMissileEntity : GameEntity
    {
        public StationEntity stationEntity;

        public ShipEntity targetEntity;

        public MissileDesign missileDesign;

        public int startFrame;

        public int arrivalFrame;

        private Vector3 startPosition;

        private bool launched;

        public int MissileId
        {
            get { return _id; }
            set { _id = value; }
        }

        public override void PassiveStatusCheck()
        {
        }

        public override void RunNextFrame()
        {
            RunActions();
        }

        public override void RunActions()
        {
            if (!launched)
            {
                startPosition = transform.position;
                launched = true;
            }
            int currentFrame = SingletonManager<BattleManager>.Instance.currentFrame;
            if (currentFrame >= arrivalFrame)
            {
                SingletonManager<BattleManager>.Instance.StationMissileExplode(this);
                return;
            }
            // Example: startFrame 10, arrivalFrame 20 and frame 15 give t 0.5, halfway to the
            // target at half scale; Max keeps the divisor at least 1. The target's position is
            // read every frame, so the path follows a moving ship.
            float t = (float)(currentFrame - startFrame) / Mathf.Max(1, arrivalFrame - startFrame);
            transform.position = Vector3.Lerp(startPosition, targetEntity.transform.position, t);
            transform.localScale = new Vector3(t, t, 1f);
        }

        public override void SetStunAnimation(bool state)
        {
        }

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
    }
}
