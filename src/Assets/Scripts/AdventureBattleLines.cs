using UnityEngine;

namespace PixelStarships
{
	/// <summary>
	/// One line of the adventure battlefield: the slots where the player's and the enemy's characters start, attack
	/// and defend, and the characters standing in them.
	/// </summary>
	public class AdventureBattleLines : MonoBehaviour
	{
		public GameObject playerStartSlot;
		public GameObject playerAttackSlot;
		public GameObject playerDefenseSlot;
		public GameObject enemyStartSlot;
		public GameObject enemyAttackSlot;
		public GameObject enemyDefenseSlot;

		public CharacterEntity playerSlotEntity;
		public CharacterEntity enemySlotEntity;
	}
}
