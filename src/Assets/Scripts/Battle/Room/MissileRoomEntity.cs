/*
 * Weapon room that fires missiles from inventory and, under AI control, swaps which missile item
 * it wields. AICheck first applies the room's set-item action list, which picks a missile design
 * by cost or by a named missile property among stocked items of the room's rank. Only then does it
 * run the base targeting. Wielding goes through WieldMissile on the base class, which resets any
 * volley in progress. ManualSetAmmo turns off the AI swap, so the player's choice stays.
 */
namespace PixelStarships
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
    using System.Reflection;
	using UnityEngine;
	using Object = System.Object;

	public class MissileRoomEntity : WeaponRoomEntity
	{
		//[pool_item_id] : used
		public Dictionary<int, int> missileChangeDictionary = new Dictionary<int, int> ();
        /// <summary>
        /// Cleared by ManualSetAmmo.
        /// </summary>
        public bool isMissileAI = true;
		
		public override void AICheck()
		{
			// Ammo is chosen before targeting, so base.AICheck sees the newly wielded missile.
			if(isMissileAI)
			{
				AISetMissile();
			}
			
			base.AICheck();
		}

		public void SetMissileByValue(bool cheapest)
		{
			// When no stocked missile of the matching rank exists, the current missile stays.
			Item missileToWield = FindMissileItemByValue(cheapest);
			if(missileToWield != null)
			{
				WieldMissile(missileToWield);
			}
		}



		/// <summary>
		/// Filters missile items with quantity above zero and rank equal to the room's ItemRank,
		/// sorts them by ItemDesignId, then keeps the lowest (or highest) MineralCost plus GasCost.
		/// </summary>
		public Item FindMissileItemByValue(bool cheapest)
		{
			List<Item> allMissile = shipEntity.ship.GetAllItemsByType(ItemType.Missile);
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
			if(availableMissile.Count > 0)
			{
				//Sort: For consistency between game and replay sequence
				availableMissile.Sort(delegate(Item x, Item y) { return x.ItemDesignId.CompareTo(y.ItemDesignId); });
				Item valueMissileItem = availableMissile[0];
				
				foreach (Item missileItem in availableMissile.ToArray())
				{
					ItemDesign valueDesign = valueMissileItem.ItemDesign;
					ItemDesign iterateDesign = missileItem.ItemDesign;
					
					if(cheapest)
					{
                        // Only strict comparisons replace the choice. For example, ids 3 and 7
                        // both costing 20 leave id 3 selected.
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
				return valueMissileItem;
			}
			return null;
		}

		/// <summary>
		/// Same selection as FindMissileItemByValue, but it returns the design looked up by the
		/// winning item's MissileDesignId.
		/// </summary>
		public MissileDesign FindMissileDesignByValue(bool cheapest)
		{
			List<Item> allMissile = shipEntity.ship.GetAllItemsByType(ItemType.Missile);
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
			if(availableMissile.Count > 0)
			{
				//Sort: For consistency between game and replay sequence
				availableMissile.Sort(delegate(Item x, Item y) { return x.ItemDesignId.CompareTo(y.ItemDesignId); });
				Item valueMissileItem = availableMissile[0];

				foreach (Item missileItem in availableMissile.ToArray())
				{
					ItemDesign valueDesign = valueMissileItem.ItemDesign;
					ItemDesign iterateDesign = missileItem.ItemDesign;

					if(cheapest)
					{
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
				return SingletonManager<RoomManager>.Instance.GetMissileDesignById(valueMissileItem.ItemDesign.MissileDesignId);
			}
			return null;
		}

		/// <summary>
		/// Chooses the stocked missile of matching rank whose design has the largest value for key,
		/// read through GetProperty.
		/// </summary>
		public MissileDesign FindMissileDesignByHighestKey(string key)
		{
			List<Item> allMissile = shipEntity.ship.GetAllItemsByType(ItemType.Missile);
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
			if(availableMissile.Count > 0)
			{
				//Sort: For consistency between game and replay sequence
				availableMissile.Sort(delegate(Item x, Item y) { return x.ItemDesignId.CompareTo(y.ItemDesignId); });
				Item valueMissileItem = availableMissile[0];

				foreach (Item missileItem in availableMissile.ToArray())
				{
					MissileDesign valueDesign = valueMissileItem.ItemDesign.MissileDesign;
					MissileDesign iterateDesign = missileItem.ItemDesign.MissileDesign;
					double valueProperty = valueDesign.GetProperty(key);
					double iterateProperty = iterateDesign.GetProperty(key);

					// For example, HullDamage values 2, 5, 5 in ascending id order select the
					// first 5.
					if(iterateProperty > valueProperty)
					{
						valueMissileItem = missileItem;
					}
				}
				return SingletonManager<RoomManager>.Instance.GetMissileDesignById(valueMissileItem.ItemDesign.MissileDesignId);
			}
			return null;
		}
		
        /// <summary>
        /// Counts the wielded missile item; 0 when none is set.
        /// </summary>
        public override int GetAmmoCount()
		{
			if (room.MissileItem != null)
			{
				return room.MissileItem.Quantity;
			}
			return 0;
		}

        

		public void AISetMissile()
		{

			// The first rule whose condition returns results and that yields an available design
			// is applied; later rules are skipped.
			for(int i = 0; i < room.setItemActionList.Count; i ++)
			{
				List<int> result = SingletonManager<BattleManager>.Instance.IsConditionSatisfied(room.setItemActionList[i]["CONDITION_DEFINE_STRING"] as ConditionType, this);
				
				if(result.Count > 0)
				{
					ActionType psActionTypes = room.setItemActionList[i]["ACTION_DEFINE_STRING"] as ActionType;
					MissileDesign newWieldingMissileDesign = null;
					
					if(psActionTypes.ActionTypeId == 27)// CHEAPEST_MISSILE
					{
						newWieldingMissileDesign = FindMissileDesignByValue(true);
					}
					else if(psActionTypes.ActionTypeId == 28) //	MOST_EXPENSIVE_MISSILE
					{
						newWieldingMissileDesign = FindMissileDesignByValue(false);
					}
					else if(psActionTypes.ActionTypeId == 38) // USE_HIGHER_DAMAGE_MISSILES
					{
						newWieldingMissileDesign = FindMissileDesignByHighestKey("CharacterDamage");
					}
					else if(psActionTypes.ActionTypeId == 35) // USE_MORE_SYSTEM_DAMAGE_MISSILES
					{
						newWieldingMissileDesign = FindMissileDesignByHighestKey("SystemDamage");
					}
					else if(psActionTypes.ActionTypeId == 37) // USE_MORE_EMP_MISSILES
					{
						newWieldingMissileDesign = FindMissileDesignByHighestKey("EMPLength");
					}
					else if(psActionTypes.ActionTypeId == 36) // USE_MORE_HULL_DAMAGE_MISSILES
					{
						newWieldingMissileDesign = FindMissileDesignByHighestKey("HullDamage");
					}
					else if(psActionTypes.ActionTypeId == 41)
					{
						newWieldingMissileDesign = FindMissileDesignByHighestKey("FireLength");
					}

					if(newWieldingMissileDesign != null)
					{
						AIChangeMissile(newWieldingMissileDesign);
						break;
					}
				}
			}
		}

		public void AIChangeMissile(MissileDesign newMissileDesign)
		{
			// Skips the swap when the design already matches, which avoids the volley and progress
			// reset that WieldMissile does mid-volley.
			if (room.MissileItem == null || room.MissileItem.ItemDesign.MissileDesignId != newMissileDesign.MissileDesignId)
			{
				// WieldMissile ignores a null or non-missile item, so a missing lookup leaves the
				// current missile in place.
				Item item = shipEntity.ship.GetMissileItemByMissileDesignId(newMissileDesign.MissileDesignId);
				WieldMissile(item);
			}
		}

        public override void ManualSetAmmo(Item ammoItem)
        {
            isMissileAI = false;
            WieldMissile(ammoItem);
        }

	}
}
