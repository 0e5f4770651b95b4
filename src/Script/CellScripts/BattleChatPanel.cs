/*
 * Runs the chat panel for a realtime battle. The first instance stores its GameObject in a static
 * field so the static NewPusherMessage handler can find the panel; OnEnable subscribes that
 * handler to MessageManager.newMessageDelegate. Each Battle-type message then becomes a
 * BattleChatCell in a list capped at 20. OnEnable also derives the channel name from the battle
 * id, which SendChatMessage posts to and OnDestroy unsubscribes from.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

namespace PixelStarships {
    public class BattleChatPanel : ChatTab {

        protected override void Awake() {
            // Only the first instance claims the static slot and runs base.Awake; later instances
            // skip the base setup.
            if (BattleChatPanel.singletonObject == null) {
                BattleChatPanel.singletonObject = gameObject;
                base.Awake();
            }

        }

        static GameObject singletonObject;
        int currentConnectedBattleId = 0;
        string currentPusherBattleChannel;

        void OnEnable() {
            Battle currentBattle = SingletonManager<BattleManager>.Instance.currentBattle;
            if (currentBattle != null && currentBattle.ChallengeDesign != null && currentBattle.ChallengeDesign.IsRealtime) {
                currentConnectedBattleId = currentBattle.BattleId;
                // For example, battle 42 gives the channel "battle-42".
                currentPusherBattleChannel = "battle-" + currentConnectedBattleId;
                // Removing first keeps repeated enables from registering the handler twice.
                MessageManager.newMessageDelegate -= NewPusherMessage;
                MessageManager.newMessageDelegate += NewPusherMessage;
            }
        }

        private void OnDestroy() {
            if (!string.IsNullOrEmpty(currentPusherBattleChannel)) {
                SingletonManager<PusherManager>.Instance.UnsubscribeFromChannel(currentPusherBattleChannel);
                MessageManager.newMessageDelegate -= NewPusherMessage;
            }
        }

        public static void NewPusherMessage(Message message) {
            if (singletonObject != null) {
                var thisBattlePane = singletonObject.GetComponent<BattleChatPanel>();
                if (message.MessageType == MessageType.Battle) {
                    // Keeps at most 20 cells: at 20 or more, the oldest (first) child is destroyed
                    // before the new one is added.
                    if (thisBattlePane.chatListPrefab.transform.childCount >= 20) {
                        Transform childToDestroy = thisBattlePane.chatListPrefab.transform.GetChild(0);
                        Destroy(childToDestroy.gameObject);
                    }
                    thisBattlePane.CreateCell(message);
                }
            }
        }

        public void CreateCell(Message thisMessage) {
            GameObject chatCell = Instantiate(chatCellPrefab, chatListPrefab.transform);
            chatCell.transform.localScale = Vector3.one;
            chatCell.transform.localPosition = Vector3.zero;
            BattleChatCell script = chatCell.GetComponent<BattleChatCell>();
            script.messageModel = thisMessage;
            if(thisMessage.AllianceId != 0) {
                script.shouldShowAllianceDetails = true;
            }
            script.UpdateUI();
            // Coroutines can only start on an active, enabled behaviour, so an inactive panel
            // skips the scroll.
            if (isActiveAndEnabled) {
                StartCoroutine(ResetToBottom());
            }
        }
        IEnumerator ResetToBottom() {
            // Waits one frame so layout includes the new cell before scrolling to the bottom (0).
            yield return null;
            GetComponent<ScrollRect>().verticalNormalizedPosition = 0f;
        }

        public void SendChatMessage() {
            InputField inputText = chatTextFieldPrefab.GetComponent<InputField>();
            if (inputText.text != null && inputText.text != string.Empty) {
                SingletonManager<MessageManager>.Instance.sendMessageToChannel(currentPusherBattleChannel, inputText.text);
                inputText.text = string.Empty;
            }
        }


    }
}
