/*
 * Holds Inspector references for a selection menu with three panels, one each for rooms,
 * characters and modules, and the action buttons each panel offers. Most actions are a group of
 * three fields: the button object, its icon object and a Text label. The class has no methods, so
 * showing panels, toggling buttons and filling labels is left to whatever code reads these fields.
 */
using UnityEngine;
using UnityEngine.UI;
using SmartLocalization;

namespace PixelStarships
{
    public class SelectionMenu : MonoBehaviour
{
	/// <summary>
	/// Panel objects for the three kinds of selection; each button group below is prefixed with the
	/// name of the panel kind it belongs to.
	/// </summary>
	public GameObject roomMenuPanel;
	public GameObject characterMenuPanel;
	public GameObject moduleMenuPanel;


    public GameObject roomRemoveButton;
    public GameObject roomRemoveIcon;
	public Text roomRemoveText;

	public GameObject roomUpgradeButton;
	public GameObject roomUpgradeIcon;
	public Text roomUpgradeText;

	public GameObject roomCancelButton;
	public GameObject roomCancelIcon;
	public Text roomCancelText;

	public GameObject roomRushButton;
	public GameObject roomRushIcon;
	public Text roomRushText;

	public GameObject roomAIButton;
	public GameObject roomAIIcon;
	public Text roomAIText;

    public GameObject roomBuildButton;
    public GameObject roomBuildIcon;
	public Text roomBuildText;

    public GameObject roomResearchButton;
    public GameObject roomResearchIcon;
	public Text roomResearchText;

    public GameObject roomAllianceButton;
    public GameObject roomAllianceIcon;
    public Text roomAllianceText;

    /// <summary>
    /// Unlike the other groups, refill has a second icon and a cost label in place of a plain text
    /// label.
    /// </summary>
    public GameObject roomRefillButton;
    public GameObject roomRefillIcon;
    public GameObject roomRefillCostIcon;
    public Text roomRefillCostText;

    public GameObject roomRequestButton;
    public GameObject roomRequestIcon;
    public Text roomRequestText;

    public GameObject roomPrestigeButton;
    public GameObject roomPrestigeIcon;
    public Text roomPrestigeText;

    public GameObject characterRemoveButton;
    public GameObject characterRemoveIcon;
	public Text characterRemoveText;


    public GameObject characterProfileButton;
    public GameObject characterProfileIcon;
	public Text characterProfileText;

    public GameObject characterAIButton;
    public GameObject characterAIIcon;
	public Text characterAIText;

    public GameObject characterTrainButton;
    public GameObject characterTrainIcon;
	public Text characterTrainText;

    public GameObject characterRushButton;
    public GameObject characterRushIcon;
	public Text characterRushText;


    public GameObject moduleRemoveButton;
    public GameObject moduleRemoveIcon;
	public Text moduleRemoveText;

	public GameObject moduleProfileButton;
	public GameObject moduleProfileIcon;
	public Text moduleProfileText;


}
}
