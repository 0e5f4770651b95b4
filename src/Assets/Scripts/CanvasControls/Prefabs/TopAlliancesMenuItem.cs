/*
 * One ranked alliance row; its browse button plays a click sound and passes the row's alliance to
 * LadderMenuPanel.
 */
using UnityEngine;
using UnityEngine.UI;
using PixelStarships;

namespace PixelStarships
{
    public class TopAlliancesMenuItem : MonoBehaviour
{
    public Alliance alliance;
    public Text indexText;
    public GameObject allianceIcon;
    public Text allianceNameText;

    public Text trophyAmountText;
    public Text membersAmountText;
 
    public GameObject browseButton;
	public Text browseText;

	void Awake(){
		// The label's authored text serves as the lookup key and is replaced by its translation.
		browseText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (browseText.text);
	}

	public void BrowseAlliance()
	{
		SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
		LadderMenuPanel.BrowseAllianceClicked (alliance);
    }
}
}
