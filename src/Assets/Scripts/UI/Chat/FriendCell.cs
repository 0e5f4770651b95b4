/*
 * Lays out one friend-list cell in one of four looks chosen by cellType: a Facebook invite or
 * login cell, an add-friends cell, a group-chat cell, or an ordinary friend row. UpdateUI switches
 * the texts and icon on or off, fills them in and picks the background sprite key through
 * StableSpriteRenderScript. The caller must set cellType before calling UpdateUI, and must also
 * set friendModel for a friend row.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug; // fixes issue with Unity 5 new log styles

namespace PixelStarships
{
	public class FriendCell : MonoBehaviour
	{
		[Header("<|| General Cell UI ||>")]
		public Text cellUsernameText;
		public Text cellTrophyCountText;
		public GameObject cellTrophyIcon;
		public Text cellCenterText;

		[HideInInspector]
		public Friend friendModel;

		[HideInInspector]
		public FriendCellType cellType;
		
		void Start ()
		{

		}

		void OnDestroy()
		{

		}

		public void UpdateUI()
		{
			if (cellType == FriendCellType.FacebookInvite)
			{
				cellUsernameText.gameObject.SetActive (false);
				cellTrophyCountText.gameObject.SetActive (false);
				// The trophy icon object stays visible here so it can show the Facebook login icon
				// that is set below.
				cellTrophyIcon.gameObject.SetActive (true);
				cellCenterText.gameObject.SetActive (true);
				// The login state is read only when UpdateUI runs, so the label changes only if
				// UpdateUI is called again.
				if(SingletonManager<FacebookManager>.Instance.isLoggedIn){
					cellCenterText.text = "Invite Friends";
				}else{
					cellCenterText.text = "Facebook Login";
				}
				GetComponent<StableSpriteRenderScript>().SetSpriteKey("OptionFcebookBox");
				cellTrophyIcon.GetComponent<StableSpriteRenderScript>().SetSpriteKey("LoginFacebookIcon");
			}
			else if (cellType == FriendCellType.AddFriend)
			{
				cellUsernameText.gameObject.SetActive (false);
				cellTrophyCountText.gameObject.SetActive (false);
				cellTrophyIcon.gameObject.SetActive (false);
				cellCenterText.gameObject.SetActive (true);
				cellCenterText.text = "+ Add Friends";
				GetComponent<StableSpriteRenderScript>().SetSpriteKey ("AddFriendButton");
			}
			else if(cellType == FriendCellType.GroupChat)
			{
				cellUsernameText.gameObject.SetActive (false);
				cellTrophyCountText.gameObject.SetActive (false);
				cellTrophyIcon.gameObject.SetActive (false);
				cellCenterText.gameObject.SetActive (true);
				cellCenterText.text = "Group";
				// Uses the same background as an accepted friend row in the last branch.
				GetComponent<StableSpriteRenderScript>().SetSpriteKey ("pveMissionDialog", false, Image.Type.Sliced, false);
			}
			else
			{
				cellUsernameText.gameObject.SetActive (true);
				cellTrophyCountText.gameObject.SetActive (true);
				cellTrophyIcon.gameObject.SetActive (true);
				cellCenterText.gameObject.SetActive (false);

				// friendModel must be set for this branch, or these reads fail.
				cellUsernameText.text = friendModel.Name;
				cellTrophyCountText.text = friendModel.FriendTrophy.ToString ();


				// Rows waiting for approval take the add-friend button sprite, which sets them
				// apart from accepted friends.
				if (friendModel.FriendType == FriendType.FriendTypeApproval)
				{
					GetComponent<StableSpriteRenderScript>().SetSpriteKey ("AddFriendButton");
				}
				else
				{
					GetComponent<StableSpriteRenderScript>().SetSpriteKey ("pveMissionDialog", false, Image.Type.Sliced, false);
				}
			}
		}
	} 
}
