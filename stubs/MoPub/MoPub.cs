// Stand-in for MoPub (the ad service): it takes the game's calls and never loads or shows an ad, so none of
// MoPubManager's events is ever raised.
using System;
using System.Collections.Generic;

public static class MoPub
{
	public static void loadRewardedVideoPluginsForAdUnits(string[] rewardedVideoAdUnitIds) { }
	public static void initializeRewardedVideo() { }

	public static void requestRewardedVideo(string adUnitId, List<MoPubMediationSetting> mediationSettings, string keywords, double latitude, double longitude, string customerId) { }

	public static void showRewardedVideo(string adUnitId) { }
}

#pragma warning disable CS0067 // no ad is ever loaded, so the events are never raised
public static class MoPubManager
{
	public static event Action<string> onRewardedVideoLoadedEvent;
	public static event Action<string> onRewardedVideoFailedToPlayEvent;
	public static event Action<string> onRewardedVideoClosedEvent;
}
#pragma warning restore CS0067

public class MoPubMediationSetting
{
}
