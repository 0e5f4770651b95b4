/*
 * Runs a small pop-up of actions (friend, block, report, view ship) beside a clicked chat message.
 * A cell click calls CellClickedWithMessageID, which toggles the panel by its CanvasGroup alpha.
 * When showing, it saves the message, refreshes the button labels, places the panel next to the
 * cell and fades it in. The button handlers act on the user of the saved message, mostly after a
 * yes/no dialog, and the block and unblock callbacks refresh the labels afterward.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug; // fixes issue with Unity 5 new log styles

namespace PixelStarships
{
	public class PublicChatCellControlPanel : MonoBehaviour
	{
		[Header("<|| Control Panel Buttons ||>")]
		public GameObject friendButton;
		public GameObject blockButton;
		public GameObject reportButton;
		public GameObject shipButton;

		[Header("<|| Control Panel Button Text ||>")]
		public Text friendButtonText;
		public Text blockButtonText;
		public Text reportButtonText;
		public Text shipButtonText;

		/// <summary>
		/// Set on every show; all button handlers read the user id and name from it, so they need a
		/// shown panel first.
		/// </summary>
		private Message currentSelectedMessage;

		/// <summary>
		/// Starts hidden and fully transparent, because CellClickedWithMessageID treats alpha 0 as
		/// the hidden state.
		/// </summary>
		void Start ()
		{
			var canvasGroup = GetComponent<CanvasGroup>();
			canvasGroup.alpha = 0;
			gameObject.SetActive(false);
		}
		
		public void CellClickedWithMessageID(Message theMessage, Vector3 CellWorldSpacePos, Rect CellSize)
		{
			var canvasGroup = GetComponent<CanvasGroup>();
			// An alpha strictly between 0 and 1 means a fade is still running, so the click is
			// ignored. At alpha 1 the click hides the panel. Otherwise it is shown.
			if (canvasGroup.alpha < 1 && canvasGroup.alpha > 0)
			{
				return;
			}
			else if (canvasGroup.alpha == 1)
			{
				HideControlPanel();
			}
			else
			{
				gameObject.SetActive(true);
				
				currentSelectedMessage = theMessage;
				UpdatePanelUI();

				// xIfClicked puts the panel's left edge 20 units left of where a panel-width block
				// would end flush with the cell's right side. With cell x 300, width 400 and panel
				// width 200, that gives 300 + 200 - 200 - 20 = 280. If the limit xPos1 is lower,
				// say 50, the panel moves to 50.
				var viewPointWidth = Singleton<SharedManager>.Instance.GetUIPositionX (100);
				var xPos1 = viewPointWidth - CellSize.width / 2;
				var xIfClicked = CellWorldSpacePos.x + CellSize.width/2 - GetComponent<RectTransform>().rect.width - 20;

				//if panel is off the screen horizontally, push it back as far as it can go without leaving the panel
				if(xIfClicked > xPos1)
				{
					xIfClicked = xPos1;
				}

				// Only x is computed; y follows the cell and z is kept.
				this.transform.position = new Vector3(xIfClicked, CellWorldSpacePos.y, this.transform.position.z);

				Singleton<SharedManager>.Instance.FadePanel (gameObject, 1, 0.1f);
			}
		}

		/// <summary>
		/// Friend state both relabels and enables or disables the button, while block state only
		/// swaps the label between block and unblock.
		/// </summary>
		private void UpdatePanelUI()
		{
			if (SingletonManager<UserManager>.Instance.IsCurrentUserFriendsWithUser(currentSelectedMessage.UserId))
			{
				friendButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Already Friends");
				friendButton.GetComponent<Button>().interactable = false;

			}
			else
			{
				friendButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Add Friend");
				friendButton.GetComponent<Button>().interactable = true;
			}

			if (SingletonManager<UserManager>.Instance.blockedUsers.IsUserBlocked(currentSelectedMessage.UserId))
			{
				blockButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("UnBlock");
			}
			else
			{
				blockButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Block");
			}
		}
		
		/// <summary>
		/// Fades only when the object is active; a hidden panel is left as it is.
		/// </summary>
		public void HideControlPanel()
		{
			if (gameObject.activeSelf)
			{
				Singleton<SharedManager>.Instance.FadePanel (gameObject, 0, 0.1f);
			}
		}
		
		public void FriendButtonPressed()
		{
			// Clicking your own message does nothing here.
			if (SingletonManager<UserManager>.Instance.user.Id != currentSelectedMessage.UserId)
			{
				if (SingletonManager<UserManager>.Instance.IsCurrentUserFriendsWithUser(currentSelectedMessage.UserId))
				{
					TempSingleton<MainSceneUIManager>.Instance.ShowOptionsPanel2(
					SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Remove Friend"),
					string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Are you sure you want to remove {0} as a friend?"), currentSelectedMessage.UserName),
					delegate(bool okClicked)
					{
							if (okClicked)
							{
								SingletonManager<UserManager>.Instance.RemoveFriend(currentSelectedMessage.UserId);
							}
					},
					SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Yes"),
					SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No"),
					null,
					0f);
				}
				else
				{
					// The button is marked at once, before the friend request is sent.
					friendButtonText.text = "Added";
					friendButton.GetComponent<Button>().interactable = false;

					SingletonManager<UserManager>.Instance.AddFriend(currentSelectedMessage.UserId);
					TempSingleton<MainSceneUIManager>.Instance.ShowPopupPanel(
						SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Friend Request Sent"),
						string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("A friend request has been sent to {0}"), currentSelectedMessage.UserName));
				}
			}
		}
		
		public void BlockButtonPressed()
		{
			if (SingletonManager<UserManager>.Instance.blockedUsers.IsUserBlocked(currentSelectedMessage.UserId))
			{
				TempSingleton<MainSceneUIManager>.Instance.ShowOptionsPanel2(
				string.Format("{0} {1}?", SingletonManager<LocalizationManager>.Instance.GetLocalizedText("UnBlock"), currentSelectedMessage.UserName),
				string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Are you sure you want to unblock {0}?"), currentSelectedMessage.UserName),
				delegate(bool okClicked)
				{
						// The delegate reads currentSelectedMessage when it runs, not when the
						// dialog opens, so it acts on whichever message is selected at that
						// moment.
						if (okClicked)
						{
							SingletonManager<UserManager>.Instance.blockedUsers.RemoveBlockedUser(currentSelectedMessage.UserId);
							UpdatePanelUI();
						}
				},
				SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Yes"),
				SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No"),
				null,
				0f);
			}
			else
			{
				TempSingleton<MainSceneUIManager>.Instance.ShowOptionsPanel2(
				string.Format("{0} {1}?", SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Block"), currentSelectedMessage.UserName),
				string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Are you sure you want to block {0}?"), currentSelectedMessage.UserName),
				delegate(bool okClicked)
				{
						if (okClicked)
						{
							SingletonManager<UserManager>.Instance.blockedUsers.AddBlockedUser(currentSelectedMessage.UserId);
							UpdatePanelUI();
						}
				},
				SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Yes"),
				SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No"),
				null,
				0f);
			}
		}
		
		/// <summary>
		/// Reporting has no follow-up UI refresh; it only calls ReportUser after the player
		/// confirms.
		/// </summary>
		public void ReportButtonPressed()
		{
			TempSingleton<MainSceneUIManager>.Instance.ShowOptionsPanel2(
			string.Format("{0} {1}?", SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Report"), currentSelectedMessage.UserName),
			string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Are you sure you want to report {0}?"), currentSelectedMessage.UserName),
			delegate(bool okClicked)
			{
					if (okClicked)
					{
						SingletonManager<UserManager>.Instance.ReportUser(currentSelectedMessage.UserId);
					}
			},
			SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Yes"),
			SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No"),
			null,
			0f);
		}
		
		public void ViewShipButtonPressed()
		{
			// The static id is set before the scene change so the inspect scene can read which
			// user to show.
			InspectSceneController.inspectedUserId = currentSelectedMessage.UserId;
			TempSingleton<MainSceneUIManager>.Instance.GoToScene("InspectScene");
		}
	}
}
