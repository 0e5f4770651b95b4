using UnityEngine;

namespace PixelStarships
{
    /// <summary>The inventory frame's buttons, in their order on the frame.</summary>
    public class InventoryButtons : MonoBehaviour
    {
        /// <summary>
        /// Keep entries in frame order, since reordering them changes what each index refers to.
        /// </summary>
        public GameObject[] buttons;
    }
}
