/*
 * Drives the alliance menu. When the static alliance is null it shows a join panel filled by an
 * alliance search; otherwise it shows that alliance's info and a member list downloaded through
 * AllianceManager. Each request goes out with a callback method of this class, and the callback
 * builds rows from prefabs and hides the loading panel. Approve, promote, demote and founder
 * handover change the local User first and then send the change, while kick waits for the server's
 * answer; all of them then redraw the existing rows with UpdateAllianceMembers. The edit sub-panel
 * keeps its private/public choice and field texts apart until ConfirmEdit writes them into the
 * alliance. The first instance to wake owns the static singletonObject, and any other instance
 * destroys itself when shown.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine.UI;
using UnityEngine;
using System;

namespace PixelStarships
{
	public class AllianceMenuPanel : MenuPanel
	{
		/// <summary>
		/// Set by the first instance's Awake. ShowMenu compares against it so that later copies
		/// destroy themselves instead of opening, and GetGameObject hands it out.
		/// </summary>
		private static GameObject singletonObject;
		/// <summary>
		/// Static, so it is shared by all instances. ShowMenu picks the join panel when it is null
		/// and the info panel otherwise, and UpdateAllianceInfo and the member actions read it
		/// without a null check.
		/// </summary>
		public static Alliance alliance;
		/// <summary>
		/// Member the options panel acts on. It must be set before OpenMembersOptionsPanel, since
		/// UpdateMembersOptionsPanel and every member action dereference it.
		/// </summary>
		public static User selectedMember;
		/// <summary>
		/// First council room on the player's ship, found in ShowMenu. It stays null if there is
		/// none, and it is used to refresh that room's notifications after a join or leave.
		/// </summary>
		private RoomEntity allianceRoomEntity;
		/// <summary>
		/// Edit-panel copy of the approval setting. OpenEditAlliance seeds it from RequiresApproval
		/// and ChangeAllianceType toggles it; it reaches the alliance only in ConfirmEdit.
		/// </summary>
		private bool editAllianceIsPrivate;
		private AllianceManager allianceManager;
		/// <summary>
		/// Members from the last download; KickSuccessful removes the kicked user from it.
		/// </summary>
		private List<User> allianceMembers = new List<User> ();

		public GameObject allianceMenuJoinPanel;
		public GameObject allianceMenuLoadingPanel;
		public GameObject allianceMenuMainPanel;
		public GameObject allianceMenuInfoPanel;
		public GameObject allianceMenuInfoLogoIcon;
		public GameObject allianceMenuEditPanel;
		public GameObject allianceMenuMembersOptionsPanel;

		public Text allianceMenuSearchTitleText;
		public GameObject allianceMenuSearchTextField;
		public GameObject allianceMenuSearchResultsList;

		public GameObject allianceMenuInfoStationButton;
		public GameObject allianceMenuInfoLeaveButton;
		public GameObject allianceMenuInfoEditButton;
		public Text allianceMenuInfoNameText;
		public Text allianceMenuInfoRankingText;
		public Text allianceMenuInfoTrophyText;
		public Text allianceMenuInfoMinTrophyText;
		public Text allianceMenuInfoTotalMembersText;
		public Text allianceMenuInfoDescriptionText;
		public GameObject allianceMenuMembersList;

		public Text allianceMenuEditPanelNameTitleText;
		public Text allianceMenuEditPanelNameText;
		public Text allianceMenuEditPanelBadgeTitleText;
		public GameObject allianceMenuEditPanelBadgeIcon;
		public GameObject allianceMenuEditPanelBadgeButton;
		public Text allianceMenuEditPanelBadgeButtonText;
		public Text allianceMenuEditPanelMinTrophyTitleText;
		public GameObject allianceMenuEditPanelMinTrophyTextField;
		public Text allianceMenuEditPanelAllianceTypeTitleText;
		public GameObject allianceMenuEditPanelAllianceTypeButton;
		public Text allianceMenuEditPanelAllianceTypeButtonText;
		public Text allianceMenuEditPanelLocationTitleText;
		public Text allianceMenuEditPanelLocationText;
		public GameObject allianceMenuEditPanelLocationButton;
		public Text allianceMenuEditPanelLocationButtonText;
		public Text allianceMenuEditPanelDescriptionTitleText;
		public Text allianceMenuEditPanelDescriptionPlaceholderText;
		public GameObject allianceMenuEditPanelDescriptionTextField;
		public GameObject allianceMenuEditPanelCancelButton;
		public Text allianceMenuEditPanelCancelButtonText;
		public GameObject allianceMenuEditPanelUpdateButton;
		public Text allianceMenuEditPanelUpdateButtonText;

		public GameObject allianceMenuMembersApproveButton;
		public GameObject allianceMenuMembersPromoteButton;
		public GameObject allianceMenuMembersDemoteButton;
		public GameObject allianceMenuMembersKickButton;
		public GameObject allianceMenuMembersFounderButton;

		public GameObject allianceMemberPrefab;
		public GameObject allianceSearchResultPrefab;
		private GameObject allianceStationMenu;

		/// <summary>
		/// allianceManager is fetched before the singleton check, so even a duplicate instance can
		/// subscribe in Start and unsubscribe in OnDestroy. Only the first instance sets sprites
		/// and localizes labels.
		/// </summary>
		protected override void Awake ()
		{
			allianceManager = SingletonManager<AllianceManager>.Instance;
			if (singletonObject == null) {
				singletonObject = gameObject;
				base.Awake ();
				titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Alliance");
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuLoadingPanel, "roomSelectionBG");
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuInfoPanel, "pveMissionDialog", false, Image.Type.Sliced);
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuSearchTextField, "OptionLoginBox", false, Image.Type.Sliced);
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuEditPanelDescriptionTextField, "OptionLoginBox", false, Image.Type.Sliced);
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuEditPanelMinTrophyTextField, "OptionLoginBox", false, Image.Type.Sliced);
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuEditPanelBadgeButton, "buttonGreen", false, Image.Type.Sliced);
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuEditPanelLocationButton, "buttonGreen", false, Image.Type.Sliced);
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuEditPanelCancelButton, "buttonGreen", false, Image.Type.Sliced);
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuEditPanelUpdateButton, "buttonGreen", false, Image.Type.Sliced);
				Singleton<SharedManager>.Instance.SetSpriteKey (allianceMenuEditPanelAllianceTypeButton, "MainMissonBox", false, Image.Type.Sliced);
				allianceMenuSearchTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Search") + ":";
				allianceMenuEditPanelNameTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Name") + ":";
				allianceMenuEditPanelBadgeTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Badge") + ":";
				// Here the label's current text is the lookup key, so the text set on the
				// component is translated in place; the same holds for the other lines that pass a
				// label's own text.
				allianceMenuEditPanelBadgeButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (allianceMenuEditPanelBadgeButtonText.text);
				allianceMenuEditPanelMinTrophyTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Min Trophy") + ":";
				allianceMenuEditPanelLocationTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Location") + ":";
				allianceMenuEditPanelLocationButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (allianceMenuEditPanelLocationButtonText.text);
				allianceMenuEditPanelDescriptionPlaceholderText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (allianceMenuEditPanelDescriptionPlaceholderText.text);
				allianceMenuEditPanelDescriptionTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Description") + ":";
				allianceMenuEditPanelCancelButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (allianceMenuEditPanelCancelButtonText.text);
				allianceMenuEditPanelUpdateButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (allianceMenuEditPanelUpdateButtonText.text);
				allianceMenuEditPanelLocationText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (allianceMenuEditPanelLocationText.text);
			}
		}

		void Start ()
		{
			// Subscribed here and removed in OnDestroy. Removing with a new delegate instance
			// works because delegates compare equal by target and method.
			if (allianceManager != null) {
				allianceManager.leaveAllianceDelegate += new AllianceManager.LeaveAllianceDelegate (UserLeftAlliance);
			}
		}

		void OnDestroy ()
		{
			if (allianceManager != null) {
				allianceManager.leaveAllianceDelegate -= new AllianceManager.LeaveAllianceDelegate (UserLeftAlliance);
			}
		}

		/// <summary>
		/// Only the instance stored in singletonObject opens; any other destroys itself. The
		/// loading panel is shown here and stays up until a download callback hides it.
		/// </summary>
		public override void ShowMenu ()
		{
			if (singletonObject == gameObject) {
				base.ShowMenu ();
				allianceMenuLoadingPanel.SetActive (true);
				allianceMenuEditPanel.SetActive (false);
				// ToArray iterates a copy. The first room whose design type is Council is kept,
				// and if none matches, the field keeps its previous value.
				foreach (RoomEntity re in gameManager.playerShipEntity.roomEntities.ToArray()) {
					if (re.room != null && re.room.RoomDesign.RoomType == RoomType.Council) {
						allianceRoomEntity = re;
						break;
					}
				}
				if (alliance == null) {
					allianceMenuJoinPanel.SetActive (true);
					allianceMenuMainPanel.SetActive (false);
					allianceMenuInfoPanel.SetActive (false);
					// With no alliance, this searches with an empty string and the arguments 0 and
					// 25; the results go to UpdateSearchResults.
					AllianceManager.DownloadAlliancesDelegate downloadAlliancesSuccessful = UpdateSearchResults;
					allianceManager.SearchAlliances (downloadAlliancesSuccessful, string.Empty, 0, 25);
				} else {
					allianceMenuJoinPanel.SetActive (false);
					allianceMenuMainPanel.SetActive (true);
					allianceMenuInfoPanel.SetActive (true);
					// The info panel is active but fully transparent until UpdateAllianceMenu sets
					// alpha to 1 after the member rows are built.
					allianceMenuInfoPanel.GetComponent<CanvasGroup> ().alpha = 0f;
					UpdateAllianceInfo ();
					AllianceManager.DownloadAllianceMembersDelegate downloadMembersSuccessful = UpdateAllianceMenu;
					// Members of the shown alliance are requested with the arguments 0 and 100,
					// and UpdateAllianceMenu receives them.
					allianceManager.DownloadAllianceMembers (downloadMembersSuccessful, alliance.AllianceId, 0, 100);
				}
			} else {
				Destroy (gameObject);
			}
		}

		/// <summary>
		/// Search button handler. It clears old rows at once so stale results vanish while the
		/// request runs, then searches for the text in the search field.
		/// </summary>
		public void SearchAlliances ()
		{
			Singleton<SharedManager>.Instance.DestroyAllChildObjects (allianceMenuSearchResultsList.transform);
			allianceMenuLoadingPanel.SetActive (true);
			AllianceManager.DownloadAlliancesDelegate downloadAlliancesSuccessful = UpdateSearchResults;
			allianceManager.SearchAlliances (downloadAlliancesSuccessful, allianceMenuSearchTextField.GetComponent<InputField> ().text, 0, 25);
		}

		/// <summary>
		/// Callback for both searches. It clears the rows again so that only this response's rows
		/// remain, then builds one row per alliance. Member counts are shown against a fixed 100,
		/// e.g. 37 members gives "37/100". An empty list leaves no rows and still hides the loading
		/// panel.
		/// </summary>
		public void UpdateSearchResults (List<Alliance> returnedAlliances)
		{
			Singleton<SharedManager>.Instance.DestroyAllChildObjects (allianceMenuSearchResultsList.transform);
			foreach (Alliance a in returnedAlliances.ToArray()) {
				GameObject allianceResult = Instantiate (allianceSearchResultPrefab, allianceMenuSearchResultsList.transform);
				allianceResult.transform.localScale = Vector3.one;
				allianceResult.transform.localPosition = Vector3.zero;
				AllianceMenuSearchResultsSelection allianceSearchResultsSelection = allianceResult.GetComponent<AllianceMenuSearchResultsSelection> ();
				allianceSearchResultsSelection.allianceNameText.text = a.AllianceName;
				Singleton<SharedManager>.Instance.SetImageWithUnitySprite (allianceSearchResultsSelection.allianceIcon.GetComponent<Image> (), SingletonManager<SpriteManager>.Instance.GetSpriteById (a.AllianceSpriteId));
				allianceSearchResultsSelection.membersText.text = a.NumberOfMembers + "/100";
				allianceSearchResultsSelection.trophyText.text = a.Trophy.ToString ();
				allianceSearchResultsSelection.alliance = a;
			}
			allianceMenuLoadingPanel.SetActive (false);
		}

		/// <summary>
		/// Callback for the member download. The this != null test uses Unity's overloaded
		/// equality, so if the panel was destroyed before the reply, the method does nothing. Rows
		/// are built while the info panel is inactive; it is then shown at full alpha and the
		/// loading panel is hidden. The first row is numbered 1.
		/// </summary>
		public void UpdateAllianceMenu (List<User> returnedMembers)
		{
			if (this != null && allianceMenuInfoPanel != null) {
				allianceMenuInfoPanel.SetActive (false);
				UpdateAllianceInfo ();
				// Kept so that KickSuccessful can remove users from it.
				allianceMembers = returnedMembers;
				int i = 1;
				foreach (User u in allianceMembers.ToArray()) {
					GameObject allianceMember = Instantiate (allianceMemberPrefab, allianceMenuMembersList.transform);
					allianceMember.transform.localScale = Vector3.one;
					allianceMember.transform.localPosition = Vector3.zero;
					AllianceMenuMembersSelection allianceMembersSelection = allianceMember.GetComponent<AllianceMenuMembersSelection> ();
					allianceMembersSelection.indexText.text = i.ToString ();
					allianceMembersSelection.playerNameText.text = u.Name;
					// Role text is the localized enum name, whereas UpdateAllianceMembers writes
					// the raw name.
					allianceMembersSelection.playerRoleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (u.AllianceMembership.ToString ());
					Singleton<SharedManager>.Instance.SetImageWithUnitySprite (allianceMembersSelection.playerLogoIcon.GetComponent<Image> (), u.IconSprite);
					allianceMembersSelection.crewDonatedText.text = u.CrewDonated.ToString ();
					allianceMembersSelection.crewReceivedText.text = u.CrewReceived.ToString ();
					allianceMembersSelection.trophyText.text = u.Trophy.ToString ();
					allianceMembersSelection.user = u;
					// Settings are enabled only when the viewer's membership value exceeds 2, the
					// row is not the viewer, and the viewer ranks strictly above the row's member;
					// otherwise nothing is changed here.
					if ((int)SingletonManager<UserManager>.Instance.user.AllianceMembership > 2 && u.Id != SingletonManager<UserManager>.Instance.user.Id && (int)SingletonManager<UserManager>.Instance.user.AllianceMembership > (int)u.AllianceMembership) {
						allianceMembersSelection.settingsButton.GetComponent<CanvasGroup> ().alpha = 1;
						allianceMembersSelection.settingsButton.GetComponent<CanvasGroup> ().interactable = true;
						allianceMembersSelection.GetComponent<Button> ().interactable = true;
					}
					i++;
				}
				allianceMenuInfoPanel.SetActive (true);
				allianceMenuLoadingPanel.SetActive (false);
				allianceMenuInfoPanel.GetComponent<CanvasGroup> ().alpha = 1f;
			}
		}

		/// <summary>
		/// Asks for confirmation, warning of disbanding when allianceManager.playerAlliance has
		/// exactly one member. Yes leads to ConfirmLeaveAlliance.
		/// </summary>
		public void LeaveAlliance ()
		{
			Action onYesSelect = delegate {
				ConfirmLeaveAlliance ();
			};
			uiManager.ShowOptionsPanel (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Alliance"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText (allianceManager.playerAlliance.NumberOfMembers == 1 ? "You are the last member in this alliance. The alliance will disband after you leave." : "Are you sure you want to leave your Alliance?"), onYesSelect);
		}

		/// <summary>
		/// Handler for AllianceManager's leave event, subscribed in Start; it does nothing when
		/// ShowMenu found no council room.
		/// </summary>
		public void UserLeftAlliance ()
		{
			if (allianceRoomEntity != null) {
				allianceRoomEntity.CheckNotifications ();
			}
		}

		/// <summary>
		/// Shows a wait panel, which LeaveAllianceSuccessful closes on either outcome.
		/// </summary>
		public void ConfirmLeaveAlliance ()
		{
			uiManager.ShowWaitPanel (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Please wait..."));
			SimpleManager.DownloadDelegate downloadLeaveAllianceSuccessful = LeaveAllianceSuccessful;
			allianceManager.LeaveAlliance (downloadLeaveAllianceSuccessful);
		}

		/// <summary>
		/// On success the manager's current alliance is reset, the council room refreshes its
		/// notifications and the menu closes. On failure the server message is shown and the menu
		/// stays open.
		/// </summary>
		public void LeaveAllianceSuccessful (string url, string message, bool success, Action failAction = null)
		{
			uiManager.CloseWaitPanel ();
			if (success) {
				allianceManager.ResetCurrentAlliance ();
				allianceRoomEntity.CheckNotifications ();
				CloseMenu ();
			} else {
				uiManager.ShowPopupPanel (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Oops"), message);
			}
		}

		/// <summary>
		/// Result of a join request. Interaction on this panel is restored and the scene loading
		/// panel is hidden for both outcomes. A non-null alliance becomes the player's alliance,
		/// and the local user record takes its id, name, sprite and Applicant membership, so the
		/// user shows as applying rather than as a member. A null alliance shows the error text
		/// instead.
		/// </summary>
		public void AllianceJoined (Alliance joinedAlliance, string error = "")
		{
			GetComponent<CanvasGroup> ().interactable = true;
			MainSceneUIManager mainSceneUIManager = TempSingleton<MainSceneUIManager>.Instance;
			mainSceneUIManager.loadingPanel.SetActive (false);
			if (joinedAlliance != null) {
				allianceManager.playerAlliance = joinedAlliance;
				UserManager userManager = SingletonManager<UserManager>.Instance;
				userManager.user.AllianceId = joinedAlliance.AllianceId;
				userManager.user.AllianceName = joinedAlliance.AllianceName;
				userManager.user.AllianceSpriteId = joinedAlliance.AllianceSpriteId;
				userManager.user.AllianceMembership = AllianceMembership.Applicant;
				mainSceneUIManager.ShowPopupPanel (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Alliance"), string.Format (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("You sent the application to \"{0}\"!"), joinedAlliance.AllianceName), false);
				mainSceneUIManager.UpdateInfoPanel ();
				allianceRoomEntity.CheckNotifications ();
				CloseMenu ();
			} else {
				mainSceneUIManager.ShowPopupPanel (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Oops"), error);
			}
		}

		/// <summary>
		/// Returns the first instance's object, or null before any instance has woken.
		/// </summary>
		public static GameObject GetGameObject ()
		{
			return singletonObject;
		}

		/// <summary>
		/// Switches to the edit panel and copies the player's alliance into the static field. The
		/// fields are filled from the alliance, but the private/public choice lives in
		/// editAllianceIsPrivate until ConfirmEdit.
		/// </summary>
		public void OpenEditAlliance ()
		{
			titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Edit");
			allianceMenuMainPanel.SetActive (false);
			allianceMenuEditPanel.SetActive (true);
			alliance = allianceManager.playerAlliance;
			editAllianceIsPrivate = alliance.RequiresApproval;
			allianceMenuEditPanelNameText.text = alliance.AllianceName;
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite (allianceMenuEditPanelBadgeIcon.GetComponent<Image> (), SingletonManager<SpriteManager>.Instance.GetSpriteById (alliance.AllianceSpriteId));
			allianceMenuEditPanelMinTrophyTextField.GetComponent<InputField> ().text = alliance.MinTrophyRequired.ToString ();
			allianceMenuEditPanelAllianceTypeButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (editAllianceIsPrivate ? "Private" : "Public");
			allianceMenuEditPanelDescriptionTextField.GetComponent<InputField> ().text = alliance.AllianceDescription;
		}

		/// <summary>
		/// UpdateAllianceInfo runs before the main panel returns, so values written by ConfirmEdit
		/// show at once.
		/// </summary>
		public void CloseEditAlliance ()
		{
			titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Alliance");
			UpdateAllianceInfo ();
			allianceMenuMainPanel.SetActive (true);
			allianceMenuEditPanel.SetActive (false);
		}

		/// <summary>
		/// Fills the info panel from the static alliance, which must be set. The leave, edit and
		/// station buttons can show only when alliance is the same object as
		/// allianceManager.playerAlliance; for any other alliance all three are hidden.
		/// </summary>
		public void UpdateAllianceInfo ()
		{
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite (allianceMenuInfoLogoIcon.GetComponent<Image> (), SingletonManager<SpriteManager>.Instance.GetSpriteById (alliance.AllianceSpriteId));
			allianceMenuInfoNameText.text = alliance.AllianceName;
			allianceMenuInfoRankingText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Ranking") + ": " + alliance.Ranking;
			allianceMenuInfoTrophyText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Trophy") + ": " + alliance.Trophy;
			allianceMenuInfoMinTrophyText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Min Trophy") + ": " + alliance.MinTrophyRequired;
			allianceMenuInfoTotalMembersText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Members") + ": " + alliance.NumberOfMembers;
			allianceMenuInfoDescriptionText.text = alliance.AllianceDescription;
			if (allianceManager.playerAlliance == alliance) {
				// Leave is hidden for a station login, and edit needs Founder or CoFounder.
				allianceMenuInfoLeaveButton.SetActive (!UserManager.stationLogin);
				allianceMenuInfoEditButton.SetActive (SingletonManager<UserManager>.Instance.user.AllianceMembership == AllianceMembership.Founder || SingletonManager<UserManager>.Instance.user.AllianceMembership == AllianceMembership.CoFounder);
				// Station button visibility is decided only in the editor; elsewhere this branch
				// leaves its active state unchanged. It shows for Member or above when the
				// alliance has a station ship (AllianceShipUserId not 0), and always for the
				// Founder.
				if (Application.isEditor) {
					User user = SingletonManager<UserManager>.Instance.user;
					allianceMenuInfoStationButton.SetActive ((user.AllianceMembership >= AllianceMembership.Member && alliance.AllianceShipUserId != 0) || user.AllianceMembership == AllianceMembership.Founder);
				}
			} else {
				allianceMenuInfoLeaveButton.SetActive (false);
				allianceMenuInfoEditButton.SetActive (false);
				allianceMenuInfoStationButton.SetActive (false);
			}
		}

		/// <summary>
		/// With no station ship and a Founder viewer, the sprites of ship design 77 are queued for
		/// download, and ShowAllianceStationMenu runs when they are ready; if the design is not
		/// found, an empty stack is passed. In every other case the station ship's user id is
		/// handed to the inspect scene, which loads once the menu has closed.
		/// </summary>
		public void OpenEditStation ()
		{
			if (alliance.AllianceShipUserId == 0 && SingletonManager<UserManager>.Instance.user.AllianceMembership == AllianceMembership.Founder) {
				// Eight image file ids are pushed, one per sprite of the design.
				Stack spriteIdStack = new Stack ();
				Action showAllianceStationMenu = ShowAllianceStationMenu;
				ShipDesign shipDesign = SingletonManager<ShipManager>.Instance.GetShipDesignById (77);
				if (shipDesign != null) {
					spriteIdStack.Push (shipDesign.DoorFrameLeftSprite.ImageFileId);
					spriteIdStack.Push (shipDesign.DoorFrameRightSprite.ImageFileId);
					spriteIdStack.Push (shipDesign.ExteriorSprite.ImageFileId);
					spriteIdStack.Push (shipDesign.InteriorSprite.ImageFileId);
					spriteIdStack.Push (shipDesign.LiftSprite.ImageFileId);
					spriteIdStack.Push (shipDesign.LogoSprite.ImageFileId);
					spriteIdStack.Push (shipDesign.RoomFrameSprite.ImageFileId);
					spriteIdStack.Push (shipDesign.ThrustParticleSprite.ImageFileId);
				}
				uiManager.StartDownloadAssets (spriteIdStack, showAllianceStationMenu, false);
			} else {
				InspectSceneController.inspectedUserId = alliance.AllianceShipUserId;
				CloseMenu (delegate {
					uiManager.GoToScene ("InspectScene");
				});
			}
		}

		/// <summary>
		/// Creates the station menu from Resources under uiManager.menuPanel and opens it. The null
		/// check, which uses Unity's destroyed-object-aware equality, stops a second copy while one
		/// exists.
		/// </summary>
		public void ShowAllianceStationMenu ()
		{
			if (allianceStationMenu == null) {
				allianceStationMenu = Instantiate (Resources.Load ("MenuPrefabs/AllianceStationMenuPanel"), uiManager.menuPanel.transform) as GameObject;
				allianceStationMenu.transform.localScale = Vector3.one;
				allianceStationMenu.transform.localPosition = Vector3.zero;
				allianceStationMenu.SetActive (true);
				allianceStationMenu.GetComponent<AllianceStationMenuPanel> ().OpenMenu ();
			}
		}

		public void OpenEditBadge ()
		{

		}

		public void OpenEditLocation ()
		{

		}

		/// <summary>
		/// Only the local flag and its label change; the alliance is untouched until ConfirmEdit.
		/// </summary>
		public void ChangeAllianceType ()
		{
			editAllianceIsPrivate = !editAllianceIsPrivate;
			allianceMenuEditPanelAllianceTypeButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText (editAllianceIsPrivate ? "Private" : "Public");
		}

		/// <summary>
		/// Writes the edit fields into the alliance object in place. Min trophy changes only if the
		/// text parses as an int: "150" sets 150, while "abc" or an empty field keeps the old
		/// value. Name, country code and sprite id are sent unchanged. UpdateAlliance gets no
		/// callback, so the edited values show on the info panel without waiting for a reply.
		/// </summary>
		public void ConfirmEdit ()
		{
			alliance.AllianceDescription = allianceMenuEditPanelDescriptionTextField.GetComponent<InputField> ().text;
			int minTrophy;
			if (int.TryParse (allianceMenuEditPanelMinTrophyTextField.GetComponent<InputField> ().text, out minTrophy)) {
				alliance.MinTrophyRequired = minTrophy;
			}
			alliance.RequiresApproval = editAllianceIsPrivate;
			allianceManager.playerAlliance = alliance;
			allianceManager.UpdateAlliance (alliance.AllianceId, alliance.AllianceName, alliance.AllianceDescription, alliance.AllianceCountryCode, alliance.AllianceSpriteId, alliance.MinTrophyRequired, alliance.RequiresApproval);
			CloseEditAlliance ();
			uiManager.UpdateInfoPanel ();
		}

		/// <summary>
		/// Options buttons are set up for selectedMember before the panel is shown.
		/// </summary>
		public void OpenMembersOptionsPanel ()
		{
			SingletonManager<SoundManager>.Instance.PlaySound ("menuOpen.wav", Vector3.zero);
			UpdateMembersOptionsPanel ();
			allianceMenuMembersOptionsPanel.SetActive (true);
		}

		/// <summary>
		/// The founder button appears only for a Founder viewer. An Applicant gets only the approve
		/// button. Anyone else gets promote and demote: promote is usable only when the member
		/// ranks below the viewer and is not already CoFounder, and demote is usable unless the
		/// member is a plain Member. Example: a CoFounder viewing a Member can promote but not
		/// demote. The kick button is not touched here.
		/// </summary>
		public void UpdateMembersOptionsPanel ()
		{
			allianceMenuMembersFounderButton.SetActive (SingletonManager<UserManager>.Instance.user.AllianceMembership == AllianceMembership.Founder);
			switch (selectedMember.AllianceMembership) {
			case AllianceMembership.Applicant:
				allianceMenuMembersApproveButton.SetActive (true);
				allianceMenuMembersPromoteButton.SetActive (false);
				allianceMenuMembersDemoteButton.SetActive (false);
				break;
			default:
				allianceMenuMembersApproveButton.SetActive (false);
				allianceMenuMembersPromoteButton.SetActive (true);
				allianceMenuMembersDemoteButton.SetActive (true);
				allianceMenuMembersPromoteButton.GetComponent<Button> ().interactable = selectedMember.AllianceMembership < SingletonManager<UserManager>.Instance.user.AllianceMembership && selectedMember.AllianceMembership != AllianceMembership.CoFounder;
				allianceMenuMembersDemoteButton.GetComponent<Button> ().interactable = selectedMember.AllianceMembership != AllianceMembership.Member;
				break;
			}
		}

		public void CloseMembersOptionsPanel ()
		{
			SingletonManager<SoundManager>.Instance.PlaySound ("Click.wav");
			allianceMenuMembersOptionsPanel.SetActive (false);
		}

		/// <summary>
		/// Local membership becomes Member before the redraw. The server call is sent without a
		/// callback, so the row shows the change whatever the reply.
		/// </summary>
		public void ApproveMember ()
		{
			allianceManager.ApproveMember (selectedMember.Id);
			selectedMember.AllianceMembership = AllianceMembership.Member;
			UpdateAllianceMembers ();
			CloseMembersOptionsPanel ();
		}

		/// <summary>
		/// Asks for confirmation first. On yes the membership is set to None on the server and
		/// ConfirmKick receives the result, so nothing local changes until the server answers.
		/// </summary>
		public void KickMember ()
		{
			SingletonManager<SoundManager>.Instance.PlaySound ("Click.wav", Vector3.zero);
			SimpleManager.DownloadDelegate downloadKickSuccessful = ConfirmKick;
			Action onYesSelect = delegate {
				allianceManager.SetMembership (selectedMember.Id, AllianceMembership.None.ToString (), downloadKickSuccessful);
			};
			uiManager.ShowOptionsPanel (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Alliance Membership"), string.Format (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Are you sure you want to kick {0} from the Alliance?"), selectedMember.Name), onYesSelect);
		}

		/// <summary>
		/// On failure, a popup is shown whose close action redraws the rows and hides the options
		/// panel.
		/// </summary>
		public void ConfirmKick (string url, string message, bool success, Action failAction = null)
		{
			if (success) {
				KickSuccessful ();
			} else {
				uiManager.ShowPopupPanel (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Oops"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("You are unable to kick this member at this time. Please try again later."), true, delegate {
					UpdateAllianceMembers ();
					allianceMenuMembersOptionsPanel.SetActive (false);
				});
			}
		}

		/// <summary>
		/// Applies a confirmed kick locally: the alliance loses one member and that member's
		/// trophies, e.g. 10000 alliance trophies minus a 1200-trophy member gives 8800. Clearing
		/// AllianceId makes UpdateAllianceMembers destroy the member's row.
		/// </summary>
		public void KickSuccessful ()
		{
			alliance.NumberOfMembers -= 1;
			alliance.Trophy -= selectedMember.Trophy;
			selectedMember.AllianceMembership = AllianceMembership.None;
			selectedMember.AllianceId = 0;
			allianceMembers.Remove (selectedMember);
			UpdateAllianceMembers ();
			allianceMenuMembersOptionsPanel.SetActive (false);
		}

		/// <summary>
		/// Raises membership by one enum step, capped at CoFounder, so promoting a CoFounder keeps
		/// CoFounder. The new name is then sent and the rows redrawn.
		/// </summary>
		public void PromoteMember ()
		{
			selectedMember.AllianceMembership = (AllianceMembership)Mathf.Min ((int)selectedMember.AllianceMembership + 1, (int)AllianceMembership.CoFounder);
			allianceManager.SetMembership (selectedMember.Id, selectedMember.AllianceMembership.ToString ());
			UpdateAllianceMembers ();
			CloseMembersOptionsPanel ();
		}

		/// <summary>
		/// Lowers membership by one enum step, never below Member, so demoting a Member keeps
		/// Member.
		/// </summary>
		public void DemoteMember ()
		{
			selectedMember.AllianceMembership = (AllianceMembership)Mathf.Max ((int)selectedMember.AllianceMembership - 1, (int)AllianceMembership.Member);
			allianceManager.SetMembership (selectedMember.Id, selectedMember.AllianceMembership.ToString ());
			UpdateAllianceMembers ();
			CloseMembersOptionsPanel ();
		}

		/// <summary>
		/// The confirmation explains that the viewer becomes CoFounder; yes calls ConfirmFounder.
		/// </summary>
		public void MakeMemberFounder ()
		{
			SingletonManager<SoundManager>.Instance.PlaySound ("Click.wav", Vector3.zero);
			Action onYesSelect = delegate {
				ConfirmFounder();
			};
			uiManager.ShowOptionsPanel (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Alliance Membership"), string.Format (SingletonManager<LocalizationManager>.Instance.GetLocalizedText ("Are you sure you want to make {0} the Founder of the Alliance? You will lose Founder privileges and become a Co-Founder instead."), selectedMember.Name), onYesSelect);
		}

		/// <summary>
		/// Swaps roles locally: the selected member becomes Founder and the viewer's own record
		/// becomes CoFounder. After the redraw the viewer no longer ranks above the new Founder, so
		/// that row's settings are disabled.
		/// </summary>
		public void ConfirmFounder ()
		{
			allianceManager.SetMembership (selectedMember.Id, AllianceMembership.Founder.ToString ());
			selectedMember.AllianceMembership = AllianceMembership.Founder;
			SingletonManager<UserManager>.Instance.user.AllianceMembership = AllianceMembership.CoFounder;
			UpdateAllianceMembers ();
			allianceMenuMembersOptionsPanel.SetActive (false);
		}

		/// <summary>
		/// Redraws the existing rows without a download. Rows whose user no longer belongs to the
		/// shown alliance are destroyed; Destroy takes effect at the end of the frame, so removing
		/// children does not disturb this loop.
		/// </summary>
		public void UpdateAllianceMembers ()
		{
			foreach (Transform member in allianceMenuMembersList.transform) {
				AllianceMenuMembersSelection allianceMenuMembersSelection = member.gameObject.GetComponent<AllianceMenuMembersSelection> ();
				if (allianceMenuMembersSelection.user.AllianceId != alliance.AllianceId) {
					Destroy (member.gameObject);
				} else {
					// The viewer's own row is rebound to the UserManager user, so a change to that
					// record, such as ConfirmFounder's, appears.
					if (allianceMenuMembersSelection.user.Id == SingletonManager<UserManager>.Instance.user.Id) {
						allianceMenuMembersSelection.user = SingletonManager<UserManager>.Instance.user;
					}
					allianceMenuMembersSelection.playerNameText.text = allianceMenuMembersSelection.user.Name;
					allianceMenuMembersSelection.playerRoleText.text = allianceMenuMembersSelection.user.AllianceMembership.ToString ();
					Singleton<SharedManager>.Instance.SetImageWithUnitySprite (allianceMenuMembersSelection.playerLogoIcon.GetComponent<Image> (), allianceMenuMembersSelection.user.IconSprite);
					allianceMenuMembersSelection.crewDonatedText.text = allianceMenuMembersSelection.user.CrewDonated.ToString ();
					allianceMenuMembersSelection.crewReceivedText.text = allianceMenuMembersSelection.user.CrewReceived.ToString ();
					allianceMenuMembersSelection.trophyText.text = allianceMenuMembersSelection.user.Trophy.ToString ();
					// Same rule as in UpdateAllianceMenu, but checked both ways, so rows that are
					// no longer eligible are hidden and disabled again.
					if ((int)SingletonManager<UserManager>.Instance.user.AllianceMembership > 2 && allianceMenuMembersSelection.user.Id != SingletonManager<UserManager>.Instance.user.Id && (int)SingletonManager<UserManager>.Instance.user.AllianceMembership > (int)allianceMenuMembersSelection.user.AllianceMembership) {
						allianceMenuMembersSelection.settingsButton.GetComponent<CanvasGroup> ().alpha = 1;
						allianceMenuMembersSelection.settingsButton.GetComponent<CanvasGroup> ().interactable = true;
						allianceMenuMembersSelection.GetComponent<Button> ().interactable = true;
					} else {
						allianceMenuMembersSelection.settingsButton.GetComponent<CanvasGroup> ().alpha = 0;
						allianceMenuMembersSelection.settingsButton.GetComponent<CanvasGroup> ().interactable = false;
						allianceMenuMembersSelection.GetComponent<Button> ().interactable = false;
					}
				}
			}
		}
	}
}
