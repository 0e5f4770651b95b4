using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// An item offered in the crew menu's equipment list.
    /// </summary>
    public class CharacterMenuEquipSelectionItem : MonoBehaviour
    {
        /// <summary>
        /// Unity serializes these public fields, so renaming one drops values set in the Inspector.
        /// </summary>
        public Item item;
        public int index;
        public GameObject icon;
        public Text text;
    }
}
