/*
 * Computes an engine room's dodge value from its assigned power share, boosted by the ENG of
 * friendly characters who target the room.
 */
using System.Linq;
using UnityEngine;

namespace PixelStarships
{
    public class EngineRoomEntity : RoomEntity
    {
        public float Dodge
        {
            get
            {
                int num = 0;
                CharacterEntity[] array = this.friendlyCharactersInRoom.ToArray();
                for (int i = 0; i < array.Length; i++)
                {
                    CharacterEntity characterEntity = array[i];
                    if (characterEntity.TargetRoom.room.RoomId == this.room.RoomId)
                    {
                        num += (int)characterEntity.Character.currentStats.ENG;
                    }
                }
                // Each point of ENG adds 1%, and ENG is truncated to an int per character. With
                // power 3 of max 6, capacity 10 and ENG 20, the result is 10*3*100/6*1.2 = 600.
                // Living status is not checked here.
                float num2 = (float)(100 + num) / 100f;
                return (float)(this.room.RoomDesign.Capacity * this.AssignedPower * 100) / (float)this.room.RoomDesign.MaxSystemPower * num2;
            }
        }
    }
}
