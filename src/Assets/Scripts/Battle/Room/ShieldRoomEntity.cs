/*
 * Shield generator room that builds progress from power and crew shield stats. While the ship is
 * below its maximum shield, each full charge becomes one shield on the ship. Destruction and
 * respawn are reported to the ship entity.
 */
namespace PixelStarships
{
	using System;
	using System.Linq;
	using UnityEngine;
	using Object = System.Object;

	public class ShieldRoomEntity : RoomEntity
	{
		//In comparison to a normal room, we have bonus stats
		public override double CharacterBonus
		{
			get
			{
				double result = 0;
				foreach (CharacterEntity characterEntity in friendlyCharactersInRoom.ToArray())
				{
					if (characterEntity.TargetRoom.room.RoomId == room.RoomId)
					{
						double stats = characterEntity.Character.currentStats.SHL;
						result += stats;
					}
				}
				// Each SHL point adds 1%. For example, crew with SHL 20 and 30 give 0.5, so
				// charging runs 1.5 times as fast.
				return result * 0.01;
			}
		}


		private bool isProducing = false;


		public override void Respawned()
		{
			shipEntity.CheckShieldStatus();
		}

		public override void StopWorking()
		{
			room.Progress = 0;
		}

		public void ProduceShield(bool produce)
		{
			isProducing = produce;
		}

		public override int TakeDamage(int damage)
		{
			int extrafromOri = base.TakeDamage(damage);
			if (Hp <= 0)
			{
				shipEntity.ShieldGeneratorDestroyed();
			}
            
            return extrafromOri;
		}

		public override void RunActions()
		{
			base.RunActions();

			// Charging stops at 1, so a full charge waits there while shields are at maximum.
			if (room.Progress < 1)
			{
                double percentFromOnePower = AssignedPower / (room.RoomDesign.ReloadTime * (MaxHp/100d));
                double bonus = (1 + CharacterBonus);

                double progress = SharedManager.Instance.RoundDoubleToDigits(percentFromOnePower * bonus, 5);

                
                room.Progress += progress;
			}


            ProduceShieldProgress();
		}


        public void ProduceShieldProgress()
        {
            if (AssignedPower > 0)
            {
                int totalCost = room.RoomDesign.ReloadTime * (int)MaxHp;

                //Fame 21: Done charging
                if (Math.Abs(room.Progress - 1) <= 0.00001 || room.Progress >= 1)
                {
                    // Progress resets only after a shield is actually produced, so a full charge
                    // is kept until the ship has room for another shield.
                    if (shipEntity.shield < shipEntity.MaxShield)
                    {
                        shipEntity.ProduceAShield();
                        room.Progress = 0;
                    }
                }

                // If progress ever reaches ReloadTime*MaxHp, it is clamped back to 1.
                if (room.Progress >= totalCost)
                {
                    room.Progress = 1;
                }
            }
        }
    }
}
