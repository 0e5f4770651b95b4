/*
 * Weapon room that launches crafts instead of firing missiles directly. Each launch goes through
 * the battle manager, which returns a craft entity; the room keeps it in its crafts list and takes
 * one from the craft item's quantity. The room design's Columns caps how many crafts can be
 * tracked at once. Target changes on the room are passed on to every tracked craft. While AI
 * control is on, AICheck walks the room's set-item action list and wields the craft design chosen
 * by the first rule that applies; ManualSetAmmo turns that AI off.
 */
namespace PixelStarships
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using Object = System.Object;

	public class CarrierRoomEntity : WeaponRoomEntity
	{
        /// <summary>
        /// Launched crafts still tracked by this room; CanShoot compares its count with the room's
        /// Columns.
        /// </summary>
        public List<CraftEntity> crafts = new List<CraftEntity>();
        /// <summary>
        /// Inventory item spent per launch; CanShoot and GetAmmoCount read its Quantity.
        /// </summary>
        public Item craftItem;
        /// <summary>
        /// Cleared by ManualSetAmmo, so AICheck stops replacing the player's chosen craft.
        /// </summary>
        public bool isCraftAI = true;

		public override bool CanShoot
		{
			get
			{
				// A RoomId of 0 counts as having no target.
				if (TargetRoom == null || TargetRoom.room.RoomId == 0)
				{
					return false;
				}
				// For example, a room with 3 columns refuses a fourth launch while 3 crafts are in
				// the list.
				int columns = room.RoomDesign.Columns;
				if (crafts.Count >= columns)
				{
					return false;
				}

				if (craftItem == null || craftItem.Quantity <= 0)
				{
					return false;
				}
				return true;
			}
		}

		public override RoomEntity TargetRoom
		{
			get	{	return base.TargetRoom;	}
			set
			{
				// The base setter may ignore the value mid-volley, but the crafts below are
				// retargeted either way.
				base.TargetRoom = value;
				foreach(CraftEntity craft in crafts.ToArray())
				{
					craft.targetRoom = value;
				}
			}
		}

		public virtual void SetTargetRoom(RoomEntity target)
		{
			// The room's own target changes only when no volley is running or the volley is at its
			// full count; the crafts take the new target in every case.
			if(volley <= 0 || volley >= room.MissileDesign.Volley)
			{
				TargetRoom = target;
			}
			//fly to room then launch
			foreach(CraftEntity craft in crafts.ToArray())
			{
				craft.targetRoom = target;
			}
		}


		public void RetrieveCrafts()
		{
			foreach(CraftEntity craft in crafts.ToArray())
			{
				// Each tracked craft is returned to stock: the item design is found from the craft
				// design, the ship's matching item gains one, and the usage record for that design
				// drops by one, or is created at zero when absent.
				ItemDesign itemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByCraftDesignId(craft.craft.CraftDesign.CraftDesignId);
				Item itemObject = shipEntity.ship.GetCraftItemByCraftDesignId(itemDesign.CraftDesignId);
				itemObject.Quantity += 1;
				//Adjust records
				if(itemUsedRecord.ContainsKey(itemDesign.ItemDesignId))
				{
					int cost = itemUsedRecord[itemDesign.ItemDesignId];
					cost -= 1;
					itemUsedRecord[itemDesign.ItemDesignId] = cost;
				}
				else
				{
                    itemUsedRecord.Add(itemObject.ItemDesignId, 0);
				}
			}
		}

		public override void AICheck()
		{
	 		base.AICheck();
			if(isCraftAI)
			{
				AISetCraft();
			}
		}

		/// <summary>
		/// Picks, among craft items in stock whose rank equals the room's ItemRank, the one with
		/// the lowest (or highest) MineralCost plus GasCost. It returns null when none qualify.
		/// </summary>
		public CraftDesign FindCraftDesignByValue(bool cheapest)
		{

			//missiles of types that can fit into this room
			List<Item> allMissile = shipEntity.ship.GetAllItemsByType(ItemType.Craft);
			List<Item> availableMissile = new List<Item>();
			foreach (Item missileItem in allMissile.ToArray())
			{
				if(missileItem.Quantity > 0)
				{
					if(missileItem.ItemDesign.Rank == room.RoomDesign.ItemRank)
					{
						availableMissile.Add(missileItem);
					}
				}
			}
			
			//Sort: For consistency between game and replay sequence
			availableMissile.Sort(delegate(Item x, Item y) { return x.ItemDesignId.CompareTo(y.ItemDesignId); });
			
			if(availableMissile.Count > 0)
			{
				Item valueMissileItem = availableMissile[0];
				
				foreach (Item missileItem in availableMissile.ToArray())
				{
					ItemDesign valueDesign = valueMissileItem.ItemDesign;
					ItemDesign iterateDesign = missileItem.ItemDesign;
					
					if(cheapest)
					{
                        // Only a strictly better cost replaces the choice, so ties keep the item
                        // with the smallest ItemDesignId. For example, costs 15 and 12 with
                        // cheapest set pick the 12.
                        if ((valueDesign.MineralCost + valueDesign.GasCost) > (iterateDesign.MineralCost + iterateDesign.GasCost))
						{
							valueMissileItem = missileItem;
						}
					}
					else
					{
                        if ((valueDesign.MineralCost + valueDesign.GasCost) < (iterateDesign.MineralCost + iterateDesign.GasCost))
						{
							valueMissileItem = missileItem;
						}
					}
				}
				return SingletonManager<RoomManager>.Instance.GetCraftDesignById(valueMissileItem.ItemDesign.CraftDesignId);
			}
			return null;
		}


		/// <summary>
		/// Same stock and rank filter, plus null checks. It compares the named property of each
		/// craft's missile design through GetProperty; pairs missing a craft or missile design are
		/// skipped, so the first sorted item stays chosen unless another beats it.
		/// </summary>
		public CraftDesign FindCraftDesignByHighestKey(string key)
		{
			List<Item> allMissile = shipEntity.ship.GetAllItemsByType(ItemType.Craft);
			List<Item> availableMissile = new List<Item>();
			foreach (Item missileItem in allMissile.ToArray())
			{
				if(missileItem != null)
				{
					if(missileItem.Quantity > 0)
					{
						if(missileItem.ItemDesign != null)
						{
							if(missileItem.ItemDesign.Rank == room.RoomDesign.ItemRank)
							{
								availableMissile.Add(missileItem);
							}
						}
					}
				}
			}
			
			//Sort: For consistency between game and replay sequence
			availableMissile.Sort(delegate(Item x, Item y) { return x.ItemDesignId.CompareTo(y.ItemDesignId); });
			if(availableMissile.Count > 0)
			{
				Item valueMissileItem = availableMissile[0];
				
				foreach (Item missileItem in availableMissile.ToArray())
				{
					MissileDesign valueDesign = null;
					MissileDesign iterateDesign = null;
					if(valueMissileItem.ItemDesign.CraftDesign != null && missileItem.ItemDesign.CraftDesign != null)
					{
						valueDesign = valueMissileItem.ItemDesign.CraftDesign.MissileDesign;
						iterateDesign = missileItem.ItemDesign.CraftDesign.MissileDesign;
					}
					if(valueDesign != null && iterateDesign != null)
					{
						Debug.LogWarning(key);
						double valueProperty = valueDesign.GetProperty(key);
						double iterateProperty = iterateDesign.GetProperty(key);
						
						if(iterateProperty > valueProperty)
						{
							valueMissileItem = missileItem;
						}
					}
				}
				return SingletonManager<RoomManager>.Instance.GetCraftDesignById(valueMissileItem.ItemDesign.CraftDesignId);
			}
			return null;
		}

		public void AISetCraft()
		{

			// Rules run in list order; the first one whose condition returns results and whose
			// action yields an available design is applied, and the rest are skipped.
			for(int i = 0; i < room.setItemActionList.Count; i ++)
			{
				List<int> result = SingletonManager<BattleManager>.Instance.IsConditionSatisfied(room.setItemActionList[i]["CONDITION_DEFINE_STRING"] as ConditionType, this);
				
				if(result.Count > 0)
				{
					ActionType psActionTypes = room.setItemActionList[i]["ACTION_DEFINE_STRING"] as ActionType;
					CraftDesign newWieldingCraftDesign = null;
					
					if(psActionTypes.ActionTypeId == 27)// CHEAPEST_MISSILE
					{
						newWieldingCraftDesign = FindCraftDesignByValue(true);
					}
					else if(psActionTypes.ActionTypeId == 28) //	MOST_EXPENSIVE_MISSILE
					{
						newWieldingCraftDesign = FindCraftDesignByValue(false);
					}
					else if(psActionTypes.ActionTypeId == 38) // USE_HIGHER_DAMAGE_MISSILES
					{
						newWieldingCraftDesign = FindCraftDesignByHighestKey("CharacterDamage");
					}
					else if(psActionTypes.ActionTypeId == 35) // USE_MORE_SYSTEM_DAMAGE_MISSILES
					{
						newWieldingCraftDesign = FindCraftDesignByHighestKey("SystemDamage");
					}
					else if(psActionTypes.ActionTypeId == 37) // USE_MORE_EMP_MISSILES
					{
						newWieldingCraftDesign = FindCraftDesignByHighestKey("EMPLength");
					}
					else if(psActionTypes.ActionTypeId == 36) // USE_MORE_HULL_DAMAGE_MISSILES
					{
						newWieldingCraftDesign = FindCraftDesignByHighestKey("HullDamage");
					}
					else if(psActionTypes.ActionTypeId == 41)
					{
						// Action 41 selects by FireLength.
						newWieldingCraftDesign = FindCraftDesignByHighestKey("FireLength");
					}

					if(newWieldingCraftDesign != null)
					{
						AIChangeCraft(newWieldingCraftDesign);
						break;
					}
				}
			}
		}

		public void AIChangeCraft(CraftDesign newCraftDesign)
		{
            // Rewields only when the design changes, so repeated AI checks with the same choice
            // leave craftItem alone.
            if (craftDesign == null || craftDesign.CraftDesignId != newCraftDesign.CraftDesignId)
			{
                WieldCraft(newCraftDesign);

                craftItem = shipEntity.ship.GetCraftItemByCraftDesignId(newCraftDesign.CraftDesignId);
			}
		}

        

        public override void ManualSetAmmo(Item ammoItem)
        {
            isCraftAI = false;

            craftItem = ammoItem;
            // No stock check happens here; CanShoot rejects launching when the item's quantity is
            // zero or less.
            WieldCraft(ammoItem.ItemDesign.CraftDesign);
        }

        public override void Attack()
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

            if (TargetRoom != null && TargetRoom.room.RoomId != 0)
            {
                // CanShoot re-checks the column cap and stock before launching, so each launch
                // spends exactly one item.
                if (CanShoot)
                {
                    CraftEntity craftEntity = SingletonManager<BattleManager>.Instance.AttackFromRoomWithCraft(this, TargetRoom, craftDesign);
                    crafts.Add(craftEntity);
                    craftItem.Quantity -= 1;
                }
            }

        }

        /// <summary>
        /// Returns 0 when no craft item is wielded.
        /// </summary>
        public override int GetAmmoCount()
		{
			if (craftItem != null)
			{
				return craftItem.Quantity;
			}
			return 0;
		}
	}
}
