/*
 * One ranked player row whose inspect button stores the player's user id in
 * InspectSceneController, then switches to the inspect scene.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    public class TopCaptainsMenuItem : MonoBehaviour
{
    public User user;

	public GameObject inspectButton;
    public Text indexText;
    public GameObject playerIcon;
    public Text playerNameText;
	public GameObject alliancePanel;
    public GameObject allianceIcon;
    public Text allianceNameText;
	public Text trophyText;

	public void InspectShip(){
		InspectSceneController.inspectedUserId = user.Id;
		TempSingleton<MainSceneUIManager>.Instance.GoToScene ("InspectScene");
	}
}
}
