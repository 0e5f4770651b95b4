using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// The small profile of a crew member shown during an adventure: portrait, name, level and stats.
    /// </summary>
    public class CrewMiniProfilePanel : MonoBehaviour
    {
        public Character character;
        public GameObject portrait;
        public Text nameText;
        public Text levelText;
        public Text hpText;
        public Text atkText;
        public Text rprText;
        public Text ablText;
        public Text staText;
        public Text pltText;
        public Text shlText;
        public Text engText;
        public Text wpnText;
    }
}
