/*
 * Heals hurt, living friendly characters that both target and stand in the room. CanDo reports
 * whether any such character exists, and RoomAction heals each of them once per action.
 */
using System.Linq;

namespace PixelStarships
{
    public class MedicalRoomEntity : ReloadRoomEntity
    {
        public override bool CanDo
        {
            get
            {
                CharacterEntity[] array = this.friendlyTargetingCharacters.ToArray();
                for (int i = 0; i < array.Length; i++)
                {
                    CharacterEntity characterEntity = array[i];
                    if (characterEntity.CurrentRoom == this && characterEntity.IsAlive && characterEntity.Hp < (double)characterEntity.MaxHp)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Heals Capacity*100 per action, or a flat 100 when the design's Capacity is zero or
        /// negative, then plays the heal effect.
        /// </summary>
        public override void RoomAction()
        {
            base.RoomAction();
            CharacterEntity[] array = this.friendlyTargetingCharacters.ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                CharacterEntity characterEntity = array[i];
                if (characterEntity.CurrentRoom == this && characterEntity.IsAlive && characterEntity.Hp < (double)characterEntity.MaxHp)
                {
                    if (this.room.RoomDesign.Capacity > 0)
                    {
                        characterEntity.Hp += (double)(this.room.RoomDesign.Capacity * 100);
                    }
                    else
                    {
                        characterEntity.Hp += 100.0;
                    }
                    characterEntity.HealAnimation();
                }
            }
        }
    }
}
