using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// One attribute row of a menu: its title, a bar (frame, current and upgrade part) with its text,
    /// and the upgrade arrow with the upgrade amount.
    /// </summary>
    public class AttributeMenuItem : MonoBehaviour
    {
        public Text titleText;
        public GameObject barFrame;
        public GameObject currentBar;
        public GameObject upgradeBar;
        public Text barText;
        public GameObject upgradeIcon;
        public Text upgradeText;
    }
}
