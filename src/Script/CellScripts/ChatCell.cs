/*
 * Base chat list cell that fills its widgets from a Message model. It sets the user name, the
 * text, the elapsed time, the league badge, the avatar and, when shouldShowAllianceDetails is set,
 * the alliance name and icon. Subclasses override UpdateUI to add activity handling around this
 * fill.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships {
    public class ChatCell : MonoBehaviour {
        [HideInInspector]
        public Message messageModel;
        [HideInInspector]
        public bool shouldShowAllianceDetails = false;
        [Header("<|| General Cell UI ||>")]
        public GameObject badgeIcon;
        public GameObject badgeUserIcon;
        public Text usernameText;

        public GameObject allianceIcon;
        public Text allianceNameText;

        public Text messageText;
        public Text timeText;


        public void ShowAllianceUI(bool shouldShow) {
            // Visibility is only toggled when both alliance widgets are assigned. Cells without
            // them skip it.
            if (allianceIcon && allianceNameText) {
                allianceIcon.SetActive(shouldShow);
                allianceNameText.gameObject.SetActive(shouldShow);
            }
        }

        public virtual void UpdateUI() {
            // With no model the cell keeps whatever it last showed.
            if (messageModel == null) {
                return;
            }
            usernameText.text = messageModel.UserName;
            messageText.text = messageModel.MessageString;
            // Elapsed seconds are CurrentTime minus MessageDate, truncated to int. For example,
            // 90.7 seconds becomes 90 before being formatted.
            timeText.text = Singleton<SharedManager>.Instance.ConvertTimeToChatDateString((int)(SharedManager.Instance.CurrentTime() - messageModel.MessageDate).TotalSeconds);

            League userLeague = SingletonManager<LeagueManager>.Instance.GetLeagueForTrophyCount(messageModel.Trophy);

            if (badgeIcon) {
                SharedManager.Instance.SetImageWithUnitySprite(badgeIcon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteById(userLeague.BackgroundSpriteId));
            }

            SharedManager.Instance.SetImageWithUnitySprite(badgeUserIcon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteById(messageModel.UserSpriteId));

            this.ShowAllianceUI(shouldShowAllianceDetails);
            // An AllianceId of 0 fills nothing. If details are shown, the alliance widgets stay
            // visible with their previous text and image.
            if (messageModel.AllianceId != default(int) && shouldShowAllianceDetails) {
                allianceNameText.text = messageModel.AllianceName;
                SharedManager.Instance.SetImageWithUnitySprite(allianceIcon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteById(messageModel.AllianceSpriteId));
            }
        }
    }
}
