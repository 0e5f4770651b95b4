/*
 * Runs the chat window: a tabbed panel with public, alliance, market, friends and inbox chat
 * views, only one of them shown at a time. Awake lets the first instance claim a static slot,
 * style and label the five tab buttons, and ask the message manager to load each channel that
 * still needs loading. ShowMenu then either opens the remembered tab or, for any later instance,
 * destroys that instance. TabClicked and ShowMenu both route through the Show*Panel methods, and
 * each of those calls HideAllTabPanels first, so exactly one panel is active and its own tab
 * button is the only non-interactable one.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug; // fixes issue with Unity 5 new log styles

namespace PixelStarships
{
	public class ChatMenuPanel : MenuPanel
	{
		[Header("<|| Tab Menu Buttons ||>")]
		public GameObject publicChatTabButton;
		public GameObject allianceChatTabButton;
		public GameObject marketChatTabButton;
		public GameObject friendsChatTabButton;
		public GameObject inboxChatTabButton;

		public Text publicChatTabButtonText;
		public Text allianceChatTabButtonText;
		public Text marketChatTabButtonText;
		public Text friendsChatTabButtonText;
		public Text inboxChatTabButtonText;

		[Header("<|| Chat Menu Panels ||>")]
		public GameObject publicChatPanel;
		public GameObject allianceChatPanel;
		public GameObject marketChatPanel;
		public GameObject friendsChatPanel;
		public GameObject inboxChatPanel;

		/// <summary>
		/// Static, so the last chosen tab outlives this object and a newly opened chat panel
		/// returns to it; it starts as the enum's default value.
		/// </summary>
		public static ChatMenuTab currentTab;

		/// <summary>
		/// Holds the game object of the instance that did the setup in Awake. Unity's overloaded ==
		/// makes a destroyed object compare equal to null, so once that object is destroyed the
		/// next panel can take its place.
		/// </summary>
		private static GameObject singletonObject = null;

		/// <summary>
		/// Only the first instance runs base.Awake and the setup below; a second copy skips it all
		/// and is removed later in ShowMenu.
		/// </summary>
		protected override void Awake()
		{
			if (singletonObject == null)
			{
				singletonObject = gameObject;
				base.Awake();

				Singleton<SharedManager>.Instance.SetSpriteKey(publicChatTabButton, "chatTagFrame", false, Image.Type.Sliced, false);
				Singleton<SharedManager>.Instance.SetSpriteKey(allianceChatTabButton, "chatTagFrame", false, Image.Type.Sliced, false);
				Singleton<SharedManager>.Instance.SetSpriteKey(marketChatTabButton, "chatTagFrame", false, Image.Type.Sliced, false);
				Singleton<SharedManager>.Instance.SetSpriteKey(friendsChatTabButton, "chatTagFrame", false, Image.Type.Sliced, false);
				Singleton<SharedManager>.Instance.SetSpriteKey(inboxChatTabButton, "chatTagFrame", false, Image.Type.Sliced, false);

				// The active-frame sprite is passed for both sprite states set on each button. A
				// selected tab has its button made non-interactable, so that frame is what marks
				// the current tab.
				var active = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("chatTagFrameActive");

				Singleton<SharedManager>.Instance.SetImageSpriteStates(publicChatTabButton.GetComponent<Button>(), active, active);
				Singleton<SharedManager>.Instance.SetImageSpriteStates(allianceChatTabButton.GetComponent<Button>(), active, active);
				Singleton<SharedManager>.Instance.SetImageSpriteStates(marketChatTabButton.GetComponent<Button>(), active, active);
				Singleton<SharedManager>.Instance.SetImageSpriteStates(friendsChatTabButton.GetComponent<Button>(), active, active);
				Singleton<SharedManager>.Instance.SetImageSpriteStates(inboxChatTabButton.GetComponent<Button>(), active, active);

				titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Chat");

				publicChatTabButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Public");
				allianceChatTabButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Alliance");
				marketChatTabButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Market");
				friendsChatTabButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Friends");
				inboxChatTabButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Inbox");

				// Each fetch runs only when the message manager reports that its channel still
				// needs loading, so reopening the window does not request data again.
				if (SingletonManager<MessageManager>.Instance.shouldLoadMessagesForChatChannel(ChatChannel.Public))
					SingletonManager<MessageManager>.Instance.listMessagesInChannelFromServer(SingletonManager<Configuration>.Instance.PublicChatChannel);

				if (SingletonManager<MessageManager>.Instance.shouldLoadMessagesForChatChannel(ChatChannel.Alliance))
					SingletonManager<MessageManager>.Instance.listAllianceMessagesFromServer();

				// The private channel also loads the friends list, since the friends tab depends
				// on it as well as on private messages.
				if (SingletonManager<MessageManager>.Instance.shouldLoadMessagesForChatChannel(ChatChannel.Private))
				{
					SingletonManager<UserManager>.Instance.GetFriends();
					SingletonManager<MessageManager>.Instance.listPrivateMessagesFromServer();
				}

				if (SingletonManager<MessageManager>.Instance.shouldLoadMessagesForChatChannel(ChatChannel.Market))
					SingletonManager<MessageManager>.Instance.listActiveMarketplaceMessagesFromServer();

				if (SingletonManager<MessageManager>.Instance.shouldLoadMessagesForChatChannel(ChatChannel.Inbox))
					SingletonManager<MessageManager>.Instance.listSystemMessageFromServer();
			}
		}

		/// <summary>
		/// Non-singleton copies never show anything: they destroy themselves here instead of
		/// opening a second chat window.
		/// </summary>
		public override void ShowMenu()
		{
			if (singletonObject == gameObject)
			{
				base.ShowMenu();

				switch (currentTab)
				{
				case ChatMenuTab.Alliance:
					ShowAlliancePanel();
					break;

				case ChatMenuTab.Market:
					ShowMarketPanel();
					break;

				case ChatMenuTab.Friends:
					ShowFriendsPanel();
					break;

				case ChatMenuTab.Inbox:
					ShowInboxPanel();
					break;

				// Settings has no panel of its own and opens the inbox panel, as in TabClicked.
				case ChatMenuTab.Settings:
					ShowInboxPanel();
					break;

				// Public and any value not listed above fall through to the public panel.
				default:
					ShowPublicPanel();
					break;
				}
			}
			else
			{
				// if i have a singleton already close this as this should be closed if already open
				Destroy(gameObject);
			}
		}

		/// <summary>
		/// The int comes from a button event and is cast straight to ChatMenuTab. A number with no
		/// matching case, such as one past the last member, opens the public panel.
		/// </summary>
		public void TabClicked(int tab)
		{
			SingletonManager<SoundManager>.Instance.PlaySound("RoomSelection.wav");

			switch ((ChatMenuTab)tab)
			{
			case ChatMenuTab.Alliance:
				ShowAlliancePanel();
				break;

			case ChatMenuTab.Market:
				ShowMarketPanel();
				break;

			case ChatMenuTab.Friends:
				ShowFriendsPanel();
				break;

			case ChatMenuTab.Inbox:
				ShowInboxPanel();
				break;

			case ChatMenuTab.Settings:
				ShowInboxPanel();
				break;

			default:
				ShowPublicPanel();
				break;
			}
		}

		/// <summary>
		/// Hiding everything first matters: without it the previous panel would stay visible and
		/// its button would stay disabled.
		/// </summary>
		public void ShowPublicPanel()
		{
			HideAllTabPanels ();
			currentTab = ChatMenuTab.Public;

			publicChatPanel.SetActive(true);
			publicChatTabButton.GetComponent<Button>().interactable = false;
		}

		public void ShowAlliancePanel()
		{
			HideAllTabPanels();
			currentTab = ChatMenuTab.Alliance;

			allianceChatPanel.SetActive (true);
			allianceChatTabButton.GetComponent<Button>().interactable = false;
		}

		public void ShowMarketPanel()
		{
			HideAllTabPanels();
			currentTab = ChatMenuTab.Market;

			marketChatPanel.SetActive (true);
			marketChatTabButton.GetComponent<Button>().interactable = false;
		}

		public void ShowFriendsPanel()
		{
			HideAllTabPanels();
			currentTab = ChatMenuTab.Friends;

			friendsChatPanel.SetActive (true);
			friendsChatTabButton.GetComponent<Button>().interactable = false;
		}

		public void ShowInboxPanel()
		{
			HideAllTabPanels();
			currentTab = ChatMenuTab.Inbox;

			inboxChatPanel.SetActive (true);
			inboxChatTabButton.GetComponent<Button>().interactable = false;
		}

		/// <summary>
		/// Re-enables every tab button so that only the one chosen next is disabled again by its
		/// Show method.
		/// </summary>
		public void HideAllTabPanels()
		{
			publicChatPanel.SetActive (false);
			allianceChatPanel.SetActive (false);
			marketChatPanel.SetActive (false);
			friendsChatPanel.SetActive (false);
			inboxChatPanel.SetActive (false);

			publicChatTabButton.GetComponent<Button>().interactable = true;
			allianceChatTabButton.GetComponent<Button>().interactable = true;
			marketChatTabButton.GetComponent<Button>().interactable = true;
			friendsChatTabButton.GetComponent<Button>().interactable = true;
			inboxChatTabButton.GetComponent<Button>().interactable = true;
		}
	}
}
