/*
 * Checks that FadeAnimator pulses an Image's alpha. By the asserts, alpha falls from 1 to minFade
 * 0.2 over about 30 frames (0.6 at frame 15), is back near 1 by frame 62, and stops animating once
 * deactivated.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PixelStarships.Tests
{
	public class FadeAnimatorTests
	{
		[Fact]
		public void FadesAnImageDownToItsMinimumAndBackUpOverFrames()
		{
			Engine.Reset();
			var go = new GameObject("Blinker");
			Image image = go.AddComponent<Image>();
			FadeAnimator fade = go.AddComponent<FadeAnimator>();
			fade.minFade = 0.2f;
			fade.animTime = 1f;
			fade.Initialize();

			Engine.RunFrames(15);
			Assert.InRange(image.color.a, 0.59f, 0.61f);
			Engine.RunFrames(16);
			Assert.InRange(image.color.a, 0.17f, 0.21f);
			Engine.RunFrames(31);
			Assert.InRange(image.color.a, 0.99f, 1.03f);

			go.SetActive(false);
			Assert.False(fade.animating);
		}
	}
}
