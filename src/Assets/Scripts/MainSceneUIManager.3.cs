using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using System.Xml.Serialization;
using DG.Tweening;
using DarkTonic.MasterAudio;
using EZObjectPools;
using BestHTTP.SocketIO;
#if FACEBOOK
using Facebook.Unity;
#endif


namespace PixelStarships
{
	public partial class MainSceneUIManager : TempSingleton<MainSceneUIManager> 
	{
		public void MissionButtonClicked()
		{
			if (UserManager.stationLogin == true)
			{
				UserManager.stationLogin = false;
				TempSingleton<MainSceneUIManager>.Instance.GoToScene ("LoadingScene");
			}
			else
			{
				TempSingleton<MainSceneUIManager>.Instance.OpenMenuPanel ("MissionsMenuPanel");
			}
		}
	}
}
