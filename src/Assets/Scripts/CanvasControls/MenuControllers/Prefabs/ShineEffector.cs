using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	/// <summary>
	/// A band of light across its object: YOffset places it from the bottom edge (-1) to the top edge (1).
	/// </summary>
	public class ShineEffector : MonoBehaviour
	{
		public float YOffset;

		private RectTransform shine;

		private void Awake()
		{
			GameObject band = new GameObject("Shine", typeof(RectTransform), typeof(Image));
			band.transform.SetParent(transform, false);
			band.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.5f);
			shine = band.GetComponent<RectTransform>();
		}

		private void LateUpdate()
		{
			RectTransform area = GetComponent<RectTransform>();
			if (area == null || shine == null)
			{
				return;
			}
			Rect rect = area.rect;
			shine.sizeDelta = new Vector2(rect.width, rect.height / 4f);
			shine.localPosition = new Vector3(rect.center.x, rect.center.y + YOffset * rect.height / 2f, 0f);
		}
	}
}
