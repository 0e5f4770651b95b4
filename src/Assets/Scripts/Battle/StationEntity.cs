/*
 * Each battle frame, advances one reload counter per missile-carrying station room and asks
 * BattleManager to fire that room's missile at the opposing ship when its counter reaches
 * ReloadTime. InitializeRooms must run before the first frame, and StopWorking and KeepWorking
 * pause and resume firing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PixelStarships
{
    /**
     * StationEntity is the support station of a ship: it stands in the background and fires its weapon rooms at the
     * opposing ship, one missile each time a weapon has reloaded.
     */
    public class StationEntity : GameEntity
    {
        public ShipDesign stationShipDesign;

        public List<RoomDesign> stationRoomDesigns = new List<RoomDesign>();

        /// <summary>
        /// weapons and reloadCounters are parallel lists: index i in both is the same
        /// missile-carrying room, and InitializeRooms adds to both together.
        /// </summary>
        private List<RoomDesign> weapons = new List<RoomDesign>();

        private List<int> reloadCounters = new List<int>();

        private bool working = true;

        /// <summary>
        /// The battle ship that is not this station's shipEntity; if shipEntity matches neither
        /// ship, the attacking ship is returned.
        /// </summary>
        private ShipEntity TargetShip
        {
            get
            {
                BattleSceneController gameManager = SingletonManager<BattleManager>.Instance.gameManager;
                return gameManager.attackingShipEntity == shipEntity ? gameManager.defendingShipEntity : gameManager.attackingShipEntity;
            }
        }

        public void InitializeRooms()
        {
            // Clearing first makes a repeat call rebuild the list and restart every reload at
            // zero.
            weapons.Clear();
            reloadCounters.Clear();
            if (stationRoomDesigns == null)
            {
                return;
            }
            foreach (RoomDesign roomDesign in stationRoomDesigns.ToArray())
            {
                if (roomDesign.MissileDesign != null)
                {
                    weapons.Add(roomDesign);
                    reloadCounters.Add(0);
                }
            }
        }

        public void ShowShip(bool show, float time)
        {
            Singleton<SharedManager>.Instance.FadePanel(gameObject, show ? 1f : 0f, time);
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
            // While stopped, counters are not advanced, so reloads pause where they are rather
            // than resetting.
            if (!working || TargetShip == null)
            {
                return;
            }
            for (int i = 0; i < weapons.Count; i++)
            {
                reloadCounters[i]++;
                // Example: ReloadTime 3 fires on every third call, as the counter goes 1, 2, 3 and
                // then back to 0. A ReloadTime of 0 or below is raised to 1, which fires every
                // frame.
                if (reloadCounters[i] >= Mathf.Max(1, weapons[i].ReloadTime))
                {
                    reloadCounters[i] = 0;
                    SingletonManager<BattleManager>.Instance.AttackFromStationWithMissile(this, TargetShip, weapons[i].MissileDesign);
                }
            }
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
            working = false;
        }

        public override void KeepWorking()
        {
            working = true;
        }
    }
}
