/*
 * Base for weapon rooms. It charges progress from assigned power and crew, turns a full charge
 * into a volley of shots, and fires them with a frame delay between shots. RunActions adds charge
 * only while no volley is active; BattleEvent then starts the volley and fires it, taking ammo or
 * capacity once per volley and recording used items. Targets come from SetTarget commands or, in
 * AICheck, from the room's target action list. The target setter refuses changes mid-volley, and
 * subclasses supply the ammo choice and the attack itself.
 */
namespace PixelStarships
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using Object = System.Object;

	public class WeaponRoomEntity : RoomEntity
	{
		/// <summary>
		/// Frame of the last shot, compared with VolleyDelay.
		/// </summary>
		public int lastAttackFrame;

		public CraftDesign craftDesign;

		/// <summary>
		/// Shots left in the current volley; 0 means no volley is running, and charging may
		/// continue.
		/// </summary>
		public int volley;

		public bool isShooting = true;

		/// <summary>
		/// Comma-separated ItemDesignIds, appended once per volley.
		/// </summary>
		public string usedMissile = string.Empty;

        /// <summary>
        /// Maps each ItemDesignId to the number of volleys that spent it.
        /// </summary>
        public Dictionary<int, int> itemUsedRecord = new Dictionary<int, int>();


		private RoomEntity _targetRoom;

		public override RoomEntity TargetRoom
		{
			get { return _targetRoom; }
			set
			{
				// For example, in a 3-shot volley a new target is refused with 2 or 1 shots left,
				// but accepted at 3, just after the volley starts.
				if(volley > 0)
				{
					//Will only change target if last volley is finished
					if (volley < (room.MissileDesign == null ? 0 : room.MissileDesign.Volley))
					{
						return;
					}
				}

				_targetRoom = value;
				room.TargetRoomId = value.room.RoomId;
			}
		}
        
		public virtual bool CanShoot
		{
			get
			{
				if (TargetRoom == null || TargetRoom.room.RoomId == 0)
				{
					return false;
				}
				// Rooms with a refill cost shoot while capacity remains, regardless of missile
				// stock.
				if (room.RoomDesign.RefillUnitCost != 0)
				{
					return room.CapacityUsed != 0;
				}
				if (room.MissileItem != null && room.MissileItem.Quantity < 1)
				{
					return false;
				}

				return true;
			}
		}

		public bool CanTarget
		{
			get
			{
				// The enemy ship is whichever of the defending and attacking ships this room's
				// owner does not own.
				ShipEntity targetShipEntity = SingletonManager<BattleManager>.Instance.gameManager.defendingShipEntity;	//Focus ship only
				if(targetShipEntity.OwnerId == OwnerId)
				{
					targetShipEntity = SingletonManager<BattleManager>.Instance.gameManager.attackingShipEntity;
				}

				//If the defending push is in stealth then the weapon room cannot target him/her
				if(targetShipEntity.ExposeValue <= -3)
				{
					return false;
				}

				return true;
			}
		}

		public override double CharacterBonus
		{
			get
			{
				double result = 0;
				foreach (CharacterEntity characterEntity in friendlyCharactersInRoom.ToArray())
				{
					if (characterEntity.TargetRoom.room.RoomId == room.RoomId)
					{
						if (characterEntity.IsAlive)
						{
							double stats = characterEntity.Character.currentStats.WPN;
                            // Carrier rooms use PLT instead of WPN.
                            if (room.RoomDesign.RoomType == RoomType.Carrier)
                            {
                                stats = characterEntity.Character.currentStats.PLT;
                            }
							result += stats;
						}
					}
				}
				// Each stat point adds 1% to the charge rate.
				return result * 0.01;
			}
		}

		public override void AICheck()
		{
			base.AICheck();
			if (room != null && !manualTargeting)
			{
				TargetEventChoose();
			}
		}

		public void TargetEventChoose()
		{
			// Rules run in order; the first rule whose condition returns results and whose
			// TargetEvent returns true ends the search.
			for (int i = 0; i < room.targetActionList.Count; i++)
			{
				List<int> result = SingletonManager<BattleManager>.Instance.IsConditionSatisfied(room.targetActionList[i]["CONDITION_DEFINE_STRING"] as ConditionType, this);
				if(result.Count > 0)
				{
					ActionType action = room.targetActionList[i]["ACTION_DEFINE_STRING"] as ActionType;
					if(TargetEvent(action,result))
					{
						break;
					}
				}
			}
		}

		public bool TargetEvent(ActionType psActionTypes,List<int> conditionReturn)
		{
			List<RoomEntity> list;
			// For TargetConditionRoom, the condition's returned room ids are the candidates,
			// limited to rooms owned by someone else.
			if(psActionTypes.ActionTypeKey == "TargetConditionRoom")
			{
				List<RoomEntity> roomEntities = new List<RoomEntity>();
				foreach(int roomId in conditionReturn.ToArray())
				{
					RoomEntity roomEntity = SingletonManager<BattleManager>.Instance.FindRoomEntityByRoomId(roomId);
					if(roomEntity != null && roomEntity.OwnerId != OwnerId)
					{
						roomEntities.Add(roomEntity);
					}
				}
				list = roomEntities;
			}
			else
			{
				list = SingletonManager<BattleManager>.Instance.RoomHasTargetAction(this, psActionTypes, false);
			}
			if (list.Count > 0)
			{
				bool isAlreadyShootingProperly = false;
                // The index is drawn from the current frame and list size before checking whether
                // the current target already fits.
                int randomIndex = SingletonManager<BattleManager>.Instance.GetRandomNumber(SingletonManager<BattleManager>.Instance.currentFrame, list.Count);
				if (TargetRoom != null)
				{
					foreach(RoomEntity roomEntity in list.ToArray())
					{
						// If the current target is among the candidates, it is kept and the action
						// still counts as done.
						if(roomEntity.room.RoomId == TargetRoom.room.RoomId)
						{
							isAlreadyShootingProperly = true;
							break;
						}
					}
				}
				if(!isAlreadyShootingProperly)
				{
					RoomEntity roomEntity = list[randomIndex];
					// A candidate on this room's own ship cancels the action, so the next rule can
					// run.
					if (roomEntity.room.ShipId != room.ShipId)
					{
						if (CanTarget || roomEntity.OwnerId == OwnerId)
						{
							TargetRoom = roomEntity;
						}
						else
						{
							// When the enemy cannot be targeted, this falls back to a stealth room
							// on its ship; the loop keeps the last one found, and with none the
							// target is left unchanged.
							ShipEntity focusShipEntity = SingletonManager<BattleManager>.Instance.gameManager.defendingShipEntity;
							if (focusShipEntity.OwnerId == OwnerId)
							{
								focusShipEntity = SingletonManager<BattleManager>.Instance.gameManager.attackingShipEntity;
							}
							//Find stealth room then target;
							foreach (RoomEntity focusRoomEntity in focusShipEntity.roomEntities.ToArray())
							{
								if (focusRoomEntity.room != null && focusRoomEntity.room.RoomType == RoomType.Stealth)
								{
									TargetRoom = focusRoomEntity;
								}
							}
						}
					}
					//Action "cancelled"
					else
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}

		public override void RunCommand(Command command)
		{
			switch (command.CommandType)
			{
				case BattleCommandType.SetTarget:
					TargetRoom = (RoomEntity)command.target;
					break;

				case BattleCommandType.SetItem:
                    ManualSetAmmo(shipEntity.ship.GetItemByItemDesignId(command.ItemDesignId));
					break;

				default:
					base.RunCommand(command);
					break;
			}

		}

        public virtual void ManualSetAmmo(Item ammoItem)
        {
        }

		public override void RunActions()
		{
			if(isShooting)
			{
				if(volley == 0)
				{
					// Same charge formula as reload rooms. For example, power 2, ReloadTime 10 and
					// MaxHp 500 add 0.04 per tick before the crew bonus.
					double percentFromOnePower = AssignedPower / (room.RoomDesign.ReloadTime * (MaxHp / 100d));
					double bonus = (1 + CharacterBonus);
					double progress = SharedManager.Instance.RoundDoubleToDigits(percentFromOnePower * bonus, 5);

					room.Progress += progress;
				}

			}

			BattleEvent();
		}

		public void BattleEvent()
		{
			if(AssignedPower > 0)
			{
				//Fame 21: Done charging
                if (Math.Abs(room.Progress - 1) <= 0.00001 || room.Progress >= 1)
				{
					//Creating a volley
					//Init by pushing it to number of missiles in volley
					if(volley == 0)
					{
						
						// Without a missile design, such as for crafts, a volley has one shot.
						volley = room.MissileDesign == null ? 1 : room.MissileDesign.Volley;
					}
				}
			}
			MissileDesign missileDesign = room.MissileDesign;
			Item missileItem = room.MissileItem;

			if (missileDesign != null || craftDesign != null)
			{
				// The missile design takes precedence over the craft design when both are set.
				int volleyDelay = missileDesign == null ? craftDesign.VolleyDelay : missileDesign.VolleyDelay;
				int volleyMax = missileDesign == null ? craftDesign.Volley : missileDesign.Volley;

                // A full volley fires its first shot at once; later shots wait VolleyDelay frames
                // after lastAttackFrame.
                if ((SingletonManager<BattleManager>.Instance.currentFrame - lastAttackFrame >= volleyDelay) || (volley == volleyMax))
                {	
					
					if(volley > 0)
					{
						int required = 1;
						//Fire the missle
						if(CanShoot)
						{
							//If it is a beam then the required stays at 1;
							if(missileDesign != null)
							{
								if(missileDesign.Volley > 0)
								{
									required = missileDesign.Volley;
								}
							}

							//Don't contribute the missiles required at the end of the volley
							//the last one fired doesn't contribute to volley and is considered the full.
							if(volley == required)
							{
								// Ammo is taken when volley equals required. For example, a 3-shot
								// missile volley pays on its first shot, while a craft room, with
								// required 1, pays on its only shot.
								if(room.RoomDesign.RefillUnitCost > 0)
								{
									room.CapacityUsed--;
								}
								else if(room.RoomDesign.ManufactureType == ItemType.Missile)
								{
									if(missileItem != null)
									{
										missileItem.Quantity--;
									}
								}
								
								if(missileItem != null)
								{
									usedMissile = usedMissile + missileItem.ItemDesignId + ",";
                                    RecordUserItem();
								}
							}
							//fire

							volley--;

							lastAttackFrame = SingletonManager<BattleManager>.Instance.currentFrame;
							Attack();
							//Reset
							if(volley == 0)
							{
								// Clearing progress after the last shot lets RunActions start
								// charging again.
								room.Progress = 0;
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Reads room.MissileItem, so it is only called when the wielded missile item is set.
        /// </summary>
        public void RecordUserItem()
        {
            //Save sequence : missile, craft and item
            if (itemUsedRecord.ContainsKey(room.MissileItem.ItemDesignId))
            {
                itemUsedRecord[room.MissileItem.ItemDesignId]++;
            }
            else
            {
                itemUsedRecord.Add(room.MissileItem.ItemDesignId, 1);
            }
        }

		public virtual void Attack()
		{
			double bonusDamage = 0;

            foreach (CharacterEntity characterEntity in friendlyCharactersInRoom.ToArray())
            {
                if (characterEntity.TargetRoom.room.RoomId == room.RoomId)
                {
                    bonusDamage += characterEntity.Character.currentStats.WPN;
                }
            }
			//temp fix to the exponential magnification of character bonus
            bonusDamage = 1;
            // No missile is fired without a target, a nonzero target RoomId and a missile design.
            if (TargetRoom != null && TargetRoom.room.RoomId != 0 && room.MissileDesign != null)
			{
                MissileEntity missileEntity = SingletonManager<BattleManager>.Instance.AttackFromRoomWithMissile(this, TargetRoom, room.MissileDesign);      
                missileEntity.bonusDamage = bonusDamage;
			}
		}

		public void WieldCraft(CraftDesign craft)
		{
            craftDesign = craft;
		}

        

        public void WieldMissile(Item missile)
		{
			// Null or non-missile items are ignored.
			if (missile != null && missile.ItemDesign.ItemType == ItemType.Missile)
			{
				room.MissileItem = missile;
				room.MissileDesign = missile.ItemDesign.MissileDesign;
				// Switching ammo mid-volley discards the remaining shots and the charge.
				if(volley != 0)
				{
					volley = 0;
					room.Progress = 0;
				}
			}
		}

		public override void StopWorking()
		{
			room.Progress = 0;
			// Clearing volley as well as progress means a stopped room fires nothing more until it
			// recharges.
			volley = 0;
			isShooting = false;
		}

		public override void KeepWorking()
		{
			isShooting = true;
		}
	}
}
