/*
 * Wraps MoPub rewarded video for the game. A one-time setup hooks MoPub's load, close and
 * play-failure callbacks, then re-raises each as a static event carrying the ad unit id or error
 * text. Callers then request and show ads by unit id, using adReady to tell whether a video has
 * loaded.
 */
using System;
using System.Collections.Generic;
using SmartLocalization;
using UnityEngine;


namespace PixelStarships
{
	public class AdManager : SingletonManager<AdManager>
	{

		public static event Action<string> onRewardedVideoLoadedEvent;
		public static event Action<string> onRewardedVideoFailedToPlayEvent;
		public static event Action<string> onRewardedVideoClosedEvent;

		public bool adReady = false;
		/// <summary>
		/// Static, so setup runs once per process; later calls do nothing, even with different unit
		/// ids.
		/// </summary>
		public static bool initialized = false;

		List<MoPubMediationSetting> mediationSettings = new List<MoPubMediationSetting>();

		public AdManager()
		{
		}

		public void InitializeVideoAds(string[] videoAdUnitIds)
		{
			if (!initialized)
			{
				initialized = true;


				if (videoAdUnitIds.Length > 0 && !Application.isEditor)
				{

					// In the editor, or with an empty id array, the else branch marks ads ready
					// without loading anything.
					adReady = false;

					MoPubManager.onRewardedVideoLoadedEvent += onRewardedVideoLoaded;
					MoPubManager.onRewardedVideoClosedEvent += onRewardedVideoClosed;
					MoPubManager.onRewardedVideoFailedToPlayEvent += onRewardedVideoFailedToPlay;

					MoPub.loadRewardedVideoPluginsForAdUnits(videoAdUnitIds);

					MoPub.initializeRewardedVideo();
				}
				else
				{
					adReady = true;
				}
			}
		}

		void onRewardedVideoLoaded(string adUnitId)
		{
			adReady = true;
			// An event with no subscribers is null, so it is checked before raising.
			if (onRewardedVideoLoadedEvent != null)
			{
				onRewardedVideoLoadedEvent(adUnitId);
			}
		}

		void onRewardedVideoFailedToPlay(string errorMsg)
		{
			if (onRewardedVideoFailedToPlayEvent != null)
			{
				onRewardedVideoFailedToPlayEvent(errorMsg);
			}
		}

		void onRewardedVideoClosed(string adUnitId)
		{
			if (onRewardedVideoClosedEvent != null)
			{
				onRewardedVideoClosedEvent(adUnitId);
			}
		}

		public void RequestVideoAd(string adUnitId)
		{
			// Needs UserManager.Instance.user set beforehand; its Id is passed as the last
			// argument.
			MoPub.requestRewardedVideo(adUnitId, null, null, 99999d, 99999d,
			  UserManager.Instance.user.Id.ToString());
		}

		public void ShowVideoAd(string adUnitId)
		{
			// Does not check adReady first.
			MoPub.showRewardedVideo(adUnitId);
		}


	}
}
