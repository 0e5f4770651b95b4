/*
 * Room that builds progress each tick from its assigned power and, once full, performs a room
 * action that subclasses override. RunActions charges first, then Reload checks for completion.
 * CanDo lets a subclass hold the full charge until it has something to act on.
 */
namespace PixelStarships
{
	using System;
	using UnityEngine;
	using Object = System.Object;

	public class ReloadRoomEntity : RoomEntity
	{
		public bool isWorking;

		public bool isFull;

		//toggle this off to stop reload work in debug mode
		public bool reloadFunction = true;
		
		/// <summary>
		/// Crew adds nothing here, so the charge multiplier is 1.
		/// </summary>
		public override double CharacterBonus
		{
			get	{ 	return 0; }
		}


        public virtual bool CanDo
        {
            get
            {
                return true;    
            }
        }

		public override void StopWorking()
		{
			isWorking = false;
			room.Progress = 0;
			isFull = false;
		}

		public override void KeepWorking()
		{
			isWorking = true;
		}

		public override void RunActions()
		{
			base.RunActions();

            if (reloadFunction)
            {
                if (isWorking)
                {
                    if (!isFull)
                    {//Charge loading

                        // For example, power 2, ReloadTime 10 and MaxHp 500 give 2/(10*5)=0.04 per
                        // tick, full after 25 ticks.
                        double percentFromOnePower = AssignedPower / (room.RoomDesign.ReloadTime * (MaxHp / 100d));
                        double bonus = (1 + CharacterBonus);
                        double progress = SharedManager.Instance.RoundDoubleToDigits(percentFromOnePower * bonus, 5);
                        
                        room.Progress += progress;
                    }
                }
                Reload();
            }
		}

		public virtual void Reload()
		{
			if (!isFull)
			{
				if (AssignedPower > 0)
				{
					//Fame 21: Done charging
                    if (Math.Abs(room.Progress - 1) <= 0.00001 || room.Progress >= 1)
					{
						// isFull is set even when CanDo is false, so charging stops and the else
						// branch retries the action each tick until CanDo holds.
						isFull = true;
                        if (CanDo)
                        {
                            RoomAction();
                        }
					}
				}
			}
			else
			{
                if (CanDo)
                {
                    RoomAction();
                }
			}
		}

		public virtual void RoomAction()
		{
			room.Progress = 0;
			isFull = false;
		}
	}
}
