/*
 * Fetches the latest settings for the current server language with a WWW request. ParseSettings
 * then stores the parsed Setting in settings and sets downloaded.
 */
using System;
using System.Collections;
using UnityEngine;

namespace PixelStarships
{
	/// <summary>Downloads the server's settings (SettingService) at the start of each session.</summary>
	public class SystemManager : SingletonManager<SystemManager>
	{
		public Setting settings;
		public bool downloaded;

		public void DownloadSettings(SimpleManager.DownloadDelegate del)
		{
			StartCoroutine(DownloadSettings(SingletonManager<Configuration>.Instance.ServerUrl + "/SettingService/GetLatestVersion3?languageKey=" + SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage, del));
		}

		IEnumerator DownloadSettings(string url, SimpleManager.DownloadDelegate del)
		{
			WWW w = new WWW(url);
			yield return w;
			// On a failed request, del gets the url, the error text and false, and settings and
			// downloaded keep their old values.
			if (!string.IsNullOrEmpty(w.error))
			{
				Debug.Log("Error .. " + w.error);
				del(w.url, w.error, false);
			}
			else
			{
				ReadXML(url, del, w.text, "Setting", ParseSettings);
			}
		}

		void ParseSettings(string xml)
		{
			settings = PSObject.Deserialize<Setting>(xml);
			downloaded = true;
		}
	}
}
