/*
 * Public chat cell; its activity check is empty, so it renders as the base cell.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships {
    public class PublicChatCell : ChatCell {

        public override void UpdateUI() {
            CheckMessageActivity();
            base.UpdateUI();
        }

        private void CheckMessageActivity() {
        }

    }
}
