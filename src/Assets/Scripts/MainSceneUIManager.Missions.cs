using UnityEngine;
using UnityEngine.UI;
using System.Xml.Serialization;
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
