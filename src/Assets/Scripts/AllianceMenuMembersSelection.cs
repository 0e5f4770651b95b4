using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// A member line of the alliance menu.
    /// </summary>
    public class AllianceMenuMembersSelection : MonoBehaviour
    {
        public User user;
        public Text indexText;
        public GameObject playerLogoIcon;
        public Text playerNameText;
        public Text playerRoleText;
        public Text crewDonatedText;
        public Text crewReceivedText;
        public Text trophyText;
        public GameObject settingsButton;

        /// <summary>The line's button (interactable where the player may manage this member): opens the member's options.</summary>
        public void SelectMember()
        {
            AllianceMenuPanel.selectedMember = user;
            AllianceMenuPanel.GetGameObject().GetComponent<AllianceMenuPanel>().OpenMembersOptionsPanel();
        }
    }
}
