/*
 * Holds references to the Text fields of a crew member's stats bubble, the level plus nine stats;
 * the class writes nothing to them itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// The stats bubble of a crew member.
    /// </summary>
    public class CharacterStatsPanel : MonoBehaviour
    {
        public Text levelText;
        public Text hpText;
        public Text attackText;
        public Text repairText;
        public Text abilityText;
        public Text staminaText;
        public Text pilotText;
        public Text shieldText;
        public Text engineText;
        public Text weaponText;
    }
}
