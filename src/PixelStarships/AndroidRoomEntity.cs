/*
 * Turns a stock of android items into battle characters that spawn in this room, one per room
 * action, capped by the room's column count. The current item comes from player commands or from
 * the room's condition/action rules during AI checks. The lookups filter items by the room's
 * manufacture type and item rank, then pick one by cost or by a missile property. Each spawn uses
 * one unit of the item and adds the new character to activeAndroids, and a death removes it, so
 * spawning and dying together decide whether CanDo lets the room act again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelStarships
{
    public class AndroidRoomEntity : ReloadRoomEntity
    {
        /// <summary>
        /// Item currently used as spawn ammo. When it is null or empty, CanDo is false and
        /// GetAmmoCount returns 0.
        /// </summary>
        public Item androidItem;

        /// <summary>
        /// Androids spawned by this room that are still alive. RoomAction adds to it and
        /// CharacterDeath removes from it, and its size is checked against the column cap.
        /// </summary>
        public List<CharacterEntity> activeAndroids = new List<CharacterEntity>();

        /// <summary>
        /// Cleared for good by ManualSetAmmo, so after a manual item choice AICheck stops
        /// overriding it.
        /// </summary>
        private bool isMissileAI = true;

        /// <summary>
        /// The room's column count caps live androids and friendly characters targeting the room
        /// separately. For example, with 3 columns and 3 live androids, no further spawn is allowed
        /// until one dies.
        /// </summary>
        public override bool CanDo
        {
            get
            {
                int columns = this.RoomDesign.Columns;
                if (this.activeAndroids.Count >= columns)
                {
                    return false;
                }
                if (this.friendlyTargetingCharacters.Count >= columns)
                {
                    return false;
                }
                if (this.androidItem == null || this.androidItem.Quantity < 1)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Counts only living friendly characters in the room whose target room is this one. Their
        /// ENG is summed and scaled by 0.01, so ENG values of 30 and 20 give a bonus of 0.5.
        /// </summary>
        public override double CharacterBonus
        {
            get
            {
                double num = 0.0;
                CharacterEntity[] array = this.friendlyCharactersInRoom.ToArray();
                for (int i = 0; i < array.Length; i++)
                {
                    CharacterEntity characterEntity = array[i];
                    if (characterEntity.TargetRoom.room.RoomId == this.room.RoomId && characterEntity.IsAlive)
                    {
                        double ENG = characterEntity.Character.currentStats.ENG;
                        num += ENG;
                    }
                }
                return num * 0.01;
            }
        }

        public override void AICheck()
        {
            // The ammo choice is made before the base check runs, so any action the base takes
            // uses the freshly chosen item.
            if (this.isMissileAI)
            {
                this.AISetMissile();
            }
            base.AICheck();
        }

        public override void RunCommand(Command command)
        {
            // A SetItem command looks up the ship's item by design id and locks in manual mode.
            // Every other command falls through to the base handler.
            if (command.CommandType == BattleCommandType.SetItem)
            {
                this.ManualSetAmmo(this.shipEntity.ship.GetItemByItemDesignId(command.ItemDesignId));
            }
            else
            {
                base.RunCommand(command);
            }
        }

        public void ManualSetAmmo(Item ammoItem)
        {
            this.WieldItem(ammoItem);
            this.isMissileAI = false;
        }

        public void WieldItem(Item thisItem)
        {
            this.androidItem = thisItem;
        }

        /// <summary>
        /// Goes through the room's rules in list order. The first rule whose condition is met and
        /// whose action gives a design sets the item and stops the loop. An action id outside the
        /// checked ones leaves itemDesign null, so the loop moves on to the next rule. If no rule
        /// matches, androidItem stays as it was.
        /// </summary>
        public void AISetMissile()
        {
            for (int i = 0; i < this.room.setItemActionList.Count; i++)
            {
                ConditionType conditionType = this.room.setItemActionList[i]["CONDITION_DEFINE_STRING"] as ConditionType;
                if (SingletonManager<BattleManager>.Instance.IsConditionSatisfied(conditionType, this).Count > 0)
                {
                    ActionType actionType = this.room.setItemActionList[i]["ACTION_DEFINE_STRING"] as ActionType;
                    ItemDesign itemDesign = null;
                    if (actionType.ActionTypeId == 27)
                    {
                        itemDesign = this.FindItemDesignByValue(true);
                    }
                    else if (actionType.ActionTypeId == 28)
                    {
                        itemDesign = this.FindItemDesignByValue(false);
                    }
                    else if (actionType.ActionTypeId == 38)
                    {
                        itemDesign = this.FindItemDesignByHighestKey("CharacterDamage");
                    }
                    else if (actionType.ActionTypeId == 35)
                    {
                        itemDesign = this.FindItemDesignByHighestKey("SystemDamage");
                    }
                    else if (actionType.ActionTypeId == 37)
                    {
                        itemDesign = this.FindItemDesignByHighestKey("EMPLength");
                    }
                    else if (actionType.ActionTypeId == 36)
                    {
                        itemDesign = this.FindItemDesignByHighestKey("HullDamage");
                    }
                    else if (actionType.ActionTypeId == 41)
                    {
                        itemDesign = this.FindItemDesignByHighestKey("FireLength");
                    }
                    if (itemDesign != null)
                    {
                        this.WieldItem(this.shipEntity.ship.GetItemByItemDesignId(itemDesign.ItemDesignId));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps items of the room's manufacture type that are in stock and match the room design's
        /// item rank. Among them it picks the lowest or highest MineralCost plus GasCost. Returns
        /// null when none qualify.
        /// </summary>
        public ItemDesign FindItemDesignByValue(bool cheapest)
        {
            List<Item> allItemsByType = this.shipEntity.ship.GetAllItemsByType(this.RoomDesign.ManufactureType);
            List<Item> list = new List<Item>();
            foreach (Item current in allItemsByType)
            {
                if (current.Quantity > 0 && current.ItemDesign.Rank == this.room.RoomDesign.ItemRank)
                {
                    list.Add(current);
                }
            }
            if (list.Count > 0)
            {
                // Sorting by design id and using strict comparisons means ties go to the lowest
                // id. For example, with cheapest set and costs id3=100, id5=100, id7=50, the
                // sorted order is 3,5,7; id5 does not replace id3, and id7 does, so id7 is
                // returned.
                list.Sort(new Comparison<Item>((Item x, Item y) => x.ItemDesignId.CompareTo(y.ItemDesignId)));
                Item item = list[0];
                Item[] array = list.ToArray();
                for (int i = 0; i < array.Length; i++)
                {
                    Item item2 = array[i];
                    ItemDesign itemDesign = item.ItemDesign;
                    ItemDesign itemDesign2 = item2.ItemDesign;
                    if (cheapest)
                    {
                        if (itemDesign.MineralCost + itemDesign.GasCost > itemDesign2.MineralCost + itemDesign2.GasCost)
                        {
                            item = item2;
                        }
                    }
                    else if (itemDesign.MineralCost + itemDesign.GasCost < itemDesign2.MineralCost + itemDesign2.GasCost)
                    {
                        item = item2;
                    }
                }
                return item.ItemDesign;
            }
            return null;
        }

        /// <summary>
        /// Uses the same stock and rank filter as FindItemDesignByValue. It then keeps the item
        /// whose MissileDesign value for the given key is highest, and returns null when no items
        /// qualify.
        /// </summary>
        public ItemDesign FindItemDesignByHighestKey(string key)
        {
            List<Item> allItemsByType = this.shipEntity.ship.GetAllItemsByType(this.RoomDesign.ManufactureType);
            List<Item> list = new List<Item>();
            foreach (Item current in allItemsByType)
            {
                if (current.Quantity > 0 && current.ItemDesign.Rank == this.room.RoomDesign.ItemRank)
                {
                    list.Add(current);
                }
            }
            if (list.Count > 0)
            {
                list.Sort(new Comparison<Item>((Item x, Item y) => x.ItemDesignId.CompareTo(y.ItemDesignId)));
                Item item = list[0];
                foreach (Item current in list)
                {
                    MissileDesign valueDesign = item.ItemDesign.MissileDesign;
                    MissileDesign iterateDesign = current.ItemDesign.MissileDesign;
                    // A swap happens only when both items have a missile design and the new value
                    // is strictly greater. On equal values the lower design id kept from the sort
                    // wins.
                    if (valueDesign != null && iterateDesign != null && iterateDesign.GetProperty(key) > valueDesign.GetProperty(key))
                    {
                        item = current;
                    }
                }
                return item.ItemDesign;
            }
            return null;
        }

        /// <summary>
        /// Removing the android frees one slot in the column cap used by CanDo. The base handler is
        /// not called.
        /// </summary>
        public override void CharacterDeath(CharacterEntity deadCharacterEntity)
        {
            this.activeAndroids.Remove(deadCharacterEntity);
        }

        public override void RoomAction()
        {
            // The base room action runs before the spawn.
            base.RoomAction();
            Character character = new Character();
            // The id is the number of live androids at spawn time, and it also becomes the suffix
            // of the entity name.
            character.CharacterId = this.activeAndroids.Count;
            character.CharacterDesignId = this.androidItem.ItemDesign.CharacterDesignId;
            DateTime availableDate = Singleton<SharedManager>.Instance.CurrentTime();
            // The availability date is set one day before the current shared time.
            character.AvailableDate = availableDate.AddDays(-1.0);
            character.ship = this.shipEntity.ship;
            character.ShipId = this.shipEntity.ship.ShipId;
            // The level must be set to the design's maximum before InitializeCharacter runs.
            character.Level = character.CharacterDesign.MaxCharacterLevel;
            character.InitializeCharacter();
            CharacterEntity characterEntity = SingletonManager<CharacterManager>.Instance.CreateCharacter(this.shipEntity, this, character, null);
            characterEntity.shipEntity = this.shipEntity;
            characterEntity.currentShip = this.shipEntity;
            characterEntity.touchAble = false;
            characterEntity.inBattle = true;
            characterEntity.ResetToDefault();
            List<CharacterDesignAction> characterDesignActionsByCharacterDesignId = SingletonManager<CharacterManager>.Instance.GetCharacterDesignActionsByCharacterDesignId(this.androidItem.ItemDesign.CharacterDesignId);
            characterEntity.name = character.CharacterDesign.CharacterDesignName + "-" + character.CharacterId;
            characterEntity.TakeNewActions(characterDesignActionsByCharacterDesignId);
            // The slot index is read before CharacterEnter and CharacterTargeting are called for
            // the new entity.
            int characterPositionFromRoom = this.GetCharacterPositionFromRoom(characterEntity);
            this.CharacterEnter(characterEntity);
            this.CharacterTargeting(characterEntity);
            this.shipEntity.AddCharacterToThisShip(characterEntity);
            // x is the room's x plus (0.5 + slot) grid widths, so slot 1 is centred 1.5 widths in.
            // y is the room's y plus half a grid width minus the room height. The position has to
            // be set before it is turned into a grid cell below.
            characterEntity.Position = new Vector2Double(this.Position.x + (0.5 + (double)characterPositionFromRoom) * (double)Grid.GRID_WIDTH, this.Position.y + ((double)Grid.GRID_WIDTH / 2.0 - (double)this.Height));
            characterEntity.transform.localPosition = new Vector3((float)characterEntity.Position.x, (float)characterEntity.Position.y, 0f);
            characterEntity.currentGrid = this.shipEntity.ConvertPositionToGrid(characterEntity.Position.x, characterEntity.Position.y);
            characterEntity.targetGrid = characterEntity.currentGrid;
            characterEntity.delegateRoomEntity = this;
            characterEntity.CurrentRoom = this;
            characterEntity.TargetRoom = this;
            characterEntity.SetCharacterGridPosition();
            // The green bar is the default. Only the defending-ship branch below changes it to
            // red.
            characterEntity.SetBarColor(Color.green);
            // A green border is used when the local user owns this ship, or when the local user is
            // not the defender and this ship is the attacker. Within that case, dark green marks
            // an android whose owner differs from the ship's owner. Otherwise, if this ship is the
            // defender, the bar and border are red. A ship that fits neither case gets no border
            // call.
            if (this.shipEntity.OwnerId == SingletonManager<UserManager>.Instance.user.Id || (SingletonManager<BattleManager>.Instance.gameManager.defendingShipEntity.OwnerId != SingletonManager<UserManager>.Instance.user.Id && this.shipEntity.OwnerId == SingletonManager<BattleManager>.Instance.gameManager.attackingShipEntity.OwnerId))
            {
                if (characterEntity.OwnerId != this.shipEntity.OwnerId)
                {
                    characterEntity.SetCharacterPartBorderColor(CharacterPartBorderColor.DarkGreen);
                }
                else
                {
                    characterEntity.SetCharacterPartBorderColor(CharacterPartBorderColor.Green);
                }
            }
            else if (this.shipEntity.OwnerId == SingletonManager<BattleManager>.Instance.gameManager.defendingShipEntity.OwnerId)
            {
                characterEntity.SetBarColor(Color.red);
                characterEntity.SetCharacterPartBorderColor(CharacterPartBorderColor.Red);
            }
            characterEntity.ApplyGroupColor();
            characterEntity.Status = CharacterStatus.Stand;
            // The android starts at full HP, and its stamina is its STA scaled by the battle's
            // frame size.
            characterEntity.Hp = (double)characterEntity.MaxHp;
            characterEntity.Character.Stamina = characterEntity.Character.currentStats.STA * SingletonManager<BattleManager>.Instance.FrameSize;
            // Deaths are routed to the ship's CharacterDie handler.
            characterEntity.characterDeathDelegate += new CharacterEntity.CharacterDeathDelegate(this.shipEntity.CharacterDie);
            characterEntity.ResizeGameObject();
            characterEntity.UpdateUI();
            this.shipEntity.RegisterAndroidCharacter(character);
            SingletonManager<BattleManager>.Instance.AddAndroidObject(characterEntity);
            // An AnimationId of 0 means the item has no animation of its own, so the animation
            // stored under the key "TeleportAnimationArrived" is used.
            Animation animation = (this.androidItem.ItemDesign.AnimationId == 0) ? SingletonManager<AnimationManager>.Instance.GetAnimationByKey("TeleportAnimationArrived") : SingletonManager<AnimationManager>.Instance.GetAnimationByID(this.androidItem.ItemDesign.AnimationId);
            SingletonManager<AnimationManager>.Instance.CreateAnimationObject(animation, "AnimationObject", characterEntity.transform.position, characterEntity.transform.parent, false, true, null, 1f);
            // One unit of the item is used only after the spawn is fully set up. Adding the entity
            // to activeAndroids makes it count toward CanDo's column cap.
            this.androidItem.Quantity--;
            this.activeAndroids.Add(characterEntity);
        }

        /// <summary>
        /// Returns the remaining units of the current item, or 0 when no item has been set.
        /// </summary>
        public override int GetAmmoCount()
        {
            if (this.androidItem != null)
            {
                return this.androidItem.Quantity;
            }
            return 0;
        }
    }
}
