/*
 * Renders an alliance chat message and, depending on its activity type, shows extra buttons and
 * colours the message text. UpdateUI runs the activity check before the base fill. The text colour
 * set there survives because the base class only replaces the text. Accept and Reject send a
 * membership name string for the message's user to AllianceManager. AllianceJoinApproved and
 * AllianceJoinRejected rewrite the text and hide both buttons.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships {
    public class AllianceChatCell : ChatCell {
        [Header("<|| Alliance Cell UI ||>")]
        public GameObject acceptButton;
        public GameObject rejectButton;
        public GameObject replayButton;

        public override void UpdateUI() {
            CheckMessageActivity();
            base.UpdateUI();
        }
        void CheckMessageActivity() {
            // The cast membership is compared with >=, so Captain and every rank with a higher
            // enum value see the accept and reject buttons. Nothing here hides them again.
            if (this.messageModel.ActivityType == ActivityType.Application && (AllianceMembership)SingletonManager<UserManager>.Instance.user.AllianceMembership >= AllianceMembership.Captain) {
                acceptButton.SetActive(true);
                rejectButton.SetActive(true);
            }

            if (this.messageModel.ActivityType == ActivityType.Replay) {
                replayButton.SetActive(true);
                messageText.color = Color.yellow;
            } else if (this.messageModel.ActivityType == ActivityType.MembershipChanged) {
                messageText.color = Color.red;
            } else if (this.messageModel.ActivityType == ActivityType.Application && (AllianceMembership)SingletonManager<UserManager>.Instance.user.AllianceMembership >= AllianceMembership.Captain) {
                messageText.color = Color.green;
            } else if (this.messageModel.ActivityType == ActivityType.AllianceSettingsUpdated) {
                messageText.color = Color.yellow;
            } else if (this.messageModel.ActivityType != ActivityType.None) {
                messageText.color = Color.green;
            }

        }

        public void AcceptButtonPressed() {
            SingletonManager<AllianceManager>.Instance.SetMembership(messageModel.UserId, AllianceMembership.Member.ToString());
        }

        public void RejectButtonPressed() {
            SingletonManager<AllianceManager>.Instance.SetMembership(messageModel.UserId, AllianceMembership.None.ToString());
        }

        public void ReplayButtonPressed() {
            int replayId;
            // ActivityArgument must hold the replay id as an integer string. If parsing fails,
            // pressing the button does nothing.
            bool success = int.TryParse(this.messageModel.ActivityArgument, out replayId);
            if (success) {
                BattleManager.replayId = replayId;
                // Revenge state is cleared so that only the replay id is set when the battle scene
                // loads.
                BattleManager.revengeBattle = null;
                TempSingleton<PixelStarships.MainSceneUIManager>.Instance.GoToScene("BattleScene");
            }
        }

        public void AllianceJoinApproved() {
            // Only application messages get the approval text, whereas rejection always overwrites
            // the text.
            if (this.messageModel.ActivityType == ActivityType.Application) {
                messageText.text = this.messageModel.UserName + " has been approved";
            }
            acceptButton.SetActive(false);
            rejectButton.SetActive(false);
        }

        public void AllianceJoinRejected() {
            this.messageText.text = this.messageModel.UserName + " has been rejected";
            acceptButton.SetActive(false);
            rejectButton.SetActive(false);
        }


    }
}
