/*
 * Sets a static flag when this tutorial canvas singleton's Awake runs.
 */
using UnityEngine;

namespace PixelStarships {
	public class TutorialCanvasSingleton : SingletonManager<TutorialCanvasSingleton>
	{
		public static bool tutorialCanvasExist = false;

			// Use this for initialization
		void Awake () {
			tutorialCanvasExist = true;
		}
	}
}
