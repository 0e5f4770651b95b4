using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	/// <summary>
	/// Shows one of the game's sprites on its object's Image, given the sprite record or its key
	/// (looked up through the SpriteManager).
	/// </summary>
	public class StableSpriteRenderScript : MonoBehaviour
	{
		public void SetSprite(Sprite sprite, bool setNativeSize, Image.Type type)
		{
			Show(sprite, setNativeSize, type, false);
		}

		public void SetSpriteKey(string spriteKey, bool setNativeSize = false, Image.Type type = Image.Type.Simple, bool fillBar = false)
		{
			Show(SingletonManager<SpriteManager>.Instance.GetSpriteByKey(spriteKey), setNativeSize, type, fillBar);
		}

		private void Show(Sprite sprite, bool setNativeSize, Image.Type type, bool fillBar)
		{
			Image image = GetComponent<Image>();
			if (image == null)
			{
				image = gameObject.AddComponent<Image>();
			}
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(image, sprite, setNativeSize, type, fillBar);
		}
	}
}
