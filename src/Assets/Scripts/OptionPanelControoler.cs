using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
	/// <summary>
	/// The yes/no options dialog: shows a title, a message and an optional icon, names its two buttons and
	/// answers the caller's action with the choice. Before a risky choice a countdown keeps the yes button
	/// locked for that many seconds.
	/// </summary>
	public class OptionPanelControoler : MonoBehaviour
	{
		public Text titleText;
		public Text messageText;
		public Image iconImage;
		public Button yesButton;
		public Text yesButtonText;
		public Button noButton;
		public Text noButtonText;

		private Action<bool> answerAction;
		private string yesLabel;

		public void UpdateMessage(string title, string message, string yesString, string noString, string spriteKey, float countdownTime, Action<bool> yesAction)
		{
			LocalizationManager localizationManager = SingletonManager<LocalizationManager>.Instance;

			titleText.text = title;
			messageText.text = message;
			yesLabel = string.IsNullOrEmpty(yesString) ? localizationManager.GetLocalizedText("Yes") : yesString;
			yesButtonText.text = yesLabel;
			noButtonText.text = string.IsNullOrEmpty(noString) ? localizationManager.GetLocalizedText("No") : noString;

			bool hasIcon = !string.IsNullOrEmpty(spriteKey);
			iconImage.gameObject.SetActive(hasIcon);
			if (hasIcon)
			{
				Singleton<SharedManager>.Instance.SetImageWithUnitySprite(iconImage, SingletonManager<SpriteManager>.Instance.GetSpriteByKey(spriteKey), true, Image.Type.Simple, false);
			}

			answerAction = yesAction;
			yesButton.onClick.RemoveAllListeners();
			yesButton.onClick.AddListener(() => ButtonClicked(true));
			noButton.onClick.RemoveAllListeners();
			noButton.onClick.AddListener(() => ButtonClicked(false));

			gameObject.SetActive(true);
			StopAllCoroutines();
			yesButton.interactable = true;
			if (countdownTime > 0f)
			{
				StartCoroutine(Countdown(countdownTime));
			}
		}

		/// <summary>What the yes (true) and no (false) buttons do: close the dialog and answer the action.</summary>
		public void ButtonClicked(bool yes)
		{
			if (yes && !yesButton.interactable)
			{
				return;
			}

			Action<bool> action = answerAction;
			answerAction = null;
			StopAllCoroutines();
			gameObject.SetActive(false);
			if (action != null)
			{
				action(yes);
			}
		}

		private IEnumerator Countdown(float time)
		{
			yesButton.interactable = false;
			float remaining = time;
			while (remaining > 0f)
			{
				yesButtonText.text = yesLabel + " (" + Mathf.CeilToInt(remaining) + ")";
				yield return null;
				remaining -= Time.deltaTime;
			}
			yesButtonText.text = yesLabel;
			yesButton.interactable = true;
		}
	}
}
