/*
 * Cycles an Image through sprites looked up from fakeAdSpriteKeys. OnEnable loads the sprites and
 * shows the first. Update then advances every adInterval seconds and wraps to the first, pausing
 * while Configuration.ShouldHideEnglish is true.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	public class FakeAdsSlideshow : MonoBehaviour
	{
		public string[] fakeAdSpriteKeys;

		private Sprite[] fakeAdSprites;

		public float adInterval = 3f;

		private int currentAd;

		private float adTimer;

		private bool animate = true;

		void OnEnable()
		{
			// With no keys, fakeAdSprites stays unset and Update does nothing.
			if (fakeAdSpriteKeys.Length > 0)
			{
				fakeAdSprites = new Sprite[fakeAdSpriteKeys.Length];
				for (int i = 0; i < fakeAdSpriteKeys.Length; i++)
				{
					fakeAdSprites[i] = SpriteManager.Instance.GetSpriteByKey(fakeAdSpriteKeys[i]);
				}

				adTimer = adInterval;
				currentAd = 0;
				
				Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.gameObject, fakeAdSprites[currentAd]);
			}
		}

		void Update()
		{
			if (this.animate && fakeAdSprites != null && fakeAdSprites.Length > 0 && !SingletonManager<Configuration>.Instance.ShouldHideEnglish)
			{
				// The timer is checked before it is decremented, so the first change comes one
				// adInterval after OnEnable.
				if (adTimer <= 0)
				{
					adTimer = adInterval;

					currentAd++;
					if (currentAd >= fakeAdSprites.Length)
					{
						currentAd = 0;
					}

					Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.gameObject, fakeAdSprites[currentAd]);
				}

				adTimer -= Time.deltaTime;
			}


		}

		/// <summary>
		/// Stops rotation for the rest of this component's life, since OnEnable does not reset
		/// animate, and shows the first sprite loaded by OnEnable.
		/// </summary>
		public void ShowDefaultAd()
		{
			animate = false;
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(this.gameObject, fakeAdSprites[0]);
		}
	}
}
