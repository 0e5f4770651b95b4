/*
 * Holds the scene references for one reward display (a box object, its layers, an item group, a
 * button and a quantity label); the class has no logic.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    public class RewardItemBox : MonoBehaviour
    {
        public GameObject realBox;
        public GameObject[] layers;

        public ItemGroup itemReward;
        public Button button;
        public Text quantityText;

    }
}
