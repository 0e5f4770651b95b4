/*
 * Shows system messages in an inbox list. On start it rebuilds the list from MessageManager's
 * inbox, ordered by MessageId and limited to the newest 50. A static handler then appends each new
 * system message. The first instance records its GameObject in a static field so that handler can
 * reach it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships {
    public class InboxChatTab : ChatTab {
        /// <summary>
        /// Set only by the first instance's Awake; NewMessage does nothing while it is null.
        /// </summary>
        private static GameObject singletonObject;

        protected override void Awake() {
            if (singletonObject == null) {
                singletonObject = gameObject;
                base.Awake();
            }
        }

        // Use this for initialization
        void Start() {
            MessageManager.newMessageDelegate += NewMessage;
            reloadChat();
        }

        void OnDestroy() {
            // Unsubscribes only when a MessageManager instance exists.
            if (SingletonManager<MessageManager>.Instance != null) {
                MessageManager.newMessageDelegate -= NewMessage;
            }
        }

        public void reloadChat() {
            SharedManager.Instance.DestroyAllChildObjects(chatListPrefab.transform);
            // OrderBy builds a new list, so MessageManager's own list keeps its order.
            List<Message> filteredInboxMessageList = SingletonManager<MessageManager>.Instance.inboxMessageList.OrderBy(o => o.MessageId).ToList();

            int msgCount = 0;
            foreach (Message thisMessage in filteredInboxMessageList.ToArray()) {
                // Keeps only the last 50: with 120 messages the threshold is 70, so indices 70–119
                // get cells; with 30 the threshold is -20 and all are shown.
                if (msgCount >= filteredInboxMessageList.Count - 50) {
                    CreateCell(thisMessage);
                }
                msgCount++;
            }
        }

        public static void NewMessage(Message message) {
            // Only System messages are appended; the list cap applies only in reloadChat.
            if (singletonObject != null && message.MessageType == MessageType.System) {
                InboxChatTab thisChatTab = singletonObject.GetComponent<InboxChatTab>();
                thisChatTab.CreateCell(message);
            }
        }

        public void CreateCell(Message thisMessage) {
            GameObject newCell = Instantiate(chatCellPrefab, chatListPrefab.transform);
            newCell.transform.localScale = Vector3.one;
            newCell.transform.localPosition = Vector3.zero;
            InboxChatCell thisChatCell = newCell.GetComponent<InboxChatCell>();
            thisChatCell.messageModel = thisMessage;

            // Hide alliance details for messages that belong to an alliance
            if (thisMessage.AllianceId != 0) {
                thisChatCell.shouldShowAllianceDetails = false;
            }
            
            thisChatCell.UpdateUI();

            // A coroutine can only start while this component is active and enabled.
            if (isActiveAndEnabled) {
                StartCoroutine(ResetToBottom());
            }
        }

        /// <summary>
        /// Waits one frame for layout, then moves this object's ScrollRect to the bottom.
        /// </summary>
        IEnumerator ResetToBottom() {
            yield return null;
            GetComponent<ScrollRect>().verticalNormalizedPosition = 0;
        }
    }
}
