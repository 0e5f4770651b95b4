/*
 * Shows public-channel messages as a scrolling list of PublicChatCell objects and sends the
 * player's own text to that channel. As in the market tab, the first instance's GameObject is kept
 * statically, and NewMessage routes incoming public messages to its CreateCell. reloadChat
 * rebuilds from the 50 newest messages sorted by MessageId. Live additions remove the oldest cell
 * once 60 are present. Each cell gets event triggers: a click opens or hides a control panel,
 * while drag and scroll events are passed on to the ScrollRect. The shared scrolling flag keeps a
 * click that ends a drag from opening the panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;
using System.Linq;

namespace PixelStarships
{
	public class PublicChatTab : ChatTab
	{
		private static GameObject singletonObject = null;

		[Header("<|| Special Menu Panels ||>")]
		public GameObject  publicChatCellControlPanel;

		/// <summary>
		/// Set on BeginDrag and cleared on EndDrag or by the next click, so a click that arrives
		/// while it is set only resets it.
		/// </summary>
		public bool scrolling = false;

		public PublicChatTab()
		{
		}

		protected override void Awake()
		{
			if (singletonObject == null)
			{
				singletonObject = gameObject;
				base.Awake();
			}
		}

		void Start ()
		{
			MessageManager.newMessageDelegate += PublicChatTab.NewMessage;
			reloadChat();
		}

		void OnDestroy()
		{
			if (SingletonManager<MessageManager>.Instance != null)
			{
				MessageManager.newMessageDelegate -= PublicChatTab.NewMessage;
			}
		}

		public void reloadChat()
		{
			Singleton<SharedManager>.Instance.DestroyAllChildObjects(chatListPrefab.transform);
			// Sorting by MessageId puts the oldest message first, so the newest ends up at the
			// bottom of the list.
			var messages = SingletonManager<MessageManager>.Instance.publicMessageList.OrderBy(o => o.MessageId).ToList();
			var count = 0;

			foreach (var message in messages.ToArray())
			{
				// Keeps the newest 50 of the sorted list. With 80 messages, counts 30 to 79 get
				// cells.
				if (count >= messages.Count - 50)
				{
					CreateCell(message);
				}

				count++;
			}
		}

		public static void NewMessage(Message message)
		{
			if (singletonObject != null)
			{
				var publicTab = singletonObject.GetComponent<PublicChatTab>();

				if (message.MessageType == MessageType.Public)
				{
					// Once 60 or more cells exist, the first child, which is the oldest row, is
					// destroyed before the new message is added.
					if (publicTab.chatListPrefab.transform.childCount >= 60)
					{
						Transform child = publicTab.chatListPrefab.transform.GetChild(0);
						Destroy(child.gameObject);
					}
					publicTab.CreateCell(message);
				}
			}
	  }

		public void CreateCell(Message thisMessage)
		{
			// Messages from blocked users get no cell.
			if (SingletonManager<UserManager>.Instance.blockedUsers.IsUserBlocked(thisMessage.UserId))
			{
				return;
			}

			GameObject newCell = GameObject.Instantiate(chatCellPrefab, chatListPrefab.transform);
			newCell.transform.localScale = Vector3.one; // set the correct scale
			newCell.transform.localPosition = Vector3.zero; // set the correct position

			PublicChatCell publicChatCell = newCell.GetComponent<PublicChatCell>();
			publicChatCell.messageModel = thisMessage;
			if (thisMessage.AllianceId != 0)
			{
				publicChatCell.shouldShowAllianceDetails = true;
			}

			// use the instance data to set the appearance
			publicChatCell.UpdateUI();

			// A click on the player's own message hides the panel. A click on anyone else's opens
			// it at the cell's position and rect.
			Singleton<SharedManager>.Instance.SetEventTrigger(newCell, EventTriggerType.PointerClick, delegate (BaseEventData data)
			{
				if(!scrolling){
					if (SingletonManager<UserManager>.Instance.user.Id == thisMessage.UserId)
					{
						publicChatCellControlPanel.GetComponent<PublicChatCellControlPanel>().HideControlPanel();
					}
					else
					{
						publicChatCellControlPanel.GetComponent<PublicChatCellControlPanel>().CellClickedWithMessageID(
							thisMessage,
							newCell.transform.position,
							newCell.GetComponent<RectTransform>().rect);
					}
				}else{
					scrolling = false;
				}

			});


			// The cell's triggers receive drag and scroll events, so each handler forwards them to
			// the ScrollRect by SendMessage to keep the list scrollable. It also hides the panel
			// that was placed against a cell.
			Singleton<SharedManager>.Instance.SetEventTrigger(newCell, EventTriggerType.BeginDrag, delegate (BaseEventData data)
			{
				scrolling = true;
				GetComponent<ScrollRect>().SendMessage("OnBeginDrag", data);
				publicChatCellControlPanel.GetComponent<PublicChatCellControlPanel>().HideControlPanel();
			});

			Singleton<SharedManager>.Instance.SetEventTrigger(newCell, EventTriggerType.Drag, delegate (BaseEventData data)
			{
				GetComponent<ScrollRect>().SendMessage("OnDrag", data);
				publicChatCellControlPanel.GetComponent<PublicChatCellControlPanel>().HideControlPanel();
			});

			Singleton<SharedManager>.Instance.SetEventTrigger(newCell, EventTriggerType.EndDrag, delegate (BaseEventData data)
			{
				GetComponent<ScrollRect>().SendMessage("OnEndDrag", data);
				publicChatCellControlPanel.GetComponent<PublicChatCellControlPanel>().HideControlPanel();
				scrolling = false;
			});

			Singleton<SharedManager>.Instance.SetEventTrigger(newCell, EventTriggerType.Scroll, delegate (BaseEventData data)
			{
				GetComponent<ScrollRect>().SendMessage("OnScroll", data);
				publicChatCellControlPanel.GetComponent<PublicChatCellControlPanel>().HideControlPanel();
			});

			// Moves to the bottom only when the view is already at 0, so a reader scrolled up to
			// older messages stays put.
			if (this.isActiveAndEnabled && GetComponent<ScrollRect>().verticalNormalizedPosition == 0)
				StartCoroutine(ResetToBottom());
		}

		IEnumerator ResetToBottom()
		{
			yield return null;
			GetComponent<ScrollRect>().verticalNormalizedPosition = 0;
		}

		public void SendChatMessage()
		{
			var inputField = chatTextFieldPrefab.GetComponent<InputField>();
			// Empty input is ignored. After a send the field is cleared, and no cell is created
			// here.
			if (inputField.text != null && inputField.text != string.Empty)
			{
				SingletonManager<MessageManager>.Instance.sendMessageToPublicChannel(inputField.text);
				inputField.text = string.Empty;
			}
		}
	}
}
