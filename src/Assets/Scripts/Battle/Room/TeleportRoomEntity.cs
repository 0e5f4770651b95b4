/*
 * Reload room whose action teleports the first queued character off the ship. CanDo holds the full
 * charge until someone is queued, and RoomAction resets the charge before teleporting.
 */
namespace PixelStarships
{
	using System;
	using UnityEngine;
	using Object = System.Object;

	public class TeleportRoomEntity : ReloadRoomEntity
	{
        public override bool CanDo
        {
            get
            {
                if (characterQueue.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        public Grid teleportGrid;

        public override void RoomAction()
        {
            base.RoomAction();
            Teleport();
        }

        public void Teleport()
        {
            // CanDo guarantees a queued character whenever this runs through RoomAction.
            CharacterEntity ce = this.characterQueue[0];
            Debug.LogWarning("Teleporting " + ce.name);
            SingletonManager<BattleManager>.Instance.TeleportToNotShip(shipEntity, ce);
            CharacterLeaveQueue(ce);
        }
	}
}
