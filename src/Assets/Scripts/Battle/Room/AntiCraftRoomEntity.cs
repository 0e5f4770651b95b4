/*
 * Turret room that aims at enemy crafts rather than at rooms. On each AI check without manual
 * targeting, it asks the battle manager for candidate crafts. It keeps its current target if that
 * craft is still a candidate, otherwise it picks the nearest one in range, then turns the launcher
 * toward it. Attack fires the room's missile design at the chosen craft through the battle
 * manager.
 */
namespace PixelStarships
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using Object = System.Object;

	public class AntiCraftRoomEntity : WeaponRoomEntity
	{
		public CraftEntity targetCraft;

		public override bool CanShoot
		{
			get
			{
				if (targetCraft == null)
				{
					return false;
				}
				if (room.MissileDesign == null)
				{
					return false;
				}
				return true;
			}
		}

		public override void AICheck()
		{
            base.AICheck();

            if (room != null && !manualTargeting)
            {
                SelectTargetCraft();
            }
		}

		public void SelectTargetCraft()
		{
			List<CraftEntity> candidateCrafts = SingletonManager<BattleManager>.Instance.GetCandidateTargetCraftOfAntiCraftRoom(this);
			// The room design's Capacity serves as the targeting range: crafts at or beyond it are
			// never picked, and with none in range the target becomes null.
			double minDistance = room.RoomDesign.Capacity;
			CraftEntity shortestCraft = null;
			foreach(CraftEntity candidateCraft in candidateCrafts.ToArray())
			{
				// The current target wins whenever it is still a candidate, even if a nearer craft
				// was seen earlier in the loop, because the break overwrites shortestCraft.
				if(targetCraft != null)
				{
					if(candidateCraft.craft.CraftId == targetCraft.craft.CraftId)
					{
						shortestCraft = candidateCraft;
						break;
					}
				}
				// Distance is measured in the plane only, with z zeroed on both points.
				double distance = Vector3.Distance(new Vector3((float)PositionInWorld.x, (float)PositionInWorld.y, 0), new Vector3((float)candidateCraft.Position.x, (float)candidateCraft.Position.y, 0));
				if(distance < minDistance)
				{
					minDistance = distance;
					shortestCraft = candidateCraft;
				}
			}
			if(shortestCraft != null && targetCraft != shortestCraft)
			{
				Debug.LogWarning(this.name + " is now targeting " +shortestCraft.name);
			}
			targetCraft = shortestCraft;
			
			//Find the orientation of the turret's head
			if(targetCraft != null)
			{
				CheckRotate();
			}
		}

		public void CheckRotate()
		{

			double x2 = targetCraft.Position.x;
			double y2 = targetCraft.Position.y;
			//another scuffed way for finding angle between points
			
			double angle = Math.Atan((y2-PositionInWorld.y) / (x2-PositionInWorld.x));
			// Atan only yields -90 to 90 degrees, so the sign is flipped and 180 is subtracted
			// when the target lies to the right. For example, a target straight to the right gives
			// atan(0)=0, and the final angle is -180.
			double finAngle = Mathf.Rad2Deg * angle * -1;
			
			if(PositionInWorld.x < x2)
			{
				finAngle -= 180;
			}
			
			RotateLauncher((float)finAngle);
		}

		public override void Attack()
		{
			if (targetCraft != null)
			{
				MissileEntity missileEntity = SingletonManager<BattleManager>.Instance.AttackFromRoomWithMissile(this, targetCraft, room.MissileDesign);
				// Every missile from this room carries a bonus damage of 1.
				missileEntity.bonusDamage = 1;
                if (missileEntity.missileDesign.MissileType == MissileTypeEnum.HullDamage)
				{
                    if (missileEntity.missileDesign.FlightType == MissileFlightType.Straight)
                    {
                        missileEntity.ChangeColor(Color.red);
                    }
				}
			}
		}
	}
}
