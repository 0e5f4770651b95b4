/*
 * Pulses an Image's alpha between maxFade and minFade. Nothing happens until Initialize is called,
 * because it fetches the Image and sets animating. Each leg's rate is recomputed from the current
 * alpha, so overshoot at a turn shortens the next leg. For maxFade 1, minFade 0.2 and animTime 2,
 * alpha falls at 0.4 per second and takes 2 s per leg.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	public class FadeAnimator : MonoBehaviour 
	{
		public bool animating = false;

		public float minFade = 0;

		public float maxFade = 1.0f;

		public float animTime = 1.0f;

		private Color c;

		private Image img;

		private bool fading = true;

		private float change = 0.0f;

		public float r = 255.0f;
		public float b = 255.0f;
		public float g = 255.0f;

		public void Initialize()
		{
			img = GetComponent<Image>();
			c = img.color;
			c.a = maxFade;
			img.color = c;
			fading = true;
			animating = true;
			change = (c.a - minFade) / animTime;
		}

		/// <summary>
		/// Disabling stops the pulse, and Initialize must be called again to restart it.
		/// </summary>
		private void OnDisable()
		{
			animating = false;
		}

		private void Update()
		{
			// An animTime of zero or less freezes the pulse, which also avoids dividing by it in
			// the rate updates.
			if (this.animating && animTime > 0)
			{
				if (this.fading)
				{
					if (this.c.a > this.minFade)
					{
						c.a -= this.change * Time.deltaTime;
						// RGB is overwritten with r, g and b on every frame the alpha changes.
						c.b = this.b;
						c.g = this.g;
						c.r = this.r;
						this.img.color = c;
					}
					else
					{
						this.fading = false;
						change = (maxFade - c.a) / animTime;
					}
				}
				else
				{
					if (this.c.a < this.maxFade)
					{
						c.a += this.change * Time.deltaTime;
						c.b = this.b;
						c.g = this.g;
						c.r = this.r;
						this.img.color = c;
					}
					else
					{
						this.fading = true;
						change = (c.a - minFade) / animTime;
					}

				}
			}

		}

	}
}
