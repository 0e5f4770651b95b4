/*
 * Shows market-channel messages as a scrolling list of MarketChatCell objects. The first instance
 * stores its GameObject in a static field. The static NewMessage, subscribed to
 * MessageManager.newMessageDelegate in Start, passes market messages to that instance's
 * CreateCell. reloadChat rebuilds the list from the last 50 stored market messages. A sale message
 * updates the cell of its matching offer instead of adding a row.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;

namespace PixelStarships
{
	public class MarketChatTab : ChatTab
	{
		/// <summary>
		/// Holds the first instance's GameObject; NewMessage sends incoming messages only to this
		/// object.
		/// </summary>
		private static GameObject singletonObject = null;

		public MarketChatTab()
		{
		}

		protected override void Awake()
		{
			// Any later instance skips base.Awake and never becomes the target of NewMessage.
			if (singletonObject == null)
			{
				singletonObject = gameObject;
				base.Awake();
			}
		}

		void Start ()
		{
			MessageManager.newMessageDelegate += MarketChatTab.NewMessage;
			reloadChat();
		}

		void OnDestroy()
		{
			// The unsubscribe is skipped when no MessageManager instance exists.
			if (SingletonManager<MessageManager>.Instance != null)
			{
				MessageManager.newMessageDelegate -= MarketChatTab.NewMessage;
			}
		}

		public void reloadChat()
		{
			Singleton<SharedManager>.Instance.DestroyAllChildObjects(chatListPrefab.transform);
			var messages = SingletonManager<MessageManager>.Instance.marketMessageList;
			var count = 0;

			foreach (var message in messages)
			{
				// Only the last 50 messages get cells. With 120 messages, counts 70 to 119 pass;
				// with 30, the threshold is -20, so all pass.
				if (count >= messages.Count - 50)
				{
					CreateCell(message);
				}

				count++;
			}
		}

		public static void NewMessage(Message message)
		{
			if (singletonObject != null && message.MessageType == MessageType.Market)
			{
				singletonObject.GetComponent<MarketChatTab>().CreateCell(message);
			}
		}

		public void CreateCell(Message thisMessage)
		{
			// A blocked user's message neither adds a cell nor updates a sold offer.
			if (SingletonManager<UserManager>.Instance.blockedUsers.IsUserBlocked(thisMessage.UserId))
			{
				return;
			}

			// a sale updates the cell of the matching offer instead of adding a new one
			if (thisMessage.ActivityType == ActivityType.MarketSold)
			{
				foreach (Transform child in chatListPrefab.transform)
				{
					MarketChatCell cell = child.gameObject.GetComponent<MarketChatCell>();
					// Only the first cell whose SaleId matches is updated; a sale with no matching
					// cell is dropped.
					if (cell.messageModel.SaleId == thisMessage.SaleId)
					{
						cell.showSoldMessageWithMessage(thisMessage);
						break;
					}
				}
				return;
			}

			GameObject newCell = GameObject.Instantiate(chatCellPrefab, chatListPrefab.transform);
			newCell.transform.localScale = Vector3.one; // set the correct scale
			newCell.transform.localPosition = Vector3.zero; // set the correct position

			MarketChatCell marketChatCell = newCell.GetComponent<MarketChatCell>();
			marketChatCell.messageModel = thisMessage;
			if (thisMessage.AllianceId != 0)
			{
				// A nonzero AllianceId turns on the alliance details for the cell.
				marketChatCell.shouldShowAllianceDetails = true;
			}

			// use the instance data to set the appearance
			marketChatCell.UpdateUI();

			// A coroutine cannot start on an inactive object, so a hidden tab does not scroll.
			if (this.isActiveAndEnabled)
				StartCoroutine(ResetToBottom());
		}

		IEnumerator ResetToBottom()
		{
			// Waits one frame, so the new cell is in the layout before the view moves to 0, the
			// bottom of the list.
			yield return null;
			GetComponent<ScrollRect>().verticalNormalizedPosition = 0;
		}
	}
}
