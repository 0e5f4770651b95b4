/*
 * Search result row that shows a user's name and an Add button, which reads Added and stops
 * responding once that user is a friend.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships {
    public class FriendSearchCell : MonoBehaviour {
        [HideInInspector]
        public User userModel;
        public Text usernameText;

        public GameObject addButton;
        public Text addButtonText;

        public void UpdateUI(bool friendAdded = false) {
            usernameText.text = userModel.Name;
            Button thisButton = addButton.GetComponent<Button>();

            // A row for the current user disables the Button component itself.
            if (userModel.Id == SingletonManager<UserManager>.Instance.user.Id) {
                thisButton.enabled = false;
            }

            // AddButtonPressed passes friendAdded so the row shows Added right after the request.
            if (SingletonManager<UserManager>.Instance.IsCurrentUserFriendsWithUser(userModel.Id) || friendAdded) {
                addButtonText.text = "Added";
                thisButton.interactable = false;
            } else {
                addButtonText.text = "Add";
            }
        }

        public void AddButtonPressed() {
            SingletonManager<UserManager>.Instance.AddFriend(userModel.Id);
            this.UpdateUI(true);
        }
    }
}
