/*
 * Damages every enemy character in the room on each action, and CanDo allows an action only while
 * at least one enemy is present. Crew give this room no bonus.
 */
using System.Linq;
using UnityEngine;

namespace PixelStarships
{
    public class TrapRoomEntity : ReloadRoomEntity
    {
        public override double CharacterBonus
        {
            get
            {
                return 0.0;
            }
        }

        public override bool CanDo
        {
            get
            {
                return this.enemyCharactersInRoom.Count > 0;
            }
        }

        /// <summary>
        /// Each enemy loses Capacity*100 HP, so Capacity 3 deals 300. The loop runs over a
        /// snapshot, so changes to the list during it don't break enumeration, and the sound plays
        /// once per action however many enemies are hit.
        /// </summary>
        public override void RoomAction()
        {
            base.RoomAction();
            CharacterEntity[] array = this.enemyCharactersInRoom.ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                CharacterEntity characterEntity = array[i];
                characterEntity.Hp -= (double)(this.room.RoomDesign.Capacity * 100);
                UnityEngine.Debug.LogWarning(base.name + " damaged " + characterEntity.name);
            }
            SingletonManager<SoundManager>.Instance.PlaySound("LightSaber.wav", base.transform.position);
        }
    }
}
