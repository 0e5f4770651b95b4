using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// A sticker placed on the ship's exterior (and its red shadow while it is being placed).
    /// </summary>
    public class StickerEntity : MonoBehaviour
    {
        public Sticker sticker;

        public GameObject shadow;

        public void DestroySticker()
        {
            if (shadow != null)
            {
                Destroy(shadow);
            }
            Destroy(gameObject);
        }
    }
}
