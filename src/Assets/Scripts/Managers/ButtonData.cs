using UnityEngine;

namespace PixelStarships
{
    /// <summary>What a generated selection button stands for: its kind, its category and its index in its list.</summary>
    public class ButtonData : MonoBehaviour
    {
        public ButtonType buttonType;
        public int category;
        public int index;
    }
}
