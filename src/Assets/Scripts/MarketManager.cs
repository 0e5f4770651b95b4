using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using SmartLocalization;
#if !UNITY_WEBGL
#endif

namespace PixelStarships
{
	public class MarketManager : SingletonManager<MarketManager>
	{
		public void SellItem(int itemId, int quantity, CurrencyType currencyType, int currencyValue, Action<ServerMessage> endAction=null)
		{
			DateTime currentTime = SharedManager.Singleton.CurrentTime();
			int checksum = SharedManager.Singleton.ChecksumPasswordWithString(UserManager.Instance.userLogin.accessToken) + 
				SharedManager.Singleton.TimeCheckSum(SharedManager.Singleton.CurrentTime());
			StartCoroutine(SellItem(Configuration.Instance.ServerUrl + "/MarketService/SellItem2?itemId=" + itemId 
				+ "&quantity=" + quantity 
				+ "&currencyType=" + currencyType
				+ "&currencyValue=" + currencyValue 
				+ "&clientDateTime=" + currentTime.ToString("s") 
				+ "&checksum=" + checksum
				+ "&accessToken=" + UserManager.Instance.userLogin.accessToken, itemId, quantity, currencyType.ToString(), currencyValue, currentTime.ToString("s"), checksum, endAction));
		}

		IEnumerator SellItem(string url, int itemId, int quantity, string currencyType, int currencyValue, string clientDateTime, int checksum, Action<ServerMessage> endAction=null)
		{
			WWWForm form = new WWWForm();
			form.AddField ("itemId", itemId);
			form.AddField ("quantity", quantity);
			form.AddField ("currencyType", currencyType);
			form.AddField ("currencyValue", currencyValue);
			form.AddField ("clientDateTime", clientDateTime);
			form.AddField ("checksum", checksum);
			form.AddField ("accessToken", UserManager.Instance.userLogin.accessToken);

			Debug.LogWarning(url.Split('?')[0]);
			WWW w = new WWW(url, form);
			yield return w;
			Debug.LogWarning(w.text);

			if (!string.IsNullOrEmpty(w.error)) 
			{
				Debug.Log ("Error .. " + w.error + "12345");

				ServerMessage serverMessage = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));
				if(endAction!=null)
				{
					endAction(serverMessage);
				}
				yield break;
			}
			else 
			{
				string xmlText = w.text;

				SharedManager.Singleton.RunActionAsync("SellItem", delegate
				{
					ServerMessage serverMessage = (xmlText.Contains("errorMessage")? new ServerMessage(xmlText.Split(new string[]{"errorMessage=\""},StringSplitOptions.None)[1].Split(new string[] {"\""},StringSplitOptions.None)[0].Trim()) : null);
					if(endAction!=null)
					{
						SharedManager.Singleton.SendTaskToMainThread(delegate
						{
							endAction(serverMessage);
						});
					}
                    return;
				});
			}
		}

		public void PurchaseItem(int saleId, Action<ServerMessage> endAction=null)
		{
			DateTime currentTime = SharedManager.Singleton.CurrentTime();
			int checksum = SharedManager.Singleton.ChecksumPasswordWithString(UserManager.Instance.userLogin.accessToken) + 
				SharedManager.Singleton.TimeCheckSum(SharedManager.Singleton.CurrentTime());
			StartCoroutine(PurchaseItem(Configuration.Instance.ServerUrl + "/MarketService/Purchase2?saleId=" + saleId
				+ "&clientDateTime=" + currentTime.ToString("s") 
				+ "&checksum=" + checksum
				+ "&accessToken=" + UserManager.Instance.userLogin.accessToken, saleId, currentTime.ToString("s"), checksum, endAction));
		}
		
		IEnumerator PurchaseItem(string url, int saleId, string clientDateTime, int checksum, Action<ServerMessage> endAction=null)
		{
			WWWForm form = new WWWForm();
			form.AddField ("saleId", saleId);
			form.AddField ("clientDateTime", clientDateTime);
			form.AddField ("checksum", checksum);
			form.AddField ("accessToken", UserManager.Instance.userLogin.accessToken);
			
			Debug.LogWarning(url.Split('?')[0]);
			WWW w = new WWW(url, form);
			yield return w;
			Debug.LogWarning(w.text);
			
			if (!string.IsNullOrEmpty(w.error)) 
			{
				Debug.Log ("Error .. " + w.error + "12345");
				
				ServerMessage serverMessage = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));
				if(endAction!=null)
				{
					endAction(serverMessage);
				}
				yield break;
			}
			else 
			{
				string xmlText = w.text;
				
				SharedManager.Singleton.RunActionAsync("SellItem", delegate
				                                       {
					ServerMessage serverMessage = (xmlText.Contains("errorMessage")? new ServerMessage(xmlText.Split(new string[]{"errorMessage=\""},StringSplitOptions.None)[1].Split(new string[] {"\""},StringSplitOptions.None)[0].Trim()) : null);
					if(endAction!=null)
					{
						SharedManager.Singleton.SendTaskToMainThread(delegate
						                                             {
							endAction(serverMessage);
						});
					}
					return;
				});
			}
		}
	}
}
