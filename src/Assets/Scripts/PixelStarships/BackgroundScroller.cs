using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Scrolls the texture of its image's material sideways, scrollSpeed texture widths a second
    /// (the drifting space background, and the warp when the speed is high).
    /// </summary>
    public class BackgroundScroller : MonoBehaviour
    {
        public float scrollSpeed;

        private float offset;

        void Update()
        {
            Material material = GetComponent<Image>().material;
            if (material != null)
            {
                offset = (offset + scrollSpeed * Time.deltaTime) % 1f;
                material.mainTextureOffset = new Vector2(offset, 0f);
            }
        }
    }
}
