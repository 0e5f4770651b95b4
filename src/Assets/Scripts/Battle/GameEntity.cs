using System;
using System.Collections.Generic;
using UnityEngine;

namespace PixelStarships
{
    public abstract class GameEntity : MonoBehaviour
    {
        protected int _id;

        public ShipEntity shipEntity;

        public bool attacking;

        public bool manualTargeting;

        public bool manualPower;

        public bool manualItem;

        public bool touchAble;

        public int pauseCount;
        

        public GameEntityType gameEntityType;
        public List<Command> commands = new List<Command>();

        protected GameEntity()
        {

        }

        public virtual int Id
        {
            get
            {
                return _id;
            }
        }

        public double Width
        {
            get { return GetComponent<RectTransform>().rect.width; }
        }

        public double Height
        {
            get { return GetComponent<RectTransform>().rect.height; }
        }

        public virtual double Hp { get; set; }

        public virtual Vector2Double Position { get; set; }

        public Vector3 Scale { get; set; }

        public Vector3 Angles { get; set; }

        public virtual double MaxHp { get; set; }

        public double speed;

        public virtual int OwnerId
        {
            get { return shipEntity.ship.UserId; }
        }

        public double shield;

        public virtual double MaxShield { get; set; }

        public bool _isAlive = true;
        
        public virtual bool IsAlive
        {
            get { return _isAlive; }
            set { _isAlive = value; }
        }

        public virtual Vector2Double PositionInWorld
        {
            get
            {
                return new Vector2Double(Position.x, Position.y);
            }
        }

        /**
         * Every frame, this is inside RunNextFrame, sometimes the object need to check whether it is needed to do self-destruct
         */
        public abstract void PassiveStatusCheck();

        /**
         * Every frame, when it is time to run actions, GameManager or other daemons will call this.
         * It is usually ordered by the command queue id within same owner in BattleManager.
         * 
         * Furthermore the first level action should be time-based action, the contents should handled by
         * associating command, eg. second-based on second level action
         */
        public abstract void RunActions();

        /**
         * Animation that plays when enter stun state
         */
        public abstract void SetStunAnimation(bool state);

        /**
         * In replay battle mode, running a command with association to this entity
         */
        public abstract void RunCommand(Command command);
        
        public virtual bool AdventureCheck()
        {
            return false;
        }

        /**
         * AI command queue management, it will checkout whether it needs to add some action command to command queue of BattleManager
         */
        public abstract void AICheck();

        /***
         * When system need to resume all entity' action, it will call this
         */
        public abstract void KeepWorking();

        /***
         * When system need to pause all entity' action, it will call this
         */
        public abstract void StopWorking();

        
        public abstract void RunNextFrame();

        public void AddReplayBattleCommand(Command newCommand)
        {
            commands.Add(newCommand);
            if (newCommand.manual)
            {
                switch (newCommand.CommandType)
                {
                    case BattleCommandType.SetItem:
                        newCommand.actor.manualItem = true;
                        break;
                    case BattleCommandType.SetRoomPower:
                        newCommand.actor.manualPower = true;
                        newCommand.actor.shipEntity.manualPower = true;
                        break;
                    case BattleCommandType.SetTarget:
                        newCommand.actor.manualTargeting = true;
                        break;
                }
            }

        }

        /**
        * Prepare the batch that BattleManager should run in this frame for association entity.
        * 
        * Each sector records its object per owner, eg. ship, thus system can index it
        */
        public void AddBattleCommand(
            BattleCommandType commandType,
            int frame,
            GameEntity actor,
            GameEntity target,
            int parameter,
            int itemDesignID,
            bool manual)
        {
            Command _command = new Command();

            
            _command.CommandType = commandType;
            _command.Frame = frame;
            _command.actor = actor;
            _command.target = target;
            _command.Parameter = parameter;
            _command.ItemDesignId = itemDesignID;
            _command.manual = manual;

            commands.Add(_command);
            SingletonManager<BattleManager>.Instance.allBattleCommands.Push(_command);

            if (manual)
            {
                _command.Index = shipEntity.manualCommands.Count + 1;
                shipEntity.manualCommands.Add(_command);
            }
        }

        public virtual int FriendlyCountWithReference(GameEntity gameEntity)
        {
            return 0;
        }

        public virtual int EnemyCountWithReference(GameEntity gameEntity)
        {
            return 0;
        }
    }

}
