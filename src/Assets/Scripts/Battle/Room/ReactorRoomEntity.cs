/*
 * Reactor room that keeps the ship's available power in step with its own hit points, counting one
 * energy unit per 100 HP. PrepareForBattle records the starting amount, and every repair or hit
 * reports the difference to the ship.
 */
namespace PixelStarships
{
	using System;
	using UnityEngine;
	using Object = System.Object;

	public class ReactorRoomEntity : RoomEntity
	{
		private float originalPowerGenerated;
		private int supportingEnergy;

		public override void PrepareForBattle()
		{
			if (room != null)
			{
				if (room.RoomStatus != RoomStatusEnum.Destroyed)
				{
					originalPowerGenerated = room.MaxPowerGeneratable / 100f;
					supportingEnergy = (int) originalPowerGenerated;
				}
			}
		}

		public override void RepairRoom(int repair)
		{
			base.RepairRoom(repair);
			
			// For example, HP going from 500 to 350 sends 3-5=-2 to the ship, then stores 3.
			shipEntity.ReadjustEnergyReactorAvailablePower((int) (Hp / 100) - supportingEnergy);
			
			supportingEnergy = (int) (Hp / 100);
		}

		public override int TakeDamage(int damage)
		{
            int extrafromOri = base.TakeDamage(damage);
			shipEntity.ReadjustEnergyReactorAvailablePower((int) (Hp / 100) - supportingEnergy);
			
			supportingEnergy = (int) (Hp / 100);
            
            return extrafromOri;
		}
	}
}
