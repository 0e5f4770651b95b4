using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// One weapon panel of the battle UI: the room's power bars, its aim and ammo buttons.
    /// </summary>
    public class WeaponUI : MonoBehaviour
    {
        public GameObject powerControlIcon;
        public GameObject powerControlIconFill;
        public GameObject powerControlIconFrame;
        public GameObject powerControlDisableIcon;
        public GameObject powerControlBarFrame;
        public GameObject powerControlBarCell;
        public List<GameObject> powerControlBars = new List<GameObject>();

        public GameObject aimButton;
        public GameObject aimIcon;
        public GameObject missileButton;
        public GameObject missileAimButton;
        public GameObject missileAimIcon;
        public GameObject missileAmmoButton;
        public GameObject missileAmmoIcon;
        public Text missileAmmoText;
        public Text chargeText;

        /// <summary>
        /// Tints the panel's room icon and frames (white: working, grey: stunned, red: destroyed).
        /// </summary>
        public void SetColor(Color color)
        {
            powerControlIcon.GetComponent<Image>().color = color;
            powerControlIconFrame.GetComponent<Image>().color = color;
            powerControlBarFrame.GetComponent<Image>().color = color;
        }
    }
}
