using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// An alliance found by the alliance menu's search.
    /// </summary>
    public class AllianceMenuSearchResultsSelection : MonoBehaviour
    {
        public Alliance alliance;
        public GameObject allianceIcon;
        public Text allianceNameText;
        public Text membersText;
        public Text trophyText;

        /// <summary>The result's join button: applies to the alliance, the menu waiting for the answer.</summary>
        public void JoinAlliance()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            GameObject menu = AllianceMenuPanel.GetGameObject();
            // Menu input is locked and the loading panel is shown before the request goes out, so
            // nothing else can be clicked while it runs. Only the AllianceJoined callback is left
            // to undo both.
            menu.GetComponent<CanvasGroup>().interactable = false;
            TempSingleton<MainSceneUIManager>.Instance.loadingPanel.SetActive(true);
            SingletonManager<AllianceManager>.Instance.JoinAlliance(menu.GetComponent<AllianceMenuPanel>().AllianceJoined, alliance);
        }
    }
}
