// Stand-in for ProgressBar (the progress-bar UI plug-in): a plain UI component that keeps the percentage it is set to.
using UnityEngine;

namespace ProgressBar
{
	public class ProgressBarBehaviour : MonoBehaviour
	{
		public float Value { get; private set; }

		public void SetFillerSizeAsPercentage(float percentage) { Value = Mathf.Clamp(percentage, 0f, 100f); }
	}
}
