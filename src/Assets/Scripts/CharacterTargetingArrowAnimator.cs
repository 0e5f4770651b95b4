/*
 * Bounces a targeting arrow forever. On enable it copies colorParent's colour and snaps to its
 * anchor. MoveOut then rises by three times its y scale in 0.3 s and hands off on completion to
 * MoveIn, which drops back over 0.5 s and calls MoveOut again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	public class CharacterTargetingArrowAnimator : MonoBehaviour
	{
		public GameObject colorParent;

		private void OnEnable()
		{
			if (colorParent != null)
			{
				GetComponent<Image>().color = colorParent.GetComponent<Image>().color;
			}

			this.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;

			MoveOut();
		}

		public void MoveOut()
		{
			iTween.MoveBy(this.gameObject, iTween.Hash("y", this.transform.localScale.y * 3, "time", 0.3f, "easetype", "linear",
				"oncomplete", "MoveIn", "oncompletetarget", this.gameObject));
		}

		public void MoveIn()
		{
			iTween.MoveBy(this.gameObject, iTween.Hash("y", this.transform.localScale.y * -3, "time", 0.5f, "easetype", "easeOutExpo",
				"oncomplete", "MoveOut", "oncompletetarget", this.gameObject));
		}
	}
}
