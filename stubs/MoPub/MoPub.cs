// Stand-in for MoPub (the ad service): it takes the game's calls and never loads or shows an ad: no ad is ever
// available, so a video asked to be shown fails to play, with that reason.
using System;
using System.Collections.Generic;

public static class MoPub
{
	public static void loadRewardedVideoPluginsForAdUnits(string[] rewardedVideoAdUnitIds) { }
	public static void initializeRewardedVideo() { }

	public static void requestRewardedVideo(string adUnitId, List<MoPubMediationSetting> mediationSettings, string keywords, double latitude, double longitude, string customerId) { }

	/// <summary>
	/// Fails at once, inside this call, whereas MoPub reports the failure later through its event.
	/// </summary>
	public static void showRewardedVideo(string adUnitId) { MoPubManager.RewardedVideoFailedToPlay("No ad available for " + adUnitId + "."); }
}

public static class MoPubManager
{
#pragma warning disable CS0067 // no ad is ever loaded, so none is loaded or closed
	public static event Action<string> onRewardedVideoLoadedEvent;
	public static event Action<string> onRewardedVideoClosedEvent;
#pragma warning restore CS0067
	public static event Action<string> onRewardedVideoFailedToPlayEvent;

	internal static void RewardedVideoFailedToPlay(string errorMessage)
	{
		UnityEngine.Debug.Log("MoPub: rewarded video failed to play: " + errorMessage);
		onRewardedVideoFailedToPlayEvent?.Invoke(errorMessage);
	}
}

public class MoPubMediationSetting
{
}
