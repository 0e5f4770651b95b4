using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// An item shown in the equipment inventory: its image and its quantity text.
    /// </summary>
    public class EquipmentInventoryItem : MonoBehaviour
    {
        public Item item;
        public GameObject equipmentImage;
        public Text equipmentText;
    }
}
