using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// One line of the AI menu: a condition and the action taken on it, with the handle to move the line.
    /// </summary>
    public class AIMenuSelection : MonoBehaviour
    {
        public AIMenuPanel aiMenu;
        /// <summary>
        /// Position of this line in the AI menu.
        /// </summary>
        public int index;
        public CharacterAction characterAction;
        public RoomAction roomAction;
        public Text conditionText;
        public Text actionText;
        /// <summary>
        /// Handle the player uses to move this line within the menu.
        /// </summary>
        public GameObject moveButton;
    }
}
