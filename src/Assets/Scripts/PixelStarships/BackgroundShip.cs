using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// A ship flying past in the main scene's background; a user's ship shows their chat line in its text box.
    /// </summary>
    public class BackgroundShip : MonoBehaviour
    {
        public int userId;
        public GameObject chatTextBox;
        public Text chatText;
    }
}
