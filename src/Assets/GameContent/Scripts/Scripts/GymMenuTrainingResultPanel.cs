using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	/// <summary>
	/// Gym menu training result panel class, contorls one training result element, changes texts on it.
	/// </summary>
	public class GymMenuTrainingResultPanel : MonoBehaviour
	{

		/// <summary>
		/// The icon base on this partreprents the resource type.
		/// </summary>
		public GameObject icon;

		/// <summary>
		/// The text field refers to how much the character belongs to this element currently.
		/// </summary>
		public Text text;

		/// <summary>
		/// The bonus text refers to present how much it is going to be increased when training on this element
		/// </summary>
		public Text bonusText;

		/// <summary>
		/// The flag to show how the numerical values should be expressed as percentage or not.
		/// </summary>
		public bool isPercentage = true;

		/// <summary>
		/// Sets the value text and show.
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetValueText(int value)
		{
			text.text = isPercentage ? string.Format("{0}%", value) : value.ToString();
		}

		/// <summary>
		/// Sets the bonus text.
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetBonusText(int value)
		{
			bonusText.text = isPercentage ? string.Format("+{0}%", value) : string.Format("+{0}", value.ToString());
		}
	}
}
