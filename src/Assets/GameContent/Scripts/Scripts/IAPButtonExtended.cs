/*
 * Extends the Unity IAP button to strip a suffix from the product title and to verify a purchase
 * with the game server. VerifyPurchaseOnGameServer stores the product, picks a completion callback
 * by the active scene's name, and sends the Starbux amount, receipt, transaction ID and access
 * token through UserManager. The chosen callback confirms the pending purchase with the store
 * controller whether or not verification succeeded. It then either reports completion to that
 * scene's UI, or shows a localized failure popup and raises onPurchaseFailed.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Purchasing;
using UnityEngine.UI;

namespace PixelStarships
{
	public class IAPButtonExtended : UnityEngine.Purchasing.IAPButton
	{
		//If this exists, that means the user intends to purchase & there is something to purchase.
		Product currentPurchaseProduct = null;
		/// <summary>
		/// Last title text seen after stripping, so Update only rewrites the label when its text
		/// has changed.
		/// </summary>
		private string lastTitleString;

		private void Update()
		{
			if (titleText != null && lastTitleString != titleText.text)
			{
				titleText.text = titleText.text.Replace("(PixelStarships™)", string.Empty);
				lastTitleString = titleText.text;
			}
		}

		public void VerifyPurchaseOnGameServer(Product purchasedProduct)
		{
			// Kept in a field because the server callback signature carries no product; a second
			// call before the reply arrives overwrites it.
			currentPurchaseProduct = purchasedProduct;


			SimpleManager.DownloadDelegate successAction = null;

			var scene = SceneManager.GetActiveScene();
			// Any other scene name falls to PurchaseVerifySuccess, which uses the main scene's UI
			// manager.
			switch (scene.name)
			{
				case "BattleScene":
					successAction = PurchaseVerifySuccessInBattleScene;
					break;
				case "AdventureScene":
					successAction = PurchaseVerifySuccessInAdventureScene;
					break;
				case "StoryScene":
					successAction = PurchaseVerifySuccessInStoryScene;
					break;
				default:
					successAction = PurchaseVerifySuccess;
					break;
			}


			//verify the purchase on the game server
			int starbuxAmount = SingletonManager<PaymentHelper>.Instance.GetStarbuxAmountForStoreProduct(purchasedProduct);
			// The server reply arrives through successAction, which receives a success flag and
			// message rather than being invoked only on success.
			SingletonManager<UserManager>.Instance.PurchaseStarbux(successAction, starbuxAmount, purchasedProduct.definition.storeSpecificId, true, purchasedProduct.receipt, purchasedProduct.transactionID, PurchaseDeviceType(), SingletonManager<UserManager>.Instance.userLogin.accessToken);
		}

		private void PurchaseVerifySuccess(string url, string message, bool success, System.Action failAction = null)
		{
			// Confirmed before checking success, so a rejected receipt is also finished with the
			// store rather than left pending.
			IAPButtonStoreManager.Instance.StoreController.ConfirmPendingPurchase(currentPurchaseProduct);
			if (success)
			{
				BankMenuPanel.PurchaseCompleted(currentPurchaseProduct);
			}
			else
			{
				TempSingleton<MainSceneUIManager>.Instance.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Purchase Failed"), message, true);
				// Failure is reported as SignatureInvalid whatever the server message was.
				onPurchaseFailed.Invoke(currentPurchaseProduct, PurchaseFailureReason.SignatureInvalid);
			}
		}

		private void PurchaseVerifySuccessInBattleScene(string url, string message, bool success, System.Action failAction = null)
		{
			IAPButtonStoreManager.Instance.StoreController.ConfirmPendingPurchase(currentPurchaseProduct);
			if (success)
			{
				TempSingleton<BattleSceneUIManager>.Instance.PurchaseCompleted(currentPurchaseProduct);
			}
			else
			{
				TempSingleton<BattleSceneUIManager>.Instance.ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Purchase Failed"), message);
				onPurchaseFailed.Invoke(currentPurchaseProduct, PurchaseFailureReason.SignatureInvalid);
			}
		}

		private void PurchaseVerifySuccessInAdventureScene(string url, string message, bool success, System.Action failAction = null)
		{
			IAPButtonStoreManager.Instance.StoreController.ConfirmPendingPurchase(currentPurchaseProduct);
			if (success)
			{
                TempSingleton<AdventureSceneUIManager>.Instance.PurchaseCompleted(currentPurchaseProduct);
			}
			else
			{
				TempSingleton<AdventureSceneUIManager>.Instance.ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Purchase Failed"), message);
				onPurchaseFailed.Invoke(currentPurchaseProduct, PurchaseFailureReason.SignatureInvalid);
			}
		}

		private void PurchaseVerifySuccessInStoryScene(string url, string message, bool success, System.Action failAction = null)
		{
			IAPButtonStoreManager.Instance.StoreController.ConfirmPendingPurchase(currentPurchaseProduct);
			if (success)
			{
				TempSingleton<StorySceneController>.Instance.PurchaseCompleted(currentPurchaseProduct);
			}
			else
			{
				TempSingleton<StorySceneController>.Instance.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Purchase Failed"), message);
				onPurchaseFailed.Invoke(currentPurchaseProduct, PurchaseFailureReason.SignatureInvalid);
			}
		}

		/// <summary>
		/// Returns the same Android value on every platform.
		/// </summary>
		private string PurchaseDeviceType()
		{
			string deviceType = "";
			deviceType = "DeviceTypeAndroid";
			return deviceType;
		}
	}
}
